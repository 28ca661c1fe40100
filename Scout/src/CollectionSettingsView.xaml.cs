/*
 * Shows the stored scout settings in a WPF dialog and writes the edited values back to the
 * settings object when OK is clicked. The constructor takes the settings from
 * StaticTouch.GlobalMethods.GConfig and fills the controls through DisplaySettings, which
 * OnRestoreClick also uses to show defaults. Tb_TextChanged puts the stored value back into any
 * numeric box whose text is not an acceptable whole number, so OnSaveClick can parse those boxes
 * directly. OnSaveClick first checks or creates the report folder, using CheckFolderWriteAccess
 * for an existing one. Only when that succeeds are the other controls copied into the settings and
 * the dialog closed with a true result.
 */
namespace Scout
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;

    /// <summary>
    /// Interaction logic for CollectionSettingsView.xaml
    /// </summary>
    public sealed partial class CollectionSettingsView : System.Windows.Window
    {
        /// <summary>
        /// Instance variable for customized scout settings
        /// </summary>
        private ScoutSetting cxs = null;

        /// <summary>
        /// Initializes a new instance of the CollectionSettingsView class
        /// </summary>
        public CollectionSettingsView()
        {
            this.InitializeComponent();
            // cxs is read by every later handler: DisplaySettings fills controls from it,
            // Tb_TextChanged falls back to its values and OnSaveClick writes into it, so it must
            // be set before DisplaySettings runs.
            this.cxs = StaticTouch.GlobalMethods.GConfig;
            this.DisplaySettings();
        }

        /// <summary>
        /// Adds items to the controls to display the stored settings
        /// </summary>
        public void DisplaySettings()
        {
            this.chbUpdate.IsChecked = this.cxs.CheckNewUpdate;
            this.tbFolder.Text = this.cxs.StrSavePath;

            // Both radio buttons mirror one flag: all events when CaptureEventLastDays is false,
            // only the last NumberLastDays days when true; the days box is editable only in the
            // latter case.
            this.rbAll.IsChecked = !this.cxs.CaptureEventLastDays;
            this.rbDays.IsChecked = this.cxs.CaptureEventLastDays;
            this.tbDays.Text = this.cxs.NumberLastDays.ToString(System.Globalization.CultureInfo.InvariantCulture);
            this.tbDays.IsEnabled = this.rbDays.IsChecked == true;

            this.tbMachines.Text = this.cxs.MaxServer.ToString(System.Globalization.CultureInfo.InvariantCulture);
            this.tbVDAs.Text = this.cxs.MaxVda.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The VDA limit is editable only when the run type's name begins with "XD", compared
            // ordinally; for other run types the box is disabled but still shows MaxVda, and
            // OnSaveClick still saves it.
            this.tbVDAs.IsEnabled = StaticTouch.Runtype.ToString().StartsWith("XD", StringComparison.Ordinal);

            this.chbApp.IsChecked = this.cxs.ApplicationLog;
            this.chbSys.IsChecked = this.cxs.SystemLog;
            this.chbSec.IsChecked = this.cxs.SecurityLog;
            this.tbCDFSize.Text = this.cxs.CdfLogSize.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // Checks the CDF radio button whose Tag string equals the stored mode with surrounding
            // spaces trimmed; a mode matching no Tag leaves every button as it was. Only children
            // whose exact type is RadioButton are compared.
            foreach (Control item in this.spRadioButtons.Children)
            {
                if (item.GetType() == typeof(System.Windows.Controls.RadioButton))
                {
                    RadioButton rb = (RadioButton)item;
                    if (rb.Tag.ToString() == this.cxs.CdfMode.Trim())
                    {
                        rb.IsChecked = true;
                    }
                }
            }

            // The note's current text serves as a composite format string: any {0} becomes
            // CdfLogsizelimt and any {1} becomes CdfMaxSeqtracefiles, formatted with the invariant
            // culture.
            TextRange range = new TextRange(this.tbCDFNote.ContentStart, this.tbCDFNote.ContentEnd);
            this.tbCDFNote.Text = string.Format(CultureInfo.InvariantCulture, range.Text, this.cxs.CdfLogsizelimt, this.cxs.CdfMaxSeqtracefiles); 

            // display if it is proxy typesetting in my computer
            switch (this.cxs.ProxyType)
            {
                // A ProxyType other than these three cases leaves all three proxy radio buttons as
                // they were.
                case ProxyType.NoProxy:
                    this.rbNoProxy.IsChecked = true;
                    break;
                case ProxyType.IeSetting:
                    this.rbIESetting.IsChecked = true;
                    break;
                case ProxyType.UserSetting:
                    this.rbUserSetting.IsChecked = true;
                    break;
            }

            // display what proxy setting is inputed by myself
            if (this.cxs.ProxyServer != null)
            {
                // Only the host and port of the stored Uri are shown; OnSaveClick later rebuilds
                // the Uri from these two boxes with an http scheme.
                this.tbProxyAddress.Text = this.cxs.ProxyServer.Host;
                this.tbProxyPort.Text = this.cxs.ProxyServer.Port.ToString();
            }
        }

        /// <summary>
        /// Checks write access to the current folder
        /// </summary>
        /// <param name="path">folder path</param>
        /// <returns>result of folder right check</returns>
        private bool CheckFolderWriteAccess(string path)
        {
            Logger.Info(MethodBase.GetCurrentMethod().Name, "Enter");
            bool bln = true;
            try
            {
                // Tests writing by creating tmp.txt in the folder with a one-byte buffer and
                // DeleteOnClose; the empty using block closes the stream at once, which deletes
                // the file. Only IOException becomes false here; an UnauthorizedAccessException
                // passes up to OnSaveClick, which catches it.
                using (FileStream fs = File.Create(Path.Combine(path, "tmp.txt"), 1, FileOptions.DeleteOnClose))
                {
                }
            }
            catch (IOException exp)
            {
                Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception: " + exp.Message);
                bln = false;
            }

            Logger.Info(MethodBase.GetCurrentMethod().Name, "exit");
            return bln;
        }

        /// <summary>
        /// On save clicking event
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">event args</param>
        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            Logger.Info(MethodBase.GetCurrentMethod().Name, "Enter");
            // Leaves the folder with exactly one trailing backslash: "C:\Reports\\" and
            // "C:\Reports" both become "C:\Reports\".
            string strDir = this.tbFolder.Text.TrimEnd('\\') + '\\';
            // strDefaultPath stays null unless the folder exists or was created and passed the
            // write check; the code after the catch blocks uses it as the success flag.
            string strDefaultPath = null;
            DirectoryInfo di;

            try
            {
                di = new DirectoryInfo(strDir);
                if (di != null)
                {
                    if (!di.Exists)
                    {
                        // A missing folder is created but not tested for writing; a failed
                        // creation surfaces as one of the exceptions caught below.
                        di.Create();
                        di.Attributes = FileAttributes.Normal;
                    }
                    else
                    {
                        if (!this.CheckFolderWriteAccess(strDir))
                        {
                            Logger.Info(MethodBase.GetCurrentMethod().Name, "Attributes 4 = " + di.Attributes.ToString());
                            throw new IOException(Properties.Resources.CollectionSettingsView_InvalidReportFolder);
                        }
                    }

                    // On success the box shows the full form of the path that DirectoryInfo
                    // resolved, and strDefaultPath records the success.
                    this.tbFolder.Text = strDefaultPath = di.FullName;
                }
            }
            catch (ArgumentException exp)
            {
                // All four catch blocks show the same invalid-folder message and log the exception
                // text; ArgumentException covers text that DirectoryInfo rejects as a path.
                System.Windows.MessageBox.Show(Properties.Resources.CollectionSettingsView_InvalidReportFolder, Properties.Resources.ObrotroScout, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                Logger.Info("OnSaveClick", "Exception: " + exp.Message);
            }
            catch (IOException exp)
            {
                System.Windows.MessageBox.Show(Properties.Resources.CollectionSettingsView_InvalidReportFolder, Properties.Resources.ObrotroScout, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                Logger.Info("OnSaveClick", "Exception: " + exp.Message);
            }
            catch (NullReferenceException exp)
            {
                System.Windows.MessageBox.Show(Properties.Resources.CollectionSettingsView_InvalidReportFolder, Properties.Resources.ObrotroScout, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                Logger.Info("OnSaveClick", "Exception: " + exp.Message);
            }
            catch (UnauthorizedAccessException exp)
            {
                System.Windows.MessageBox.Show(Properties.Resources.CollectionSettingsView_InvalidReportFolder, Properties.Resources.ObrotroScout, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);

                Logger.Info("OnSaveClick", "Exception: " + exp.Message);
            }

            // After a failed folder check nothing else is saved: the folder box and StrSavePath
            // fall back to StaticTouch.DirReport and the dialog stays open, so OK can be pressed
            // again.
            if (strDefaultPath == null)
            {
                // if succeed then update the interface.
                this.cxs.StrSavePath = this.tbFolder.Text = strDefaultPath = StaticTouch.DirReport;
            }
            else
            {
                this.cxs.StrSavePath = this.tbFolder.Text;
                this.cxs.CheckNewUpdate = (bool)this.chbUpdate.IsChecked;
                this.cxs.CaptureEventLastDays = this.rbDays.IsChecked == true;
                // These parses rely on Tb_TextChanged having reverted any text that is not a plain
                // positive whole number, such as "+5" or "007", so int.Parse only sees digits,
                // perhaps with surrounding spaces, which it accepts.
                this.cxs.NumberLastDays = int.Parse(this.tbDays.Text, CultureInfo.InvariantCulture);

                this.cxs.MaxServer = int.Parse(this.tbMachines.Text, CultureInfo.InvariantCulture);
                this.cxs.MaxVda = int.Parse(this.tbVDAs.Text, CultureInfo.InvariantCulture);

                this.cxs.ApplicationLog = (bool)this.chbApp.IsChecked;
                this.cxs.SystemLog = (bool)this.chbSys.IsChecked;
                this.cxs.SecurityLog = (bool)this.chbSec.IsChecked;
                this.cxs.CdfLogSize = int.Parse(this.tbCDFSize.Text, CultureInfo.InvariantCulture);

                // The CDF mode is taken from whichever radio button in spRadioButtons is checked.
                // Its Tag string is what is stored; with none checked the stored mode stays.
                RadioButton rbChanged = this.spRadioButtons.Children.OfType<RadioButton>().FirstOrDefault((RadioButton r) => r.IsChecked == true);
                this.cxs.CdfMode = rbChanged == null ? this.cxs.CdfMode : rbChanged.Tag.ToString();

                // save configration for proxy methods
                if ((bool)this.rbNoProxy.IsChecked)
                {
                    this.cxs.ProxyType = ProxyType.NoProxy;
                }
                else if ((bool)this.rbIESetting.IsChecked)
                {
                    this.cxs.ProxyType = ProxyType.IeSetting;
                }
                else 
                {
                    try
                    {
                        this.cxs.ProxyType = ProxyType.UserSetting;
                        this.cxs.ProxyServer = new Uri("http://" + this.tbProxyAddress.Text + ':' + this.tbProxyPort.Text);
                    }
                    catch (ArgumentNullException exp)
                    {
                        Logger.Info("OnSaveClick", "Exception: " + exp.Message);
                        this.cxs.ProxyType = ProxyType.NoProxy;
                    }
                    catch(UriFormatException exp)
                    {
                        Logger.Info("OnSaveClick", "Exception: " + exp.Message);
                        this.cxs.ProxyType = ProxyType.NoProxy;
                    }
                }

                // Setting DialogResult to true tells the code that opened the window with
                // ShowDialog that the settings were saved.
                this.DialogResult = true;

                this.Close();
                Logger.Info(MethodBase.GetCurrentMethod().Name, "Exit");
            }
        }

        /// <summary>
        /// On restore default click event
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">event argument</param>
        private void OnRestoreClick(object sender, RoutedEventArgs e)
        {
            // The defaults are those a new ScoutSetting starts with. DisplaySettings shows them
            // while they stand in for the stored settings; GConfig changes only when OK saves the
            // controls. A new ScoutSetting has no proxy server, so its boxes are emptied first.
            ScoutSetting stored = this.cxs;
            this.cxs = new ScoutSetting();
            this.tbProxyAddress.Text = string.Empty;
            this.tbProxyPort.Text = string.Empty;
            this.DisplaySettings();
            // With the stored object back, Tb_TextChanged reverts bad input to the stored values
            // rather than the defaults, and a later OK writes the shown defaults into the stored
            // object.
            this.cxs = stored;
        }

        /// <summary>
        /// On radio button clicking event
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">event argument</param>
        private void OnRadioButtonClick(object sender, RoutedEventArgs e)
        {
            // The handler does nothing until both named controls are assigned; IsChecked is
            // nullable, so == true treats an indeterminate state as unchecked.
            if (this.tbDays != null && this.rbDays != null)
            {
                this.tbDays.IsEnabled = this.rbDays.IsChecked == true;
            }
        }

        /// <summary>
        /// On browse folder clicking event
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">event argument</param>
        private void OnBrowseClick(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog browseFolderDialog = new System.Windows.Forms.FolderBrowserDialog();
            // Browsing starts at My Computer, so a folder on any drive can be chosen.
            browseFolderDialog.RootFolder = System.Environment.SpecialFolder.MyComputer;

            // showdialog return OK is 1
            if (browseFolderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                Button button = (Button)sender;
                // Only btnBrowse fills tbFolder; a chosen path longer than the box's MaxLength is
                // ignored and the current text is kept.
                if (button == this.btnBrowse)
                {
                    // represent for the maxlength of directory information is 255
                    this.tbFolder.Text = browseFolderDialog.SelectedPath.Length <= this.tbFolder.MaxLength ? browseFolderDialog.SelectedPath : this.tbFolder.Text;
                }
            }
        }

        /// <summary>
        /// The number of VDA should not exceed 9999
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">event args</param>
        private void Tb_TextChanged(object sender, TextChangedEventArgs e)
        {
            // A box is accepted only if its trimmed text is exactly the decimal form of the parsed
            // int. This rejects letters, signs, leading zeros and values beyond Int32 range, since
            // TryParse then yields 0 and "0" differs from the text. Rejected text is replaced by
            // the stored value from cxs.
            TextBox tb = (TextBox)sender;
            int i = 0;
            Int32.TryParse(tb.Text.Trim(), out i);

            if (tb == this.tbDays)
            {
                // Days must be at least 1, so "0" reverts to NumberLastDays.
                if (i.ToString(CultureInfo.InvariantCulture) != tb.Text.Trim() || i < 1)
                {
                    tb.Text = this.cxs.NumberLastDays.ToString(CultureInfo.InvariantCulture);
                }
            }
            else if (tb == this.tbVDAs)
            {
                // VDA counts must lie between 1 and 9999; "10000" reverts to MaxVda.
                if (i.ToString(CultureInfo.InvariantCulture) != tb.Text.Trim() || i <= 0 || i > 9999)
                {
                    tb.Text = this.cxs.MaxVda.ToString(CultureInfo.InvariantCulture);
                }
            }
            else if (tb == this.tbCDFSize)
            {
                // A zero or negative size reverts to the stored CdfLogSize.
                if (i.ToString(CultureInfo.InvariantCulture) != tb.Text.Trim() || i <= 0)
                {
                    tb.Text = this.cxs.CdfLogSize.ToString(CultureInfo.InvariantCulture);
                }
                else if (i > this.cxs.CdfLogsizelimt)
                {
                    // A size above CdfLogsizelimt is clamped to that limit rather than reverted:
                    // with a limit of 500, "800" becomes "500".
                    tb.Text = this.cxs.CdfLogsizelimt.ToString(CultureInfo.InvariantCulture);
                }
            }
            else if (tb == this.tbMachines)
            {
                // Server counts need only be positive and have no upper bound; both text that is
                // not a canonical number and a value of zero or less revert to MaxServer.
                if (i.ToString(CultureInfo.InvariantCulture) != tb.Text.Trim())
                {
                    tb.Text = this.cxs.MaxServer.ToString(CultureInfo.InvariantCulture);
                }
                else if (!(i > 0))
                {
                    tb.Text = this.cxs.MaxServer.ToString(CultureInfo.InvariantCulture);
                }
            }
        }
    }
}
