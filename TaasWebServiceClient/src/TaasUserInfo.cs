/*
 * Sends the user name and password to login/ when constructed and keeps the cookies that come
 * back; every later request reuses them, and GetAuthCookies hands them out, for example to
 * TaasUploadClient. The legal and key helpers return the HTTP status with the body in msg. GetKey
 * and GetWorkspaceUsage post a form and throw UploadException unless the status is 200.
 */
using System;
using System.Net;
using System.Web;
using System.Text;
using System.IO;
using System.Threading;

namespace TaasWebServiceClient
{
    public class TaasUserInfo
    {
        private CookieContainer authCookies;
        private ProxyStrategy proxyStrategy;

        public string TaasSiteAddress { get; set; }

        public TaasUserInfo(string site, string usr, string pwd, ProxyStrategy proxyStrategy)
        {
            this.TaasSiteAddress = site;
            // A null strategy falls back to a direct connection.
            this.proxyStrategy = (proxyStrategy != null) ? proxyStrategy : new ProxyStrategy(ProxyMode.Direct, null, null);
            // Authentication runs in the constructor, so a failed login throws out of new and no
            // instance is returned.
            Authenticate(usr, pwd);
        }

        public void SetProxyStrategy(ProxyStrategy proxyStrategy)
        {
            this.proxyStrategy = proxyStrategy;
        }

        public CookieContainer GetAuthCookies()
        {
            return (this.authCookies);
        }

        public int GetLegalAgreed(string format, out string msg)
        {
            return SendWebRequest(this.TaasSiteAddress + "legal/getagree/?format=" + format, out msg);
        }

        public int SetLegalAgreed(bool isAgreed, int version, string format, out string msg)
        {
            return SendWebRequest(this.TaasSiteAddress + "legal/setagree/?format=" + format + "&version=" + version + "&agree=" + (isAgreed ? "yes" : "no"), out msg);
        }

        public int GetLegalTerm(string format, out string msg)
        {
            // en-US, in any letter case, omits loc; any other culture name is sent as loc, e.g.
            // "de-DE".
            string culture = System.Threading.Thread.CurrentThread.CurrentCulture.Name;
            if (StringComparer.OrdinalIgnoreCase.Compare(culture, "en-US") == 0)
            { return SendWebRequest(this.TaasSiteAddress + "legal/?format=" + format, out msg); }
            else
            { return SendWebRequest(this.TaasSiteAddress + "legal/?format=" + format + "&loc=" + culture, out msg); }
        }

        public void GetKey(out string res)
        {
            string urlRequest = this.TaasSiteAddress + "upload/key/get/";
            HttpWebRequest httpWRequest = proxyStrategy.CreateHttpWebRequestWithProperProxy(new Uri(urlRequest));
            httpWRequest.CookieContainer = this.authCookies;

            httpWRequest.ContentType = "application/x-www-form-urlencoded";
            // The form body is req=datalist, and the reply body is passed back through res.
            string args = "req=" + HttpUtility.UrlEncode("datalist");
            var bytes = Encoding.UTF8.GetBytes(args);
            if (200 != IOHelper.SendWebRequest(httpWRequest, bytes, bytes.Length, out res))
            {
                throw new UploadException("GetWorkspaceUsage exception!");
            }
        }

        public int CreateKey(string name, out string msg)
        {
            return SendWebRequest(this.TaasSiteAddress + "upload/key/new/?name=" + name, out msg);
        }

        public void GetWorkspaceUsage(out string res)
        {

            string urlRequest = this.TaasSiteAddress + "AutoSupport/workspace/customer/";
            HttpWebRequest httpWRequest = proxyStrategy.CreateHttpWebRequestWithProperProxy(new Uri(urlRequest));
            httpWRequest.CookieContainer = this.authCookies;

            httpWRequest.ContentType = "application/x-www-form-urlencoded";
            string args = "req=" + HttpUtility.UrlEncode("datalist");
            var bytes = Encoding.UTF8.GetBytes(args);
            if (200 != IOHelper.SendWebRequest(httpWRequest, bytes, bytes.Length, out res))
            {
                throw new UploadException("GetWorkspaceUsage exception!");
            }
        }

        private void Authenticate(string usr, string pwd)
        {
            string url = this.TaasSiteAddress + "login/";
            HttpWebRequest httpWRequest = proxyStrategy.CreateHttpWebRequestWithProperProxy(new Uri(url));
            // A fresh container for each login; the cookies from the response land here and are
            // shared by reference with every later request.
            this.authCookies = new CookieContainer();
            httpWRequest.CookieContainer = this.authCookies;
            httpWRequest.ContentType = "application/x-www-form-urlencoded";
            string args = "usr=" + HttpUtility.UrlEncode(usr) + "&pwd=" + HttpUtility.UrlEncode(pwd);
            byte[] bytes = Encoding.UTF8.GetBytes(args);
            string msg;
            // Login succeeds only when the status is 200 and the body is exactly that JSON text,
            // spaces included; otherwise the body becomes the exception message.
            if (200 != IOHelper.SendWebRequest(httpWRequest, bytes, bytes.Length, out msg) || msg != "{ \"result\": \"Ok\" }")
            {
                throw new UploadException(msg);
            }
        }

        /// <summary>
        /// Sends with no body and turns an HttpException into status 500 with its message as the
        /// result, so callers get a status code in both cases.
        /// </summary>
        private int SendWebRequest(string url, out string res)
        {
            try
            {
                HttpWebRequest httpWRequest = proxyStrategy.CreateHttpWebRequestWithProperProxy(new Uri(url));
                httpWRequest.CookieContainer = this.authCookies;
                return IOHelper.SendWebRequest(httpWRequest, null, 0, out res);
            }
            catch (HttpException exp)
            {
                res = exp.Message;
                return 500;
            }
        }
    }
}
