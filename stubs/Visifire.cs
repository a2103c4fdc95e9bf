// Stand-in for the Visifire chart library, which no registry serves. A chart renderer is not
// rebuilt here: this is a plain chart, written from what WordPressStatsDocked sets and reads,
// that lets it run. It draws the titles and the first series' points, a bar a point for Column
// and a dot a point for Line, scaled to their YValue and filled with their Color, with their
// ToolTipText as a plain tooltip.
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Visifire.Commons;

namespace Visifire.Commons
{
    public enum RenderAs
    {
        Column,
        Line
    }

    public enum MarkerTypes
    {
        Circle
    }
}

namespace Visifire.Charts
{
    public class Chart : UserControl
    {
        // Room left above the points for one line of title.
        private const double TitleHeight = 24;

        public Chart()
        {
            Titles = new ObservableCollection<Title>();
            ToolTips = new ObservableCollection<ToolTip>();
            Series = new ObservableCollection<DataSeries>();
            Series.CollectionChanged += (sender, e) => Draw();
            Loaded += (sender, e) => Draw();
        }

        public bool ScrollingEnabled { get; set; }
        public CornerRadius CornerRadius { get; set; }
        public ObservableCollection<Title> Titles { get; private set; }
        public ObservableCollection<ToolTip> ToolTips { get; private set; }
        public ObservableCollection<DataSeries> Series { get; private set; }

        internal void Draw()
        {
            Grid grid = new Grid();

            foreach (Title title in Titles)
            {
                grid.Children.Add(new TextBlock { Text = title.Text, HorizontalAlignment = title.HorizontalAlignment, Margin = new Thickness(6, 4, 6, 0) });
            }

            Canvas plot = new Canvas { Width = Width - 12, Height = Height - TitleHeight - 6, Margin = new Thickness(6, TitleHeight, 6, 6), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
            grid.Children.Add(plot);

            if (Series.Count > 0)
            {
                Series[0].Draw(plot, this);
            }

            Content = new Border { CornerRadius = CornerRadius, BorderBrush = BorderBrush, BorderThickness = BorderThickness, Child = grid };
        }
    }

    public class Title
    {
        public string Text { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
    }

    // Kept, not applied: the stand-in shows each point's ToolTipText as a plain tooltip.
    public class ToolTip
    {
        public Brush Background { get; set; }
        public CornerRadius CornerRadius { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
        public double FontSize { get; set; }
    }

    public class DataSeries
    {
        public DataSeries()
        {
            DataPoints = new ObservableCollection<DataPoint>();
        }

        // Raised with the DataPoint under the mouse as the sender.
        public event EventHandler<MouseEventArgs> MouseEnter;
        public event EventHandler<MouseEventArgs> MouseLeave;

        public RenderAs RenderAs { get; set; }
        public ObservableCollection<DataPoint> DataPoints { get; private set; }

        internal void Draw(Canvas plot, Chart chart)
        {
            double max = 1;
            foreach (DataPoint point in DataPoints)
            {
                max = Math.Max(max, point.YValue);
            }

            double slot = plot.Width / Math.Max(1, DataPoints.Count);

            for (int i = 0; i < DataPoints.Count; i++)
            {
                DataPoint point = DataPoints[i];
                double height = point.YValue / max * plot.Height;
                Shape shape;

                if (RenderAs == RenderAs.Line)
                {
                    shape = new Ellipse { Width = 6, Height = 6 };
                    Canvas.SetTop(shape, plot.Height - height - 3);
                }
                else
                {
                    shape = new Rectangle { Width = Math.Max(1, slot - 2), Height = height };
                    Canvas.SetTop(shape, plot.Height - height);
                }

                Canvas.SetLeft(shape, i * slot + (slot - shape.Width) / 2);
                shape.MouseEnter += (sender, e) => { if (MouseEnter != null) MouseEnter(point, e); };
                shape.MouseLeave += (sender, e) => { if (MouseLeave != null) MouseLeave(point, e); };
                point.Show(shape, chart);
                plot.Children.Add(shape);
            }
        }
    }

    public class DataPoint
    {
        private double _yValue;
        private Brush _color;
        private string _toolTipText;
        private Shape _shape;
        private Chart _chart;

        public Brush MarkerBorderColor { get; set; }
        public Brush MarkerColor { get; set; }
        public MarkerTypes MarkerType { get; set; }
        public string AxisXLabel { get; set; }

        // A new value can change the scale, so the whole chart is drawn again.
        public double YValue
        {
            get { return _yValue; }
            set
            {
                _yValue = value;
                if (_chart != null)
                    _chart.Draw();
            }
        }

        public Brush Color
        {
            get { return _color; }
            set
            {
                _color = value;
                if (_shape != null)
                    _shape.Fill = value;
            }
        }

        public string ToolTipText
        {
            get { return _toolTipText; }
            set
            {
                _toolTipText = value;
                if (_shape != null)
                    ToolTipService.SetToolTip(_shape, value);
            }
        }

        internal void Show(Shape shape, Chart chart)
        {
            _shape = shape;
            _chart = chart;
            shape.Fill = _color;
            ToolTipService.SetToolTip(shape, _toolTipText);
        }
    }
}
