/*
 * Reads the registry of one remote computer over WS-Management by calling methods of the WMI
 * StdRegProv class through a WSMan COM session. The constructor opens the session once, and every
 * later request reuses it. RetrieveRegistryKey and RetrieveRegistryValue build the StdRegProv
 * input XML and return the raw response, or null after a caught failure. RetrieveRegistryDetails
 * walks a key's values, and optionally its subkeys, writing one CSV line per value through
 * ConvertRegDataValueString, while GetSubkeys returns only subkey names. Discard releases the COM
 * objects and comes last.
 */
using Ionic.Zip;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Xml;
using System.Xml.XPath;

namespace Scout
{
    public class WinRMSession
    {
        /// <summary>
        /// server name that is passed to the constructor
        /// </summary>
        private string serverName = null;

        /// <summary>
        /// manOptions and manSession are two object that need to maintained to enable 
        /// communication with remote registry
        /// </summary>
        private WSManAutomation.IWSManConnectionOptions manOptions = null;
        /// <summary>
        /// Null when CreateSession threw; ManSession then yields null, and Get, RetrieveRegistryKey
        /// and RetrieveRegistryValue catch the resulting NullReferenceException and return null.
        /// </summary>
        private WSManAutomation.IWSManSession manSession = null;

        /// <summary>
        /// Creates default connection options and a session to svrName. A COMException releases and
        /// clears the options, while a NullReferenceException keeps them; in both cases the session
        /// stays null and the constructor returns normally, so the failure shows only later as null
        /// results.
        /// </summary>
        public WinRMSession(string svrName)
        {
            // The WSMan factory object lives only in this local; only the options and the session
            // made from it are kept in fields.
            WSManAutomation.IWSMan manObj = new WSManAutomation.WSManClass();
            manOptions = (WSManAutomation.IWSManConnectionOptions)manObj.CreateConnectionOptions();

            Logger.Info("WinRMSession", "Enter for " + svrName);
            serverName = svrName;

            if (manOptions != null)
            {
                Logger.Info("WinRMSession", "_option.UserName " + manOptions.UserName);
                try
                {
                    manSession = (WSManAutomation.IWSManSession)manObj.CreateSession(svrName, 0, manOptions);
                    Logger.Info("WinRMSession", string.Format(CultureInfo.InvariantCulture, "manSession.Timeout = {0}", manSession.Timeout));
                }
                catch (NullReferenceException e)
                {
                    Logger.Info("WinRMSession", "Exception: manSession " + e.Message);
                }
                catch (COMException e)
                {
                    Logger.Info("WinRMSession", "Exception: manSession " + e.Message);
                    // No session holds these options, so they are released here, and the field is
                    // nulled so Discard does not release them a second time.
                    Marshal.ReleaseComObject(manOptions);
                    manOptions = null;
                }
            }

            Logger.Info("WinRMSession", "Exit for "+svrName);
        }

        /// <summary>
        /// Returns the field as is, which may be null; each request method dereferences it inside
        /// its try block.
        /// </summary>
        private WSManAutomation.IWSManSession ManSession
        {
            get { return manSession; }
        }

        #region WS-Man operations

