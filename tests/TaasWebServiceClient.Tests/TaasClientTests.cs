/*
 * Runs the client library against a TaasSite started on a free loopback port inside a per-instance
 * temporary folder, covering sign-in, legal terms, keys, proxies, workspace usage and chunked
 * uploads. xUnit makes a new instance for each test, so every test gets its own site, account and
 * folder, which Dispose removes afterwards. Uploads are started with Go and then polled through
 * WaitFor, since the tests judge the outcome by status, progress and CanGo. The site's Requests
 * log is counted by query markers to tell chunks, kills, finals and inits apart. ChunkDelay,
 * DamagedChunks and BusyFinals make the site slow, faulty or busy on purpose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using TaasStandIn;
using TaasWebServiceClient;
using Xunit;

namespace TaasWebServiceClient.Tests
{
    /// <summary>
    /// The client library's jobs and rules, run against the replacement site on a free loopback port.
    /// </summary>
    public sealed class TaasClientTests : IDisposable
    {
        /// <summary>
        /// The chunk size the tests assume when sizing files, so chunk counts come out exactly; for
        /// example (2 * 262144) + 75712 = 600000 bytes gives three chunks.
        /// </summary>
        private const int Chunk = 262144;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "taas-tests-" + Guid.NewGuid().ToString("N"));
        private readonly TaasSite site;
        private readonly string address;

        /// <summary>
        /// Starts a fresh site with the one account ann/secret.
        /// </summary>
        public TaasClientTests()
        {
            // Port 0 lets the system choose a free port, and Address is read only after Start so
            // it holds that port.
            this.site = new TaasSite(Path.Combine(this.folder, "site"), new Dictionary<string, string> { { "ann", "secret" } }).Start(0);
            this.address = this.site.Address.ToString();
        }

        /// <summary>
        /// Stops the site and removes its files.
        /// </summary>
        public void Dispose()
        {
            this.site.Stop();
            // Deleting recursively also removes the files that NewFile wrote beside the site
            // folder.
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void SignInKeepsTheSessionCookie()
        {
            var user = new TaasUserInfo(this.address, "ann", "secret", null);

            Assert.Equal("TaasSession", user.GetAuthCookies().GetCookies(this.site.Address)[0].Name);
        }

        [Fact]
        public void SignInWithAWrongPasswordThrows()
        {
            // The failed sign-in surfaces from the constructor itself, so no user object is ever
            // made.
            var exp = Assert.Throws<UploadException>(() => new TaasUserInfo(this.address, "ann", "wrong", null));

            Assert.Contains("wrong user name or password", exp.Message);
        }

        [Fact]
        public void LegalTermsFollowTheCultureAndTheAgreementIsKept()
        {
            var user = new TaasUserInfo(this.address, "ann", "secret", null);
            string terms, before, set, after;
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // Only the terms request runs under de-DE, and the finally block restores the thread
            // culture even if the assertion fails, so the German title shows the culture was sent.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(200, user.GetLegalTerm("html", out terms));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }

            // Reading the agreement before and after setting it shows the site stored the change
            // rather than just echoing it.
            user.GetLegalAgreed("json", out before);
            Assert.Equal(200, user.SetLegalAgreed(true, TaasSite.TermsVersion, "json", out set));
            user.GetLegalAgreed("json", out after);

            Assert.StartsWith("<head><title>", terms);
            Assert.Contains("Upload-Bedingungen", terms);
            Assert.Contains("\"agreed\": \"no\"", before);
            Assert.Contains("\"agreed\": \"yes\"", after);
        }

        [Fact]
        public void ANewKeyIsListedAndUploadsWithoutASession()
        {
            var user = new TaasUserInfo(this.address, "ann", "secret", null);
            string created, list;

            Assert.Equal(200, user.CreateKey("nightly", out created));
            user.GetKey(out list);
            // Takes the hex key out of the JSON answer, for use as the only credential of the
            // upload below.
            string key = Regex.Match(created, "\"key\": \"([0-9a-f]+)\"").Groups[1].Value;
            string file = this.NewFile("bykey.bin", 1000);
            // Null cookies together with the key show that the key alone is enough to upload.
            var upload = new TaasUploadClient(this.address, key, null, "42", file, "test", "by key");
            upload.Go();

            Assert.Contains("{ \"name\": \"nightly\", \"key\": \"" + key + "\" }", list);
            this.AssertUploaded(upload, file);
        }

        [Fact]
        public void TheKeyListGoesThroughTheProxy()
        {
            var user = new TaasUserInfo(this.address, "ann", "secret", null);
            // A plain TCP listener plays the proxy, reading one request line and answering with a
            // fixed 14-byte JSON body.
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            string requestLine = null;
            var answer = new Thread(() =>
            {
                using (TcpClient client = proxy.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                {
                    requestLine = new StreamReader(stream).ReadLine();
                    byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 14\r\nConnection: close\r\n\r\n{ \"keys\": [] }");
                    stream.Write(reply, 0, reply.Length);
                }
            }) { IsBackground = true };
            answer.Start();
            user.SetProxyStrategy(new ProxyStrategy(ProxyMode.User, new Uri("http://127.0.0.1:" + ((IPEndPoint)proxy.LocalEndpoint).Port + "/"), null));
            // The .invalid host cannot resolve, so the key list can only come back by way of the
            // proxy; the absolute URI in the request line confirms the proxy form.
            user.TaasSiteAddress = "http://taas.invalid/";
            string list;

            user.GetKey(out list);

            // Joining first makes sure requestLine has been written by the proxy thread before it
            // is checked.
            answer.Join();
            proxy.Stop();
            Assert.Equal("POST http://taas.invalid/upload/key/get/ HTTP/1.1", requestLine);
            Assert.Equal("{ \"keys\": [] }", list);
        }

        [Fact]
        public void WorkspaceUsageCountsTheUsersFiles()
        {
            var user = new TaasUserInfo(this.address, "ann", "secret", null);
            // The file is written straight into the user's upload folder, so usage must report it
            // without any upload.
            Directory.CreateDirectory(Path.Combine(this.site.UploadFolder, "ann"));
            File.WriteAllBytes(Path.Combine(this.site.UploadFolder, "ann", "old.zip"), new byte[1234]);
            string usage;

            user.GetWorkspaceUsage(out usage);

            Assert.Contains("{ \"fn\": \"old.zip\", \"bytes\": 1234 } ], \"files\": 1, \"bytes\": 1234", usage);
        }

        [Fact]
        public void AFileOfSeveralChunksArrivesWhole()
        {
            string file = this.NewFile("three.bin", (2 * Chunk) + 75712);
            TaasUploadClient upload = this.NewUpload(file);

            upload.Go();

            this.AssertUploaded(upload, file);
            // Each chunk request carries &idx=, so three of them means one request per chunk.
            Assert.Equal(3, this.site.Requests.Count(r => r.Contains("&idx=")));
        }

        [Fact]
        public void PauseKeepsTheTransferAndGoResumesIt()
        {
            // Slowing each chunk to 300 ms lets the pause land in the middle of the seven-chunk
            // file.
            this.site.ChunkDelay = 300;
            string file = this.NewFile("seven.bin", (6 * Chunk) + 1000);
            TaasUploadClient upload = this.NewUpload(file);
            upload.Go();
            WaitFor(() => upload.GetProgress() > 70);
            Thread.Sleep(100);

            upload.Pause();
            WaitFor(upload.CanGo);
            Assert.Equal("Pause", upload.GetStatus());
            upload.Go();

            this.AssertUploaded(upload, file);
            // A single init shows that Go after a pause continued the same transfer.
            Assert.Equal(1, this.InitCount());
        }

        [Fact]
        public void StopSendsTheKillAndGoStartsAgainFromInit()
        {
            // Stopping needs only some progress; the single &tid= request is the kill the stop
            // sends.
            this.site.ChunkDelay = 300;
            string file = this.NewFile("seven.bin", (6 * Chunk) + 1000);
            TaasUploadClient upload = this.NewUpload(file);
            upload.Go();
            WaitFor(() => upload.GetProgress() > 0);
            Thread.Sleep(100);

            upload.Stop();
            WaitFor(upload.CanGo);
            Assert.Equal("Stop", upload.GetStatus());
            Assert.Single(this.site.Requests, r => r.Contains("&tid="));
            // The delay is cleared so the restart from the beginning finishes quickly.
            this.site.ChunkDelay = 0;
            upload.Go();

            this.AssertUploaded(upload, file);
            Assert.Equal(2, this.InitCount());
        }

        [Fact]
        public void ADamagedChunkIsRetriedThenEndsInErrorAndGoResendsIt()
        {
            this.site.DamagedChunks = 3;
            string file = this.NewFile("one.bin", 1000);
            TaasUploadClient upload = this.NewUpload(file);
            // Three sends are allowed; the site damages exactly three, so all of them fail and
            // none is left over.
            upload.SetNetworkRetry(3);
            upload.Go();

            WaitFor(upload.CanGo);
            Assert.Equal("Error", upload.GetStatus());
            Assert.Equal("Server response: MD5 of chunk 0 does not match, send it again", upload.GetErrorMessage());
            // A counter at zero while the status is Error shows all three damaged answers were
            // used, so the next Go receives an intact one.
            Assert.Equal(0, this.site.DamagedChunks);
            upload.Go();

            this.AssertUploaded(upload, file);
        }

        [Fact]
        public void ARefusalEndsTheAttemptsAtOnce()
        {
            string file = this.NewFile("one.bin", 1000);
            // An unknown key makes the site refuse the upload.
            var upload = new TaasUploadClient(this.address, "nosuchkey", null, "42", file, "test", "refused");

            upload.Go();

            WaitFor(upload.CanGo);
            Assert.Equal("Server response: sign in or give a valid key", upload.GetErrorMessage());
            // One init shows the refusal was not retried.
            Assert.Equal(1, this.InitCount());
        }

        [Fact]
        public void AFinalAnswered202IsSentAgain()
        {
            // The site answers the final request with 202 twice before accepting it.
            this.site.BusyFinals = 2;
            string file = this.NewFile("one.bin", 1000);
            TaasUploadClient upload = this.NewUpload(file);

            upload.Go();

            this.AssertUploaded(upload, file);
            // Finals carry &v= but no &idx=, so three means two busy answers plus the accepted
            // one.
            Assert.Equal(3, this.site.Requests.Count(r => r.Contains("&v=") && !r.Contains("&idx=")));
        }

        [Theory]
        [InlineData(ProxyMode.Direct, null)]
        [InlineData(ProxyMode.System, "http://127.0.0.9:3128/")]
        [InlineData(ProxyMode.User, "http://127.0.0.8:8080/")]
        public void EachProxyModeTakesItsProxy(ProxyMode mode, string expected)
        {
            var target = new Uri("http://taas.example/login/");
            var credentials = new NetworkCredential("proxyuser", "proxypass");
            var strategy = new ProxyStrategy(mode, new Uri("http://127.0.0.8:8080/"), credentials);
            string before = Environment.GetEnvironmentVariable("http_proxy");
            // The environment proxy is the one System mode is expected to pick up; the old value
            // is restored in the finally block.
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.9:3128/");
            try
            {
                IWebProxy proxy = strategy.CreateHttpWebRequestWithProperProxy(target).Proxy;

                Assert.Equal(expected, proxy == null ? null : proxy.GetProxy(target).ToString());
                // Credentials are checked only in User mode, and the short-circuit also avoids
                // touching a null Direct proxy.
                Assert.True(mode != ProxyMode.User || proxy.Credentials == credentials);
            }
            finally
            {
                Environment.SetEnvironmentVariable("http_proxy", before);
            }
        }

        /// <summary>
        /// Polls every 20 ms and fails the test once 30 seconds pass.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                Thread.Sleep(20);
            }
        }

        private string NewFile(string name, int length)
        {
            var bytes = new byte[length];
            // Seeding by length makes the content repeatable for a given size, and each test still
            // writes into its own folder.
            new Random(length).NextBytes(bytes);
            string path = Path.Combine(this.folder, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        private TaasUploadClient NewUpload(string file)
        {
            var user = new TaasUserInfo(this.address, "ann", "secret", null);
            // Signs in afresh and passes the session cookies rather than a key.
            return new TaasUploadClient(this.address, user.GetAuthCookies(), "42", file, "test", "a test");
        }

        private int InitCount()
        {
            // Requests under /upload/? without tid= are counted as inits.
            return this.site.Requests.Count(r => r.StartsWith("/upload/?", StringComparison.Ordinal) && !r.Contains("tid="));
        }

        private void AssertUploaded(TaasUploadClient upload, string file)
        {
            // Stopping on CanGo as well lets a failed upload end the wait at once, and the
            // assertion message then shows its error.
            WaitFor(() => upload.GetStatus() == "Uploaded" || upload.CanGo());
            Assert.True(upload.GetStatus() == "Uploaded", upload.GetStatus() + ": " + upload.GetErrorMessage());
            // The stored copy sits under the user's name in the site's upload folder and must
            // match byte for byte.
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(this.site.UploadFolder, "ann", Path.GetFileName(file))));
        }
    }
}
