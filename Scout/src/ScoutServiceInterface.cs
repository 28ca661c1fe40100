using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Scout
{
    /// <summary>
    ///     Class ScoutServiceInterface.
    /// </summary>
    public class ScoutServiceInterface
    {
        /// <summary>
        ///     The uploaded file
        /// </summary>
        private string uploadedFile;
        /// <summary>
        /// Static, so the guard is shared by every ScoutServiceInterface instance; it is checked
        /// and set under runningLock.
        /// </summary>
        private static bool isRunning = false;
        private static readonly object runningLock = new object();

        /// <summary>
        ///     Librareies the collect.
        /// </summary>
        /// <param name="cht">The collect mode.</param>
        /// <returns>System.String.</returns>
        public string LibCollect(CallHomeType cht)
        {
            // Both cases only break, so this overload always returns null whatever the collect
            // mode.
            string buf = null;

            switch (cht)
            {
                case CallHomeType.TrickleFeed:
                    break;

                case CallHomeType.CallHome:
                    break;
            }

            return buf;
        }

        /// <summary>
        ///     Librareies the collect.
        ///     <param name="collectMerlinData"></param>
        /// </summary>
        /// <returns>System.String.</returns>
        public string LibCollect(bool collectMerlinData)
        {
            Thread t = new Thread(this.ThreadProc);
            // The collection thread is set to single-threaded apartment before Start; the
            // apartment cannot be changed once the thread has started.
            t.SetApartmentState(System.Threading.ApartmentState.STA);

            // The thread procedure reads index 0 as collectMerlinData and index 1 as noUpload, so
            // this overload always uploads.
            t.Start(new object[] { collectMerlinData, false });
            // Join blocks the caller until collection ends, so uploadedFile is read only after the
            // worker has written it.
            t.Join();

            Logger.Info("LibCollect 1", "UploadedFile = " + uploadedFile);
            return this.uploadedFile;
        }

        public string LibCollect(bool collectMerlinData, bool noUpload)
        {
            Thread t = new Thread(this.ThreadProc);
            t.SetApartmentState(System.Threading.ApartmentState.STA);

            t.Start(new object[] { collectMerlinData, noUpload });
            t.Join();

            Logger.Info("LibCollect 2", "UploadedFile = " + uploadedFile);
            // Null when the collection was skipped because another run was in progress, when it
            // failed, or when the upload step gave null; with noUpload it is the saved report path.
            return this.uploadedFile;
        }

        /// <summary>
        ///     Uploads the specified file path.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <returns>System.Boolean.</returns>
        public bool Upload(string filePath)
        {
            // Sets the network-service folders and clears the temp folder before anything else
            // runs, since the steps after this depend on those paths.
            SetupPathForNetworkService();
            GlobalTouch.SetupLogListner();

            StaticTouch.GlobalMethods = new GlobalTouch();
            GlobalTouch.GetProductRunType();

            this.uploadedFile = ConsoleModeOperations.Upload(filePath);

            Logger.Info("Upload", "UploadedFile = " + uploadedFile);

            // Success is judged only by a non-null result from the upload step.
            return this.uploadedFile != null;
        }

        /// <summary>
        ///     Consoles the collect.
        /// </summary>
        public void ConsoleCollect()
        {
            // Unlike DoServiceCollect, this sets up no paths, log listener or global methods
            // object, so it relies on StaticTouch already being prepared.
            CXDataXenDesktop cxDataXenApp = ConsoleModeOperations.ConsoleLoadDataNodes();

            ConsoleModeOperations.UpdateCollectionList(cxDataXenApp.GetFarm(), CXDataNode.CollectionList);

            ConsoleModeOperations.CollectData(cxDataXenApp);

            StaticTouch.GlobalMethods.CreateManifestFile(ConsoleModeOperations.Tv);
            string zfilepath = ConsoleModeOperations.SaveReport(cxDataXenApp, true);
            // The upload result is dropped, so this method gives no sign of success or failure.
            ConsoleModeOperations.Upload(zfilepath);
        }

        /// <summary>
        ///     Librareies the UI.
        /// </summary>
        public void LibUI()
        {
            ScoutMainWindow window = new ScoutMainWindow();
            // ShowDialog blocks until the window closes, so the caller must be on an STA thread.
            window.ShowDialog();
        }

        /// <summary>
        ///     Setups the path for network service.
        /// </summary>
        public void SetupPathForNetworkService()
        {
            string path = Assembly.GetExecutingAssembly().Location;

            StaticTouch.ExePath = Path.GetDirectoryName(path);
            StaticTouch.DirRes = Path.Combine(StaticTouch.ExePath, "Res");
            StaticTouch.DirUtil = Path.Combine(StaticTouch.ExePath, "Utilities");
            StaticTouch.DirSettings = Path.Combine(StaticTouch.ExePath, "Settings");

            // Change the filepath to where Network Service home directory resides
            string timpath = @"C:\Windows\ServiceProfiles\NetworkService\CallHomeService";
            StaticTouch.DirTmp = Path.Combine(timpath, "tmp");
            StaticTouch.DirViewTmp = Path.Combine(timpath, "viewtmp");
            StaticTouch.DirReport = Path.Combine(timpath, "Report");
            StaticTouch.DirLog = Path.Combine(timpath, "Log");

            InitializeDirectory();
        }

        /// <summary>
        ///     Setups the path for console.
        /// </summary>
        public void SetupPathForConsole()
        {
            string path = Assembly.GetExecutingAssembly().Location;

            StaticTouch.ExePath = Path.GetDirectoryName(path);
            StaticTouch.DirRes = Path.Combine(StaticTouch.ExePath, "Res");
            StaticTouch.DirUtil = Path.Combine(StaticTouch.ExePath, "Utilities");
            StaticTouch.DirSettings = Path.Combine(StaticTouch.ExePath, "Settings");
            StaticTouch.DirTmp = Path.Combine(StaticTouch.ExePath, "tmp");
            StaticTouch.DirViewTmp = Path.Combine(StaticTouch.ExePath, "viewtmp");
            StaticTouch.DirReport = Path.Combine(StaticTouch.ExePath, "Report");
            StaticTouch.DirLog = Path.Combine(StaticTouch.ExePath, "Log");

            InitializeDirectory();
        }

        /// <summary>
        ///     Initializes the directory.
        /// </summary>
        public void InitializeDirectory()
        {
            try
            {
                // The temp folder is emptied on every setup by deleting it recursively and
                // creating it again; report and log folders are only created and keep their
                // contents.
                if (!Directory.Exists(StaticTouch.DirTmp))
                {
                    Directory.CreateDirectory(StaticTouch.DirTmp);
                }
                else
                {
                    Directory.Delete(StaticTouch.DirTmp, true);
                    Directory.CreateDirectory(StaticTouch.DirTmp);
                }

                if (!Directory.Exists(StaticTouch.DirReport))
                {
                    Directory.CreateDirectory(StaticTouch.DirReport);
                }

                if (!Directory.Exists(StaticTouch.DirLog))
                {
                    Directory.CreateDirectory(StaticTouch.DirLog);
                }
            }
            catch (IOException e)
            {
                Trace.WriteLine("SetupPathForNetworkService() " + e.Message);
            }
        }

        private void ThreadProc(object obj)
        {
            // The check and the set that follows are one step, so of two threads starting
            // together only one gets through.
            lock (runningLock)
            {
                if (isRunning == true)
                    return;

                isRunning = true;
            }
            object[] arr = (object[])obj;
            // A collection that throws is logged and gives no file; the flag is reset either way.
            try
            {
                DoServiceCollect(arr);
            }
            catch (Exception e)
            {
                Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception: " + e.Message);
            }
            finally
            {
                isRunning = false;
            }
        }

        private void DoServiceCollect(object [] objs)
        {
            // Cleared first, so a run that throws part-way leaves null rather than the previous
            // run's file.
            uploadedFile = null;

            bool collectMerlinData = (bool)objs[0];
            bool noUpload = (bool)objs[1];

            SetupPathForNetworkService();
            GlobalTouch.SetupLogListner();

            StaticTouch.GlobalMethods = new GlobalTouch();
            GlobalTouch.GetProductRunType();

            CXDataXenDesktop cxDataXenApp = ConsoleModeOperations.ConsoleLoadDataNodes();

            ConsoleModeOperations.UpdateCollectionList(cxDataXenApp.GetFarm(), CXDataNode.CollectionList);

            ConsoleModeOperations.CollectData(cxDataXenApp);

            StaticTouch.GlobalMethods.CreateManifestFile(ConsoleModeOperations.Tv);
            string zfilepath = ConsoleModeOperations.SaveReport(cxDataXenApp, true);
            // With noUpload the local report path is returned in place of the upload result, so
            // callers get a path either way.
            if (noUpload == false)
            {
                uploadedFile = ConsoleModeOperations.Upload(zfilepath);
            }
            else
            {
                uploadedFile = zfilepath;
            }
        }
    }
}
