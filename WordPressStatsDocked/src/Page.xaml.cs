/*
 * Shows blog view counts from the WordPress stats CSV service as a Visifire chart in a docked
 * Silverlight gadget, with a popup menu of links into the blog's admin pages. The constructor
 * builds the chart and menu, wires the gadget events, fills missing settings with defaults and, if
 * the settings are valid, fetches once and starts a repeating timer. GetStatistics starts an
 * asynchronous download, and its completion handler either rebuilds the whole series or rewrites
 * only the last point, as ReloadAllData decides. Opening the settings dialog stops the timer,
 * closing it restarts the timer, and saving forces a full reload.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Text;
using Visifire.Charts;
using Visifire.Commons;
using System.Windows.Threading;
using System.Windows.Browser;
using SilverlightGadgetUtilities;
using SL4PopupMenu;
using System.Reflection;

namespace WordPressStatsDocked
{
    public partial class Page : UserControl
    {
        #region constants

        /// <summary>
        /// Paths appended straight to the BlogUri setting by the menu handlers, so BlogUri is
        /// expected without a trailing slash.
        /// </summary>
        const string _dashboard = "/wp-admin/";
        const string _newPostUrl = "/wp-admin/post-new.php";
        const string _statsUrl = "/wp-admin/index.php?page=stats";
        const string _manageComments = "/wp-admin/edit-comments.php";

        #endregion


        #region Private Members
        private SilverlightGadgetEvents evHelper;
        private Chart _chart;
        private DispatcherTimer _timerUpdateStats = new DispatcherTimer();
        /// <summary>
        /// Compared by date in ReloadAllData, so the first fetch after midnight rebuilds the whole
        /// chart.
        /// </summary>
        private DateTime _lastUpdate = DateTime.Now;
        /// <summary>
        /// Supplies the throwaway query value appended to every stats request.
        /// </summary>
        private Random _random = new Random(DateTime.Now.Millisecond);
        private string _errorMsg = "An error has occurred. Sorry for the inconvenience. ({0})";
        private string _errorTitle = "Error";
        private string _noInternetErrorMsg = "It appears that you do not have an active internet connection.  Please connect to the internet in order to retrieve WordPress Statistics.";
        private string _noInternetErrorTitle = "No Internet Connection";
        private PopupMenu _popupMenu;
        private bool _reloadAllData = false;
        /// <summary>
        /// Counts consecutive failed downloads; only every second failure in a row shows the
        /// no-connection message.
        /// </summary>
        private int _noInternetConnectionErrorCount = 0;

        #endregion

        #region Public Members

        /// <summary>
        /// Exposed to page script through the "dockedGadget" registration in the constructor;
        /// setting false collapses the control rather than hiding it.
        /// </summary>
        [ScriptableMember]
        public bool IsVisible
        {
            get { return this.Visibility == Visibility.Visible; }
            set { this.Visibility = (value) ? Visibility.Visible : Visibility.Collapsed; }
        }

        #endregion

        #region Properties
        /// <summary>
        /// True when a full reload was requested, when the day has changed since the last success,
        /// or when the chart has no series yet. Clearing the flag therefore does not force an
        /// incremental update on the first fetch or after midnight.
        /// </summary>
        private bool ReloadAllData
        {
            // Reads _chart, so InitializeChart must run before anything evaluates this property.
            get { return this._reloadAllData || this._lastUpdate.Date != DateTime.Today || this._chart.Series.Count == 0; }
            set { this._reloadAllData = value; }
        }
        
        #endregion

        #region Constructors

        public Page()
        {
            InitializeComponent();
            // Must come before GetStatistics below, because ReloadAllData dereferences _chart.
            InitializeChart();
            InitializePopupMenu();

            _timerUpdateStats.Tick += new EventHandler(_timerUpdateStats_Tick);

            evHelper = new SilverlightGadgetEvents("SilverlightGadgetEventsD");
            evHelper.VisibilityChanged += new EventHandler(evHelper_VisibilityChanged);
            evHelper.SettingsClosed += new EventHandler<SettingsClosingEventArgs>(evHelper_SettingsClosed);
            evHelper.SettingsClosing += new EventHandler<SettingsClosingEventArgs>(evHelper_SettingsClosing);
            evHelper.ShowSettings += new EventHandler(evHelper_ShowSettings);
            evHelper.Dock += new EventHandler(evHelper_Dock);

            if (SilverlightGadget.Docked)
            {
                SilverlightGadget.SetGadgetSize(this.Width, this.Height);
            }

            // Makes IsVisible callable from the host page's script as dockedGadget.IsVisible.
            HtmlPage.RegisterScriptableObject("dockedGadget", this);

            // Each setting is defaulted only when it is an empty string, so values saved earlier
            // are kept; this must happen before AreValid and GetStatistics read them.
            if (SilverlightGadget.Settings["UpdateFrequency"].Equals(string.Empty))
            {
                // UpdateFrequency is in minutes: StartTimer turns "60" into a 60-minute interval.
                SilverlightGadget.Settings["UpdateFrequency"] = "60";
            }

            if (SilverlightGadget.Settings["Period"].Equals(string.Empty))
            {
                SilverlightGadget.Settings["Period"] = "Day";
            }

            if (SilverlightGadget.Settings["Days"].Equals(string.Empty))
            {
                SilverlightGadget.Settings["Days"] = "30";
            }

            if (SilverlightGadget.Settings["ChartType"].Equals(string.Empty))
            {
                SilverlightGadget.Settings["ChartType"] = "Column";
            }

            if (SilverlightGadget.Settings["IncludePublishedPosts"].Equals(string.Empty))
            {
                SilverlightGadget.Settings["IncludePublishedPosts"] = bool.FalseString;
            }

            // With invalid settings no fetch happens and the timer stays off until the settings
            // dialog is closed with valid values.
            if (SilverlightGadget.Settings.AreValid())
            {
                GetStatistics();
                StartTimer();
            }
        }

        #endregion

        #region Private Methods
        private void InitializeChart()
        {
            Color borderColor = Color.FromArgb(255, 187, 187, 187);

            _chart = new Chart();
            _chart.Width = 242;
            _chart.Height = 175;
            _chart.ScrollingEnabled = false;
            _chart.CornerRadius = new CornerRadius(6);
            _chart.BorderBrush = new SolidColorBrush(borderColor);
            _chart.BorderThickness = new Thickness(1);
            Title title = new Title();
            title.Text = "Blog Views";
            title.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            _chart.Titles.Add(title);

            // Create a new ToolTip
            Visifire.Charts.ToolTip tooltip = new Visifire.Charts.ToolTip();
            tooltip.Background = new SolidColorBrush(Colors.White);
            tooltip.CornerRadius = new CornerRadius(0);
            tooltip.BorderBrush = new SolidColorBrush(borderColor);
            tooltip.BorderThickness = new Thickness(1);
            tooltip.FontSize = 10;

            // Add the tooltip to the chart
            _chart.ToolTips.Add(tooltip);

            // Add the chart to the StackPanel at the top
            stkPanelMain.Children.Insert(0, _chart);
        }

        private void InitializePopupMenu()
        {
            _popupMenu = new PopupMenu();
            // An alpha of 0 makes the menu background fully transparent.
            _popupMenu.Background = new SolidColorBrush(Color.FromArgb(0, 140, 159, 203));

            _popupMenu.AddItem("Blog Dashboard", btnBlogDashboard_MouseLeftButtonClick);
            _popupMenu.AddItem("New Post", btnNewPost_MouseLeftButtonClick);
            _popupMenu.AddItem("Site Stats", btnBlogStatistics_MouseLeftButtonClick);
            _popupMenu.AddItem("Manage Comments", btnManageComments_MouseLeftButtonClick);
            _popupMenu.AddItem("Read Blog", btnReadBlog_MouseLeftButtonClick);
        }

        private void btnArrow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Opens the menu offset 40 units up and left, relative to the arrow button.
            this._popupMenu.Open(new Point(-40, -40), false, 0, this.btnArrow, e);
        }

        private void btnBlogDashboard_MouseLeftButtonClick(object sender, MouseButtonEventArgs e)
        {
            // All five menu handlers build the target from the BlogUri setting plus a fixed path
            // and open it in a new browser window.
            HtmlPage.Window.Navigate(new UriBuilder(SilverlightGadget.Settings["BlogUri"] + _dashboard).Uri, "__blank");
        }

        private void btnNewPost_MouseLeftButtonClick(object sender, MouseButtonEventArgs e)
        {
            HtmlPage.Window.Navigate(new UriBuilder(SilverlightGadget.Settings["BlogUri"] + _newPostUrl).Uri, "__blank");
        }

        private void btnBlogStatistics_MouseLeftButtonClick(object sender, MouseButtonEventArgs e)
        {
            HtmlPage.Window.Navigate(new UriBuilder(SilverlightGadget.Settings["BlogUri"] + _statsUrl).Uri, "__blank");
        }

        private void btnManageComments_MouseLeftButtonClick(object sender, MouseButtonEventArgs e)
        {
            HtmlPage.Window.Navigate(new UriBuilder(SilverlightGadget.Settings["BlogUri"] + _manageComments).Uri, "__blank");
        }

        private void btnReadBlog_MouseLeftButtonClick(object sender, MouseButtonEventArgs e)
        {
            HtmlPage.Window.Navigate(new UriBuilder(SilverlightGadget.Settings["BlogUri"]).Uri, "__blank");
        }
        
        private void _timerUpdateStats_Tick(object sender, EventArgs e)
        {
            // Timer ticks ask for an incremental fetch; the ReloadAllData getter still turns it
            // into a full reload if the date changed or the chart is empty.
            this.ReloadAllData = false;
            GetStatistics();
        }

        private void GetStatistics()
        {
            try
            {
                if (SilverlightGadget.Settings.AreValid())
                {
                    // An incremental fetch requests a single day ending today; a full reload
                    // requests the configured Days count, default "30".
                    string days = "1";

                    if (this.ReloadAllData)
                    {
                        days = SilverlightGadget.Settings["Days"];
                    }

                    // Period is lowercased for the query, so the stored "Day" is sent as "day".
                    string uri = "http://stats.wordpress.com/csv.php?api_key={0}&blog_uri={1}&days={2}&end={3}&period={4}";
                    
                    StringBuilder sb = new StringBuilder(string.Format(uri, 
                        SilverlightGadget.Settings["BlogAPIKey"], 
                        SilverlightGadget.Settings["BlogUri"], 
                        days, 
                        DateTime.Today.ToString("yyyy-MM-dd"), 
                        SilverlightGadget.Settings["Period"].ToLower()));

                    //added random value so we can prevent caching in IE
                    sb.Append("&random=" + _random.Next());

                    WebClient client = new WebClient();
                    client.DownloadStringCompleted += new DownloadStringCompletedEventHandler(client_DownloadStringCompleted);
                    // Work continues in client_DownloadStringCompleted; a new WebClient and
                    // handler are created per request.
                    client.DownloadStringAsync(new Uri(sb.ToString()));
                }
                else
                {
                    lblLastUpdated.Content = "Configuration required";
                }
            }
            catch(Exception ex)
            {
                // Only exceptions thrown while building or starting the request land here;
                // download failures surface in the completion handler.
                MessageBox.Show(string.Format(_errorMsg, ex.GetType().ToString()), _errorTitle, MessageBoxButton.OK);
                lblLastUpdated.Content = "Error!";
            }
        }

        void client_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            try
            {
                // ReloadAllData is evaluated again here rather than remembered from the request,
                // so both must see the same state.
                if (this.ReloadAllData)
                {
                    _chart.Series.Clear();
                }

                // The service reports problems as a plain-text body starting with "Error"; only
                // its first line is shown, e.g. "Error: bad key\nmore" shows "Error: bad key".
                if (e.Result.StartsWith("Error"))
                {
                    _chart.Series.Clear();
                    string error = e.Result;
                    int newLineLocation = e.Result.IndexOf('\n');

                    if (newLineLocation != -1)
                    {
                        error = e.Result.Substring(0, newLineLocation);
                    }

                    MessageBox.Show(error, "Error", MessageBoxButton.OK);
                    lblLastUpdated.Content = "Configuration required";
                    return;
                }

                DataSeries series = new DataSeries();
                series.RenderAs = RenderAs.Column;

                if (SilverlightGadget.Settings["ChartType"].Equals("Line"))
                {
                    series.RenderAs = RenderAs.Line;
                }

                // Quotes are stripped before splitting, so a quoted field containing a comma is
                // split into several fields.
                string results = e.Result.Replace("\"",string.Empty);
                string[] lines = results.Split('\n');

                //skip first line since it is the header line
                for (int i = 1; i < lines.Length; i++)
                {
                    string line = lines[i];
                    string[] recordItems = line.Split(',');

                    // Skips rows with fewer than two fields, such as the empty string after a
                    // trailing newline.
                    if (recordItems.Length < 2)
                        continue;                    

                    string axisLabel;
                    string tooltip;

                    if (SilverlightGadget.Settings["Period"].Equals("Day"))
                    {
                        DateTime date = DateTime.Parse(recordItems[0]);
                        axisLabel = date.ToString("M/dd");
                        tooltip = date.ToString("dddd, MMMM dd, yyyy");

                        // Rows dated after today end the loop, so no later rows are plotted.
                        if (date > DateTime.Today)
                            break;
                    }
                    else if (SilverlightGadget.Settings["Period"].Equals("Month"))
                    {
                        // A month field such as "2009-03" becomes 2009-03-01; the quoted
                        // apostrophe in the format gives labels like "Mar '09".
                        DateTime month = DateTime.Parse(recordItems[0] + "-01");
                        axisLabel = month.ToString("MMM \"'\"yy");
                        tooltip = month.ToString("MMMM yyyy");
                    }
                    else
                    {
                        // Takes the two characters at index 5 and 6 of the first field; for
                        // "2009-03-02" that is "03".
                        axisLabel = recordItems[0].Substring(5, 2);
                        tooltip = "Week " + axisLabel;
                    }

                    int dataValue;

                    // Rows whose second field is not an integer are dropped without a point.
                    if (int.TryParse(recordItems[1], out dataValue))
                    {
                        Color dataPointColor = Color.FromArgb(255, 98, 140, 179);
                        DataPoint dataPoint = new DataPoint();

                        dataPoint.MarkerBorderColor = new SolidColorBrush(dataPointColor);
                        dataPoint.MarkerColor = new SolidColorBrush(dataPointColor);
                        dataPoint.MarkerType = MarkerTypes.Circle;
                        dataPoint.Color = new SolidColorBrush(dataPointColor);
                        dataPoint.AxisXLabel = axisLabel;
                        dataPoint.YValue = dataValue;

                        string toolTipText = tooltip + Environment.NewLine + "Views: " + dataValue;

                        //check to see if to display post information
                        if (bool.Parse(SilverlightGadget.Settings["IncludePublishedPosts"]))
                        {
                            StringBuilder postContent = new StringBuilder();
                            
                            // Fields from index 2 onward are listed one per line under
                            // "Published:"; the trailing carriage return is trimmed, and nothing
                            // is added when there are no such fields.
                            for (int j = 2; j < recordItems.Length; j++)
                            {
                                postContent.Append(recordItems[j] + "\r");
                            }

                            toolTipText = toolTipText + (postContent.Length <= 0 ? string.Empty : "\rPublished:\r" + postContent.ToString().TrimEnd('\r'));
                        }

                        dataPoint.ToolTipText = toolTipText;

                        // In incremental mode each parsed row overwrites the value and tooltip of
                        // the last existing point instead of adding one, so the last row processed
                        // wins.
                        if (this.ReloadAllData)
                        {
                            series.DataPoints.Add(dataPoint);
                        }
                        else
                        {
                            //update current data points yValue
                            _chart.Series[0].DataPoints[_chart.Series[0].DataPoints.Count - 1].YValue = dataValue;
                            _chart.Series[0].DataPoints[_chart.Series[0].DataPoints.Count - 1].ToolTipText = toolTipText;
                        }
                    }
                }

                if (this.ReloadAllData)
                {
                    _chart.Series.Add(series);

                    // These handlers highlight a point on hover and restore its base colour when
                    // the mouse leaves; they are subscribed once, on the new series.
                    _chart.Series[0].MouseEnter += new EventHandler<MouseEventArgs>(ChartSeries_MouseEnter);
                    _chart.Series[0].MouseLeave += new EventHandler<MouseEventArgs>(ChartSeries_MouseLeave);
                }

                // Success resets the failure counter, so a later single failure stays silent
                // again.
                lblLastUpdated.Content = "Last updated at " + DateTime.Now.ToLongTimeString();
                _lastUpdate = DateTime.Now;
                _noInternetConnectionErrorCount = 0;
            }
            catch (TargetInvocationException)
            {
                _noInternetConnectionErrorCount++;

                // The first failure is ignored; the second in a row shows the message and resets
                // the count, so it appears on every second consecutive failure.
                if (_noInternetConnectionErrorCount > 1)
                {
                    MessageBox.Show(_noInternetErrorMsg, _noInternetErrorTitle, MessageBoxButton.OK);
                    _noInternetConnectionErrorCount = 0;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(_errorMsg, ex.GetType().ToString()), _errorTitle, MessageBoxButton.OK);
                lblLastUpdated.Content = "Error!";
            }
        }

        /// <summary>
        /// Restores the same base colour the points are created with.
        /// </summary>
        void ChartSeries_MouseLeave(object sender, MouseEventArgs e)
        {
            DataPoint dataPoint = sender as DataPoint;

            if (dataPoint != null)
            {
                Color dataPointColor = Color.FromArgb(255, 98, 140, 179);
                dataPoint.Color = new SolidColorBrush(dataPointColor);
            }
        }

        void ChartSeries_MouseEnter(object sender, MouseEventArgs e)
        {
            DataPoint dataPoint = sender as DataPoint;

            if (dataPoint != null)
            {
                // Orange highlight colour while the mouse is over a point.
                Color dataPointColor = Color.FromArgb(255, 255, 174, 0);
                dataPoint.Color = new SolidColorBrush(dataPointColor);
            }
        }

        void evHelper_Dock(object sender, EventArgs e)
        {
            // Reapplies the control's declared size when the gadget is docked.
            SilverlightGadget.SetGadgetSize(this.Width, this.Height);
        }

        public void evHelper_ShowSettings(object sender, EventArgs e)
        {
            // Stops the timer so no fetch runs while the user edits settings.
            _timerUpdateStats.Stop();
        }

        void evHelper_SettingsClosing(object sender, SettingsClosingEventArgs e)
        {
        }

        void evHelper_SettingsClosed(object sender, SettingsClosingEventArgs e)
        {
            // Restarts the timer on every close, picking up a changed UpdateFrequency; it stays
            // stopped if the settings are invalid.
            StartTimer();

            // Only a save forces a full reload, because Days, Period or ChartType may have
            // changed.
            if (e.Action == CloseAction.Saved)
            {
                this.ReloadAllData = true;
                GetStatistics();
            }
        }

        private void StartTimer()
        {
            if (SilverlightGadget.Settings.AreValid())
            {
                // Builds an hours/minutes/seconds span, so the setting counts minutes; int.Parse
                // throws if the value is not a number.
                _timerUpdateStats.Interval = new TimeSpan(0, int.Parse(SilverlightGadget.Settings["UpdateFrequency"]), 0);
                _timerUpdateStats.Start();
            }
        }

        void evHelper_VisibilityChanged(object sender, EventArgs e)
        {
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The gadget host is resized to follow the control only while docked.
            if (SilverlightGadget.Docked)
            {
                SilverlightGadget.SetGadgetSize(e.NewSize.Width, e.NewSize.Height);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

        }

        #endregion

        private void btnRefresh_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The refresh button asks for an incremental update, which ReloadAllData may still
            // widen into a full reload.
            this.ReloadAllData = false;
            GetStatistics();
        }
    }
}
