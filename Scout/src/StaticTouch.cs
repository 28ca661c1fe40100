/*
 * Holds the program's shared settings as static properties, most backed by private static fields
 * with defaults. Those defaults build the folder layout from the executable's directory and a
 * per-program folder under %temp%. VDACodePageRetriever reads a collected log package: it finds
 * the computers listed in Manifest.xml, reads each one's code page from its OS.csv, and then
 * answers lookups by matching a machine name inside a log path. CXDataMachine reads its trace
 * files from DirTmp and ModuleMap.xml from DirSettings.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Xml;
using Scout.Properties;

namespace Scout
{
    /// <summary>
    /// StaticTouch
    /// </summary>
    public static class StaticTouch
    {
        /// <summary>
        /// Runflag
        /// </summary>
        public static RunFlag Runflag
        {
            // Like the other wrapped properties here, the setter changes only its own field and
            // checks nothing.
            get { return runFlag; }
            set { runFlag = value; }
        }

        /// <summary>
        /// Runtype
        /// </summary>
        public static RunType Runtype
        {
            get { return runtype; }
            set { runtype = value; }
        }

        /// <summary>
        /// CdfTracing
        /// </summary>
        public static bool CdfTracing
        {
            get { return cdfTracing; }
            set { cdfTracing = value; }
        }

        /// <summary>
        /// TraceButNotUploaded
        /// </summary>
        public static bool TraceButNotUploaded
        {
            get { return traceButNotUploaded; }
            set { traceButNotUploaded = value; }
        }

        /// <summary>
        /// EnableHidden
        /// </summary>
        public static bool EnableHidden
        {
            get { return enableHidden; }
            set { enableHidden = value; }
        }

        /// <summary>
        /// AllowHiddenFeature
        /// </summary>
        public static bool AllowHiddenFeature
        {
            get { return allowHiddenFeature; }
            set { allowHiddenFeature = value; }
        }

        /// <summary>
        /// CliXmlFirst
        /// </summary>
        public static bool CliXmlFirst
        {
            get { return cliXmlFirst; }
            set { cliXmlFirst = value; }
        }

        /// <summary>
        /// RemoveTypeLineCsv
        /// </summary>
        public static bool RemoveTypeLineCsv
        {
            get { return removeTypeLineCsv; }
            set { removeTypeLineCsv = value; }
        }

        /// <summary>
        /// ScoutState
        /// </summary>
        public static ScoutStateType ScoutState
        {
            get { return scoutState; }
            set { scoutState = value; }
        }

        /// <summary>
        /// DirUtil
        /// </summary>
        public static string DirUtil
        {
            get { return dirUtil; }
            set { dirUtil = value; }
        }

        /// <summary>
        /// DirLog
        /// </summary>
        public static string DirLog
        {
            get { return dirLog; }
            set { dirLog = value; }
        }

        /// <summary>
        /// SingleUserMode
        /// </summary>
        public static bool SingleUserMode
        {
            get { return singleUserMode; }
            set { singleUserMode = value; }
        }

        /// <summary>
        /// Str2ColumnHeader
        /// </summary>
        public static string Str2ColumnHeader
        {
            get { return str2ColumnHeader; }
            set { str2ColumnHeader = value; }
        }

        /// <summary>
        /// DirSettings
        /// </summary>
        public static string DirSettings
        {
            get { return dirSettings; }
            set { dirSettings = value; }
        }

        /// <summary>
        /// ExePath
        /// </summary>
        public static string ExePath
        {
            // Setting ExePath later does not move DirUtil, DirRes or DirSettings. Those were built
            // once from the starting value.
            get { return exePath; }
            set { exePath = value; }
        }

        /// <summary>
        /// ExeName
        /// </summary>
        public static string ExeName
        {
            get { return exeName; }
            set { exeName = value; }
        }

        /// <summary>
        /// ScoutTempFolder
        /// </summary>
        public static string ScoutTempFolder
        {
            get { return scoutTempFolder; }
            // Changing this after startup leaves DirLog, DirTmp, DirViewTmp and DirReport pointing
            // under the old folder, since they were combined when the class was initialized.
            set { scoutTempFolder = value; }
        }

        /// <summary>
        /// CallingAssemblyName
        /// </summary>
        public static string CallingAssemblyName
        {
            get { return callingAssemblyName; }
            set { callingAssemblyName = value; }
        }

        /// <summary>
        /// TitleString
        /// </summary>
        public static string TitleString
        {
            get { return titleString; }
            set { titleString = value; }
        }

        /// <summary>
        /// DirRes
        /// </summary>
        public static string DirRes
        {
            get { return dirRes; }
            set { dirRes = value; }
        }

        /// <summary>
        /// DirTmp
        /// </summary>
        public static string DirTmp
        {
            // CXDataMachine looks here for a saved "<machine>_cdf.xml" before building trace
            // settings from the map.
            get { return dirTmp; }
            set { dirTmp = value; }
        }

        /// <summary>
        /// DirViewTmp
        /// </summary>
        public static string DirViewTmp
        {
            get { return dirViewTmp; }
            set { dirViewTmp = value; }
        }

        /// <summary>
        /// DirReport
        /// </summary>
        public static string DirReport
        {
            get { return dirReport; }
            set { dirReport = value; }
        }

        /// <summary>
        /// PSScriptSW
        /// </summary>
        public static StreamWriter PSScriptSW { get; set; }

        /// <summary>
        /// WinrmScriptSW
        /// </summary>
        public static StreamWriter WinrmScriptSW { get; set; }

        /// <summary>
        /// CpuLoad
        /// </summary>
        public static PerformanceCounter CpuLoad { get; set; }

        /// <summary>
        /// MemLoad
        /// </summary>
        public static PerformanceCounter MemLoad { get; set; }

        /// <summary>
        /// IOLoad
        /// </summary>
        public static PerformanceCounter IOLoad { get; set; }

        /// <summary>
        /// StrSaveFileFormat
        /// </summary>
        public static string StrSaveFileFormat
        {
            // Format string with two slots. Slot 0 is formatted as
            // year-month-day-hourminutesecond, and slot 1 is a free value, so the result reads
            // "Scout-" followed by those two parts joined with a dash.
            get { return saveformat; }
            set { saveformat = value; }
        }

        /// <summary>
        /// MaxReportFolderLength
        /// </summary>
        public static int MaxReportFolderLength { get; set; }

        /// <summary>
        /// TotalDataPoints
        /// </summary>
        public static int TotalDataPoints { get; set; }

        /// <summary>
        /// TraceOverwrite
        /// </summary>
        public static bool TraceOverwrite { get; set; }

        /// <summary>
        /// GlobalMethods
        /// </summary>
        public static GlobalTouch GlobalMethods { get; set; }

        /// <summary>
        /// MachineMode
        /// </summary>
        public static bool MachineMode { get; set; }

        /// <summary>
        /// ManualMode
        /// </summary>
        public static bool ManualMode
        {
            get { return manualMode; }
            set { manualMode = value; }
        }

        /// <summary>
        /// HidenVariables
        /// </summary>
        public static HidenVars HidenVariables { get; set; }

        /// <summary>
        /// ResDict
        /// </summary>
        public static ResourceDictionary ResDict { get; set; }

        /// <summary>
        /// CollectedPackage
        /// </summary>
        public static Collection<CollectedDataPackage> CollectedPackage
        {
            get { return collectedPackage; }
            set { collectedPackage = value; }
        }

        /// <summary>
        /// InitialInternetAccess
        /// </summary>
        public static bool InitialInternetAccess { get; set; }

        /// <summary>
        /// FarmName
        /// </summary>
        public static string FarmName { get; set; }

        /// <summary>
        /// SkipProductCheck
        /// </summary>
        public static bool SkipProductCheck { get; set; }

        /// <summary>
        /// Manual mode starts on and the run type starts as local. Run flag None and state Null
        /// mark that nothing is running yet.
        /// </summary>
        private static bool manualMode = true;
        private static RunType runtype = RunType.Local;
        private static RunFlag runFlag = RunFlag.None;
        private static bool cdfTracing = false;
        private static bool traceButNotUploaded = false;
        private static bool enableHidden = false;
        private static bool allowHiddenFeature = false;
        /// <summary>
        /// CliXmlFirst and RemoveTypeLineCsv both start on. All other boolean switches above start
        /// off.
        /// </summary>
        private static bool cliXmlFirst = true;
        private static bool removeTypeLineCsv = true;
        private static string exePath = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().EscapedCodeBase).LocalPath);
        private static string exeName = Assembly.GetEntryAssembly().GetName().Name;
        /// <summary>
        /// Expands %temp% and appends the entry assembly name. This folder is the parent of the
        /// Log, tmp, viewtmp and Report folders below.
        /// </summary>
        private static string scoutTempFolder = Path.Combine(Environment.ExpandEnvironmentVariables("%temp%"), exeName);
        private static ScoutStateType scoutState = ScoutStateType.ScoutStateNull;
        private static string dirUtil = Path.Combine(exePath, "Utilities");
        private static string dirLog = Path.Combine(scoutTempFolder, "Log");
        private static string str2ColumnHeader = Resources.Simple_View_2Column_Name;
        private static bool singleUserMode = false;
        private static string saveformat = "Scout-{0:yyyy-MM-dd-HHmmss}-{1}";
        /// <summary>
        /// Holds the current process name, read once at class initialization.
        /// </summary>
        private static string callingAssemblyName = Process.GetCurrentProcess().ProcessName;
        /// <summary>
        /// The title is a fixed prefix, a space and exeName.
        /// </summary>
        private static string titleString = string.Format(CultureInfo.InvariantCulture, "Obrotro {0}", exeName);
        private static string dirRes = Path.Combine(exePath, "Res");
        private static string dirTmp = Path.Combine(scoutTempFolder, "tmp");
        private static string dirViewTmp = Path.Combine(scoutTempFolder, "viewtmp");
        private static string dirReport = Path.Combine(scoutTempFolder, "Report");
        private static string dirSettings = Path.Combine(exePath, "Settings");
        /// <summary>
        /// One shared collection created at startup. Code that adds packages adds to this same
        /// instance unless the setter replaces it.
        /// </summary>
        private static Collection<CollectedDataPackage> collectedPackage = new Collection<CollectedDataPackage>();
    }

    // handles vda codepage retrieval for relative hypervisor collector commands requests.
    internal class VDACodePageRetriever
    {
        /// <summary>
        /// Maps each machine name to its code page. It is null when the package does not have
        /// exactly one subfolder, in which case every lookup returns 0.
        /// </summary>
        private Hashtable name2Cp; // name is machine name
        internal VDACodePageRetriever(string logPath)
        {
            // The package is read once, here. Later lookups only search this table.
            name2Cp = Machine2CodePage(logPath);
        }

        /// <summary>
        /// Matches a machine name anywhere in the path, ignoring case; when several names match,
        /// the longest one wins, so "vda10" is not taken for "vda1".
        /// </summary>
        internal int this[string txtLogPath]
        {
            get
            {
                // 0 is returned when nothing matches or the table is null. It is not a real code
                // page, so callers can tell that no match was found.
                int vcp = 0;
                int matched = 0;
                if (name2Cp != null)
                {
                    foreach (string machine in name2Cp.Keys)
                    {
                        // A name is tried only if it is longer than the best match so far. With
                        // names of equal length that both match, the first one enumerated is kept.
                        // Example: "vda1"→936 and "vda10"→1252 with a path containing "VDA10" give
                        // 1252 whichever key comes first.
                        if (machine.Length > matched && txtLogPath.IndexOf(machine, StringComparison.OrdinalIgnoreCase) != -1)
                        {
                            vcp = (int)name2Cp[machine];
                            matched = machine.Length;
                        }
                    }
                }
                return vcp;
            }
        }

        private Hashtable Machine2CodePage(string logPackagePath)
        {
            // Only the immediate subfolders of the package count. Exactly one is expected, and it
            // holds a folder per machine.
            DirectoryInfo[] machLogs = new DirectoryInfo(logPackagePath).GetDirectories();
            string machineLogsDirPath = null;
            if (machLogs.Length == 1)
            {
                machineLogsDirPath = machLogs[0].FullName;
            }
            else
            {
                return null;
            }

            XmlDocument manifest = new XmlDocument();
            string manifestXmlPath = Path.Combine(logPackagePath, "Manifest.xml");
            manifest.Load(manifestXmlPath);

            // The Scout host is named here so that the loop below can leave it out.
            string scoutServer = manifest.DocumentElement.SelectSingleNode("ScoutServer").InnerText; // mostly the host name which Scout is loaded with.
            XmlNodeList compNodes = manifest.DocumentElement.SelectNodes("Computer");

            // get the machine name of vdas and their code pages.
            Hashtable machine2cp = new Hashtable(); // machine name to hypervisor system code page.
            for (int c = 0; c < compNodes.Count; c++)
            {
                string vm = compNodes[c].Attributes["Name"].Value;
                System.Console.WriteLine(vm);

                // The name comparison ignores case. Every other listed computer gets an entry,
                // even when its OS.csv is missing.
                if (string.Compare(vm, scoutServer, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    string csvFile = Path.Combine(machineLogsDirPath, vm, "Software", "OS", "OS.csv");

                    // Names must be unique, because the Hashtable Add that follows throws
                    // ArgumentException on a repeated key.
                    int cp = GetCodePageFromOSCsv(csvFile);

                    // add to the collection.
                    machine2cp.Add(vm, cp);
                }
            }
            return machine2cp;
        }

        private int GetCodePageFromOSCsv(string csvFile)
        {
            // The default is the UTF-8 code page, 65001. Any path below that fails to find a
            // number returns it.
            int cp = System.Text.Encoding.UTF8.CodePage;
            if (!File.Exists(csvFile))
            {
                Logger.Info(MethodBase.GetCurrentMethod().Name, csvFile + " is not existed, use code page utf-8");
                return cp;
            }

            using (var sr = new StreamReader(csvFile))
            {
                // first line is header
                if (sr != null)
                {
                    string hdLine = sr.ReadLine();
                    if (hdLine != null && hdLine.Length > 0)
                    {
                        // Fields are split on every comma, with no handling of quotes.
                        string[] fields = hdLine.Split(new char[] { ',' });
                        int ix = -1;
                        for (int i = 0; i < fields.Length; i++)
                        {
                            // The whole field must equal "codeset", ignoring case. A quoted header
                            // such as "\"CodeSet\"" does not match, and the result stays UTF-8.
                            if (string.Compare(fields[i], "codeset", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                ix = i;
                                break;
                            }
                        }
                        if (ix != -1)
                        {
                            // seconds line is value
                            string valLine = sr.ReadLine();
                            // The line must hold at least ix+1 fields.
                            if (valLine != null && valLine.Split(new char[] { ',' }).Length > ix)
                            {
                                string[] vals = valLine.Split(new char[] { ',' });
                                try
                                {
                                    // int.Parse uses the current culture. A value such as "936"
                                    // gives 936, while an empty or quoted value throws and is
                                    // caught below.
                                    cp = int.Parse(vals[ix]);
                                }
                                catch (FormatException fex)
                                {
                                    // A parse failure is only logged, and cp keeps the UTF-8
                                    // default.
                                    Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception: " + fex.Message);
                                }
                                catch (OverflowException oex)
                                {
                                    Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception: " + oex.Message);
                                }
                            }
                        }
                    }
                }
            }
            return cp;
        }
    }
}
