using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using TaasWebServiceClient;

namespace Scout
{
    /// <summary>
    /// The main window of ScoutPlus: the machines of the farm that
    /// ConsoleModeOperations.ConsoleLoadDataNodes discovers, and the buttons that open every job
    /// and dialog of the program. Errors of its handlers go to Cer.ShowReport.
    /// </summary>
    public sealed partial class ScoutMainWindow : Window
    {
        /// <summary>
        /// The root of the collection tree; null until the discovery has ended.
        /// </summary>
        private CXDataXenDesktop root = null;

        /// <summary>
        /// The running upload, which uploadTimer shows; null while none runs.
        /// </summary>
        private TaasUploadClient uploadClient = null;

        private DispatcherTimer uploadTimer = new DispatcherTimer();

        /// <summary>
        /// ScoutMainWindow
        /// </summary>
        public ScoutMainWindow()
        {
            Logger.Info(MethodBase.GetCurrentMethod().Name, "Enter");
            this.InitializeComponent();
            this.Title = StaticTouch.TitleString;
            this.btnHiddenFeatures.Visibility = StaticTouch.AllowHiddenFeature ? Visibility.Visible : Visibility.Collapsed;
            this.uploadTimer.Interval = TimeSpan.FromMilliseconds(500);
            this.uploadTimer.Tick += this.UploadTimer_Tick;
        }

        /// <summary>
        /// Ctrl+Shift+H allows the hidden features and shows their button.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.H && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                StaticTouch.AllowHiddenFeature = true;
                this.btnHiddenFeatures.Visibility = Visibility.Visible;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Logs an error of a handler and shows it.
        /// </summary>
        /// <param name="method">The handler</param>
        /// <param name="e">The error</param>
        private static void ReportError(string method, Exception e)
        {
            Logger.Info(method, "Exception: " + e.Message);
            Cer.ShowReport(e);
        }

        /// <summary>
        /// Disables the buttons and shows the wait cursor while a job runs.
        /// </summary>
        /// <param name="busy">true while the job runs</param>
        private void SetBusy(bool busy)
        {
            this.spButtons.IsEnabled = !busy;
            Mouse.OverrideCursor = busy ? Cursors.Wait : null;
        }

        #region Discovery

        /// <summary>
        /// Discovers the site on a background worker, as the CLI does.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.SetBusy(true);
            this.tbStatus.Text = Properties.Resources.MainWindow_Discovering;
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += this.DiscoveryWorker_DoWork;
            worker.RunWorkerCompleted += this.DiscoveryWorker_RunWorkerCompleted;
            worker.RunWorkerAsync();
        }

