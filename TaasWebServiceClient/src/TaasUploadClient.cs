/*
 * Uploads one local file to the TaaS site in 256 KiB chunks over HTTP. Go, Pause and Stop only
 * change the shared status field under lock(this), and start a Run thread when the executed flag
 * allows it. Run then loops: it sends an init request that returns a transfer id, hands chunks to
 * at most five worker threads, and sends a final request that carries the whole-file MD5. Failed
 * chunks wait in a small slot array and are retried before new ones. The status, progress, speed
 * and time getters read the same counters under the same lock, so other threads can poll them
 * during an upload.
 */
using System;
using System.Web;
using System.IO;
using System.Net;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace TaasWebServiceClient
{
    /// <summary>
    /// SuperClass for HttpUploadClient
    /// </summary>
    public class TaasUploadClient : IDisposable
    {
        /// <summary>
        /// Status codes: the positive ones are normal states and the negative ones are errors.
        /// ERROR keeps progress for a retry, while FATAL makes Run rewind, so the next Go starts
        /// again from chunk zero.
        /// </summary>
        private const int STATUSRUNNING = 10;
        private const int STATUSFINISH = 20;
        private const int STATUSPAUSE = 30;
        private const int STATUSSTOP = 40;
        private const int STATUSERROR = -10;
        private const int STATUSFATAL = -20;

        private ProxyStrategy proxyStrategy;
        /// <summary>
        /// Milliseconds applied to both request timeouts; 0 leaves the HttpWebRequest defaults in
        /// place.
        /// </summary>
        private int networkTimeout;
        /// <summary>
        /// Number of attempts per request in SendData; SetNetworkRetry accepts only 1 to 16.
        /// </summary>
        private int networkRetry;

        /// <summary>
        /// Set by Run when it starts and cleared at the end of its loop; CanGo refuses while it is
        /// true.
        /// </summary>
        private bool running;
        private bool executed;          // true: Go()/Stop() can evoke Run()
        /// <summary>
        /// Serializes Run threads for their whole lifetime; it is separate from lock(this), so a
        /// Run waiting here does not block the status getters.
        /// </summary>
        private readonly object runLock = new object();
        private long elapsedTime;       // elepsed time in millisec

        private string url;
        private string authKey;
        private System.Net.CookieContainer authCookies;
        /// <summary>
        /// Query string shared by the init and kill requests; chunk and final requests identify the
        /// upload by tid alone.
        /// </summary>
        private string param;

        /// <summary>
        /// Written by Go, Pause and Stop under lock(this), and by the send methods on the Run and
        /// worker threads; Run's loop acts on its value.
        /// </summary>
        private int status;
        private string errorMessage;

        /// <summary>
        /// Size of the speed ring buffer; Run and the chunk dispatcher also use this value as a 100
        /// ms sleep.
        /// </summary>
        private const int MAXSPEEDSAMPLES = 100;
        /// <summary>
        /// Index of the last slot written in speed; it starts at -1 so that the first sample lands
        /// in slot 0.
        /// </summary>
        private int speedIdx;
        private double[] speed;         // KB/s

        private string fileName;
        private long fileSize;

        private const int MAXTHREADS = 10;
        /// <summary>
        /// 256 KiB per chunk; the last chunk carries the remainder.
        /// </summary>
        private const int CHUNKSIZE = 262144;
        private int totChunkNum;

        private int nextChunkIdx;       // not necessarily the next upload idx
        /// <summary>
        /// Count of errorChunk slots that hold an index waiting to be retried.
        /// </summary>
        private int errorChunkNum;
        private int[] errorChunk;       // -1 for null

        /// <summary>
        /// Number of worker threads currently uploading a chunk; it is changed only under
        /// lock(this).
        /// </summary>
        private int runningThread;
        /// <summary>
        /// Cap on runningThread; it is fixed at 5 here.
        /// </summary>
        private int maxThread;
        private ChunkDataManager chunkDataManager;

        /// <summary>
        /// Transfer id returned by the init request; null means init has not yet succeeded in this
        /// pass.
        /// </summary>
        private string tid;
        /// <summary>
        /// One-byte body sent when a request has no data, and the empty source used to close the
        /// file hash.
        /// </summary>
        private static byte[] datadummy =  { 0x30 }; // '0'

        /// <summary>
        /// md5Chunk hashes each chunk for its own request; md5File accumulates the whole file
        /// across first-time chunk reads.
        /// </summary>
        private MD5 md5Chunk, md5File;

        /// <summary>
        /// Constructor of HttpUploadClient
        /// </summary>
        /// <param name="taasAddress"> URL of the TaaS Site</param>
        /// <param name="authKey"> Authentication Key string provided by TaaS Site </param>
        /// <param name="authCookies"> Authentication Cookies provided by TaaS Site </param>
        /// <param name="cid"> Case ID on TaaS Site</param>
        /// <param name="fn"> File Name </param>
        /// <param name="src"> Source of the file </param>
        /// <param name="desc"> Brief Desciption of the file </param>
        public TaasUploadClient(string taasAddress, string authKey, CookieContainer authCookies, string cid, string fn, string src, string desc)
            : this(taasAddress, authKey, authCookies, fn)
        {
            // The key travels in the query string, and GetLogParam masks it before anything is
            // logged.
            param = "key=" + authKey +
                    "&cid=" + HttpUtility.UrlEncode(cid) +
                    "&desc=" + HttpUtility.UrlEncode(desc) +
                    "&src=" + HttpUtility.UrlEncode(src) +
                    "&tz=" + GenericHelper.GetTimeZone();
        }

        /// <summary>
        /// Builds the same query without a key parameter; because authKey is null, GetLogParam logs
        /// this query unchanged.
        /// </summary>
        public TaasUploadClient(string taasAddress, CookieContainer authCookies, string cid, string fn, string src, string desc)
            : this(taasAddress, null, authCookies, fn)
        {
            param = "cid=" + HttpUtility.UrlEncode(cid) +
                "&desc=" + HttpUtility.UrlEncode(desc) +
                "&src=" + HttpUtility.UrlEncode(src) +
                "&tz=" + GenericHelper.GetTimeZone();
        }

        /// <summary>
        /// The site address must end in a slash, because "upload/?" is appended to it directly. The
        /// file must exist, because its length is read here.
        /// </summary>
        protected TaasUploadClient(string strTaasSite, string authKey, CookieContainer authCookies, string fn)
        {
            //set the upload server url
            url = strTaasSite + "upload/?";
            //set the key, if there is one
            this.authKey = authKey;

            this.authCookies = authCookies;
            // Defaults until the setters are called: direct connection, no explicit timeout, and
            // eight attempts per request.
            proxyStrategy = new ProxyStrategy(ProxyMode.Direct, null, null);
            networkTimeout = 0;
            networkRetry = 8;

            fileName = fn;
            fileSize = new FileInfo(fn).Length;

            running = false;
            // Starts true so that the first Go starts a Run thread.
            executed = true;
            status = STATUSSTOP;

            speedIdx = -1;
            speed = new double[MAXSPEEDSAMPLES];

            // Ceiling division: 262144 bytes give 1 chunk and 262145 give 2. An empty file also
            // gives 1 chunk, with an expected length of 0.
            totChunkNum = (int)((fileSize - 1) / CHUNKSIZE + 1);
            // Ten retry slots; Run sets all of them to -1 before the first chunk of a pass.
            errorChunk = new int[MAXTHREADS];

            nextChunkIdx = 0;

            chunkDataManager = new ChunkDataManager();

            maxThread = 5; // default #thread is 5
            runningThread = 0;

            // If a provider can't be created, its field stays null, and Dispose checks for that.
            try
            {
                md5Chunk = new System.Security.Cryptography.MD5CryptoServiceProvider();
                md5File = new System.Security.Cryptography.MD5CryptoServiceProvider();
            }
            catch (System.Security.Cryptography.CryptographicException) { }

            IOHelper.Log("TaasUploadClient created for " + fileName);
        }


        public void SetProxyStrategy(ProxyStrategy proxyStrategy)
        {
            this.proxyStrategy = proxyStrategy;
        }

        public void SetNetworkTimeout(int t)
        {
            networkTimeout = t;
        }

        public int GetNetworkTimeout()
        {
            return (networkTimeout);
        }

        public void SetNetworkRetry(int r)
        {
            // Values outside 1..16 are ignored and the previous count is kept.
            if (r >= 1 && r <= 16) networkRetry = r;
        }

        public int GetNetworkRetry()
        {
            return (networkRetry);
        }

        public bool CanGo()
        {
            // Finish is absent from the list, so a completed upload can't be restarted. running
            // must be false, meaning the last Run has waited for its workers and left its loop.
            return ((status == STATUSPAUSE ||
                    status == STATUSERROR ||
                    status == STATUSSTOP ||
                    status == STATUSFATAL) &&
                    !running);
        }

        /// <summary>
        /// Start/Resume/Retry
        /// </summary>
        public void Go()
        {
            // Status becomes running under the lock. executed is cleared here and set again by Run
            // on entry, so no second Run starts between this call and the new thread's first step.
            lock (this)
            {
                if (CanGo())
                {
                    status = STATUSRUNNING;
                    if (executed)
                    {
                        executed = false;
                        new Thread(Run).Start();
                    }
                }
            }
        }

        public bool CanPause()
        {
            // Not allowed once every chunk is done and only the final request remains, nor before
            // Run has set running.
            return (!IsFinal() && status == STATUSRUNNING && running);
        }

        /// <summary>
        /// Pause
        /// </summary>
        public void Pause()
        {
            lock (this)
            {
                if (CanPause())
                {
                    // Only the flag changes here. Run sees it, waits for chunks in flight and
                    // exits, keeping nextChunkIdx, tid and queued retries, so a later Go resumes
                    // from that point.
                    status = STATUSPAUSE;
                }
            }
        }

        public bool CanStop()
        {
            // Error is included, so an upload that has failed can still be stopped; Stop then
            // starts a Run that sends the kill and resets.
            return (!IsFinal() &&
                    (status == STATUSRUNNING || status == STATUSPAUSE || status == STATUSERROR));
        }

        /// <summary>
        /// Stop
        /// </summary>
        public void Stop()
        {
            lock (this)
            {
                if (CanStop())
                {
                    status = STATUSSTOP;
                    // When Run has already exited after a pause or an error, this is the only path
                    // by which the kill request and the reset happen.
                    if (executed)
                    {
                        executed = false;
                        new Thread(Run).Start();
                    }
                }
            }
        }

        public bool IsFinal()
        {
            lock (this)
            {
                // True when every chunk has been handed out, no retry is queued and no worker is
                // still sending; the final request may still be outstanding.
                return (nextChunkIdx >= totChunkNum && errorChunkNum == 0 && !(runningThread > 0));
            }
        }

        public bool IsError()
        {
            lock (this)
            {
                return (status == STATUSERROR || status == STATUSFATAL);
            }
        }

        /// <summary>
        /// Get the current status
        /// </summary>
        /// <returns>"Wait"/"Verify"/"XX%"/"Pause"/"Stop"/"Error"/"Fatal"/"Uploaded"</returns>
        public string GetStatus()
        {
            lock (this)
            {
                switch (status)
                {
                    case STATUSRUNNING:
                        // Running with no chunk handed out yet means that init or the first read
                        // is still pending.
                        if (nextChunkIdx == 0) return "Wait";
                        if (IsFinal()) return ("Verify");
                        // Progress is truncated, so 29.9 shows as "29%".
                        return ((int)GetProgress() + "%");
                    case STATUSERROR: return "Error";
                    case STATUSFATAL: return "Fatal";
                    case STATUSPAUSE: return "Pause";
                    case STATUSFINISH: return "Uploaded";
                    case STATUSSTOP: return "Stop";
                    default: break;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Get the current error message
        /// </summary>
        /// <returns>Error Message</returns>
        public string GetErrorMessage()
        {
            return errorMessage;
        }

        /// <summary>
        /// Get the current upload file name
        /// </summary>
        /// <returns>FileName</returns>
        public string GetFileName()
        {
            return fileName;
        }

        public string GetFileSize()
        {
            // Scales by powers of 1024 and rounds to two decimals. Dividing by 10.24 gives
            // hundredths of a KB, e.g. 1536 bytes → 150 → 1.5 KB. The MB and GB branches multiply
            // the divisor by 1024 each step.
            if (fileSize < 0x400)
            { return (string.Empty + fileSize + " B"); }
            else if (fileSize < 0x400 * 0x400)
            { return (string.Empty + ((int)(fileSize / 10.24f + .5f) / 100F) + " KB"); }
            else if (fileSize < 0x400 * 0x400 * 0x400)
            { return (string.Empty + ((int)(fileSize / (10.24f * 0x400) + .5f) / 100F) + " MB"); }
            else
            { return (string.Empty + ((int)(fileSize / (10.24f * 0x400 * 0x400) + .5f) / 100F) + " GB"); }
        }

        public string GetElapsedTime()
        {
            // Rounds milliseconds to whole seconds, e.g. 1499 ms → 1 s and 1500 ms → 2 s.
            return (FormatTime((int)(elapsedTime * .001f + .5f)));
        }

        public string GetRemainingTime()
        {
            double prg = GetProgress();
            // Extrapolates linearly from progress: 30 s elapsed at 25% gives 30 × (100/25 − 1) =
            // 90 s, shown as "0:01:30". The result is empty until there is any progress.
            return (prg <= 0) ? string.Empty : FormatTime((int)(elapsedTime * .001 * (100 / prg - 1) + .5));
        }

        public double GetProgress()
        {
            lock (this)
            {
                // Chunks handed out minus those queued for retry, so chunks still in flight
                // already count. With 10 chunks, nextChunkIdx 4 and one retry queued, progress is
                // 30.
                var idx = nextChunkIdx - errorChunkNum;
                return (idx <= 0) ? 0 : idx * 100.0 / totChunkNum;
            }
        }

        public string GetSpeed()
        {
            lock (this)
            {
                // No speed is shown when not running, while waiting for the first chunk, or when
                // only the final request is left.
                if (status != STATUSRUNNING || nextChunkIdx == 0 || IsFinal())
                {
                    return (string.Empty);
                }
            }
            // speed has its own lock because worker threads write their samples under it.
            lock (speed)
            {
                double tSpeed = 0;
                foreach (var element in speed)
                {
                    tSpeed += element;
                }
                // Averages all 100 slots, zeros included: ten samples of 256 KB/s with the other
                // slots still 0 give 26 KB/s.
                return (string.Empty + (int)(tSpeed / MAXSPEEDSAMPLES + .5) + " KB/s");
            }
        }

        /// <summary>
        /// Reclaims unmanaged resources used by this class.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool disposed = false;
        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> to release both managed and unmanaged resources;
        /// <c>false</c> to release only unmanaged resources.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // A second call to Dispose returns at once.
            if (this.disposed)
            {
                return;
            }
            else
            {
                this.disposed = true;
            }

            if (disposing)
            {
                // The two hash providers hold native handles.
                if (md5Chunk != null) md5Chunk.Dispose();
                if (md5File != null) md5File.Dispose();
            }
        }

        /// <summary>
        ///  Thread for uploading
        /// </summary>
        private void Run()
        {
            // Stop() starts a Run while the running one may not have seen the stop yet. One Run at a
            // time, or both send the kill and the older one clears running under a newer one.
            Monitor.Enter(runLock);
            // prepare for running
            lock (this)
            {
                running = true;
                // Setting executed again lets a later Stop start another Run, which then waits on
                // runLock until this one finishes.
                executed = true;
                // A nextChunkIdx of 0 marks a fresh pass, as after the first start, a stop or a
                // fatal error: the error text, time, samples, tid, retry slots and file hash all
                // start over. Otherwise the pass resumes with its tid and its partial hash.
                if (nextChunkIdx == 0)
                {
                    errorMessage = string.Empty;
                    elapsedTime = 0;
                    for (int i = speed.Length - 1; i >= 0; i--) speed[i] = 0;
                    tid = null;
                    errorChunkNum = 0;
                    for (int i = errorChunk.Length - 1; i >= 0; i--) errorChunk[i] = -1;
                    md5File.Initialize();
                }
            }

            // Time is added only on loop turns made while running, so the time spent winding down,
            // and between Runs, is not counted.
            DateTime beginDateTime = DateTime.UtcNow;

            while (running)
            {
                if (status == STATUSRUNNING)
                {
                    char op = ' ';
                    lock (this)
                    {
                        // The order of checks decides the phase. Init comes first, then chunks
                        // while any are new or queued for retry, then the final request once every
                        // worker has finished. In any other case Run sleeps 100 ms while the
                        // workers drain.
                        if (tid == null) op = 'i';
                        else if (nextChunkIdx < totChunkNum || errorChunkNum > 0) op = 'c';
                        else if (runningThread <= 0) op = 'f';
                    }
                    switch (op)
                    {
                        case 'i': SendInit(); break;
                        case 'c': SendChunk(); break;
                        case 'f': SendFinal(); break;
                        default: Thread.Sleep(MAXSPEEDSAMPLES); break;
                    }

                    DateTime endDateTime = DateTime.UtcNow;
                    elapsedTime += (long)((endDateTime - beginDateTime).TotalMilliseconds);
                    beginDateTime = endDateTime;
                }
                else
                {
                    // Leaving the running state: finish only drops the buffers; stop tells the
                    // server to discard the transfer and rewinds to chunk 0; fatal rewinds without
                    // a kill. Pause and error keep everything for a resume.
                    if (status == STATUSFINISH)
                    {
                        chunkDataManager.Reset();
                    }
                    else if (status == STATUSSTOP)
                    {
                        if (tid != null) SendKill();
                        nextChunkIdx = 0;
                        chunkDataManager.Reset();
                    }
                    else if (status == STATUSFATAL)
                    {
                        nextChunkIdx = 0;
                        chunkDataManager.Reset();
                    }

                    // Workers are awaited before running is cleared, because CanGo checks running;
                    // no new Run can start while old workers still change the counters.
                    while (runningThread > 0)
                    {
                        Thread.Sleep(MAXSPEEDSAMPLES);
                    }

                    running = false;
                }
            }

            Monitor.Exit(runLock);
        }

        private string FormatTime(int sec)
        {
            // 3725 s gives 1 h, 2 min and 5 s, written "1:02:05"; hours are neither padded nor
            // capped.
            int min = sec / 60;
            sec %= 60;
            int hour = min / 60;
            min %= 60;
            return (string.Empty + hour + (min < 10 ? ":0" + min : ":" + min) + (sec < 10 ? ":0" + sec : ":" + sec));
        }

        private static string ConvertBytesToHex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var t in bytes)
            {
                // Two lower-case hex digits per byte, so an MD5 hash becomes 32 characters.
                sb.Append(t.ToString("x2", CultureInfo.InvariantCulture));
            }

            return (sb.ToString());
        }

        private string GetLogParam()
        {
            // Without a key there is nothing to mask; otherwise every occurrence of the key in the
            // query becomes ***.
            if (string.IsNullOrEmpty(authKey) || param == null) return param;
            return param.Replace(authKey, "***");
        }

        /// <summary>
        /// Send the initial HttpWebRequest
        /// </summary>
        private bool SendInit()
        {
            IOHelper.Log("Sending Init (" + GetLogParam() + ") : " + fileName);
            // Only the base file name and the size are sent to the server here.
            string urlRequest = url + param +
                "&fn=" + HttpUtility.UrlEncode(Path.GetFileName(fileName)) +
                "&bytes=" + fileSize;
            try
            {
                string msg = SendData(urlRequest, null, 0);
                // A successful reply is "Ok tid=" followed by the transfer id, and the
                // seven-character prefix is dropped. A failed request already arrives here as an
                // UploadException thrown by SendData.
                if (!msg.StartsWith("Ok tid=", StringComparison.Ordinal))
                    throw new UploadException("Server response: unexpected");
                tid = msg.Substring(7);
                return (true);
            }
            catch (HttpException expHttp)
            {
                // StatusCodeOK (200) expected, otherwise, report error
                errorMessage = expHttp.Message;
                // A stop set in the meantime is left alone, so Run still acts on it.
                if (status == STATUSRUNNING || status == STATUSPAUSE)
                    status = STATUSERROR;
                return (false);
            }
            catch (UploadException exp)
            {
                errorMessage = exp.Message;
                if (status == STATUSRUNNING || status == STATUSPAUSE)
                    status = STATUSERROR;
                return (false);
            }
        }

        private bool SendKill()
        {
            IOHelper.Log("Sending Kill (" + GetLogParam() + ") : " + fileName);
            // Runs on the Run thread while the status is stop, which SendData's retry loop allows.
            string urlRequest = url + param +
                "&fn=" + HttpUtility.UrlEncode(fileName) +
                "&bytes=" + fileSize +
                "&tid=" + tid;
            try
            {
                string msg = SendData(urlRequest, null, 0);
                if (msg != "Ok") throw new UploadException("Server response: unexpected");
                return (true);
            }
            catch (InvalidOperationException expInv)
            {
                errorMessage = expInv.Message;
                return (false);
            }
            catch (UploadException exp)
            {
                // A refused or failed kill must not end the Run thread with an unhandled exception.
                errorMessage = exp.Message;
                return (false);
            }
        }

        private bool SendChunk()
        {
            // idx is the chunk to send. next says whether it is a first-time chunk taken from
            // nextChunkIdx or a retry taken from errorChunk.
            int idx = -1;
            bool next = true;

            while (true)
            {
                // Returns to Run as soon as the status leaves running, e.g. after a pause or after
                // a worker's error.
                if (!(status == STATUSRUNNING))
                {
                    return false;
                }
                // At the thread cap, checks again every 100 ms; the cap is checked once more under
                // the lock before a chunk is taken.
                if (runningThread >= maxThread)
                {
                    Thread.Sleep(MAXSPEEDSAMPLES);
                }
                else
                {
                    lock (this)
                    {
                        if (runningThread >= maxThread)
                        {
                            continue;
                        }
                        // Retries come before new chunks: the first occupied slot is emptied and
                        // its index reused.
                        if (errorChunkNum > 0)
                        {
                            for (int slot = 0; slot < MAXTHREADS; slot++)
                            {
                                if (errorChunk[slot] >= 0)
                                {
                                    idx = errorChunk[slot];
                                    next = false;
                                    errorChunk[slot] = -1;
                                    errorChunkNum--;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            next = true;
                            // The post-increment hands out the current index, and Run's next turn
                            // sees what remains.
                            idx = nextChunkIdx++;
                        }
                    }
                    break;
                }
            }

            byte[] data = null;
            int len = 0;

            try
            {
                using (var inStrm = File.OpenRead(fileName))
                {
                    // Multiplying as long keeps offsets beyond 2 GiB from overflowing int.
                    inStrm.Seek(idx * (long)CHUNKSIZE, SeekOrigin.Begin);
                    // The buffer comes from the shared pool and is returned with Free on the
                    // failure paths here, or by the worker after sending.
                    len = inStrm.Read(data = chunkDataManager.Alloc(), 0, CHUNKSIZE);
                    // Every chunk except the last must fill 262144 bytes. The last must hold
                    // (fileSize − 1) % 262144 + 1 bytes, e.g. 300000 bytes → 37856. Any other
                    // count is treated as a read failure.
                    if (len != (idx < totChunkNum - 1 ? CHUNKSIZE : ((fileSize - 1) % CHUNKSIZE + 1)))
                    {
                        chunkDataManager.Free(data);
                        // As for a failed open, a new chunk gives its index back.
                        if (next) nextChunkIdx = idx;
                        errorMessage = "Failed reading file: " + fileName;
                        if (status == STATUSRUNNING || status == STATUSPAUSE)
                            status = STATUSERROR;
                        return false;
                    }
                }
            }
            catch (IOException expIO)
            {
                IOHelper.Log(expIO);
                if (data != null) chunkDataManager.Free(data);
                // Giving a first-time index back lets a later Go read that chunk again.
                if (next) nextChunkIdx = idx;
                errorMessage = "Failed opening file: " + fileName;
                if (status == STATUSRUNNING || status == STATUSPAUSE)
                    status = STATUSERROR;
                return false;
            }

            // Initialize resets the hash before each use, and the hex digest is sent as v together
            // with the chunk.
            md5Chunk.Initialize();
            md5Chunk.ComputeHash(data, 0, len);
            string v = ConvertBytesToHex(md5Chunk.Hash);

            // Only first-time chunks feed the file hash, and Run reads those in index order on its
            // own thread, so the hash covers the file once from front to back. The last chunk
            // closes it with an empty final block, so md5File.Hash is ready for SendFinal.
            if (next)
            {
                md5File.TransformBlock(data, 0, len, null, 0);
                if (idx == totChunkNum - 1) md5File.TransformFinalBlock(datadummy, 0, 0);
            }

            lock (this)
            {
                // The worker is counted before it starts, so Run won't send the final request
                // while this chunk is in flight.
                runningThread++;
                IOHelper.Log("runningThread added to: " + runningThread + ", chunk idx=" + idx);
            }

            // Worker thread: uploads the chunk, returns the buffer and records a speed sample. On
            // failure it places idx in the first free retry slot, then decrements the thread
            // count.
            new Thread(
                delegate ()
                {
                    DateTime beginDateTime = DateTime.UtcNow;
                    bool sent = SendChunk(idx, data, len, v);
                    chunkDataManager.Free(data);
                    int e;
                    lock (speed)
                    {
                        if (++speedIdx >= MAXSPEEDSAMPLES)
                            speedIdx = 0;
                        // len bytes / (1.024 × ms) gives KB/s, e.g. 262144 bytes in 1000 ms → 256.
                        speed[speedIdx] = len / (1.024 * (DateTime.UtcNow - beginDateTime).TotalMilliseconds);
                    }
                    lock (this)
                    {
                        if (!sent)
                        {
                            for (e = 0; e < MAXTHREADS; e++)
                            {
                                if (errorChunk[e] < 0)
                                {
                                    errorChunk[e] = idx;
                                    errorChunkNum++;
                                    break;
                                }
                            }
                        }
                        runningThread--;
                        IOHelper.Log("runningThread reduced to: " + runningThread + ", chunk idx=" + idx);
                    }
                }).Start();
            return (true);
        }

        private bool SendChunk(int idx, byte[] chunk, int len, string v)
        {
            IOHelper.Log("Sending Chunk (" + GetLogParam() + ") : " + fileName + " idx=" + idx);
            // Chunk requests carry only the tid, the index and the chunk hash; the case parameters
            // were sent with init.
            string urlRequest = url +
                "tid=" + tid +
                "&idx=" + idx +
                "&v=" + v;
            try
            {
                // A zero-length chunk (empty file) goes out as the one-byte dummy body, because
                // SendData treats len 0 as no data.
                string msg = SendData(urlRequest, chunk, len);
                if (msg != "Ok") throw new UploadException("Server response: unexpected");
                return (true);
            }
            catch (IOException expIO)
            {
                // Each failure sets error only from running or paused, leaving a stop in place;
                // the worker then queues the chunk for retry.
                errorMessage = expIO.Message;
                if (status == STATUSRUNNING || status == STATUSPAUSE)
                    status = STATUSERROR;
                return (false);
            }
            catch (InvalidOperationException expInv)
            {
                errorMessage = expInv.Message;
                if (status == STATUSRUNNING || status == STATUSPAUSE)
                    status = STATUSERROR;
                return (false);
            }
            catch (NullReferenceException expNR)
            {
                errorMessage = expNR.Message;
                if (status == STATUSRUNNING || status == STATUSPAUSE)
                    status = STATUSERROR;
                return (false);
            }
            catch (UploadException exp)
            {
                errorMessage = exp.Message;
                if (status == STATUSRUNNING || status == STATUSPAUSE)
                    status = STATUSERROR;
                return (false);
            }
        }

        /// <summary>
        /// Send an empty HttpWebRequest to finish the uploading
        /// </summary>
        private bool SendFinal()
        {
            IOHelper.Log("Sending Final (" + GetLogParam() + ") : " + fileName);
            // The whole-file MD5 is complete here, because reading the last chunk closed md5File.
            string urlRequest = url +
                "tid=" + tid +
                "&v=" + ConvertBytesToHex(md5File.Hash);
            try
            {
                string msg = SendData(urlRequest, null, 0);
                // Null means SendData got 202. This branch waits half a second and returns, so
                // Run's next turn sends the final request again.
                if (msg == null)
                {
                    Thread.Sleep(500);
                    return true;
                }
                if (msg != "Ok") throw new UploadException("Server response: unexpected");
                // Only an exact "Ok" marks the upload finished; Run then frees the buffers and
                // exits.
                status = STATUSFINISH;
                return (true);
            }
            catch (InvalidOperationException expInv)
            {
                errorMessage = expInv.Message;
                // Fatal makes Run rewind to chunk 0, so the next Go restarts the whole upload. An
                // unexpected reply below only sets error, so a Go resends just the final request.
                status = STATUSFATAL;
                return (false);
            }
            catch (UploadException exp)
            {
                errorMessage = exp.Message;
                status = STATUSERROR;
                return (false);
            }
        }

        private string SendData(string url, byte[] data, int len)
        {
            // msg holds the text of the last failure, which becomes the UploadException message
            // after the loop.
            string msg = string.Empty;
            int count = 0;
            // Retries stop as soon as the status leaves running, so pause ends the loop between
            // attempts. Stop lets requests go on, or the kill that Run sends when stopping never leaves.
            while ((status == STATUSRUNNING || status == STATUSSTOP) && count < networkRetry)
            {
                try
                {
                    DateTime beginTime = DateTime.Now;
                    HttpWebRequest httpWRequest = proxyStrategy.CreateHttpWebRequestWithProperProxy(new Uri(url));
                    // Zero or a negative value leaves the request's default timeouts.
                    if (networkTimeout > 0)
                    {
                        httpWRequest.Timeout = networkTimeout;
                        httpWRequest.ReadWriteTimeout = networkTimeout;
                    }

                    httpWRequest.ContentType = "application/octet-stream";
                    httpWRequest.CookieContainer = authCookies;

                    // Requests without data send the one-byte dummy, so every request carries a
                    // body.
                    int statusCode = (len == 0) ? IOHelper.SendWebRequest(httpWRequest, datadummy, 1, out msg) : IOHelper.SendWebRequest(httpWRequest, data, len, out msg);
                    // 200 returns the body, 202 returns null for SendFinal, 289 retries with the
                    // server's text, and 299 or any other code ends the retries at once.
                    if (statusCode == 200) return msg;
                    else if (statusCode == 202)
                    {
                        return null;
                    }
                    else if (statusCode == 289)
                    {
                        msg = "Server response: " + msg;
                    }
                    else if (statusCode == 299)
                    {
                        msg = "Server response: " + msg;
                        break;
                    }
                    else
                    {
                        msg = "Server response: error=" + statusCode;
                        break;
                    }
                }
                catch (ProtocolViolationException expPV)
                {
                    // Transport exceptions are logged and retried after the same 200 ms pause.
                    IOHelper.Log(expPV);
                    msg = "Uploading exception: " + expPV.Message;
                }
                catch (InvalidOperationException expInv)
                {
                    IOHelper.Log(expInv);
                    msg = "Uploading exception: " + expInv.Message;
                }
                catch (NotSupportedException expNS)
                {
                    IOHelper.Log(expNS);
                    msg = "Uploading exception: " + expNS.Message;
                }
                catch (UploadException exp)
                {
                    IOHelper.Log(exp);
                    msg = "Uploading exception: " + exp.Message;
                }
                Thread.Sleep(200);
                count++;
            }
            // Reached when the attempts run out, when a 299 or other code ends the loop, or when
            // the status on entry was neither running nor stop; in that last case the message is
            // empty.
            throw new UploadException(msg);
        }

        /// <summary>
        /// Pool of 20 reusable chunk buffers (the array length reuses the value of STATUSFINISH),
        /// each tracked by one bit in usage. A slot's buffer is created the first time that slot is
        /// allocated.
        /// </summary>
        private class ChunkDataManager
        {
            private byte[][] data;

            // usage bits: bit=0 free, bit=1 used
            private int usage;

            public ChunkDataManager()
            {
                data = new byte[STATUSFINISH][];
                Reset();
            }

            public byte[] Alloc()
            {
                int idx;
                lock (data)
                {
                    // The first clear bit wins; with all 20 slots in use, Alloc logs and returns
                    // null.
                    for (idx = 0; idx < STATUSFINISH; idx++)
                    {
                        if ((usage & (1 << idx)) == 0)
                        {
                            if (data[idx] == null) data[idx] = new byte[CHUNKSIZE];
                            usage |= (1 << idx);
                            return (data[idx]);
                        }
                    }
                }
                IOHelper.Log("ChunkDataManager: out of memory");
                return (null);
            }

            public void Free(byte[] d)
            {
                int idx;
                lock (data)
                {
                    for (idx = 0; idx < STATUSFINISH; idx++)
                    {
                        // Buffers are matched by reference, so only a buffer handed out by this
                        // pool is found.
                        if (data[idx] == d)
                        {
                            if ((usage & (1 << idx)) == 0)
                            {
                                IOHelper.Log("ChunkDataManager: double free");
                            }
                            else
                            {
                                usage &= ~(1 << idx);
                            }
                            return;
                        }
                    }
                }
                IOHelper.Log("ChunkDataManager: violate free");
            }

            public void Reset()
            {
                // Marks every slot free and drops every buffer, so the next pass allocates fresh
                // ones.
                lock (data)
                {
                    usage = 0;
                    for (int idx = 0; idx < STATUSFINISH; idx++) data[idx] = null;
                }
            }
        }
    }
}
