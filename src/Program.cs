/*
 * Parses two command-line options naming an installer package and an executable, waits for any
 * running process started from that exact executable to exit, then runs msiexec on the package and
 * relaunches the executable once installation returns. Main passes the parsed values to Install
 * through static fields, so parsing must finish first.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Text;
using IO = System.IO;
using System.ComponentModel;

namespace AutoUpdate
{
    class Program
    {
        private static StringBuilder _logBuilder;
        private static BackgroundWorker _backgroundWorker;
        private static string msiPath = null;
        private static string currentExe = null;

        static void Main(string[] args)
        {
            _logBuilder = new StringBuilder();

            for (int index = 0; index < args.Length; index++)
            {
                // Option names match regardless of case, but the following argument is taken
                // unchanged as the option's value.
                string arg = args[index].ToLower();
                switch (arg)
                {
                    case "--input":
                        {
                            msiPath = args[index + 1];
                        }
                        break;
                    case "--current-exe":
                        {
                            currentExe = args[index + 1];
                        }
                        break;
                }
            }

            
            Install();
        }
        static int MaxRetries = 2;
        private static void Install()
        {
            if (currentExe != null)
            {
                // Processes are found by bare name, for example "App" for "C:\App\App.exe", then
                // filtered by full module path, ignoring case as Windows paths do, so same-named
                // copies from other folders are not waited for.
                foreach (var process in Process.GetProcessesByName(IO.Path.GetFileNameWithoutExtension(currentExe)))
                {
                    try
                    {
                        if (process.MainModule.FileName != null && process.MainModule.FileName.Equals(IO.Path.GetFullPath(currentExe), StringComparison.OrdinalIgnoreCase))
                        {
                            Console.WriteLine("Waiting for application process to exit...");
                            process.WaitForExit();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A process whose module path cannot be read is written to debug output
                        // and not waited for.
                        Debug.WriteLine(ex.Message);
                    }
                }
            }


            ProcessStartInfo psi = new ProcessStartInfo()
            {
                UseShellExecute = true
            };



            psi = new ProcessStartInfo()
            {
                FileName = "msiexec",
            };

            // Embedded quotes are stripped before one pair is wrapped around the path, so a path
            // with spaces reaches msiexec as a single argument.
            psi.Arguments = $@"/i ""{msiPath?.Replace("\"", string.Empty)}""";

            // Blocking here means the relaunch below starts only after msiexec has exited.
            Process.Start(psi).WaitForExit();


            psi = new ProcessStartInfo()
            {
                FileName = currentExe,
            };
            if (currentExe != null)
                Process.Start(psi);
        }
    }
}
