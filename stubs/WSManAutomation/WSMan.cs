// Stand-in for the WinRM automation COM API (WSManAutomation interop: IWSMan, WSManClass,
// IWSManConnectionOptions, IWSManSession, IWSManEnumerator). Managed: a session of any machine
// name answers from THIS machine, which plays the remote machine (see RegistryProvider and
// Win32Provider). Mono's Marshal.ReleaseComObject throws for these managed objects.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Xml;

namespace WSManAutomation
{
    /// <summary>The WS-Management automation object: makes connection options and sessions.</summary>
    public interface IWSMan
    {
        /// <summary>Returns a new <see cref="IWSManConnectionOptions"/>.</summary>
        object CreateConnectionOptions();

        /// <summary>Returns a new <see cref="IWSManSession"/> to the machine named by the connection.</summary>
        object CreateSession(string connection, int flags, object connectionOptions);
    }

    /// <summary>The credentials of a connection.</summary>
    public interface IWSManConnectionOptions
    {
        /// <summary>The user name to connect as; empty for the current user.</summary>
        string UserName { get; }
    }

    /// <summary>A session to one machine.</summary>
    public interface IWSManSession
    {
        /// <summary>The operation timeout in milliseconds.</summary>
        int Timeout { get; }

        /// <summary>Returns the XML of the instance that the resource URI (with its selectors) names.</summary>
        string Get(object resourceUri, int flags);

        /// <summary>Runs a method of the resource and returns its output XML.</summary>
        string Invoke(string actionUri, object resourceUri, string parameters, int flags);

        /// <summary>Enumerates the instances of the resource (the callers pass no filter, and none is applied).</summary>
        IWSManEnumerator Enumerate(object resourceUri, string filter, string dialect, int flags);
    }

    /// <summary>Reads the items of an enumeration one by one.</summary>
    public interface IWSManEnumerator
    {
        /// <summary>True when every item has been read.</summary>
        bool AtEndOfStream { get; }

        /// <summary>Returns the next item's XML, or an empty string at the end.</summary>
        string ReadItem();
    }

    /// <summary>The creatable WS-Management automation class.</summary>
    public class WSManClass : IWSMan
    {
        /// <summary>Returns new, empty connection options.</summary>
        public object CreateConnectionOptions()
        {
            return new ConnectionOptions();
        }

        /// <summary>Returns a session; like the real API it does not connect until the first operation.</summary>
        public object CreateSession(string connection, int flags, object connectionOptions)
        {
            return new Session();
        }
    }

    /// <summary>Connection options.</summary>
    internal sealed class ConnectionOptions : IWSManConnectionOptions
    {
        /// <inheritdoc/>
        public string UserName { get; } = string.Empty;
    }

    /// <summary>A session, answered from this machine.</summary>
    internal sealed class Session : IWSManSession
    {
        /// <inheritdoc/>
        public int Timeout { get; } = 60000;

        /// <inheritdoc/>
        public string Get(object resourceUri, int flags)
        {
            return Win32Provider.Get(Convert.ToString(resourceUri, CultureInfo.InvariantCulture));
        }

        /// <inheritdoc/>
        public string Invoke(string actionUri, object resourceUri, string parameters, int flags)
        {
            string uri = Convert.ToString(resourceUri, CultureInfo.InvariantCulture);
            string action = Faults.LastSegment(actionUri ?? string.Empty);
            string className = Faults.ClassName(uri);
            if (string.Equals(className, "StdRegProv", StringComparison.OrdinalIgnoreCase))
            {
                return RegistryProvider.Invoke(action, Faults.LoadXml(parameters));
            }

            if (string.Equals(className, "Win32_Service", StringComparison.OrdinalIgnoreCase))
            {
                return Win32Provider.InvokeServiceMethod(action, uri);
            }

            throw Faults.NotFound(uri);
        }

        /// <inheritdoc/>
        public IWSManEnumerator Enumerate(object resourceUri, string filter, string dialect, int flags)
        {
            return new Enumerator(Win32Provider.Enumerate(Convert.ToString(resourceUri, CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>Reads a fixed list of items.</summary>
    internal sealed class Enumerator : IWSManEnumerator
    {
        private readonly IList<string> items;
        private int next;

        /// <summary>Creates an enumerator over the items.</summary>
        internal Enumerator(IList<string> items)
        {
            this.items = items;
        }

        /// <inheritdoc/>
        public bool AtEndOfStream
        {
            get { return this.next >= this.items.Count; }
        }

        /// <inheritdoc/>
        public string ReadItem()
        {
            return this.AtEndOfStream ? string.Empty : this.items[this.next++];
        }
    }

    /// <summary>Resource URI parsing and the COM errors that the real API raises.</summary>
    internal static class Faults
    {
        /// <summary>WBEM_E_NOT_FOUND.</summary>
        private const int NotFoundCode = unchecked((int)0x80041002);

        /// <summary>WBEM_E_INVALID_PARAMETER.</summary>
        private const int InvalidParameterCode = unchecked((int)0x80041008);

        /// <summary>The last path segment of a URI, without its query.</summary>
        internal static string LastSegment(string uri)
        {
            int query = uri.IndexOf('?');
            string path = query < 0 ? uri : uri.Substring(0, query);
            return path.Substring(path.LastIndexOf('/') + 1);
        }

        /// <summary>The WMI class that a resource URI names (its last path segment).</summary>
        internal static string ClassName(string uri)
        {
            return LastSegment(uri ?? string.Empty);
        }

        /// <summary>The selectors of a resource URI ("...?Name=WinRM&amp;X=Y").</summary>
        internal static IDictionary<string, string> Selectors(string uri)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int query = (uri ?? string.Empty).IndexOf('?');
            if (query >= 0)
            {
                foreach (string pair in uri.Substring(query + 1).Split('&', '+'))
                {
                    int eq = pair.IndexOf('=');
                    if (eq > 0)
                    {
                        result[pair.Substring(0, eq)] = Uri.UnescapeDataString(pair.Substring(eq + 1));
                    }
                }
            }

            return result;
        }

        /// <summary>Parses a request body; a malformed body is refused as the service would.</summary>
        internal static XmlDocument LoadXml(string xml)
        {
            var doc = new XmlDocument { XmlResolver = null };
            try
            {
                doc.LoadXml(xml ?? string.Empty);
            }
            catch (XmlException e)
            {
                throw new COMException("The WS-Management service cannot process the request: the input is not well-formed XML. " + e.Message, InvalidParameterCode);
            }

            return doc;
        }

        /// <summary>The error for a resource or instance that does not exist.</summary>
        internal static COMException NotFound(string what)
        {
            return new COMException("The WS-Management service cannot process the request. The resource was not found: " + what, NotFoundCode);
        }
    }
}
