/*
 * Runs the main window's steps without a window, through UiOperations and ConsoleModeOperations.
 * The steps are collection on a BackgroundWorker, finding a listed machine in the tree, and
 * sign-in, legal terms and upload against a TaasSite. Each test instance starts its own TaasSite
 * in a unique temporary folder with one account, Alice with password pw, and Dispose stops it and
 * deletes the folder. The upload tests point the settings at that site through StartWithSite.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using TaasStandIn;
using TaasWebServiceClient;
using Xunit;

namespace Scout.Tests
{
    /// <summary>
    /// The main window's steps that need no window (UiOperations): its collection on a background
    /// worker, the tree's machine of a listed one, and its sign-in, legal terms and upload.
    /// </summary>
    public sealed class UiTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "scoutplus-ui-" + Guid.NewGuid().ToString("N"));
        private readonly TaasSite site;

        public UiTests()
        {
            this.site = new TaasSite(this.folder, new Dictionary<string, string> { { "Alice", "pw" } }).Start(0);
        }

        public void Dispose()
        {
            this.site.Stop();
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void TheWindowsCollectionReportsEachItemAndKeepsItsSummary()
        {
            ScoutTestSetup.Start(CollectTests.Site, "XD7");
            CXDataXenDesktop root = ConsoleModeOperations.ConsoleLoadDataNodes();
            List<string> reported = new List<string>();
            // The completion event runs on another thread and sets this field. The test thread
            // spins until it is no longer null.
            RunWorkerCompletedEventArgs completed = null;
            SynchronizationContext context = SynchronizationContext.Current;
            // The current context is replaced by a plain one, whose Post queues callbacks to the
            // thread pool. Progress and completion events can then arrive while this thread spins.
            // The old context is restored in finally.
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            try
            {
                BackgroundWorker worker = new BackgroundWorker();
                worker.WorkerReportsProgress = true;
                worker.DoWork += (s, e) => e.Result = ConsoleModeOperations.CollectReport(root, worker);
                // Progress callbacks run on pool threads and can finish after completion, so the
                // list is locked and counted again below.
                worker.ProgressChanged += (s, e) => { lock (reported) { reported.Add((string)e.UserState); } };
                worker.RunWorkerCompleted += (s, e) => completed = e;
                worker.RunWorkerAsync();
                Assert.True(SpinWait.SpinUntil(() => completed != null, TimeSpan.FromMinutes(5)));
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(context);
            }

            Assert.Null(completed.Error);
            Assert.True(File.Exists((string)completed.Result));
            // The package returned by the worker becomes the last package the window would upload.
            Assert.Equal(completed.Result, UiOperations.GetLastPackage());
            List<DataCollectSummary> summaries = UiOperations.GetCollectSummaries(root);
            Assert.Contains(summaries, s => s.DataPath.EndsWith("vda1.site.test\\Software\\OS", StringComparison.Ordinal) && s.Status == "OK");
            // This waits until one progress report has arrived for each summary. The paths are
            // then compared as sorted sets.
            Assert.True(SpinWait.SpinUntil(() => { lock (reported) { return reported.Count == summaries.Count; } }, 5000));
            Assert.Equal(summaries.Select(s => s.DataPath).OrderBy(p => p), reported.OrderBy(p => p));
        }

        [Fact]
        public void AListedMachineIsFoundInTheTreeThatRecordTraces()
        {
            ScoutTestSetup.Start(CollectTests.Site, "XD7");
            CXDataFarm farm = ConsoleModeOperations.ConsoleLoadDataNodes().GetFarm();
            CXDataMachine listed = farm.VMNodeListAll.First(m => m.Text == "vda1.site.test");

            // GetTreeMachine is expected to return a different object from the listed one, with
            // the farm as its parent and the same name.
            CXDataMachine traced = UiOperations.GetTreeMachine(farm, listed);

            Assert.NotSame(listed, traced);
            Assert.Same(farm, traced.Parent);
            Assert.Equal("vda1.site.test", traced.Text);
        }

        [Fact]
        public void TheWindowsUploadSignsInAgreesToTheTermsAndUploadsTheLastPackage()
        {
            this.StartWithSite();
            string file = Path.Combine(this.folder, "package.zip");
            byte[] data = new byte[300000];
            // A fixed seed gives the same 300000 bytes on every run, and they are compared byte
            // for byte with the uploaded copy.
            new Random(7).NextBytes(data);
            File.WriteAllBytes(file, data);
            // Adding the file to CollectedPackage makes it the package GetLastPackage returns.
            StaticTouch.CollectedPackage.Add(new CollectedDataPackage(file));
            CXTaas taas = new CXTaas("Alice", "pw", "SRN-1", "from the window");

            TaasUserInfo user = UiOperations.SignIn(taas);
            int version;
            // A new sign-in has not agreed to the terms. The out version is the one passed to
            // SetLegalAgreed below.
            Assert.False(ConsoleModeOperations.IsLegalAgreed(user, out version));
            Assert.Contains("<body>", UiOperations.GetLegalHtml(user));
            string msg;
            user.SetLegalAgreed(true, version, "json", out msg);
            Assert.True(ConsoleModeOperations.IsLegalAgreed(user, out version));
            using (TaasUploadClient client = UiOperations.StartUpload(user, taas, UiOperations.GetLastPackage()))
            {
                // The upload runs in the background, so the test spins until it reports an error
                // or "Uploaded". The assert that follows tells the two apart.
                Assert.True(SpinWait.SpinUntil(() => client.IsError() || client.GetStatus() == "Uploaded", TimeSpan.FromMinutes(1)));
                Assert.Equal("Uploaded", client.GetStatus());
            }

            // The site keeps uploads under the user's name.
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(this.site.UploadFolder, "Alice", "package.zip")));
        }

        [Fact]
        public void AWrongPasswordIsRefusedAndWithoutAPackageThereIsNothingToUpload()
        {
            this.StartWithSite();
            // Clearing the packages makes GetLastPackage return null.
            StaticTouch.CollectedPackage.Clear();

            Assert.Throws<UploadException>(() => UiOperations.SignIn(new CXTaas("Alice", "wrong", "SRN-1", string.Empty)));
            Assert.Null(UiOperations.GetLastPackage());
        }

        private void StartWithSite()
        {
            ScoutTestSetup.Start(null, "Local");
            // The site address is set only in memory and is not saved to the options file.
            StaticTouch.GlobalMethods.GConfig.TaasSiteUrl = this.site.Address;
        }
    }
}
