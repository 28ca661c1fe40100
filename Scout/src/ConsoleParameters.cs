using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Windows;

using Scout.Properties;

namespace Scout
{
    /// <summary>
    ///     [Main Module Component] Console Parameters holder
    /// </summary>
    public static class ConsoleParameters
    {
        ///     The key
        public const string STRKEY = "KEY";

        ///     The strkeycreate
        public const string STRKEYCREATE = "CREATE";

        ///     The strkeyget
        public const string STRKEYGET = "GET";

        ///     The strmode
        public const string STRMODE = "MODE";

        ///     The strmodecli
        public const string STRMODECLI = "CLI";

        ///     The strmodemanual
        public const string STRMODEMANUAL = "MANUAL";

        ///     The struser
        public const string STRUSER = "USER";

        ///     The strtest
        public const string STRTEST = "TEST";

        ///     The strtestcollect
        public const string STRTESTCOLLECT = "COLLECT";

        ///     The strtestupload
        public const string STRTESTUPLOAD = "UPLOAD";

        ///     The strtype
        public const string STRTYPE = "PRODUCTTYPE";

        ///     The strupload file
        public const string STRUPLOADFILE = "UPLOADFILE";

        /// <summary>
        ///     The _cli keyoperation
        /// </summary>
        private static string _cliKeyoperation;

        /// <summary>
        ///     The _cli uploadfile
        /// </summary>
        private static string _cliUploadfile;

        /// <summary>
        ///     The _cli testoperation
        /// </summary>
        private static string _testoperation;

        /// <summary>
        ///     Gets or sets the name of the upload file.
        /// </summary>
        /// <value>The name of the upload file.</value>
        public static string UploadFileName
        {
            get { return _cliUploadfile; }

            set { _cliUploadfile = value; }
        }

        /// <summary>
        ///     Gets or sets the user of the key operations.
        /// </summary>
        /// <value>The user name.</value>
        public static string UserName { get; set; }

        /// <summary>
        ///     Gets or sets the key operation.
        /// </summary>
        /// <value>The key operation.</value>
        public static string KeyOperation
        {
            get { return _cliKeyoperation; }

            set { _cliKeyoperation = value; }
        }

        /// <summary>
        ///     Gets or sets the test operation.
        /// </summary>
        /// <value>The test operation.</value>
        public static string TestOperation
        {
            get { return _testoperation; }

            set { _testoperation = value; }
        }

        /// <summary>
        ///     To get the value in the parameter entered in key = value pair
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        /// <returns>System.String.</returns>
        public static string GetParamValue(string parameter)
        {
            // Null when the parameter has no '=' value.
            string retVal = null;

            // String.Split never returns null and always yields at least one element, so neither
            // early return below can be reached by a non-null parameter.
            var strtokens = parameter.Split('=');

            if (strtokens == null)
            {
                return retVal;
            }

            if (strtokens.Length == 0)
            {
                return retVal;
            }

            return strtokens.Length > 1 ? strtokens[1] : retVal;
        }

        /// <summary>
        ///     To display the CLI Help information
        /// </summary>
        public static void ShowHelp()
        {
            // Shows a modal WPF message box, so the call blocks until the user closes it and needs
            // a desktop session.
            MessageBox.Show(Resources.CLI_Help, Resources.Help, MessageBoxButton.OK);
        }

