using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace TaasWebServiceClient
{
    /// <summary>
    /// Sends the requests of the client and writes its trace log.
    /// </summary>
    public static class IOHelper
    {
        private const string LogCategory = "TaasWebServiceClient";

        /// <summary>
        /// Sends the request and reads the answer, whatever its status code.
        /// </summary>
        /// <param name="request">The request, with its headers and cookies already set.</param>
        /// <param name="data">The body to POST, or null to send a GET.</param>
        /// <param name="len">How many bytes of <paramref name="data"/> to send.</param>
        /// <param name="body">The text of the answer's body.</param>
        /// <returns>The HTTP status code of the answer.</returns>
        /// <exception cref="WebException">The server gave no answer (no connection, time-out).</exception>
        public static int SendWebRequest(HttpWebRequest request, byte[] data, int len, out string body)
        {
            if (data != null)
            {
                request.Method = "POST";
                request.ContentLength = len;
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(data, 0, len);
                }
            }
            else
            {
                request.Method = "GET";
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException exp)
            {
                // An answer with an error code is still an answer: its code and body go back to the caller.
                response = exp.Response as HttpWebResponse;
                if (response == null)
                {
                    Log(exp);
                    throw;
                }
            }

            using (response)
            {
                // UTF-8 unless the answer names its charset.
                Encoding encoding = Encoding.UTF8;
                string contentType = response.ContentType ?? string.Empty;
                int at = contentType.IndexOf("charset=", StringComparison.OrdinalIgnoreCase);
                if (at >= 0)
                {
                    try
                    {
                        encoding = Encoding.GetEncoding(contentType.Substring(at + 8).Split(';')[0].Trim(' ', '"'));
                    }
                    catch (ArgumentException)
                    {
                        encoding = Encoding.UTF8;
                    }
                }

                using (var reader = new StreamReader(response.GetResponseStream(), encoding))
                {
                    body = reader.ReadToEnd();
                }

                return (int)response.StatusCode;
            }
        }

        /// <summary>
        /// Writes a line to the library's trace log.
        /// </summary>
        /// <param name="message">The text of the line.</param>
        public static void Log(string message)
        {
            Trace.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + message, LogCategory);
        }

        /// <summary>
        /// Writes an exception to the library's trace log.
        /// </summary>
        /// <param name="exception">The exception, logged with its stack.</param>
        public static void Log(Exception exception)
        {
            Log(exception == null ? "(null exception)" : exception.ToString());
        }
    }
}
