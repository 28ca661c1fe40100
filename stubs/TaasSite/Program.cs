// Stand-in for the vendor's upload web service: the command line of the replacement site.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace TaasStandIn
{
    /// <summary>
    /// Starts the replacement site: <c>TaasSite.exe port uploadFolder user:password|accountsFile...</c>.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Runs the site until Enter is pressed (or for good when there is no console input).
        /// </summary>
        /// <param name="args">The port, the upload folder, then accounts or files of them (one user:password a line).</param>
        /// <returns>0, or 2 for a wrong command line.</returns>
        public static int Main(string[] args)
        {
            ushort port;
            List<string> accounts = args.Skip(2).SelectMany(a => File.Exists(a) ? File.ReadAllLines(a) : new[] { a }).Where(a => a.Trim().Length > 0 && !a.StartsWith("#", StringComparison.Ordinal)).ToList();
            if (args.Length < 3 || !ushort.TryParse(args[0], out port) || accounts.Any(a => a.IndexOf(':') < 1))
            {
                Console.Error.WriteLine("usage: TaasSite.exe <port> <upload folder> <user:password | accounts file>...");
                return 2;
            }

            var site = new TaasSite(args[1], accounts.ToDictionary(a => a.Substring(0, a.IndexOf(':')), a => a.Substring(a.IndexOf(':') + 1)));
            using (site.Start(port))
            {
                Console.WriteLine("Upload site stand-in on {0}, upload folder {1}, {2} account(s). Enter stops it.", site.Address, site.UploadFolder, accounts.Count);
                if (Console.ReadLine() == null)
                {
                    Thread.Sleep(Timeout.Infinite);
                }
            }

            return 0;
        }
    }
}
