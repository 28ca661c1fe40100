/*
 * Signs a user in to the upload site, prints the answers to its legal, key and workspace calls,
 * then uploads one file while polling it, pausing and resuming it once. The TaasUserInfo built at
 * sign-in supplies the cookies that TaasUploadClient sends. After Go returns, the loop reads the
 * upload's status, progress and timings every 20 ms until it ends.
 */
using System;
using System.Threading;
using TaasWebServiceClient;

namespace TaasExample
{
    /// <summary>
    /// The short example of the upload client library: sign in, legal agreement, keys, workspace, upload.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Runs the example: <c>TaasExample.exe siteUrl user password file</c>.
        /// </summary>
        /// <param name="args">The site's address (ending in '/'), the user, the password and the file to upload.</param>
        /// <returns>0 when the file was uploaded, else 1.</returns>
        public static int Main(string[] args)
        {
            // Any count other than four arguments prints the usage and exits with 1 before any
            // request is made.
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: TaasExample.exe <site url> <user> <password> <file>");
                return 1;
            }

            string msg;
            TaasUserInfo user;
            // Only an UploadException from the constructor is treated as a refused sign-in and
            // exits with 1; any other exception propagates out of Main.
            try
            {
                user = new TaasUserInfo(args[0], args[1], args[2], new ProxyStrategy(ProxyMode.Direct, null, null));
            }
            catch (UploadException exp)
            {
                Console.WriteLine("Sign-in refused: " + exp.Message);
                return 1;
            }

            user.GetLegalTerm("text", out msg);
            Console.WriteLine("Terms: " + msg);
            user.GetLegalAgreed("json", out msg);
            Console.WriteLine("Agreed before: " + msg);
            user.SetLegalAgreed(true, 1, "json", out msg);
            Console.WriteLine("Agreed now: " + msg);
            user.CreateKey("example", out msg);
            Console.WriteLine("New key: " + msg);
            user.GetKey(out msg);
            Console.WriteLine("Keys: " + msg);
            user.GetWorkspaceUsage(out msg);
            Console.WriteLine("Workspace: " + msg);

            using (var upload = new TaasUploadClient(args[0], user.GetAuthCookies(), "1234567", args[3], "example", "Uploaded by the example"))
            {
                upload.Go();
                bool paused = false;
                string last = null;
                // The loop ends when the status reads "Uploaded" or IsError is true, and IsError
                // alone then decides the exit code.
                while (upload.GetStatus() != "Uploaded" && !upload.IsError())
                {
                    // A line is printed only when the status text changes, so each status appears
                    // once; {1,6:0.0} right-aligns the progress in six characters with one
                    // decimal, so 42.5 prints as "  42.5%".
                    if (upload.GetStatus() != last)
                    {
                        last = upload.GetStatus();
                        Console.WriteLine("{0,-8} {1,6:0.0}% {2,-10} elapsed {3} remaining {4}", last, upload.GetProgress(), upload.GetSpeed(), upload.GetElapsedTime(), upload.GetRemainingTime());
                    }

                    // The paused flag allows one pause per run, taken once some progress is
                    // reported and CanPause allows it.
                    if (!paused && upload.GetProgress() > 0 && upload.CanPause())
                    {
                        // One pause and resume, to show both.
                        paused = true;
                        upload.Pause();
                        // Go is called again only after CanGo reports true.
                        while (!upload.CanGo())
                        {
                            Thread.Sleep(20);
                        }

                        Console.WriteLine("{0} at {1:0.0}%, resuming", upload.GetStatus(), upload.GetProgress());
                        upload.Go();
                    }

                    Thread.Sleep(20);
                }

                Console.WriteLine("{0}: {1} {2}", upload.GetFileName(), upload.GetStatus(), upload.GetErrorMessage());
                user.GetWorkspaceUsage(out msg);
                Console.WriteLine("Workspace: " + msg);
                // The exit code is computed before the using block disposes the upload client.
                return upload.IsError() ? 1 : 0;
            }
        }
    }
}
