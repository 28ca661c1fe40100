/*
 * Lets the user pick a zip package, extracts it into a fresh temporary folder and displays its
 * contents as a tree with a data grid. OpenViewReport drives the flow: it clears the temp area,
 * unzips the package, checks for the three required files, then calls ViewReport and shows the
 * window. ViewReport builds a CXDataNode tree from the folder and loads DataConfig.Xml into the
 * shared xmlDataConfig before converting the tree into TreeViewItems. That order matters because
 * EnumCreateTreeNode reads xmlDataConfig to replace node text with resource strings. Selecting a
 * tree item puts the DataTable held in its Tag into the grid.
 */
using System; 
using System.IO; 
using System.Reflection; 
using System.Windows; 
using System.Windows.Controls; 
using System.Xml;

namespace Scout
{
    public sealed partial class ReportWindow : Window
    {
        /// <summary>
        /// Display-name configuration, filled by ViewReport and read by EnumCreateTreeNode for
        /// every node; one instance is reused across reports.
        /// </summary>
        XmlDocument xmlDataConfig = new XmlDocument();
        public ReportWindow()
        {
            InitializeComponent();
        }
        /// <summary>
        /// View the extracted file
        /// </summary>
        /// <param name="path">Folder path</param>
        public void ViewReport(string path)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(path);
            // The data tree is built before the config is loaded, so a failed load only affects
            // header text, not the tree itself.
            CXDataNode cxdNode = StaticTouch.GlobalMethods.EnumCreateTreeNode(path);
            try
            {
                // Load failures are logged and not rethrown, so the tree is still built and
                // headers fall back to each node's own text.
                xmlDataConfig.Load(Path.Combine(StaticTouch.DirSettings, "DataConfig.Xml"));
            }
            catch (NullReferenceException ex)
            {
                Logger.Info(MethodBase.GetCurrentMethod().Name,
                      "Exception: " + ex.Message);
            }
            catch (XmlException ex)
            {
                Logger.Info(MethodBase.GetCurrentMethod().Name,
                     "Exception: " + ex.Message);
            }
            catch (IOException ex)
            {
                Logger.Info(MethodBase.GetCurrentMethod().Name,
                     "Exception: " + ex.Message);
            }
            // The new root replaces whatever tree an earlier report left behind.
            TreeViewItem tvi = EnumCreateTreeNode(cxdNode);
            if (tvi != null)
            {
                ReportTreeView.Items.Clear();
                ReportTreeView.Items.Add(tvi);
            }
        }

        /// <summary>
        ///Creates the treenode using the CXDataNode Object
        /// </summary>
        /// <param name="cdn">CXDataNode Object</param>
        /// <returns>Created treenode</returns>
        public TreeViewItem EnumCreateTreeNode(CXDataNode cdn)
        {
            // Default header; it is kept unless the config and resources both supply a
            // replacement.
            string strHeader = cdn.Text;
            try
            {
                // For cdn.Text "Services" the query is //p[@Text='Services'], matching the first p
                // element anywhere in the document with that attribute.
                XmlNode myXmlNode = xmlDataConfig.SelectSingleNode("//p[@Text='" + cdn.Text + "']");
                if (myXmlNode != null)
                {
                    XmlAttribute xa = myXmlNode.Attributes["DisplayText"];
                    if (xa != null)
                    {
                        string resID = xa.Value;
                        Type type = typeof(Properties.Resources);
                        // The DisplayText value names a public static property on the Resources
                        // class, read by reflection; an unknown name leaves the default header.
                        PropertyInfo prop = type.GetProperty(resID, BindingFlags.Public | BindingFlags.Static);
                        if (prop != null)
                        {
                            strHeader = prop.GetValue(null, null) as string;
                        }
                    }
                }
            }
            catch (System.Xml.XPath.XPathException ex)
            {
                Logger.Info(MethodBase.GetCurrentMethod().Name,
                     "Exception: " + ex.Message);
            }

            TreeViewItem tvi = new TreeViewItem();

            tvi.Header = strHeader;
            // The node's table rides along in Tag so the selection handler can show it without
            // another lookup.
            tvi.Tag = cdn.CxdnTable;
            // Children are converted depth-first by recursion, each with its own header lookup.
            foreach (CXDataNode child in cdn.Nodes)
            {
                TreeViewItem newChild = EnumCreateTreeNode(child);
                tvi.Items.Add(newChild);
            }
            return tvi;
        }

        /// <summary>
        /// Check whether is a valid package
        /// </summary>
        /// <param name="viewFolder">Viewer folder</param>
        /// <param name="isAnyLevel">Extraction level</param>
        /// <returns>Is valid package or not</returns>
        public bool IsPackageValid(string viewFolder, bool isAnyLevel)
        {
            string fileManifestFilePath = Path.Combine(viewFolder, "Manifest.xml");
            string filePrecesingFilePath = Path.Combine(viewFolder, "Packinglist.csv");
            string fileLogFilePath = Path.Combine(viewFolder, "Scout.log");

            // True only when all three files sit directly in viewFolder; subfolders are not
            // searched.
            return (File.Exists(fileManifestFilePath) &&
                    File.Exists(filePrecesingFilePath) &&
                    File.Exists(fileLogFilePath));
        }
        
