/*
 * Switches the application's global service addresses from a WPF window of radio buttons, with all
 * changes written into the shared StaticTouch.GlobalMethods.GConfig object. One Checked handler
 * reads the group name of the radio that raised the event. A choice in the "TaasURL" group
 * replaces the site URL with the radio's text. A choice in the "AutoupdateURL" group moves the
 * link and package URLs onto the chosen base address while keeping their file names.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Scout
{
    /// <summary>
    /// Interaction logic for HidenFeatures.xaml
    /// </summary>
    public sealed partial class HidenFeatures
    {
        #region Constructor
        public HidenFeatures()
        {
            Logger.Info(MethodInfo.GetCurrentMethod().Name, "Enter");
            InitializeComponent();
        }
        #endregion
        #region Methods

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Ignores Checked events raised before the window reports IsInitialized, such as those
            // from IsChecked values set in XAML while InitializeComponent runs.
            if (!IsInitialized) return;

            // OriginalSource is read so one handler on a container can receive routed Checked
            // events from any radio inside it; a source that is not a RadioButton yields null and
            // is ignored.
            var radio = e.OriginalSource as RadioButton;

            if (radio != null)
                switch (radio.GroupName)
                {
                    case "TaasURL":
                        tbTaasURL.Text = radio.Content.ToString();
                        // The radio's content text must be an absolute URI, or the Uri constructor
                        // throws UriFormatException.
                        StaticTouch.GlobalMethods.GConfig.TaasSiteUrl = new Uri(radio.Content.ToString());
                        Logger.Info(MethodInfo.GetCurrentMethod().Name, string.Format(CultureInfo.InvariantCulture, "{0} = {1}", new object[] { "StaticTouch.GlobalMethods.GConfig.taasSiteURL", StaticTouch.GlobalMethods.GConfig.TaasSiteUrl }));
                        break;
                    case "AutoupdateURL":
                        tbAutoupdateURL.Text = radio.Content.ToString();
                        // The file names are read before either URL is replaced, so a link URL
                        // ending in "link.xml" keeps that name, joined to the chosen base by
                        // Path.Combine.
                        string linkURLFileName = Path.GetFileName(StaticTouch.GlobalMethods.GConfig.LinkUrl.ToString());
                        string packageURLFileName = Path.GetFileName(StaticTouch.GlobalMethods.GConfig.PackageUrl.ToString());
                        StaticTouch.GlobalMethods.GConfig.LinkUrl = new Uri(Path.Combine(radio.Content.ToString(), linkURLFileName));
                        StaticTouch.GlobalMethods.GConfig.PackageUrl = new Uri(Path.Combine(radio.Content.ToString(), packageURLFileName));
                        Logger.Info(MethodInfo.GetCurrentMethod().Name, string.Format(CultureInfo.InvariantCulture, "{0} = {1}", new object[] { "StaticTouch.GlobalMethods.GConfig.LinkUrl", StaticTouch.GlobalMethods.GConfig.LinkUrl }));
                        Logger.Info(MethodInfo.GetCurrentMethod().Name, string.Format(CultureInfo.InvariantCulture, "{0} = {1}", new object[] { "StaticTouch.GlobalMethods.GConfig.packageURL", StaticTouch.GlobalMethods.GConfig.PackageUrl }));
                        break;
                }
        }

        #endregion
    }
}
