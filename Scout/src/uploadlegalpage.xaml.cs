/*
 * Shows the legal terms as a dialog before an upload to the configured site, and reports agreement
 * through DialogResult. The given HTML must be well-formed XML made of a head element followed by
 * a body element. ProcessHTML splits it into title text and body markup, and SetLegalText rebuilds
 * a page from these for the hosted WinForms browser. Web links in that page open outside the
 * dialog, and once content is rendered a gradient brush is set on the window's background panel.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Windows;
using System.Xml;
using Scout.Properties;

namespace Scout
{
    /// <summary>
    /// Interaction logic for UploadLegalPage.xaml
    /// </summary>
    public sealed partial class UploadLegalPage
    {
        #region Constructor
        public UploadLegalPage(string html)
        {
            Logger.Info(MethodInfo.GetCurrentMethod().Name, "Enter");
            InitializeComponent();
            // The UploadTo resource is the format, with the site URL as {0}.
            Title = string.Format(CultureInfo.InvariantCulture, Scout.Properties.Resources.UploadTo, new object[] { StaticTouch.GlobalMethods.GConfig.TaasSiteUrl });
            SetLegalText(html);
        }

        #endregion
        #region methods

        public void SetLegalText(string html)
        {
            string headText = string.Empty;
            string bodyText = string.Empty;
            // Throws XmlException from LoadXml when the HTML is not well-formed XML.
            this.ProcessHTML(html, ref headText, ref bodyText);
            // The styled body tag is added after the text has been parsed, so it is never part of
            // the XML check above; it opens the body, whose parsed text follows it.
            html = "<html><head><title>" + System.Net.WebUtility.HtmlEncode(headText) + "</title></head><body scroll=\"no\" style=\"text-align:justify;margin-left:15px;margin-right:15px\">" + bodyText + "</html>";
            FormWeb.DocumentText = html;
        }

        protected override void OnContentRendered(EventArgs e)
        {
            //Set Gradient to background of the window
            if (System.Windows.Media.VisualTreeHelper.GetChildrenCount(this) > 0)
            {
                // Follows the first child four levels down the window's visual tree; if the
                // element there is not a Panel, the cast gives null and no brush is applied.
                var WindowArea = System.Windows.Media.VisualTreeHelper.GetChild(System.Windows.Media.VisualTreeHelper.GetChild(System.Windows.Media.VisualTreeHelper.GetChild(System.Windows.Media.VisualTreeHelper.GetChild((this), 0), 0), 0), 0) as System.Windows.Controls.Panel;
                if (WindowArea != null) WindowArea.Background = StaticTouch.GlobalMethods.GetBackgroundBrush("VerticalGradient") as System.Windows.Media.LinearGradientBrush;
            }

            base.OnContentRendered(e);
        }

        private void ProcessHTML(string html, ref string headText, ref string bodyText)
        {
            // Wrapping the input in one root element lets a head and body that are siblings load
            // as a single XML document.
            string fullText = "<root>" + html + "</root>";

            XmlDocument fullXmlDocument = new XmlDocument();
            // A null resolver keeps LoadXml from fetching external DTDs or entities.
            fullXmlDocument.XmlResolver = null;
            fullXmlDocument.LoadXml(fullText);
            // The first child is taken as the head whatever its name; for
            // "<head>Terms</head><body><p>x</p></body>", headText becomes "Terms" and bodyText
            // becomes "<body><p>x</p></body>".
            XmlNode headNode = fullXmlDocument.ChildNodes[0].ChildNodes[0];
            headText = headNode.InnerText;
            fullXmlDocument.ChildNodes[0].RemoveChild(headNode);
            // With the head removed, the body is now the first child.
            XmlNode bodyNode = fullXmlDocument.ChildNodes[0].ChildNodes[0];
            bodyText = bodyNode.OuterXml;
        }

        #endregion
        #region Events

        private void Agree_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window, and ShowDialog returns this value.
            DialogResult = true;
        }

        private void Disagree_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void FormWeb_Navigating(object sender, System.Windows.Forms.WebBrowserNavigatingEventArgs e)
        {
            if (e.Url != null)
            {
                string url = e.Url.ToString();
                // Any URL that begins with "http", in any case (so https too), is cancelled here
                // and passed to Process.Start for the system's default handler; other URLs, such
                // as the about:blank load used for DocumentText, go ahead in the browser.
                if (url.StartsWith("HTTP", StringComparison.OrdinalIgnoreCase))
                {
                    e.Cancel = true;

                    try
                    {
                        System.Diagnostics.Process.Start(e.Url.ToString());
                    }
                    catch (InvalidOperationException ioe)
                    {
                        // Only InvalidOperationException is caught and logged; any other exception
                        // from Process.Start propagates.
                        Logger.Info(MethodInfo.GetCurrentMethod().Name, "Exception: "+ioe.Message);
                    }
                }

            }
        }
        #endregion
    }
}