        /// <summary>
        /// Fetches the resource at URI cls with flags 0 and returns the response XML, or null when
        /// access is denied, the session is null or the COM call fails.
        /// </summary>
        public string Get(string cls, string filter, string dialect)
        {
            try
            {
                return ManSession.Get(cls, 0);
            }
            catch (UnauthorizedAccessException e)
            {
                Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception " + e.Message);
            }
            catch (NullReferenceException e)
            {
                Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception " + e.Message);
            }
            catch (COMException e)
            {
                Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Used to invoke WS-Man actions allows invoking WSMAN ssession actions against the system
        /// XML namespace-qualified action string
        /// XML string that represents the output of the action.
        /// </summary>
        public string Invoke(string actionuri, string resourceuri, string inputparm)
        {
            string resultStr = null;

            try
            {
                // Only COMException is caught here, so with a null session the
                // NullReferenceException reaches the caller.
                resultStr = ManSession.Invoke(actionuri, resourceuri, inputparm, 0);
            }
            catch (COMException e)
            {
                Logger.Info("RRV", "Exception: " + e.Message);
            }
            return resultStr;
        }

        /// <summary>
        /// This releases both COM objects (those that exist); the instance cannot be used after
        /// this call.
        /// </summary>
        public void Discard()
        {
            if (manSession != null) Marshal.ReleaseComObject(manSession);
            if (manOptions != null) Marshal.ReleaseComObject(manOptions);
        }
        #endregion

        #region WSMAN remote registry operations

        /// <summary>
        /// Base resource URI of the WMI root/default namespace; the request methods append the
        /// class name StdRegProv to it.
        /// </summary>
        static string resURI = "http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/";

        /// <summary>
        /// Calls the StdRegProv method named by actionValue (callers here pass "enumvalues" and
        /// "enumkey") on key subkey of hive hkey and returns the response XML. For example, subkey
        /// "A&amp;B" with "enumkey" gives the body &lt;p:enumkey_INPUT
        /// xmlns:p="(resURI)StdRegProv"&gt;&lt;p:hDefKey&gt;(hkey)&lt;/p:hDefKey&gt;&lt;p:sSubKeyName&gt;A&amp;amp;B&lt;/p:sSubKeyName&gt;&lt;/p:enumkey_INPUT&gt;.
        /// </summary>
        public string RetrieveRegistryKey(string hkey, string subkey, string actionValue)
        {
            Logger.Info("RRK", String.Format(CultureInfo.InvariantCulture, "{0}: {1}, {2}, {3}, {4}", 
                "Enter", serverName, hkey, subkey, actionValue));
            
            string resultStr = null;
            // The three catches below turn access-denied, null-session and COM failures into a
            // logged null result.
            try
            {
                // Retrieve the Subkeys of the Subkey under the Hive
                string selectorSetStr = String.Format(CultureInfo.InvariantCulture, "{0}{1}", resURI, "StdRegProv");

                // The request body is the StdRegProv method input element named "<action>_INPUT".
                // The key and value names are XML-escaped, as a name may hold '&' or '<'.
                string actionInput = String.Format(CultureInfo.InvariantCulture, "<p:{0}_INPUT xmlns:p=\"{1}\">", actionValue, selectorSetStr);
                // hkey is inserted without escaping, so it must already be valid element text.
                actionInput += String.Format(CultureInfo.InvariantCulture, "<p:hDefKey>{0}</p:hDefKey>",hkey);
                actionInput += String.Format(CultureInfo.InvariantCulture, "<p:sSubKeyName>{0}</p:sSubKeyName>", SecurityElement.Escape(subkey));
                actionInput += String.Format(CultureInfo.InvariantCulture, "</p:{0}_INPUT>", actionValue);

                // Invoke Enumeration via Invoke
                resultStr = ManSession.Invoke(actionValue, selectorSetStr, actionInput, 0);
            }
            catch (UnauthorizedAccessException e)
            {
                Logger.Info("RRK", "Exception: "+e.Message);
            }
            catch (NullReferenceException e)
            {
                Logger.Info("RRK", "Exception: "+e.Message);
            }
            catch (COMException e)
            {
                Logger.Info("RRK", "Exception: "+e.Message);
            }

            Logger.Info("RRK", "Exit");
            return resultStr;
        }

        /// <summary>
        /// Reads one value's data. valueType is the type code that enumvalues returned for the
        /// value, and EnumMethods.GetAction picks the StdRegProv getter from it. The body adds the
        /// escaped sValueName to the hive and subkey. Returns the response XML, or null after a COM
        /// or null-reference failure; unlike RetrieveRegistryKey, UnauthorizedAccessException is
        /// not caught here.
        /// </summary>
        public string RetrieveRegistryValue(string hkey, string subkey, string valueName, string valueType)
        {
            Logger.Info("RRV", String.Format(CultureInfo.InvariantCulture, "{0}: {1}, {2}, {3}, {4}, {5}", 
                "Enter", serverName, hkey, subkey, valueName, valueType));

            string resultStr = null;
            try
            {
                string action = EnumMethods.GetAction(valueType);

                // Retrieve the Values of the Subkey under the Hive
                string selectorSetStr = String.Format(CultureInfo.InvariantCulture, "{0}{1}", resURI, "StdRegProv");

                string actionInput = String.Format(CultureInfo.InvariantCulture, "<p:{0}_INPUT xmlns:p=\"{1}\">", action, selectorSetStr);
                actionInput += String.Format(CultureInfo.InvariantCulture, "<p:hDefKey>{0}</p:hDefKey>", hkey);
                actionInput += String.Format(CultureInfo.InvariantCulture, "<p:sSubKeyName>{0}</p:sSubKeyName>", SecurityElement.Escape(subkey));

                // Need to provide parameter for DWORD, QWORD, String, ExpandString and Binary
                actionInput += String.Format(CultureInfo.InvariantCulture, "<p:sValueName>{0}</p:sValueName>", SecurityElement.Escape(valueName));

                actionInput += String.Format(CultureInfo.InvariantCulture, "</p:{0}_INPUT>", action);

                // Invoke Enumeration via Invoke
                resultStr = ManSession.Invoke(action, selectorSetStr, actionInput, 0);
            }
            catch (COMException e)
            {
                Logger.Info("RRV", "Exception: " + e.Message);
            }
            catch (NullReferenceException e)
            {
                Logger.Info("RRV", "Exception: " + e.Message);
            }

            Logger.Info("RRV", "Exit");
            return resultStr;
        }

        /// <summary>
        /// Turns a getter response into the data text written to the CSV. vtype is the decimal type
        /// code, cast straight to RegistryValueKind (for example "4" is DWord), and xp must wrap an
        /// XmlDocument, because its navigator's underlying object is cast to one. Scalar kinds read
        /// the first child element's text.
        /// </summary>
        public string ConvertRegDataValueString(string vtype, IXPathNavigable xp)
        {
            XmlDocument val = (XmlDocument)xp.CreateNavigator().UnderlyingObject;

            string sval = string.Empty;
            string valstring = val.DocumentElement.ChildNodes[0].InnerText;

            // int.Parse throws FormatException on non-numeric vtype, and that exception is not
            // caught in this method.
            switch ((RegistryValueKind)int.Parse(vtype, CultureInfo.InvariantCulture))
            {
                // Each child element holds one byte as decimal text and is written as two hex
                // digits, so children "1" and "255" give "01FF".
                case RegistryValueKind.Binary:
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    for (int i = 0; i < val.DocumentElement.ChildNodes.Count; i++)
                    {
                        sb.AppendFormat("{0:X2}", int.Parse(val.DocumentElement.ChildNodes[i].InnerText, CultureInfo.InvariantCulture));
                    }

                    sval = sb.ToString();
                    break;
                // The decimal text is shown as eight hex digits: "10" gives "0000000A".
                case RegistryValueKind.DWord:
                    sval = String.Format(CultureInfo.InvariantCulture, "{0:X8}",
                        ulong.Parse(valstring, CultureInfo.InvariantCulture));
                    break;
                // Same as DWord with sixteen digits: "10" gives "000000000000000A".
                case RegistryValueKind.QWord:
                    sval = String.Format(CultureInfo.InvariantCulture, "{0:X16}",
                        ulong.Parse(valstring, CultureInfo.InvariantCulture));
                    break;
                case RegistryValueKind.MultiString:
                    // Each child element holds one of the strings; they are joined with "\0" as
                    // reg.exe shows them, so "a" and "b" give "a\0b".
                    for (int i = 1; i < val.DocumentElement.ChildNodes.Count; i++)
                    {
                        // Starts at index 1 because valstring already holds child 0; the separator
                        // is the two characters backslash and zero, not a NUL character.
                        valstring += "\\0" + val.DocumentElement.ChildNodes[i].InnerText;
                    }

                    sval = StaticTouch.GlobalMethods.ConvertToCsv(valstring);
                    break;
                case RegistryValueKind.String:
                case RegistryValueKind.ExpandString:
                    sval = StaticTouch.GlobalMethods.ConvertToCsv(valstring);
                    break;
                // Any other kind leaves sval empty, so the value's data column is blank.
                case RegistryValueKind.Unknown:
                default:
                    break;
            }
            return sval;
        }
        /// <summary>
        ///  <?xml version="1.0" ?>
        ///  - <_reg_zenum_values xmlns="http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/StdRegProv"><return>0</return>
        ///  - <values>
        ///   - <p:value xmlns:p="http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/StdRegProv">_ALWAYS_SHOW_Outlook_E031109B</p:value> 
        ///   - <p:value xmlns:p="http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/StdRegProv">PortableOperatingSystem</p:value> 
        ///   - <p:value xmlns:p="http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/StdRegProv">SilentInstall</p:value> 
        ///   - <p:value xmlns:p="http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/StdRegProv">ForceBroadcast</p:value> 
        ///   - <p:value xmlns:p="http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/StdRegProv">E9E6A3FD-7330-4FFE-BCEB-AB5902310710</p:value> 
        ///   - <p:value xmlns:p="http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/StdRegProv">12.0.6656.5000</p:value> 
        ///   - <p:value xmlns:p="http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/StdRegProv">Microsoft Outlook 2007</p:value> 
        ///   + <p:value xmlns:p="http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/StdRegProv">
        ///   - <p:value xmlns:p="http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/StdRegProv">Microsoft</p:value> 
        ///   - <p:value xmlns:p="http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/StdRegProv">ProxyBin</p:value> 
        ///   - <p:value xmlns:p="http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/StdRegProv">WindowsInstaller</p:value> 
        ///   - <p:value xmlns:p="http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/StdRegProv">WindowsFolder</p:value> 
        ///   - <p:value xmlns:p="http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/StdRegProv">TransformsSecure</p:value> 
        ///   - <p:value xmlns:p="http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/StdRegProv">UILevel</p:value> 
        ///   - <p:value xmlns:p="http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/StdRegProv">IgnoreTrustDialogForPolicyDeployment_42360436</p:value> 
        ///  </values>
        /// - <types>
        ///   <p:type xmlns:p="http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/StdRegProv">1</p:type> 
        ///   <p:type xmlns:p="http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/StdRegProv">4</p:type> 
        ///   <p:type xmlns:p="http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/StdRegProv">4</p:type> 
        ///   <p:type xmlns:p="http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/StdRegProv">4</p:type> 
        ///   <p:type xmlns:p="http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/StdRegProv">1</p:type> 
        ///   <p:type xmlns:p="http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/StdRegProv">1</p:type> 
        ///   <p:type xmlns:p="http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/StdRegProv">1</p:type> 
        ///   <p:type xmlns:p="http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/StdRegProv">1</p:type> 
        ///   <p:type xmlns:p="http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/StdRegProv">4</p:type> 
        ///   <p:type xmlns:p="http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/StdRegProv">0</p:type> 
        ///   <p:type xmlns:p="http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/StdRegProv">1</p:type> 
        ///   <p:type xmlns:p="http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/StdRegProv">1</p:type> 
        ///   <p:type xmlns:p="http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/StdRegProv">4</p:type> 
        ///   <p:type xmlns:p="http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/StdRegProv">4</p:type> 
        ///   <p:type xmlns:p="http://schemas.microsoft.com/wbem/wsman/1/wmi/root/default/StdRegProv">4</p:type> 
        ///   </types>
        ///   </_reg_zenum_values>
        /// </summary>
        public void RetrieveRegistryDetails(string defKey, string subkey, bool recursive, string dirPath,
          System.IO.StreamWriter sw)
        {
            // Lists the values of defKey\subkey, fetches each one and writes it to sw as
            // "hive,subkey,name,type,data", then, when recursive, repeats this for every subkey,
            // depth first. A null enumvalues response ends the whole call, so its subkeys are not
            // visited either.
            string xmlValues = RetrieveRegistryKey(defKey, subkey, "enumvalues");
            if (xmlValues == null)
                return;

            Logger.Verbose(MethodBase.GetCurrentMethod().Name, 
                String.Format(CultureInfo.InvariantCulture, "xmlValues: {0}", xmlValues));

            XmlDocument xmlValuesDoc = new XmlDocument();
            xmlValuesDoc.LoadXml(xmlValues); // convert obtained string to xml doc
            // The response's children are the value names, then their type codes, then the return
            // code last. With two values that is [name0, name1, type0, type1, ret]: the count is 5
            // and 5/2 = 2, so the loop pairs child 0 with 2 and child 1 with 3 and never reaches
            // index 4.
            int nValues = xmlValuesDoc.DocumentElement.ChildNodes.Count;

            XmlNode xmlRetValNode = xmlValuesDoc.DocumentElement.ChildNodes[nValues - 1];
            // "0" is the provider's success code; any other code is logged and the values are
            // skipped, but the subkeys are still visited below.
            if (xmlRetValNode.InnerText == "0")
            {
                // A count of 1 means the response holds only the return code, so the key has no
                // values.
                if (nValues > 1)
                {
                    for (int i = 0; i < nValues / 2; i++)
                    {
                        XmlNode xnValue = xmlValuesDoc.DocumentElement.ChildNodes[i];
                        XmlNode xnVType = xmlValuesDoc.DocumentElement.ChildNodes[i + (nValues / 2)];

                        // Each value costs one more remote call; a null result skips just that
                        // value.
                        string xmlValueData = RetrieveRegistryValue(defKey, subkey, xnValue.InnerText, xnVType.InnerText);
                        if (xmlValueData == null)
                            continue;

                        Logger.Verbose(MethodBase.GetCurrentMethod().Name,
                            String.Format(CultureInfo.InvariantCulture, "xmlValueData: {0}", xmlValueData));
                        
                        
                        XmlDocument xmlValueDoc = new XmlDocument();
                        xmlValueDoc.LoadXml(xmlValueData);
                        // nValueData feeds only the log line below; the written data comes from
                        // ConvertRegDataValueString over the whole document.
                        XmlNode nValueData = xmlValueDoc.DocumentElement.ChildNodes[0];

                        Logger.Verbose(MethodBase.GetCurrentMethod().Name,
                            String.Format(CultureInfo.InvariantCulture, "value={0}, valuetype={1}, valuedata={2}",
                            xnValue.InnerText, xnVType.InnerText, nValueData.InnerText));

                        // The hive and type columns come from EnumMethods lookups keyed by defKey
                        // and by the type code text; this line uses the current culture, unlike
                        // the invariant formatting elsewhere.
                        sw.WriteLine(string.Format(CultureInfo.CurrentCulture,
                         "{0},{1},{2},{3},{4}",
                         EnumMethods.DictKeyHive[defKey],
                         subkey, xnValue.InnerText,
                         EnumMethods.DictValType[xnVType.InnerText],
                         ConvertRegDataValueString(xnVType.InnerText, xmlValueDoc)));
                     }
                }
            }
            else
            {
                Logger.Verbose(MethodBase.GetCurrentMethod().Name,
                      "Return value is " + xmlRetValNode.InnerText);
            }

            if (recursive)
            {
                // An enumkey response holds the subkey names followed by the return code, so the
                // loop below runs count - 1 times; a null response ends the call after the values
                // have been written.
                string xmlSubKeys = RetrieveRegistryKey(defKey, subkey, "enumkey");
                if (xmlSubKeys == null)
                    return;
                Logger.Verbose(MethodBase.GetCurrentMethod().Name,
                  String.Format(CultureInfo.InvariantCulture, "xmlKeys: {0}", xmlSubKeys));
                    
                XmlDocument xmlSubKeysDoc = new XmlDocument();
                xmlSubKeysDoc.LoadXml(xmlSubKeys);
                int nSubKeysCnt = xmlSubKeysDoc.DocumentElement.ChildNodes.Count;
                xmlRetValNode = xmlSubKeysDoc.DocumentElement.ChildNodes[nSubKeysCnt - 1];

                if (xmlRetValNode.InnerText == "0")
                {
                    for (int i = 0; i < nSubKeysCnt - 1; i++)
                    {
                        XmlNode xn = xmlSubKeysDoc.DocumentElement.ChildNodes[i];
                        Logger.Verbose(MethodBase.GetCurrentMethod().Name,
                           String.Format(CultureInfo.InvariantCulture, "subkey: {0}", subkey + "\\" + xn.InnerText));
                        
                        // The names are joined with a backslash, the registry path separator; a
                        // key name may hold characters that a file path may not. The recursion
                        // goes one call deeper for each level of key nesting.
                        RetrieveRegistryDetails(defKey, subkey + "\\" + xn.InnerText, 
                            recursive, dirPath, sw);                      
                    }
                }
                else
                {
                    Logger.Verbose(MethodBase.GetCurrentMethod().Name,
                          "Return value is " + xmlRetValNode.InnerText);
                }
            }
        }
        #endregion
        /// <summary>
        /// Returns the names of the direct subkeys of defKey\subkey: null when the enumkey request
        /// failed, an empty list when the provider returned a non-zero code, and otherwise the
        /// names in response order.
        /// </summary>
        public IList<string> GetSubkeys(string defKey, string subkey)
        {
            Logger.Info(MethodBase.GetCurrentMethod().Name, 
                String.Format(CultureInfo.InvariantCulture, "Enter: hDefKey={0}, subkey={1}", defKey, subkey));
            List<string> retList = new List<string>();
            string xmlSubKeys = RetrieveRegistryKey(defKey, subkey, "enumkey");
           
            if (xmlSubKeys == null)
            {
                retList = null;
            }
            else
            {
                XmlDocument xmlSubKeysDoc = new XmlDocument();
                xmlSubKeysDoc.LoadXml(xmlSubKeys);
                int nSubKeysCnt = xmlSubKeysDoc.DocumentElement.ChildNodes.Count;
                XmlNode xmlRetValNode = xmlSubKeysDoc.DocumentElement.ChildNodes[nSubKeysCnt - 1];

                if (xmlRetValNode.InnerText == "0")
                {
                    for (int i = 0; i < nSubKeysCnt - 1; i++)
                    {
                        XmlNode xn = xmlSubKeysDoc.DocumentElement.ChildNodes[i];
                        retList.Add(xn.InnerText);
                    }
                }
                else
                {
                    Logger.Info(MethodBase.GetCurrentMethod().Name,
                          "Return value is " + xmlRetValNode.InnerText);
                }

                
            }
            Logger.Info(MethodBase.GetCurrentMethod().Name, "Exit");
            return retList;
        }
    }
}
