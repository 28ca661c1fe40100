using System;
using System.Reflection;
using Scout.Properties;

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
            if (StaticTouch.Runtype == RunType.XDC && !CXCwcMethods.IsUserCwcAuthenticated())
            {
                Logger.Info(MethodBase.GetCurrentMethod().Name, Resources.CwcNotAuthenticated);
                if (StaticTouch.ManualMode)
                {
                    System.Windows.MessageBox.Show(Resources.CwcNotAuthenticated, Resources.ObrotroScout, System.Windows.MessageBoxButton.OK);
                }
                else
                {
                    Console.WriteLine(Resources.CwcNotAuthenticated);
                }
                return 1;
            }
            Logger.Info(MethodBase.GetCurrentMethod().Name, "ManualMode = " + StaticTouch.ManualMode);

            bool done = true;
            if (StaticTouch.ManualMode)
            {
                RunWindow(ssi);
            }
            else
            {
                done = ConsoleModeOperations.RunCli(ssi);
            }

            // The options are written back for the next start.
            StaticTouch.GlobalMethods.SaveOptionXml();
            return done ? 0 : 1;
        }

        /// <summary>
        /// Runs the WPF application: ScoutPlus.xaml is loaded once into StaticTouch.ResDict (which
        /// GlobalTouch.GetBackgroundBrush reads) and merged into the application's resources, then
        /// ScoutServiceInterface.LibUI shows ScoutMainWindow until it is closed. A method of its own,
        /// so that Main runs where WPF is missing as long as the window is not asked for.
        /// </summary>
        /// <param name="ssi">The service interface</param>
        private static void RunWindow(ScoutServiceInterface ssi)
        {
            Logger.Info(MethodBase.GetCurrentMethod().Name, "Enter");
            System.Windows.Application app = new System.Windows.Application();
            StaticTouch.ResDict = (System.Windows.ResourceDictionary)System.Windows.Application.LoadComponent(new Uri("ScoutPlus.xaml", UriKind.Relative));
            app.Resources.MergedDictionaries.Add(StaticTouch.ResDict);
            ssi.LibUI();
            Logger.Info(MethodBase.GetCurrentMethod().Name, "Exit");
        }
    }
}