        /// <summary>
        /// Select the folder to be viewed and displays the extracted contents from the zip file
        /// </summary>
        public void OpenViewReport()
        {
            Logger.Info(MethodBase.GetCurrentMethod().Name,
                           "Enter");
            var ofd = new Microsoft.Win32.OpenFileDialog();
            try
            {
                // Creating the save folder first lets the dialog open there; if that fails, the
                // dialog opens at its default location.
                if (!Directory.Exists(StaticTouch.GlobalMethods.GConfig.StrSavePath))
                    Directory.CreateDirectory(StaticTouch.GlobalMethods.GConfig.StrSavePath);
                ofd.InitialDirectory = StaticTouch.GlobalMethods.GConfig.StrSavePath;
            }
            catch (IOException ex)
            {
                Logger.Info(MethodBase.GetCurrentMethod().Name,
                       "Exception: " + ex.Message);
            }
            ofd.Filter = Properties.Resources.ZipFileFilter;
            ofd.DefaultExt = ".zip";
            if (ofd.ShowDialog() == true)
            {
                string fileToBeLoaded = ofd.FileName;
                string fileName = Path.GetFileNameWithoutExtension(fileToBeLoaded);
                // Example: choosing C:\data\Report1.zip gives the folder Report1 inside
                // StaticTouch.DirViewTmp.
                string viewFolder = Path.Combine(StaticTouch.DirViewTmp, fileName);

                //If the temp folder exists  previously clean it.
                if (Directory.Exists(StaticTouch.DirViewTmp))
                    Directory.Delete(StaticTouch.DirViewTmp, true);
                try
                {
                    if (!Directory.Exists(viewFolder))
                        Directory.CreateDirectory(viewFolder);
                    StaticTouch.GlobalMethods.ShellUnzip(fileToBeLoaded, viewFolder);
                    // An invalid package stops here, so the window is neither filled nor shown.
                    if (!IsPackageValid(viewFolder, false))
                    {
                        MessageBox.Show(Properties.Resources.ReportWindow_DataCollectionInvalidText, Properties.Resources.ReportWindow_DataCollectionInvalid,
                                    MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    ViewReport(viewFolder);
                    // Shown only after the tree is in place.
                    Show();
                }
                catch (NullReferenceException ex)
                {
                    Logger.Info(MethodBase.GetCurrentMethod().Name,
                    "Exception: " + ex.Message);
                    MessageBox.Show(Properties.Resources.ReportWindow_ZipFileNotOpen, Properties.Resources.ObrotroScout, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Sets the width of the auto-generated columns
        /// </summary>
        /// <param name="sender">Object sender</param>
        /// <param name="e">event args</param>
        private void DgReport_AutoGeneratedColumns(object sender, EventArgs e)
        {
            foreach (System.Windows.Controls.DataGridColumn col in dgReport.Columns)
            {
                col.Width = new System.Windows.Controls.DataGridLength(20, System.Windows.Controls.DataGridLengthUnitType.Auto);
            }
        }

        /// <summary>
        /// Calculate the column widths when the size of the grid changes.
        /// </summary>
        /// <param name="sender">Object sender</param>
        /// <param name="e">event args</param>
        private void DgReport_LayoutUpdated(object sender, EventArgs e)
        {
            // LayoutUpdated fires after every layout pass, so column widths are recalculated
            // whenever the grid resizes.
            StaticTouch.GlobalMethods.SetDatagridColumnWidth(dgReport);
        }

        /// <summary>
        /// Event handler for the TreeView selection event
        /// </summary>
        /// <param name="sender">Source object</param>
        /// <param name="e">Event Arguments</param>
        private void ReportTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            TreeView tv = sender as TreeView;
            // Items without a DataTable in Tag leave the grid showing its previous content.
            TreeViewItem tvi = tv.SelectedItem as TreeViewItem;
            if (tvi != null)
            {
                var itemTag = tvi.Tag as System.Data.DataTable;
                if (itemTag != null)
                    dgReport.ItemsSource = itemTag.DefaultView;
            }
        }

        /// <summary>
        /// Event handler for Open Menu on the Viewer window.
        /// </summary>
        /// <param name="sender">Source object</param>
        /// <param name="e">Event Arguments</param>
        private void OnOpenClick(object sender, RoutedEventArgs e)
        {
            OpenViewReport();
        }

        /// <summary>
        /// Event handler for Exit Menu on the Viewer window.
        /// </summary>
        /// <param name="sender">Source object</param>
        /// <param name="e">Event Arguments</param>
        private void OnExitClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
