// Stand-in for the vendor's upload web service (the site that TaasWebServiceClient talks to).
// A small working replacement written from the client's calls in TaasUserInfo and TaasUploadClient:
// it signs users in, keeps legal agreements and upload keys, takes chunked uploads and writes the
// finished files into its upload folder. It listens on 127.0.0.1 only; sessions live in memory.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;

namespace TaasStandIn
{
    /// <summary>
    /// The replacement site: <c>new TaasSite(folder, accounts).Start(port)</c>, then <see cref="Stop"/>.
    /// </summary>
    public class TaasSite : IDisposable
    {
        /// <summary>
        /// The version of the upload terms that users agree to now.
        /// </summary>
        public const int TermsVersion = 1;

        private const string SessionCookie = "TaasSession";
        private const string TermsEnglish = "Upload terms, version 1: uploaded files serve the analysis of your case only.";
        private const string TermsGerman = "Upload-Bedingungen, Version 1: Hochgeladene Dateien dienen nur der Analyse Ihres Falls.";

        private readonly object gate = new object();
        private readonly Dictionary<string, string> accounts;
        private readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
        private readonly HashSet<string> agreements = new HashSet<string>(); // "user/version" agreed
        private readonly List<string[]> keys = new List<string[]>();
        private readonly Dictionary<string, Transfer> transfers = new Dictionary<string, Transfer>();
        private readonly List<string> requests = new List<string>();
        private HttpListener listener;

        /// <summary>
        /// Initializes a new instance of the <see cref="TaasSite"/> class.
        /// </summary>
        /// <param name="uploadFolder">Where finished uploads go, one folder per user.</param>
        /// <param name="accounts">User names and their passwords.</param>
        public TaasSite(string uploadFolder, IDictionary<string, string> accounts)
        {
            this.UploadFolder = Path.GetFullPath(uploadFolder);
            this.accounts = new Dictionary<string, string>(accounts, StringComparer.Ordinal);
            Directory.CreateDirectory(this.UploadFolder);
        }

        /// <summary>
        /// Gets the folder where finished uploads go: <c>UploadFolder/user/file name</c>.
        /// </summary>
        public string UploadFolder { get; private set; }

        /// <summary>
        /// Gets the address of the site once started, such as http://127.0.0.1:8080/.
        /// </summary>
        public Uri Address { get; private set; }

        /// <summary>
        /// Gets or sets how many of the next chunk bodies arrive damaged (a bad line, for tests).
        /// </summary>
        public int DamagedChunks { get; set; }

        /// <summary>
        /// Gets or sets how many of the next final requests find the file still being verified (202).
        /// </summary>
        public int BusyFinals { get; set; }

        /// <summary>
        /// Gets or sets the milliseconds each chunk takes to arrive (a slow line, for tests).
        /// </summary>
        public int ChunkDelay { get; set; }

        /// <summary>
        /// Gets the path and query of every request received so far, in order.
        /// </summary>
        public string[] Requests
        {
            get
            {
                lock (this.gate)
                {
                    return this.requests.ToArray();
                }
            }
        }

        /// <summary>
        /// Starts listening on 127.0.0.1.
        /// </summary>
        /// <param name="port">The port, or 0 for a free one.</param>
        /// <returns>This site.</returns>
        public TaasSite Start(int port)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }

