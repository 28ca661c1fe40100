// Stand-in for the part of Windows PowerShell's System.Management.Automation that ScoutPlus calls:
// RunspaceFactory.CreateRunspace, Runspace, PowerShell (Create, Runspace, AddScript, AddCommand, Invoke,
// HadErrors), PSObject and RuntimeException. Each Invoke runs its script in a pwsh process after
// importing the SiteSnapins module that lies beside this assembly (SiteSnapins/SiteSnapins.psm1).
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace System.Management.Automation.Runspaces
{
    /// <summary>Makes runspaces.</summary>
    public static class RunspaceFactory
    {
        /// <summary>Makes a runspace.</summary>
        public static Runspace CreateRunspace()
        {
            return new Runspace();
        }
    }

    /// <summary>
    /// A runspace. It keeps nothing between scripts: each runs in a pwsh process of its own.
    /// </summary>
    public sealed class Runspace : IDisposable
    {
        internal Runspace()
        {
        }

        /// <summary>
        /// Opens the runspace; throws <see cref="RuntimeException"/> when no pwsh is found.
        /// </summary>
        public void Open()
        {
            PowerShell.FindPwsh();
        }

        /// <summary>Closes the runspace.</summary>
        public void Dispose()
        {
        }
    }
}

namespace System.Management.Automation
{
    using System.Management.Automation.Runspaces;

    /// <summary>A script to run in pwsh, with the site module imported.</summary>
    public sealed class PowerShell : IDisposable
    {
        /// <summary>
        /// Runs @S@ after importing @M@ (both base64 UTF-8). Exit code 0: success, 2: success with
        /// non-terminating errors, 1: a terminating error, whose text goes to standard error.
        /// </summary>
        private const string Wrapper = @"$ProgressPreference = 'SilentlyContinue'; $PSStyle.OutputRendering = 'PlainText'
[Console]::OutputEncoding = [Text.Encoding]::UTF8; $code = 0
function Dec($t) { [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($t)) }
try
{
    if (Test-Path -LiteralPath (Dec '@M@')) { Import-Module -Name (Dec '@M@') }
    $sb = [ScriptBlock]::Create((Dec '@S@')); $Error.Clear()
    [Console]::Out.Write((. $sb 2>$null 3>$null 4>$null 5>$null 6>$null | Out-String -Width 4096))
    if ($Error.Count -gt 0) { $code = 2 }
}
catch { [Console]::Error.Write($_.ToString()); $code = 1 }
finally { Remove-Module SiteSnapins -ErrorAction Ignore }
exit $code";

        private string script = string.Empty;

        private PowerShell()
        {
        }

        /// <summary>The runspace (only kept: every script runs in its own pwsh).</summary>
        public Runspace Runspace { get; set; }

        /// <summary>True when the last Invoke met an error.</summary>
        public bool HadErrors { get; private set; }

        /// <summary>Makes an empty PowerShell.</summary>
        public static PowerShell Create()
        {
            return new PowerShell();
        }

        /// <summary>
        /// Adds a script; scripts added one after another run one after another.
        /// </summary>
        public PowerShell AddScript(string script)
        {
            this.script = this.script.Length == 0 ? script : this.script + Environment.NewLine + script;
            return this;
        }

        /// <summary>
        /// Pipes the output of the scripts into a command, such as Out-String.
        /// </summary>
        public PowerShell AddCommand(string command)
        {
            this.script = "& { " + this.script + " } | " + command;
            return this;
        }

        /// <summary>
        /// Runs the script and gives its output formatted as text in one PSObject (none when it wrote
        /// nothing), less leading and trailing blank lines; a terminating error throws
        /// <see cref="RuntimeException"/>.
        /// </summary>
        public Collection<PSObject> Invoke()
        {
            string module = Path.Combine(Path.GetDirectoryName(typeof(PowerShell).Assembly.Location), "SiteSnapins", "SiteSnapins.psm1");
            string wrapper = Wrapper.Replace("@M@", Base64(Encoding.UTF8, module)).Replace("@S@", Base64(Encoding.UTF8, script));
            ProcessStartInfo psi = new ProcessStartInfo(FindPwsh(), "-NoProfile -NonInteractive -NoLogo -EncodedCommand " + Base64(Encoding.Unicode, wrapper))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(false),
                StandardErrorEncoding = new UTF8Encoding(false),
            };
            using (Process process = Process.Start(psi))
            {
                process.StandardInput.Close();
                Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd().Replace("\r\n", "\n").Trim('\n');
                process.WaitForExit();
                HadErrors = process.ExitCode != 0;
                if (process.ExitCode != 0 && process.ExitCode != 2)
                {
                    throw new RuntimeException(error.Result.Trim().Length > 0 ? error.Result.Trim()
                        : string.Format(CultureInfo.InvariantCulture, "pwsh exited with code {0}.", process.ExitCode));
                }
                return new Collection<PSObject>((output.Length == 0 ? new string[0] : new[] { output + "\n" }).Select(text => new PSObject(text)).ToList());
            }
        }

        /// <summary>Does nothing: no process outlives Invoke.</summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Finds pwsh: $PWSH, else pwsh on PATH, else ~/.dotnet/tools/pwsh; throws
        /// <see cref="RuntimeException"/> when there is none.
        /// </summary>
        internal static string FindPwsh()
        {
            string name = Path.DirectorySeparatorChar == '\\' ? "pwsh.exe" : "pwsh";
            string home = Environment.GetEnvironmentVariable("HOME") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string fromEnv = Environment.GetEnvironmentVariable("PWSH");
            string[] dirs = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator);
            string found = (string.IsNullOrEmpty(fromEnv) ? dirs.Concat(new[] { Path.Combine(home, ".dotnet", "tools") })
                .Where(dir => dir.Length > 0).Select(dir => Path.Combine(dir, name)) : new[] { fromEnv }).FirstOrDefault(File.Exists);
            return found ?? throw new RuntimeException("pwsh was not found (PWSH, PATH, ~/.dotnet/tools).");
        }

        private static string Base64(Encoding encoding, string text)
        {
            return Convert.ToBase64String(encoding.GetBytes(text));
        }
    }

    /// <summary>An object of a script's output: here its text.</summary>
    public class PSObject
    {
        /// <summary>Wraps an object.</summary>
        public PSObject(object obj)
        {
            BaseObject = obj;
        }

        /// <summary>The wrapped object.</summary>
        public object BaseObject { get; private set; }

        /// <summary>The wrapped object as text.</summary>
        public override string ToString()
        {
            return Convert.ToString(BaseObject, CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }

    /// <summary>A terminating error of a script.</summary>
    [Serializable]
    public class RuntimeException : SystemException
    {
        /// <summary>Makes the error with a text.</summary>
        public RuntimeException(string message)
            : base(message)
        {
        }
    }
}
