/*
 * Entry point of the updater. It routes unhandled exceptions and unobserved task exceptions to
 * ExceptionLogger, then looks for a "--scheduled" argument, ignoring case. Interactive runs print
 * a banner, wait up to 30 seconds for the main program to close, and end the run if it is still
 * open. They then delegate to UpdateHandler and wait for Enter. Scheduled runs skip all console
 * interaction, and every path returns exit code 0.
 */
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;

using dir = System.IO.Directory;

namespace BaustatikUpdater
{
    internal class Program
    {
        static int Main(string[] args)
        {
            // Registered first, so that failures anywhere later in the run still reach the
            // telemetry report.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                var exception = (Exception)e.ExceptionObject;
                ExceptionLogger.Log(exception);
            };

            TaskScheduler.UnobservedTaskException += (sender, e) =>
            {
                ExceptionLogger.Log(e.Exception);
                // Marking the exception as observed means it is only logged and not escalated
                // further.
                e.SetObserved();
            };

            var version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

            var isScheduledUpdate = Array.Exists(args, a => string.Equals(a, "--scheduled", StringComparison.OrdinalIgnoreCase));

            if (!isScheduledUpdate)
            { 
                Console.WriteLine("Baustatik Updater [" + version + "]");
                Console.WriteLine("Copyright (C) Northwind Tools" + Environment.NewLine);

                // Wait a short time for baustatik.exe to exit.
                if (!WaitForBaustatikToExit(TimeSpan.FromSeconds(30), TimeSpan.FromMilliseconds(500)))
                {
                    return 0;
                }
            }

            TextLogger.LogMessage($"Updater [{version}] started. Scheduled is {isScheduledUpdate}.");
            UpdateHandler.AttemptDownloadAndInstall(isScheduledUpdate);
            TextLogger.LogMessage("Updater ended");
            
            if (!isScheduledUpdate)
            {
                Console.WriteLine("Updater abgeschlossen.\n\nDrücken Sie Enter, um dieses Programm nun zu beenden.");
                Console.ReadLine();
            }

            return 0;
        }

        /// <summary>
        /// Polls once per pollInterval, so 30 seconds at 500 ms gives about 60 checks. Returns true
        /// as soon as the program is no longer running, and false once maxWait has passed.
        /// </summary>
        private static bool WaitForBaustatikToExit(TimeSpan maxWait, TimeSpan pollInterval)
        {
            var sw = Stopwatch.StartNew();

            // Wait maxWait for the Baustatik to exit.
            while (sw.Elapsed < maxWait)
            {
                if (!FileHelper.IsBaustatikRunning())
                {
                    Console.WriteLine("Updates herunterladen und installieren ...");
                    return true;
                }

                Console.WriteLine("Warte auf Beendigung der Baustatik ...");
                Thread.Sleep(pollInterval);
            }

            TextLogger.LogMessage($"Baustatik still running after waiting {maxWait.TotalSeconds:0} seconds. Aborting update.");
            
            return false;
        }
    }
}