            this.Address = new Uri(string.Format(CultureInfo.InvariantCulture, "http://127.0.0.1:{0}/", port));
            this.listener = new HttpListener();
            this.listener.Prefixes.Add(this.Address.ToString());
            this.listener.Start();
            new Thread(this.Listen) { IsBackground = true }.Start(this.listener);
            return this;
        }

        /// <summary>
        /// Stops listening (also by <see cref="Dispose"/>).
        /// </summary>
        public void Stop()
        {
            if (this.listener != null)
            {
                this.listener.Close();
                this.listener = null;
            }
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            this.Stop();
        }

        private static string Hex(byte[] hash)
        {
            return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
        }

        private static string Md5(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                return Hex(md5.ComputeHash(data));
            }
        }

        private static string Quote(string text)
        {
            return HttpUtility.JavaScriptStringEncode(text, true);
        }

        private static string Result(string result, string reason)
        {
            return "{ \"result\": " + Quote(result) + ", \"reason\": " + Quote(reason) + " }";
        }

        private void Listen(object state)
        {
            var current = (HttpListener)state;
            while (current.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = current.GetContext();
                }
                catch (Exception)
                {
                    return; // closed by Stop
                }

                ThreadPool.QueueUserWorkItem(c => this.Handle((HttpListenerContext)c), context);
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            int code;
            string text;
            try
            {
                lock (this.gate)
                {
                    this.requests.Add(request.Url.PathAndQuery);
                }

                NameValueCollection query = HttpUtility.ParseQueryString(request.Url.Query);
                byte[] body;
                using (var buffer = new MemoryStream())
                {
                    request.InputStream.CopyTo(buffer);
                    body = buffer.ToArray();
                }

                string path = request.Url.AbsolutePath.Trim('/').ToLowerInvariant();
                string user = this.SessionUser(request);
                if (path == "upload")
                {
                    code = this.Upload(query, body, user, out text);
                }
                else if (path == "login")
                {
                    code = this.Login(HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body)), context.Response, out text);
                }
                else if (user == null)
                {
                    code = 401;
                    text = Result("Denied", "sign in first");
                }
                else
                {
                    code = this.Account(path, user, query, out text);
                }
            }
            catch (Exception exp)
            {
                code = 500;
                text = exp.Message;
            }

            HttpListenerResponse response = context.Response;
            response.StatusCode = code;
            response.StatusDescription = code == 289 ? "Try Again" : code == 299 ? "Refused" : HttpWorkerRequest.GetStatusDescription(code);
            response.ContentType = (text.StartsWith("{", StringComparison.Ordinal) ? "application/json" : text.StartsWith("<", StringComparison.Ordinal) ? "text/html" : "text/plain") + "; charset=utf-8";
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private string SessionUser(HttpListenerRequest request)
        {
            foreach (string cookie in (request.Headers["Cookie"] ?? string.Empty).Split(';', ','))
            {
                string[] pair = cookie.Trim().Split(new[] { '=' }, 2);
                string user;
                lock (this.gate)
                {
                    if (pair.Length == 2 && pair[0] == SessionCookie && this.sessions.TryGetValue(pair[1], out user))
                    {
                        return user;
                    }
                }
            }

            return null;
        }

        private int Login(NameValueCollection form, HttpListenerResponse response, out string text)
        {
            string password;
            string usr = form["usr"] ?? string.Empty;
            if (!this.accounts.TryGetValue(usr, out password) || password != form["pwd"])
            {
                text = Result("Denied", "wrong user name or password");
                return 401;
            }

            string session = Guid.NewGuid().ToString("N");
            lock (this.gate)
            {
                this.sessions[session] = usr;
            }

            response.AddHeader("Set-Cookie", SessionCookie + "=" + session + "; Path=/; HttpOnly");
            text = "{ \"result\": \"Ok\" }";
            return 200;
        }

        private int Account(string path, string user, NameValueCollection query, out string text)
        {
            string format = query["format"];
            var sb = new StringBuilder("{ \"result\": \"Ok\"");
            lock (this.gate)
            {
                switch (path)
                {
                    case "legal":
                        string terms = (query["loc"] ?? "en").StartsWith("de", StringComparison.OrdinalIgnoreCase) ? TermsGerman : TermsEnglish;
                        text = format == "text" ? terms : format == "html" ? "<head><title>Upload terms</title></head><body><p>" + HttpUtility.HtmlEncode(terms) + "</p></body>" : null;
                        break;
                    case "legal/setagree":
                    case "legal/getagree":
                        int version = TermsVersion;
                        if (path == "legal/setagree")
                        {
                            if (!int.TryParse(query["version"], NumberStyles.None, CultureInfo.InvariantCulture, out version) || version < 1 || version > TermsVersion || (query["agree"] != "yes" && query["agree"] != "no"))
                            {
                                text = Result("Error", "agree yes or no to a terms version");
                                return 400;
                            }

                            this.agreements.Remove(user + "/" + version);
                            if (query["agree"] == "yes")
                            {
                                this.agreements.Add(user + "/" + version);
                            }
                        }

                        string agreed = this.agreements.Contains(user + "/" + version) ? "yes" : "no";
                        text = format != "json" ? null : sb.Append(", \"version\": " + version + ", \"agreed\": \"" + agreed + "\" }").ToString();
                        break;
                    case "upload/key/new":
                        if (string.IsNullOrEmpty(query["name"]))
                        {
                            text = Result("Error", "name is needed");
                            return 400;
                        }

                        string key = Guid.NewGuid().ToString("N");
                        this.keys.Add(new[] { user, query["name"], key });
                        text = sb.Append(", \"name\": " + Quote(query["name"]) + ", \"key\": " + Quote(key) + " }").ToString();
                        break;
                    case "upload/key/get":
                        sb.Append(", \"keys\": [");
                        foreach (string[] entry in this.keys.FindAll(k => k[0] == user))
                        {
                            sb.Append(" { \"name\": " + Quote(entry[1]) + ", \"key\": " + Quote(entry[2]) + " },");
                        }

                        text = sb.ToString().TrimEnd(',') + " ] }";
                        break;
                    case "autosupport/workspace/customer":
                        var folder = new DirectoryInfo(Path.Combine(this.UploadFolder, user));
                        FileInfo[] files = folder.Exists ? folder.GetFiles() : new FileInfo[0];
                        long total = 0;
                        sb.Append(", \"list\": [");
                        foreach (FileInfo file in files)
                        {
                            total += file.Length;
                            sb.Append(" { \"fn\": " + Quote(file.Name) + ", \"bytes\": " + file.Length.ToString(CultureInfo.InvariantCulture) + " },");
                        }

                        text = sb.ToString().TrimEnd(',') + " ], \"files\": " + files.Length + ", \"bytes\": " + total.ToString(CultureInfo.InvariantCulture) + " }";
                        break;
                    default:
                        text = Result("Error", "no such page");
                        return 404;
                }
            }

            if (text == null)
            {
                text = Result("Error", "unknown format");
                return 400;
            }

            return 200;
        }

        private int Upload(NameValueCollection query, byte[] body, string user, out string text)
        {
            string tid = query["tid"];
            Transfer transfer = null;
            lock (this.gate)
            {
                if (!string.IsNullOrEmpty(query["key"]))
                {
                    string[] key = this.keys.Find(k => k[2] == query["key"]);
                    user = key == null ? null : key[0];
                }

                if (tid != null && !this.transfers.TryGetValue(tid, out transfer))
                {
                    text = "unknown transfer " + tid;
                    return 299;
                }
            }

            // Chunks and the final name their transfer by its tid alone.
            if (transfer != null && query["idx"] != null)
            {
                return this.Chunk(transfer, query, body, out text);
            }

            if (transfer != null && query["v"] != null)
            {
                return this.Final(transfer, query["v"], out text);
            }

            if (user == null)
            {
                text = "sign in or give a valid key";
                return 299;
            }

            if (transfer == null)
            {
                return this.Init(user, query, out text);
            }

            if (transfer.User != user)
            {
                text = "not your transfer";
                return 299;
            }

            lock (this.gate)
            {
                this.transfers.Remove(tid);
                Directory.Delete(transfer.Folder, true);
            }

            text = "Ok";
            return 200;
        }

        private int Init(string user, NameValueCollection query, out string text)
        {
            long bytes;
            int tz;
            string fn = Path.GetFileName(query["fn"] ?? string.Empty);
            if (fn.Length == 0 || !long.TryParse(query["bytes"], NumberStyles.None, CultureInfo.InvariantCulture, out bytes))
            {
                text = "fn and bytes are needed";
                return 299;
            }

            if (!int.TryParse(query["tz"] ?? "0", NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out tz) || Math.Abs(tz) > 14 * 60)
            {
                text = "tz must be the offset from UTC in minutes";
                return 299;
            }

            string tid = Guid.NewGuid().ToString("N");
            var transfer = new Transfer { Id = tid, User = user, FileName = fn, Bytes = bytes, Folder = Path.Combine(this.UploadFolder, ".transfers", tid) };
            Directory.CreateDirectory(transfer.Folder);
            lock (this.gate)
            {
                this.transfers[tid] = transfer;
            }

            text = "Ok tid=" + tid;
            return 200;
        }

        private int Chunk(Transfer transfer, NameValueCollection query, byte[] body, out string text)
        {
            int idx;
            if (!int.TryParse(query["idx"], NumberStyles.None, CultureInfo.InvariantCulture, out idx))
            {
                text = "idx must be a chunk number";
                return 299;
            }

            Thread.Sleep(this.ChunkDelay);
            lock (this.gate)
            {
                if (this.DamagedChunks > 0 && body.Length > 0)
                {
                    this.DamagedChunks--;
                    body[body.Length / 2] ^= 0x5a;
                }
            }

            string v = query["v"] ?? string.Empty;
            if (!string.Equals(Md5(body), v, StringComparison.OrdinalIgnoreCase))
            {
                // The client sends an empty chunk as the one byte '0'.
                if (body.Length != 1 || body[0] != '0' || v != Md5(new byte[0]))
                {
                    text = "MD5 of chunk " + idx + " does not match, send it again";
                    return 289;
                }

                body = new byte[0];
            }

            lock (this.gate)
            {
                if (!this.transfers.ContainsKey(transfer.Id))
                {
                    text = "unknown transfer " + transfer.Id;
                    return 299;
                }

                File.WriteAllBytes(Path.Combine(transfer.Folder, idx.ToString(CultureInfo.InvariantCulture)), body);
            }

            text = "Ok";
            return 200;
        }

        private int Final(Transfer transfer, string v, out string text)
        {
            lock (this.gate)
            {
                if (this.BusyFinals > 0)
                {
                    this.BusyFinals--;
                    text = "still verifying";
                    return 202;
                }
            }

            string assembled = Path.Combine(transfer.Folder, "file");
            long length = 0;
            string hash;
            using (MD5 md5 = MD5.Create())
            using (FileStream output = File.Create(assembled))
            {
                string part;
                for (int idx = 0; File.Exists(part = Path.Combine(transfer.Folder, idx.ToString(CultureInfo.InvariantCulture))); idx++)
                {
                    byte[] data = File.ReadAllBytes(part);
                    output.Write(data, 0, data.Length);
                    md5.TransformBlock(data, 0, data.Length, null, 0);
                    length += data.Length;
                }

                md5.TransformFinalBlock(new byte[0], 0, 0);
                hash = Hex(md5.Hash);
            }

            if (length != transfer.Bytes || !string.Equals(hash, v, StringComparison.OrdinalIgnoreCase))
            {
                text = length != transfer.Bytes ? "file incomplete: " + length + " of " + transfer.Bytes + " bytes" : "MD5 of the file does not match";
                return 299;
            }

            string target = Path.Combine(this.UploadFolder, transfer.User, transfer.FileName);
            lock (this.gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Delete(target);
                File.Move(assembled, target);
                Directory.Delete(transfer.Folder, true);
                this.transfers.Remove(transfer.Id);
            }

            text = "Ok";
            return 200;
        }

        /// <summary>
        /// An upload in progress: its chunks wait in <see cref="Folder"/> until the final request.
        /// </summary>
        private class Transfer
        {
            public string Id, User, FileName, Folder;
            public long Bytes;
        }
    }
}
