/*
 * Warns before an upload and lets the user go on or stop. The title joins a localized "upload to"
 * text with the configured site URL. Continue saves whether to hide this warning next time, then
 * closes with true. Cancel closes with false.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Scout
{
    /// <summary>
    /// Interaction logic for UploadWarning.xaml
    /// </summary>
    public sealed partial class UploadWarning : Window
    {
        /// <summary>
        /// Initializes a new instance of the UploadWarning class
        /// </summary>
        public UploadWarning()
        {
            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name,  "Enter");
            InitializeComponent();
            this.Title = string.Format(CultureInfo.InvariantCulture, "{0} {1}", ScoutResource.GetResourceString("lsUploadTo"), StaticTouch.GlobalMethods.GConfig.TaasSiteUrl);
        }

        private void Hyperlink_RequestNavigate(object sender, RoutedEventArgs e)
        {
            System.Windows.Documents.Hyperlink link = (System.Windows.Documents.Hyperlink)sender;
            string navigateUri = link.NavigateUri.ToString();
            UIHelpers.LaunchBrowserUriDisplay(navigateUri);
            // Marking the event handled stops it from being routed any further once the browser
            // has been launched.
            e.Handled = true;
        }
        private void ButtonContinue_Click(object sender, RoutedEventArgs e)
        {
            StaticTouch.GlobalMethods.GConfig.NoShowUploadWarning = chkNoShow.IsChecked.Value;
            // The flag is set before saving so that the saved options include the user's choice.
            StaticTouch.GlobalMethods.SaveOptionXml();
            // For a window opened with ShowDialog, setting DialogResult closes it and returns this
            // value to the caller.
            this.DialogResult = true;
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
    
}