        /// <summary>
        ///     To parse the main CLI arguments
        /// </summary>
        /// <param name="args">The arguments.</param>
        public static void ArgumentParser(string[] args)
        {
            // Any bad argument only sets this flag, so every argument is still parsed before help
            // is shown and the process exits.
            var showCliHelp = false;

            // Starts at index 1, so args[0] is always skipped and never parsed as an option.
            for (var i = 1; i < args.Length; i++)
            {
                if (args[i] == "/?")
                {
                    ShowHelp();
                    // Exits the whole process at once, so arguments after "/?" are never read.
                    Environment.Exit(0);
                }
                else
                {
                    try
                    {
                        // Names and values are upper-cased with the invariant culture, so
                        // "/mode=cli" and "/MODE=CLI" match alike.
                        var parameter = args[i].ToUpper(CultureInfo.InvariantCulture);
                        // The leading slash is dropped, so "/MODE=CLI" yields the bare "MODE"
                        // constant the switch compares against.
                        var param = parameter.Split('=')[0].TrimStart('/');
                        // An argument with no '=' throws IndexOutOfRangeException here, which the
                        // catch below turns into the help flag.
                        var value = parameter.Split('=')[1];

                        // Names not listed here fall through without error and are ignored
                        // silently.
                        switch (param)
                        {
                            case STRMODE:
                                if (value == STRMODEMANUAL)
                                {
                                    StaticTouch.ManualMode = true;
                                }
                                else if (value == STRMODECLI)
                                {
                                    StaticTouch.ManualMode = false;
                                }
                                else
                                {
                                    showCliHelp = true;
                                }

                                break;

                            case STRKEY:

                                // expect CLI: /Mode=CLI /key=create/get /user=<username> or
                                // CLI: /Mode=CLI /key=create/get /user=<username> /test=collect/upload uploadfile=<GUID-Timestamp>

                                if (value == STRKEYGET || value == STRKEYCREATE)
                                {
                                    KeyOperation = value;
                                }
                                else
                                {
                                    showCliHelp = true;
                                }

                                break;

                            case STRTEST:
                                // expect CLI: /Mode=CLI /key=create /user=<username> /test=collect:upload uploadfile=<GUID-Timestamp>
                                if (value == STRTESTCOLLECT || value == STRTESTUPLOAD)
                                {
                                    TestOperation = value;
                                }
                                else
                                {
                                    showCliHelp = true;
                                }

                                break;

                            case STRUSER:
                                // The user name keeps its case.
                                UserName = args[i].Split('=')[1];
                                break;

                            case STRUPLOADFILE:
                                // expect CLI: /Mode=CLI /key=create /user=<username> /test=upload uploadfile=<GUID-Timestamp>

                                UploadFileName = args[i].Split('=')[1];
                                break;

                            case STRTYPE:
                                // Receives the upper-cased value, so the run type always arrives
                                // in capitals.
                                GlobalTouch.SetProductRunType(value);

                                break;
                        }
                    }
                    // this exception will be thrown when there is no argument to process
                    catch (IndexOutOfRangeException e)
                    {
                        // Only these three exception types are caught; any other exception from
                        // the handlers leaves the loop and the method.
                        Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception: " + e.Message);
                        showCliHelp = true;
                    }
                    catch (NullReferenceException e)
                    {
                        Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception: " + e.Message);
                        showCliHelp = true;
                    }
                    catch (KeyNotFoundException e)
                    {
                        Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception: " + e.Message);
                        showCliHelp = true;
                    }
                }
            }

            // The process ends after help is shown, so the caller never continues with a partly
            // parsed set of options.
            if (showCliHelp)
            {
                ShowHelp();
                Environment.Exit(0);
            }
        }

        #region Nested type: ConsoleModeOptions

        /// <summary>
        ///     Enum ConsoleModeOptions
        /// </summary>
        /// <seealso href="http://msdn.microsoft.com/en-us/library/e05bft3a(v=VS.100).aspx">
        ///     http://msdn.microsoft.com/en-us/
        ///     library/e05bft3a(v=VS.100).aspx
        /// </seealso>
        public enum ConsoleModeOptions
        {
            ///     The ui
            UI,

            ///     The cli
            CLI,

            ///     The CL i_ createkey
            CLI_CREATEKEY,

            ///     The CL i_ getkey
            CLI_GETKEY,

            ///     The CL i_ tes t_ collect
            CLI_TEST_COLLECT,

            ///     The CL i_ tes t_ upload
            CLI_TEST_UPLOAD
        }

        #endregion
    }
}
