using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Ionic.Zip;
using Scout.Properties;

namespace Scout
{
    /// <summary>
    /// Methods shared by the whole program (StaticTouch.GlobalMethods): settings, the PowerShell
    /// host, the report package and the log.
    /// </summary>
    public class GlobalTouch
    {
        /// <summary>
        /// Name of the options file in StaticTouch.DirSettings
        /// </summary>
        public const string OptionFileName = "ScoutOptions.xml";

        private const string LogListenerName = "ScoutLog";

        /// <summary>
        /// Admin snap-ins of the products, in the order they are looked for.
        /// </summary>
        private static readonly string[,] snapinRunTypes =
        {
            { "Obrotro.Broker.Admin.V2", "XD7" },
            { "Obrotro.Broker.Admin.V1", "XD5" },
            { "Obrotro.XenDesktop.Admin", "XD4" },
            { "Obrotro.XenApp.Commands 6.0", "XA60" },
            { "Obrotro.XenApp.Commands", "XA65" }
        };

        private static string localhostFqdn = null;

        private Runspace globalRunspace = null;

        /// <summary>
        /// GlobalTouch loads the options file of StaticTouch.DirSettings.
        /// </summary>
        public GlobalTouch()
        {
            this.LocalFqdn = GetLocalhostFqdn();
            this.DomainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            this.GConfig = new ScoutSetting();
            this.GConfig.Load(Path.Combine(StaticTouch.DirSettings, OptionFileName));
        }

        /// <summary>
        /// GConfig
        /// </summary>
        public ScoutSetting GConfig { get; set; }

        /// <summary>
        /// Fully qualified name of this machine
        /// </summary>
        public string LocalFqdn { get; private set; }

        /// <summary>
        /// DNS domain of this machine
        /// </summary>
        public string DomainName { get; private set; }

        /// <summary>
        /// Fully qualified name of this machine, looked up once.
        /// </summary>
        /// <returns>The name</returns>
        public static string GetLocalhostFqdn()
        {
            if (localhostFqdn == null)
            {
                try
                {
                    localhostFqdn = Dns.GetHostEntry(Dns.GetHostName()).HostName;
                }
                catch (SocketException e)
                {
                    Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception: " + e.Message);
                    localhostFqdn = Environment.MachineName;
                }
            }
            return localhostFqdn;
        }

        /// <summary>
        /// Writes the log (Logger) into Scout.log in StaticTouch.DirLog.
        /// </summary>
        public static void SetupLogListner()
        {
            TraceListener old = Trace.Listeners[LogListenerName];
            if (old != null)
            {
                Trace.Listeners.Remove(old);
                old.Close();
            }
            if (!Directory.Exists(StaticTouch.DirLog))
            {
                Directory.CreateDirectory(StaticTouch.DirLog);
            }
            Trace.Listeners.Add(new TextWriterTraceListener(Path.Combine(StaticTouch.DirLog, "Scout.log"), LogListenerName));
            Trace.AutoFlush = true;
            Logger.Info(MethodBase.GetCurrentMethod().Name, StaticTouch.TitleString);
        }

        /// <summary>
        /// Sets the run type as given (/producttype=); the snap-in check is then skipped.
        /// </summary>
        /// <param name="value">Name of a RunType, any case</param>
        public static void SetProductRunType(string value)
        {
            StaticTouch.Runtype = (RunType)Enum.Parse(typeof(RunType), value, true);
            StaticTouch.SkipProductCheck = true;
        }