        private void DiscoveryWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = ConsoleModeOperations.ConsoleLoadDataNodes();
        }

        /// <summary>
        /// Lists the farm's machines; the buttons of the farm stay disabled when the discovery
        /// failed.
        /// </summary>
        private void DiscoveryWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.SetBusy(false);
            this.tbStatus.Text = string.Empty;
            if (e.Error != null)
            {
                ReportError(MethodBase.GetCurrentMethod().Name, e.Error);
                return;
            }
            this.root = (CXDataXenDesktop)e.Result;
            this.lvMachines.DataContext = new MachineViewModel(this.root.GetFarm());
            this.spFarmButtons.IsEnabled = true;
            this.tbStatus.Text = string.Format(CultureInfo.InvariantCulture, Properties.Resources.MainWindow_Discovered,
                StaticTouch.FarmName, this.root.GetFarm().VMNodeListAll.Count);
        }

        /// <summary>
        /// The machine buttons work on the selected machine.
        /// </summary>
        private void LvMachines_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            bool selected = this.lvMachines.SelectedItem != null;
            this.btnCdfModules.IsEnabled = selected;
            this.btnServiceLogging.IsEnabled = selected;
        }

        #endregion

        #region Collect and upload

        /// <summary>
        /// Collects the tree on a background worker; the status shows the item being collected.
        /// </summary>
        private void OnCollectClick(object sender, RoutedEventArgs e)
        {
            this.SetBusy(true);
            this.tbStatus.Text = Properties.Resources.MainWindow_Collecting;
            this.lvSummary.ItemsSource = null;
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += this.CollectWorker_DoWork;
            worker.ProgressChanged += this.CollectWorker_ProgressChanged;
            worker.RunWorkerCompleted += this.CollectWorker_RunWorkerCompleted;
            worker.RunWorkerAsync();
        }

        private void CollectWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = ConsoleModeOperations.CollectReport(this.root, (BackgroundWorker)sender);
        }

        private void CollectWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            this.tbStatus.Text = e.UserState as string;
        }

        /// <summary>
        /// Lists each collected item's DataCollectSummary and names the saved package.
        /// </summary>
        private void CollectWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.SetBusy(false);
            this.tbStatus.Text = string.Empty;
            if (e.Error != null)
            {
                ReportError(MethodBase.GetCurrentMethod().Name, e.Error);
                return;
            }
            this.lvSummary.ItemsSource = UiOperations.GetCollectSummaries(this.root);
            this.tbStatus.Text = string.Format(CultureInfo.InvariantCulture, Properties.Resources.MainWindow_Collected, (string)e.Result);
        }

        /// <summary>
        /// Uploads the last saved package: the upload warning (unless it is turned off), the
        /// sign-in, the upload terms when the user has not agreed to them, then the upload, which
        /// uploadTimer follows.
        /// </summary>
        private void OnUploadClick(object sender, RoutedEventArgs e)
        {
            Logger.Info(MethodBase.GetCurrentMethod().Name, "Enter");
            try
            {
                string package = UiOperations.GetLastPackage();
                if (package == null)
                {
                    MessageBox.Show(this, Properties.Resources.MainWindow_NoPackage, Properties.Resources.ObrotroScout, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                if (!StaticTouch.GlobalMethods.GConfig.NoShowUploadWarning)
                {
                    UploadWarning warning = new UploadWarning();
                    warning.Owner = this;
                    if (warning.ShowDialog() != true)
                    {
                        return;
                    }
                }

                SignInWindow signIn = new SignInWindow();
                signIn.Owner = this;
                if (signIn.ShowDialog() != true)
                {
                    return;
                }
                // A refused sign-in throws UploadException, which is shown below.
                TaasUserInfo user = UiOperations.SignIn(signIn.TaasInfo);

                int version;
                if (!ConsoleModeOperations.IsLegalAgreed(user, out version))
                {
                    UploadLegalPage legalPage = new UploadLegalPage(UiOperations.GetLegalHtml(user));
                    legalPage.Owner = this;
                    bool agreed = legalPage.ShowDialog() == true;
                    string msg;
                    user.SetLegalAgreed(agreed, version, "json", out msg);
                    Logger.Info(MethodBase.GetCurrentMethod().Name, "SetLegalAgreed: " + msg);
                    if (!agreed)
                    {
                        MessageBox.Show(this, Properties.Resources.MainWindow_TermsNotAgreed, Properties.Resources.ObrotroScout, MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                }

                this.uploadClient = UiOperations.StartUpload(user, signIn.TaasInfo, package);
                this.btnUpload.IsEnabled = false;
                this.uploadTimer.Start();
            }
            catch (Exception ex)
            {
                ReportError(MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Shows the upload's status and progress until it is uploaded or failed.
        /// </summary>
        private void UploadTimer_Tick(object sender, EventArgs e)
        {
            string status = this.uploadClient.GetStatus();
            this.pbUpload.Value = this.uploadClient.GetProgress();
            this.tbUploadStatus.Text = string.Format(CultureInfo.InvariantCulture, "{0} {1}", status, this.uploadClient.GetSpeed());
            if (this.uploadClient.IsError() || status == "Uploaded")
            {
                this.uploadTimer.Stop();
                string text = this.uploadClient.IsError()
                    ? string.Format(CultureInfo.InvariantCulture, Properties.Resources.MainWindow_UploadFailed, this.uploadClient.GetErrorMessage())
                    : string.Format(CultureInfo.InvariantCulture, Properties.Resources.MainWindow_Uploaded, Path.GetFileName(this.uploadClient.GetFileName()));
                Logger.Info(MethodBase.GetCurrentMethod().Name, text);
                this.uploadClient.Dispose();
                this.uploadClient = null;
                this.btnUpload.IsEnabled = true;
                MessageBox.Show(this, text, Properties.Resources.ObrotroScout, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// An upload that still runs when the window closes is stopped.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            this.uploadTimer.Stop();
            if (this.uploadClient != null)
            {
                this.uploadClient.Stop();
            }
        }

        #endregion

        #region CDF trace and service logging

        private void OnTraceStartClick(object sender, RoutedEventArgs e)
        {
            this.RecordTrace(ScoutStateType.ScoutStateTraceStart);
        }

        private void OnTraceStopClick(object sender, RoutedEventArgs e)
        {
            this.RecordTrace(ScoutStateType.ScoutStateTraceStop);
        }

        /// <summary>
        /// Starts or stops the CDF trace of every machine of the tree (CXDataFarm.Record); the
        /// stopped trace's files are packed by the next collection.
        /// </summary>
        /// <param name="state">ScoutStateTraceStart or ScoutStateTraceStop</param>
        private void RecordTrace(ScoutStateType state)
        {
            Logger.Info(MethodBase.GetCurrentMethod().Name, state.ToString());
            this.SetBusy(true);
            try
            {
                this.root.GetFarm().Record(state);
                StaticTouch.CdfTracing = state == ScoutStateType.ScoutStateTraceStart;
                this.btnTraceStart.IsEnabled = !StaticTouch.CdfTracing;
                this.btnTraceStop.IsEnabled = StaticTouch.CdfTracing;
                this.tbStatus.Text = StaticTouch.CdfTracing ? Properties.Resources.MainWindow_TraceStarted : Properties.Resources.MainWindow_TraceStopped;
            }
            catch (Exception ex)
            {
                ReportError(MethodBase.GetCurrentMethod().Name, ex);
            }
            finally
            {
                this.SetBusy(false);
            }
        }

        /// <summary>
        /// The CDF module selection of the selected machine. CdfSelWindow keeps it in the trace
        /// settings of the tree's machine of that name, which the next trace start uses.
        /// </summary>
        private void OnCdfModulesClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Machine machine = (Machine)this.lvMachines.SelectedItem;
                CdfSelWindow cdfSel = new CdfSelWindow(UiOperations.GetTreeMachine(this.root.GetFarm(), machine.Cdm),
                    Path.Combine(StaticTouch.DirSettings, "ModuleMap.xml"));
                cdfSel.Owner = this;
                cdfSel.ShowDialog();
            }
            catch (Exception ex)
            {
                ReportError(MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Lists the services of the selected machine whose logging can be switched, each with
        /// its logging read from the machine; the WinRM row is On while the WinRM service runs.
        /// </summary>
        private void OnServiceLoggingClick(object sender, RoutedEventArgs e)
        {
            this.SetBusy(true);
            try
            {
                Machine machine = (Machine)this.lvMachines.SelectedItem;
                List<MachineServicesConfiguration> services = new List<MachineServicesConfiguration>();
                foreach (MachineServiceInfo msci in ServiceLoggingConfigHelper.GetServiceLogConfigList(machine.Cdm))
                {
                    MachineServicesConfiguration rse = new MachineServicesConfiguration(msci, machine.Cdm);
                    ServiceLoggingConfigHelper.CheckServiceLogging(rse, true);
                    services.Add(rse);
                }
                foreach (MachineServiceInfo msci in ServiceLoggingConfigHelper.GetWinRMConfigList(machine.Cdm))
                {
                    MachineServicesConfiguration rse = new MachineServicesConfiguration(msci, machine.Cdm);
                    try
                    {
                        rse.IsButtonOn = ServiceLoggingConfigHelper.GetServiceStateRemote(rse, "WinRM") == "Running";
                    }
                    catch (Exception ex)
                    {
                        Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
                    }
                    services.Add(rse);
                }
                this.lvServices.ItemsSource = services;
                this.gbServices.Header = string.Format(CultureInfo.InvariantCulture, Properties.Resources.MainWindow_ServiceLoggingOf, machine.Fqdn);
            }
            catch (Exception ex)
            {
                ReportError(MethodBase.GetCurrentMethod().Name, ex);
            }
            finally
            {
                this.SetBusy(false);
            }
        }

        /// <summary>
        /// Turns the logging of a service on or off as its button now shows; when that fails the
        /// button goes back.
        /// </summary>
        private void ServiceToggle_Click(object sender, RoutedEventArgs e)
        {
            ToggleButton button = (ToggleButton)sender;
            MachineServicesConfiguration rse = (MachineServicesConfiguration)button.DataContext;
            bool isOn = button.IsChecked == true;
            this.SetBusy(true);
            try
            {
                ServiceLoggingConfigHelper.ChangeServiceAndLogging(rse, isOn);
                if (!rse.Status)
                {
                    rse.IsButtonOn = !isOn;
                    MessageBox.Show(this, string.Format(CultureInfo.InvariantCulture, Properties.Resources.MainWindow_ServiceChangeFailed, rse.Msci.DisplayName),
                        Properties.Resources.ObrotroScout, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                rse.IsButtonOn = !isOn;
                ReportError(MethodBase.GetCurrentMethod().Name, ex);
            }
            finally
            {
                this.SetBusy(false);
            }
        }

        #endregion

        #region Settings, report and hidden features

        /// <summary>
        /// The collection settings; they are written to the options file when the dialog saved
        /// them.
        /// </summary>
        private void OnSettingsClick(object sender, RoutedEventArgs e)
        {
            try
            {
                CollectionSettingsView settings = new CollectionSettingsView();
                settings.Owner = this;
                if (settings.ShowDialog() == true)
                {
                    StaticTouch.GlobalMethods.SaveOptionXml();
                }
            }
            catch (Exception ex)
            {
                ReportError(MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Opens a saved report package in the report viewer, which shows itself.
        /// </summary>
        private void OnViewReportClick(object sender, RoutedEventArgs e)
        {
            try
            {
                new ReportWindow().OpenViewReport();
            }
            catch (Exception ex)
            {
                ReportError(MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// The hidden features, which change the settings' addresses as soon as one is chosen.
        /// </summary>
        private void OnHiddenFeaturesClick(object sender, RoutedEventArgs e)
        {
            try
            {
                HidenFeatures hidden = new HidenFeatures();
                hidden.Owner = this;
                hidden.ShowDialog();
            }
            catch (Exception ex)
            {
                ReportError(MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        #endregion
    }
}
