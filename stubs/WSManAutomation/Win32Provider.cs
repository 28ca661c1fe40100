// Stand-in for the Win32 classes of WMI (root\cimv2) as WinRM returns them, built from THIS
// machine: Win32_OperatingSystem (Environment, CultureInfo), Win32_Service and
// Win32_DependentService (ServiceController: empty where the machine has no Windows services).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Win32;

namespace WSManAutomation
{
    /// <summary>Builds the instances of the Win32 classes in the WS-Management WMI shape.</summary>
    internal static class Win32Provider
    {
        /// <summary>The resource URI prefix of the root\cimv2 classes.</summary>
        private const string CimV2 = "http://schemas.microsoft.com/wbem/wsman/1/wmi/root/cimv2/";

        /// <summary>WS-Addressing namespace (prefix a in references).</summary>
        private static readonly XNamespace Addressing = "http://schemas.xmlsoap.org/ws/2004/08/addressing";

        /// <summary>WS-Management namespace (prefix w in references).</summary>
        private static readonly XNamespace WsMan = "http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd";

        /// <summary>Returns the instance that the URI's selectors name (the first one when it has none).</summary>
        internal static string Get(string uri)
        {
            IDictionary<string, string> selectors = Faults.Selectors(uri);
            XElement found = Instances(Faults.ClassName(uri)).FirstOrDefault(i => Matches(i, selectors));
            if (found == null)
            {
                throw Faults.NotFound(uri);
            }

            return found.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>Returns every instance of the URI's class.</summary>
        internal static IList<string> Enumerate(string uri)
        {
            return Instances(Faults.ClassName(uri)).Select(i => i.ToString(SaveOptions.DisableFormatting)).ToList();
        }

        /// <summary>Runs StartService or StopService on the service that the URI names.</summary>
        internal static string InvokeServiceMethod(string action, string uri)
        {
            string name;
            Faults.Selectors(uri).TryGetValue("Name", out name);
            ServiceController service = Services().FirstOrDefault(s => string.Equals(s.ServiceName, name, StringComparison.OrdinalIgnoreCase));
            bool start = string.Equals(action, "StartService", StringComparison.OrdinalIgnoreCase);
            if (service == null || (!start && !string.Equals(action, "StopService", StringComparison.OrdinalIgnoreCase)))
            {
                throw Faults.NotFound(uri);
            }

            // Win32_Service return codes: 0 done, 10 already running, 5 cannot accept the control.
            int code = 0;
            try
            {
                if (start && service.Status == ServiceControllerStatus.Running)
                {
                    code = 10;
                }
                else if (start)
                {
                    service.Start();
                }
                else
                {
                    service.Stop();
                }
            }
            catch (InvalidOperationException)
            {
                code = 5;
            }

            XNamespace p = CimV2 + "Win32_Service";
            return new XElement(p + (action + "_OUTPUT"), new XAttribute(XNamespace.Xmlns + "p", p), new XElement(p + "ReturnValue", code)).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>The instances of a class; a class this stand-in does not know is not found.</summary>
        private static IEnumerable<XElement> Instances(string className)
        {
            switch (className.ToUpperInvariant())
            {
                case "WIN32_OPERATINGSYSTEM":
                    return new[] { OperatingSystem() };
                case "WIN32_SERVICE":
                    return Services().Select(Service).ToList();
                case "WIN32_DEPENDENTSERVICE":
                    return Services().SelectMany(s => s.DependentServices.Select(d => Dependency(s.ServiceName, d.ServiceName))).ToList();
                default:
                    throw Faults.NotFound("WMI class " + className);
            }
        }

        /// <summary>This machine's operating system.</summary>
        private static XElement OperatingSystem()
        {
            Version version = Environment.OSVersion.Version;
            return Instance(
                "Win32_OperatingSystem",
                "Caption", OsCaption(),
                "Version", string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}", version.Major, version.Minor, Math.Max(version.Build, 0)),
                "CSName", Environment.MachineName,
                "CodeSet", CultureInfo.CurrentCulture.TextInfo.ANSICodePage.ToString(CultureInfo.InvariantCulture),
                "OSLanguage", CultureInfo.InstalledUICulture.LCID.ToString(CultureInfo.InvariantCulture),
                "Locale", CultureInfo.CurrentCulture.LCID.ToString("X4", CultureInfo.InvariantCulture),
                "OSArchitecture", Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit",
                "BuildNumber", Math.Max(version.Build, 0).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>The product name: Windows' ProductName, else os-release's PRETTY_NAME, else the OS version text.</summary>
        private static string OsCaption()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                object product = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", null);
                if (product != null)
                {
                    return "Microsoft " + product;
                }
            }
            else if (File.Exists("/etc/os-release"))
            {
                string line = File.ReadAllLines("/etc/os-release").FirstOrDefault(l => l.StartsWith("PRETTY_NAME=", StringComparison.Ordinal));
                if (line != null)
                {
                    return line.Substring("PRETTY_NAME=".Length).Trim('"');
                }
            }

            return Environment.OSVersion.VersionString;
        }

        /// <summary>This machine's services; none where the service manager cannot be read.</summary>
        private static IList<ServiceController> Services()
        {
            try
            {
                return ServiceController.GetServices();
            }
            catch (Exception e) when (e is InvalidOperationException || e is ExternalException || e is PlatformNotSupportedException || e is NotImplementedException)
            {
                return new ServiceController[0];
            }
        }

        /// <summary>One Win32_Service instance.</summary>
        private static XElement Service(ServiceController s)
        {
            string state = s.Status.ToString();
            state = Regex.Replace(state, "(?<=[a-z])(?=[A-Z])", " ");
            string mode = s.StartType == ServiceStartMode.Automatic ? "Auto" : s.StartType.ToString();
            object image = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\" + s.ServiceName, "ImagePath", null);
            return Instance(
                "Win32_Service",
                "DisplayName", s.DisplayName,
                "Name", s.ServiceName,
                "PathName", image == null ? string.Empty : Environment.ExpandEnvironmentVariables(image.ToString()),
                "StartMode", mode,
                "Started", s.Status == ServiceControllerStatus.Running ? "true" : "false",
                "State", state);
        }

        /// <summary>One Win32_DependentService instance: the dependent service needs the antecedent.</summary>
        private static XElement Dependency(string antecedent, string dependent)
        {
            XElement item = Instance("Win32_DependentService");
            XNamespace p = item.Name.Namespace;
            item.Add(new XAttribute(XNamespace.Xmlns + "a", Addressing), new XAttribute(XNamespace.Xmlns + "w", WsMan));
            item.Add(Reference(p + "Antecedent", antecedent), Reference(p + "Dependent", dependent));
            return item;
        }

        /// <summary>An endpoint reference to a Win32_BaseService instance by its name.</summary>
        private static XElement Reference(XName name, string serviceName)
        {
            return new XElement(
                name,
                new XElement(Addressing + "Address", "http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous"),
                new XElement(
                    Addressing + "ReferenceParameters",
                    new XElement(WsMan + "ResourceURI", CimV2 + "Win32_BaseService"),
                    new XElement(WsMan + "SelectorSet", new XElement(WsMan + "Selector", new XAttribute("Name", "Name"), serviceName))));
        }

        /// <summary>An instance element of the class with its properties given as name, value pairs.</summary>
        private static XElement Instance(string className, params string[] properties)
        {
            XNamespace p = CimV2 + className;
            var item = new XElement(p + className, new XAttribute(XNamespace.Xmlns + "p", p));
            for (int i = 0; i + 1 < properties.Length; i += 2)
            {
                item.Add(new XElement(p + properties[i], properties[i + 1]));
            }

            return item;
        }

        /// <summary>True when each condition names a property of the instance with that value (case ignored).</summary>
        private static bool Matches(XElement instance, IDictionary<string, string> conditions)
        {
            return conditions.All(c => instance.Elements().Any(e =>
                string.Equals(e.Name.LocalName, c.Key, StringComparison.OrdinalIgnoreCase)
                && string.Equals(e.Value, c.Value, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
