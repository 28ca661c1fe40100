// Stand-in for Windows' event trace tool tracelog.exe, in the two forms that ScoutPlus runs for a CDF
// trace (CXDataNode.Record): "-start <session> -guid <control file> -f <trace file> -cir|-seq|-newfile
// <MB> [-append]" and "-stop <session>". A running session is a file in the temp folder: the start
// reads the control file (one "<guid> <name>" line per provider) into it, the stop writes the trace
// file (the session's mode, providers and times as text; no real events) and ends the session.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TraceLogStandIn
{
    /// <summary>
    /// The command line of the tool.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Starts or stops a trace session.
        /// </summary>
        /// <param name="args">The switches, each followed by its value when it has one</param>
        /// <returns>0; 87 for a wrong command line, 2 for a missing control file, 13 for a wrong
        /// control file line, 183 when the session runs already, 4201 when it does not run</returns>
        public static int Main(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < args.Length; i++)
            {
                bool hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("-", StringComparison.Ordinal);
                options[args[i]] = hasValue ? args[++i] : string.Empty;
            }
            string name;
            if (options.TryGetValue("-start", out name) && name.Length > 0)
            {
                return Start(name, options);
            }
            if (options.TryGetValue("-stop", out name) && name.Length > 0)
            {
                return Stop(name);
            }
            Console.Error.WriteLine("usage: tracelog -start <session> -guid <control file> -f <trace file> -cir|-seq|-newfile <MB> [-append] | -stop <session>");
            return 87;
        }

        private static string SessionFile(string name)
        {
            return Path.Combine(Path.GetTempPath(), "tracelog-" + name + ".session");
        }

        private static int Start(string name, Dictionary<string, string> options)
        {
            string control;
            string trace;
            if (!options.TryGetValue("-guid", out control) || !options.TryGetValue("-f", out trace) || trace.Length == 0)
            {
                Console.Error.WriteLine("Could not start logger " + name + ": -guid and -f are needed.");
                return 87;
            }
            if (!File.Exists(control))
            {
                Console.Error.WriteLine("Could not start logger " + name + ": the control file " + control + " is not found. (2)");
                return 2;
            }
            if (File.Exists(SessionFile(name)))
            {
                Console.Error.WriteLine("Could not start logger " + name + ": it runs already. (183)");
                return 183;
            }
            string mode = new[] { "-cir", "-seq", "-newfile" }.FirstOrDefault(options.ContainsKey) ?? "-seq";
            List<string> session = new List<string>
            {
                trace,
                string.Format(CultureInfo.InvariantCulture, "Mode: {0} {1} MB{2}", mode.Substring(1), options.ContainsKey(mode) ? options[mode] : "0", options.ContainsKey("-append") ? " append" : string.Empty),
                "Started: " + DateTime.Now.ToString("s", CultureInfo.InvariantCulture)
            };
            foreach (string line in File.ReadAllLines(control).Where(l => l.Trim().Length > 0))
            {
                string[] fields = line.Trim().Split(' ');
                Guid guid;
                if (fields.Length < 2 || !Guid.TryParse(fields[0], out guid))
                {
                    Console.Error.WriteLine("Could not start logger " + name + ": wrong control file line \"" + line + "\". (13)");
                    return 13;
                }
                session.Add("Provider: " + guid.ToString("D") + " " + fields[1]);
            }
            File.WriteAllLines(SessionFile(name), session);
            Console.WriteLine("Logger Started... " + name + " (" + (session.Count - 3).ToString(CultureInfo.InvariantCulture) + " providers)");
            return 0;
        }

        private static int Stop(string name)
        {
            string sessionFile = SessionFile(name);
            if (!File.Exists(sessionFile))
            {
                Console.Error.WriteLine("Could not stop logger " + name + ": no such session runs. (4201)");
                return 4201;
            }
            List<string> session = File.ReadAllLines(sessionFile).ToList();
            string trace = session[0].Replace("%d", "1");
            session[0] = "Session: " + name;
            session.Add("Stopped: " + DateTime.Now.ToString("s", CultureInfo.InvariantCulture));
            if (session[1].EndsWith(" append", StringComparison.Ordinal))
            {
                File.AppendAllLines(trace, session);
            }
            else
            {
                File.WriteAllLines(trace, session);
            }
            File.Delete(sessionFile);
            Console.WriteLine("Logger Stopped... " + name + " -> " + trace);
            return 0;
        }
    }
}
