using System;
using System.Diagnostics;
using System.IO;

namespace Garbenia.Install
{
    /// <summary>
    /// What an installer's custom action does beside its own work: it writes lines to a log file and
    /// runs programs, waiting for each to end.
    /// </summary>
    public class CustomAction : IDisposable
    {
        private readonly StreamWriter _log;

        public CustomAction(string logFile)
        {
            _log = new StreamWriter(new FileStream(logFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        }

        public void WriteLine(string format, params object[] args)
        {
            _log.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1}", DateTime.Now, string.Format(format, args));
        }

        public int ShellExecute(string file, string arguments)
        {
            return ShellExecute(file, arguments, 1);
        }

        /// <summary>
        /// Runs the program through the shell and returns its exit code; showCommand is the window's
        /// show state, 0 hiding it. A program that cannot be started throws.
        /// </summary>
        public int ShellExecute(string file, string arguments, int showCommand)
        {
            WriteLine("Running {0} {1}", file, arguments);
            ProcessStartInfo start = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = true,
                WindowStyle = showCommand == 0 ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal
            };
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                WriteLine("{0} exited with {1}", Path.GetFileName(file), process.ExitCode);
                return process.ExitCode;
            }
        }

        public void Dispose()
        {
            _log.Dispose();
        }
    }
}
