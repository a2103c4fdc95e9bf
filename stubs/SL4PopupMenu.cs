// Stand-in for the SL4PopupMenu library, which no registry serves: a small popup menu written
// from what WordPressStatsDocked calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace SL4PopupMenu
{
    public class PopupMenu
    {
        private Popup _popup = new Popup();
        private StackPanel _items = new StackPanel();
        private Border _border;

        public PopupMenu()
        {
            _border = new Border { Child = _items, BorderBrush = new SolidColorBrush(Colors.Gray), BorderThickness = new Thickness(1) };
            _popup.Child = _border;
        }

        public Brush Background
        {
            get { return _border.Background; }
            set { _border.Background = value; }
        }

        // Clicking the item closes the menu, then calls its handler.
        public void AddItem(string text, MouseButtonEventHandler handler)
        {
            TextBlock item = new TextBlock { Text = text, Margin = new Thickness(6, 2, 6, 2), Cursor = Cursors.Hand };
            item.MouseLeftButtonDown += (sender, e) =>
            {
                _popup.IsOpen = false;
                handler(sender, e);
            };
            _items.Children.Add(item);
        }

        // Shows the items with their top left corner at offset from the element's. The bool and
        // the int are taken in the form in which WordPressStatsDocked calls Open; this stand-in
        // has no use for them.
        public void Open(Point offset, bool flag, int value, FrameworkElement element, MouseButtonEventArgs e)
        {
            Point at = element.TransformToVisual(null).Transform(offset);
            _popup.HorizontalOffset = at.X;
            _popup.VerticalOffset = at.Y;
            _popup.IsOpen = true;
        }
    }
}
