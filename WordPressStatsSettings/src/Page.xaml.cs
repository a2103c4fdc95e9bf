/*
 * Edits a gadget's settings for a WordPress stats view: the constructor copies stored string
 * values from SilverlightGadget.Settings into the form, and evHelper_SettingsClosing writes them
 * back only when the dialog closes with Ok. Period and ChartType are stored as words and mapped to
 * and from radio buttons, and the Period choice also renames the unit label beside the Days count.
 * The page reports its size to the gadget host at start-up and on every resize.
 */
using System;
using System.Windows.Controls;
using SilverlightGadgetUtilities;

namespace WordPressStatsSettings
{
    public partial class Page : UserControl
    {
        SilverlightGadgetEvents evHelper;

        public Page()
        {
            InitializeComponent();

            // Routes the host's settings-dialog events to this page, so saving happens through
            // evHelper_SettingsClosing rather than through any button on the form.
            evHelper = new SilverlightGadgetEvents("SilverlightGadgetEvents");
            evHelper.SettingsClosing += new EventHandler<SettingsClosingEventArgs>(evHelper_SettingsClosing);
            evHelper.SettingsClosed += new EventHandler<SettingsClosingEventArgs>(evHelper_SettingsClosed);

            // Reports the designed size once, and UserControl_SizeChanged reports any later size.
            SilverlightGadget.SetPageSize(Width, Height);

            //read setting from isolated storage
            txtBlogUri.Text = SilverlightGadget.Settings["BlogUri"];
            txtAPIKey.Text = SilverlightGadget.Settings["BlogAPIKey"];
            // int.Parse throws if the stored value is not a whole number, so the stored numbers
            // must round-trip as plain integers, as the save path writes them.
            numUpDownUpdateFrequency.Value = int.Parse(SilverlightGadget.Settings["UpdateFrequency"]);

            chkBxIncludePublishedPosts.IsChecked = bool.Parse(SilverlightGadget.Settings["IncludePublishedPosts"]);

            // Any Period other than Month or Week, including a missing one, selects Day, which
            // matches the "Day" default used when saving.
            switch (SilverlightGadget.Settings["Period"])
            {
                case "Month":
                    radBtnMonth.IsChecked = true;
                    break;

                case "Week":
                    radBtnWeek.IsChecked = true;
                    break;

                default:
                    radBtnDay.IsChecked = true;
                    break;
            }

            numUpDownDays.Value = int.Parse(SilverlightGadget.Settings["Days"]);

            // An unknown ChartType leaves both buttons unchecked, and the save path then writes
            // "Line", because it only tests the Column button; a stored "Bar" comes back as "Line"
            // after Ok.
            switch (SilverlightGadget.Settings["ChartType"])
            {
                case "Line":
                    radBtnLine.IsChecked = true;
                    break;

                case "Column":
                    radBtnColumn.IsChecked = true;
                    break;

                default:
                    break;
            }
        }

        void evHelper_SettingsClosed(object sender, SettingsClosingEventArgs e)
        {
        }

        private void UserControl_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            // Informs the gadget that the settings ui size has changed

            SilverlightGadget.SetPageSize(e.NewSize.Width, e.NewSize.Height);
        }

        /// <summary>
        /// Any action other than Ok leaves every stored value as it was.
        /// </summary>
        void evHelper_SettingsClosing(object sender, SettingsClosingEventArgs e)
        {
            //save setting to isolated storage
            if (e.Action == CloseAction.Ok)
            {
                SilverlightGadget.Settings["BlogUri"] = txtBlogUri.Text;
                SilverlightGadget.Settings["BlogAPIKey"] = txtAPIKey.Text;
                // The cast drops any fraction, so a control value of 2.7 is stored as "2".
                SilverlightGadget.Settings["UpdateFrequency"] = ((int)numUpDownUpdateFrequency.Value).ToString();
                SilverlightGadget.Settings["Days"] = ((int)numUpDownDays.Value).ToString();
                // Stored as "True" or "False", the forms bool.Parse reads back in the constructor.
                SilverlightGadget.Settings["IncludePublishedPosts"] = chkBxIncludePublishedPosts.IsChecked.Value.ToString();

                // Week is tested before Month, and Day is kept when neither is checked.
                string strPeriod = "Day";
                if (radBtnWeek.IsChecked == true)
                {
                    strPeriod = "Week";
                }
                else if (radBtnMonth.IsChecked == true)
                {
                    strPeriod = "Month";
                }

                SilverlightGadget.Settings["Period"] = strPeriod;

                string strChartType = "Line";
                if (radBtnColumn.IsChecked == true)
                {
                    strChartType = "Column";
                }

                SilverlightGadget.Settings["ChartType"] = strChartType;
            }
        }

        private void radBtnDay_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (lblDays != null)
            {
                // The label names the unit of the Days count, so a Days value of 3 reads as 3
                // day(s) here, or 3 week(s) with Week checked.
                lblDays.Content = "day(s)";
            }
        }

        private void radBtnWeek_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (lblDays != null)
            {
                lblDays.Content = "week(s)";
            }
        }

        private void radBtnMonth_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (lblDays != null)
            {
                lblDays.Content = "month(s)";
            }
        }

        private void linkBtnAPIKey_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Only a fully empty box is refused; the user is told and NavigateUri keeps whatever
            // value it had before.
            if (txtBlogUri.Text.Equals(string.Empty))
            {
                System.Windows.MessageBox.Show("Please enter your WordPress blog uri.", "WordPress Stats", System.Windows.MessageBoxButton.OK);
                return;
            }

            // navigate to the user profile admin panel to get the api key; UriBuilder assumes
            // http:// where the blog uri has no scheme
            linkBtnAPIKey.NavigateUri = new UriBuilder(txtBlogUri.Text + "/wp-admin/users.php?page=grofiles-user-settings").Uri;
        }
    }
}