        /// <summary>
        /// Finds the run type: XDC when the remote PowerShell SDK is installed, else from the admin
        /// snap-ins that the shell has; Local when it has none.
        /// </summary>
        /// <returns>StaticTouch.Runtype</returns>
        public static RunType GetProductRunType()
        {
            if (!StaticTouch.SkipProductCheck && StaticTouch.GlobalMethods.CreateGlobalRunspace())
            {
                StaticTouch.Runtype = RunType.Local;
                string snapins = StaticTouch.GlobalMethods.RunScript("Get-PSSnapin -Registered | ForEach-Object { $_.Name + ' ' + $_.Version }");
                if (snapins != null)
                {
                    for (int i = snapinRunTypes.GetLength(0) - 1; i >= 0; i--)
                    {
                        if (snapins.IndexOf(snapinRunTypes[i, 0], StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            StaticTouch.Runtype = (RunType)Enum.Parse(typeof(RunType), snapinRunTypes[i, 1]);
                        }
                    }
                }
                if (CXCwcMethods.IsRemotePoshInstalled())
                {
                    StaticTouch.Runtype = RunType.XDC;
                }
            }
            Logger.Info(MethodBase.GetCurrentMethod().Name, "RunType = " + StaticTouch.Runtype);
            return StaticTouch.Runtype;
        }

        /// <summary>
        /// Opens the runspace that the scripts run in and adds the site's admin snap-ins to it.
        /// </summary>
        /// <returns>true when the runspace is open</returns>
        public bool CreateGlobalRunspace()
        {
            if (this.globalRunspace == null)
            {
                try
                {
                    Runspace runspace = RunspaceFactory.CreateRunspace();
                    runspace.Open();
                    this.globalRunspace = runspace;
                }
                catch (RuntimeException e)
                {
                    Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception: " + e.Message);
                    return false;
                }
                this.RunScript("Get-PSSnapin -Registered | ForEach-Object { Add-PSSnapin $_.Name }");
            }
            return true;
        }

        /// <summary>
        /// Runs a script in the global runspace.
        /// </summary>
        /// <param name="script">The script</param>
        /// <returns>What the script wrote, as text; null when it failed</returns>
        public string RunScript(string script)
        {
            Logger.Info(MethodBase.GetCurrentMethod().Name, script);
            try
            {
                using (PowerShell ps = PowerShell.Create())
                {
                    if (this.globalRunspace != null)
                    {
                        ps.Runspace = this.globalRunspace;
                    }
                    ps.AddScript(script).AddCommand("Out-String");
                    StringBuilder sb = new StringBuilder();
                    foreach (PSObject result in ps.Invoke())
                    {
                        sb.Append(result);
                    }
                    return sb.ToString();
                }
            }
            catch (RuntimeException e)
            {
                Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Runs a script on a worker thread of its own and waits for its end.
        /// </summary>
        /// <param name="script">The script</param>
        /// <returns>What the script wrote, as text; null when it failed</returns>
        public string RunScriptAsync(string script)
        {
            string result = null;
            Thread worker = new Thread(() => result = this.RunScript(script));
            worker.Start();
            worker.Join();
            return result;
        }

        /// <summary>
        /// Starts a program and returns what it printed.
        /// </summary>
        /// <param name="cmd">The program</param>
        /// <param name="args">Its arguments</param>
        /// <param name="workingDirectory">Its folder; null for the current one</param>
        /// <param name="input">Text for its standard input; null for none</param>
        /// <param name="waitForExit">Wait for its end and return its output</param>
        /// <returns>Its standard output and error; null when it could not start</returns>
        public string ProcessCli(string cmd, string args, string workingDirectory, string input, bool waitForExit)
        {
            Logger.Info(MethodBase.GetCurrentMethod().Name, cmd + " " + args);
            ProcessStartInfo psi = new ProcessStartInfo(cmd, args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardInput = input != null;
            psi.RedirectStandardOutput = waitForExit;
            psi.RedirectStandardError = waitForExit;
            if (workingDirectory != null)
            {
                psi.WorkingDirectory = workingDirectory;
            }
            try
            {
                using (Process process = Process.Start(psi))
                {
                    if (input != null)
                    {
                        process.StandardInput.Write(input);
                        process.StandardInput.Close();
                    }
                    if (!waitForExit)
                    {
                        return string.Empty;
                    }
                    string error = null;
                    Thread errorReader = new Thread(() => error = process.StandardError.ReadToEnd());
                    errorReader.Start();
                    string output = process.StandardOutput.ReadToEnd();
                    errorReader.Join();
                    process.WaitForExit();
                    Logger.Info(MethodBase.GetCurrentMethod().Name, string.Format(CultureInfo.InvariantCulture, "ExitCode = {0}", process.ExitCode));
                    return output + error;
                }
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Makes a text one field of a CSV line, quoted when it holds a comma, a quote or a line
        /// break.
        /// </summary>
        /// <param name="value">The text</param>
        /// <returns>The field</returns>
        public string ConvertToCsv(string value)
        {
            if (value.IndexOfAny(new char[] { ',', '"', '\r', '\n' }) < 0)
            {
                return value;
            }
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Writes Manifest.xml into the package: this host and one Computer per machine in the tree.
        /// </summary>
        /// <param name="tv">The tree of the collection</param>
        public void CreateManifestFile(TreeView tv)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("Manifest");
            doc.AppendChild(root);
            XmlElement server = doc.CreateElement("ScoutServer");
            server.InnerText = this.LocalFqdn;
            root.AppendChild(server);
            root.SetAttribute("RunType", StaticTouch.Runtype.ToString());
            root.SetAttribute("Farm", StaticTouch.FarmName);
            root.SetAttribute("Date", DateTime.Now.ToString("s", CultureInfo.InvariantCulture));
            List<TreeNode> nodes = new List<TreeNode>();
            foreach (TreeNode node in tv.Nodes)
            {
                nodes.Add(node);
            }
            for (int i = 0; i < nodes.Count; i++)
            {
                CXDataMachine cdm = nodes[i] as CXDataMachine;
                if (cdm != null)
                {
                    XmlElement computer = doc.CreateElement("Computer");
                    computer.SetAttribute("Name", cdm.Text);
                    computer.SetAttribute("Type", cdm.VM.VMType.ToString());
                    root.AppendChild(computer);
                }
                else
                {
                    foreach (TreeNode child in nodes[i].Nodes)
                    {
                        nodes.Add(child);
                    }
                }
            }
            if (!Directory.Exists(StaticTouch.DirTmp))
            {
                Directory.CreateDirectory(StaticTouch.DirTmp);
            }
            doc.Save(Path.Combine(StaticTouch.DirTmp, "Manifest.xml"));
        }

        /// <summary>
        /// Builds a data tree of an unpacked package: a node per folder, whose table holds the
        /// folder's CSV data.
        /// </summary>
        /// <param name="path">Folder</param>
        /// <returns>The node of the folder</returns>
        public CXDataNode EnumCreateTreeNode(string path)
        {
            CXDataNode node = new CXDataNode();
            node.Text = Path.GetFileName(path);
            foreach (string csv in Directory.GetFiles(path, "*.csv"))
            {
                DataTable table = ReadCsv(csv);
                if (node.CxdnTable == null)
                {
                    node.CxdnTable = table;
                }
                else
                {
                    node.CxdnTable.Merge(table, true, MissingSchemaAction.Add);
                }
            }
            foreach (string dir in Directory.GetDirectories(path))
            {
                node.Nodes.Add(this.EnumCreateTreeNode(dir));
            }
            return node;
        }

        /// <summary>
        /// Unpacks a zip into a folder; a file that is not a zip leaves the folder as it is.
        /// </summary>
        /// <param name="zipFile">The zip</param>
        /// <param name="folder">The folder</param>
        public void ShellUnzip(string zipFile, string folder)
        {
            Logger.Info(MethodBase.GetCurrentMethod().Name, zipFile + " -> " + folder);
            try
            {
                using (ZipFile zip = ZipFile.Read(zipFile))
                {
                    zip.ExtractAll(folder, ExtractExistingFileAction.OverwriteSilently);
                }
            }
            catch (ZipException e)
            {
                // What is not a zip unpacks to nothing, which the package check then rejects.
                Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Sizes the grid's columns: each to its content while they fit, else shares the width.
        /// </summary>
        /// <param name="dg">The grid</param>
        public void SetDatagridColumnWidth(System.Windows.Controls.DataGrid dg)
        {
            double total = 0;
            foreach (System.Windows.Controls.DataGridColumn col in dg.Columns)
            {
                total += col.ActualWidth;
            }
            System.Windows.Controls.DataGridLengthUnitType unit = total < dg.ActualWidth
                ? System.Windows.Controls.DataGridLengthUnitType.Star : System.Windows.Controls.DataGridLengthUnitType.Auto;
            foreach (System.Windows.Controls.DataGridColumn col in dg.Columns)
            {
                col.Width = new System.Windows.Controls.DataGridLength(1, unit);
            }
        }

        /// <summary>
        /// A brush of ScoutPlus.xaml.
        /// </summary>
        /// <param name="name">Its key</param>
        /// <returns>The brush</returns>
        public object GetBackgroundBrush(string name)
        {
            if (StaticTouch.ResDict == null)
            {
                StaticTouch.ResDict = System.Windows.Application.LoadComponent(new Uri("ScoutPlus.xaml", UriKind.Relative)) as System.Windows.ResourceDictionary;
            }
            return StaticTouch.ResDict[name];
        }

        /// <summary>
        /// The role of a machine, as the machine list shows it.
        /// </summary>
        /// <param name="cdm">The machine</param>
        /// <returns>The role's text</returns>
        public string GetVirtualMachineRole(CXDataMachine cdm)
        {
            switch (cdm.VM.VMType)
            {
                case VirtualMachineType.XAServer:
                    return Resources.VirtualMachine_Role_XAServer;
                case VirtualMachineType.Controller:
                    return Resources.VirtualMachine_Role_Controller;
                case VirtualMachineType.Vda:
                    return Resources.VirtualMachine_Role_Vda;
                case VirtualMachineType.ServerVda:
                    return Resources.VirtualMachine_Role_ServerVda;
                case VirtualMachineType.Local:
                    return Resources.VirtualMachine_Role_Local;
                default:
                    return Resources.VirtualMachine_Role_Unsupported;
            }
        }

        /// <summary>
        /// Writes GConfig into the options file.
        /// </summary>
        public void SaveOptionXml()
        {
            this.GConfig.Save(Path.Combine(StaticTouch.DirSettings, OptionFileName));
        }

        /// <summary>
        /// Reads a CSV file: the first line names the columns, each further line is a row; a
        /// quoted field may hold commas, doubled quotes and line breaks.
        /// </summary>
        private static DataTable ReadCsv(string file)
        {
            DataTable table = new DataTable(Path.GetFileNameWithoutExtension(file));
            table.Locale = CultureInfo.InvariantCulture;
            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;
            string text = File.ReadAllText(file);
            for (int i = 0; i <= text.Length; i++)
            {
                char c = i < text.Length ? text[i] : '\n';
                if (quoted)
                {
                    if (c != '"')
                    {
                        field.Append(c);
                    }
                    else if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append(c);
                        i++;
                    }
                    else
                    {
                        quoted = false;
                    }
                }
                else if (c == '"')
                {
                    quoted = true;
                }
                else if (c == ',')
                {
                    fields.Add(field.ToString());
                    field.Length = 0;
                }
                else if (c == '\n')
                {
                    fields.Add(field.ToString().TrimEnd('\r'));
                    field.Length = 0;
                    if (fields.Count > 1 || fields[0].Length > 0)
                    {
                        AddCsvRow(table, fields);
                    }
                    fields.Clear();
                }
                else
                {
                    field.Append(c);
                }
            }
            return table;
        }

        private static void AddCsvRow(DataTable table, List<string> fields)
        {
            if (table.Columns.Count == 0)
            {
                foreach (string name in fields)
                {
                    string column = name;
                    for (int n = 2; table.Columns.Contains(column); n++)
                    {
                        column = name + n.ToString(CultureInfo.InvariantCulture);
                    }
                    table.Columns.Add(column);
                }
                return;
            }
            DataRow row = table.NewRow();
            for (int i = 0; i < fields.Count && i < table.Columns.Count; i++)
            {
                row[i] = fields[i];
            }
            table.Rows.Add(row);
        }
    }
}
