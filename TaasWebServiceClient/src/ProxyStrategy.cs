using System;
using System.Net;

namespace TaasWebServiceClient
{
    /// <summary>
    /// Builds the requests of the client with the proxy that its mode asks for.
    /// </summary>
    public class ProxyStrategy
    {
        private readonly ProxyMode mode;
        private readonly Uri proxyAddress;
        private readonly ICredentials proxyCredentials;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProxyStrategy"/> class.
        /// </summary>
        /// <param name="mode">Direct: no proxy. System: the system's proxy. User: the proxy given here.</param>
        /// <param name="proxyAddress">The proxy of the User mode; not read by the other modes.</param>
        /// <param name="proxyCredentials">The credentials for the User mode's proxy, or null for none.</param>
        public ProxyStrategy(ProxyMode mode, Uri proxyAddress, ICredentials proxyCredentials)
        {
            this.mode = mode;
            this.proxyAddress = proxyAddress;
            this.proxyCredentials = proxyCredentials;
        }

        /// <summary>
        /// Creates a request for the address with the proxy of this strategy.
        /// </summary>
        /// <param name="uri">The address of the request.</param>
        /// <returns>The request, not yet sent.</returns>
        public HttpWebRequest CreateHttpWebRequestWithProperProxy(Uri uri)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            switch (this.mode)
            {
                case ProxyMode.System:
                    IWebProxy systemProxy = WebRequest.GetSystemWebProxy();
                    systemProxy.Credentials = CredentialCache.DefaultCredentials;
                    request.Proxy = systemProxy;
                    break;
                case ProxyMode.User:
                    var userProxy = new WebProxy(this.proxyAddress);
                    if (this.proxyCredentials != null)
                    {
                        userProxy.Credentials = this.proxyCredentials;
                    }

                    request.Proxy = userProxy;
                    break;
                default:
                    request.Proxy = null;
                    break;
            }

            return request;
        }
    }
}
