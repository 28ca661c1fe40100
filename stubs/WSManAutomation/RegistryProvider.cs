// Stand-in for WMI's registry provider (StdRegProv in root\default) as WinRM's Invoke answers it,
// served from this machine's registry through Microsoft.Win32.Registry (Mono: its file registry).
// Enumeration replies hold the names, then the types, then the return code as the last child.
// Value replies hold the data only (one child per byte or string), as the callers read every
// child as data; a value that is missing or of another type gives a reply with no child.
using System;
using System.Globalization;
using System.Security;
using System.Xml;
using Microsoft.Win32;

namespace WSManAutomation
{
    /// <summary>Answers the StdRegProv methods from this machine's registry.</summary>
    internal static class RegistryProvider
    {
        /// <summary>The namespace of StdRegProv's input and output elements.</summary>
        internal const string Namespace = "http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/StdRegProv";

        /// <summary>The methods answered, in their canonical spelling.</summary>
        private static readonly string[] Methods =
        {
            "EnumKey", "EnumValues", "GetStringValue", "GetExpandedStringValue", "GetBinaryValue", "GetDWORDValue", "GetMultiStringValue",
        };

        /// <summary>Runs a StdRegProv method (name matched without case) and returns its output XML.</summary>
        internal static string Invoke(string action, XmlDocument input)
        {
            string method = Array.Find(Methods, m => string.Equals(m, action, StringComparison.OrdinalIgnoreCase));
            if (method == null)
            {
                throw Faults.NotFound("StdRegProv method " + action);
            }

            var output = new XmlDocument();
            XmlElement root = output.CreateElement("p", method + "_OUTPUT", Namespace);
            output.AppendChild(root);

            int code;
            RegistryKey key = OpenKey(Argument(input, "hDefKey"), Argument(input, "sSubKeyName"), out code);
            try
            {
                if (method == "EnumKey" || method == "EnumValues")
                {
                    if (key != null)
                    {
                        Enumerate(key, method == "EnumValues", root);
                    }

                    Add(root, "ReturnValue", code.ToString(CultureInfo.InvariantCulture));
                }
                else if (key != null)
                {
                    ReadValue(key, method, Argument(input, "sValueName"), root);
                }
            }
            finally
            {
                if (key != null && key != BaseKey(Argument(input, "hDefKey")))
                {
                    key.Close();
                }
            }

            return output.OuterXml;
        }

        /// <summary>Writes the subkey names, or the value names and then their type codes.</summary>
        private static void Enumerate(RegistryKey key, bool values, XmlElement root)
        {
            if (!values)
            {
                foreach (string name in key.GetSubKeyNames())
                {
                    Add(root, "sNames", name);
                }

                return;
            }

            string[] names = key.GetValueNames();
            foreach (string name in names)
            {
                Add(root, "sNames", name);
            }

            foreach (string name in names)
            {
                RegistryValueKind kind = key.GetValueKind(name);
                int type = kind == RegistryValueKind.None ? 0 : (int)kind;
                Add(root, "Types", type.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>Writes the data of one value when it exists and has the method's type.</summary>
        private static void ReadValue(RegistryKey key, string method, string valueName, XmlElement root)
        {
            object data = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (data == null)
            {
                return;
            }

            RegistryValueKind kind = key.GetValueKind(valueName);
            if (method == "GetStringValue" && kind == RegistryValueKind.String)
            {
                Add(root, "sValue", (string)data);
            }
            else if (method == "GetExpandedStringValue" && kind == RegistryValueKind.ExpandString)
            {
                Add(root, "sValue", Environment.ExpandEnvironmentVariables((string)data));
            }
            else if (method == "GetDWORDValue" && kind == RegistryValueKind.DWord)
            {
                Add(root, "uValue", unchecked((uint)Convert.ToInt32(data, CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture));
            }
            else if (method == "GetBinaryValue" && kind == RegistryValueKind.Binary)
            {
                foreach (byte b in (byte[])data)
                {
                    Add(root, "uValue", b.ToString(CultureInfo.InvariantCulture));
                }
            }
            else if (method == "GetMultiStringValue" && kind == RegistryValueKind.MultiString)
            {
                foreach (string s in (string[])data)
                {
                    Add(root, "sValue", s);
                }
            }
        }

        /// <summary>
        /// Opens a key read-only; null with a return code (2 missing, 5 denied, 6 unknown hive)
        /// when it cannot. '/' counts as a separator too, for paths joined by Path.Combine on Mono.
        /// </summary>
        private static RegistryKey OpenKey(string hive, string subKey, out int code)
        {
            RegistryKey baseKey = BaseKey(hive);
            if (baseKey == null)
            {
                code = 6;
                return null;
            }

            string path = (subKey ?? string.Empty).Replace('/', '\\').Trim('\\');
            try
            {
                RegistryKey key = path.Length == 0 ? baseKey : baseKey.OpenSubKey(path, false);
                code = key == null ? 2 : 0;
                return key;
            }
            catch (SecurityException)
            {
                code = 5;
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                code = 5;
                return null;
            }
        }

        /// <summary>The root key for a hDefKey code (2147483648 + n), or null for an unknown code.</summary>
        private static RegistryKey BaseKey(string hive)
        {
            uint code;
            if (!uint.TryParse((hive ?? string.Empty).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out code))
            {
                return null;
            }

            switch (code)
            {
                case 0x80000000:
                    return Registry.ClassesRoot;
                case 0x80000001:
                    return Registry.CurrentUser;
                case 0x80000002:
                    return Registry.LocalMachine;
                case 0x80000003:
                    return Registry.Users;
                case 0x80000005:
                    return Registry.CurrentConfig;
                default:
                    return null;
            }
        }

        /// <summary>The text of the input element with this local name, or null.</summary>
        private static string Argument(XmlDocument input, string name)
        {
            if (input.DocumentElement == null)
            {
                return null;
            }

            foreach (XmlNode node in input.DocumentElement.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Element && node.LocalName == name)
                {
                    return node.InnerText;
                }
            }

            return null;
        }

        /// <summary>Appends one output parameter element.</summary>
        private static void Add(XmlElement root, string name, string text)
        {
            XmlElement e = root.OwnerDocument.CreateElement("p", name, Namespace);
            e.InnerText = text;
            root.AppendChild(e);
        }
    }
}
