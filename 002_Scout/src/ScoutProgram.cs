using System;
using System.Reflection;

namespace Scout
{
    /// <summary>
    /// The start of ScoutPlus: CLI mode (/mode=cli) or the window. It holds no field of a WPF type,
    /// so that it loads where WPF is missing.
    /// </summary>
    public static class ScoutProgram
    {
        /// <summary>
        /// Main
        /// </summary>
        /// <returns>0 when the job succeeded, 1 when it failed</returns>
        [STAThread]
        public static int Main()
        {
            ConsoleParameters.ArgumentParser(Environment.GetCommandLineArgs());

            ScoutServiceInterface ssi = new ScoutServiceInterface();
            ssi.SetupPathForConsole();
            GlobalTouch.SetupLogListner();
            StaticTouch.GlobalMethods = new GlobalTouch();
            GlobalTouch.GetProductRunType();
            Logger.Info(MethodBase.GetCurrentMethod().Name, "ManualMode = " + StaticTouch.ManualMode);

            if (StaticTouch.ManualMode)
            {
                ssi.LibUI();
                return 0;
            }
            return ConsoleModeOperations.RunCli(ssi) ? 0 : 1;
        }
    }
}
