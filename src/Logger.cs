using System;
using System.IO;

namespace PrilaTec
{
    /// <summary>
    /// Writes timestamped lines to PrilaTec.log beside the program that loads the library; the
    /// USB service, the port watch and the task manager share one instance.
    /// </summary>
    internal class Logger
    {
        private readonly object _fileLock = new object();

        private readonly string _logPath = Path.Combine(AppContext.BaseDirectory, "PrilaTec.log");

        /// <summary>
        /// Appends one line with the current time; callers on several threads write whole lines.
        /// </summary>
        public void Log(string message)
        {
            lock (_fileLock)
            {
                File.AppendAllText(_logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
        }
    }
}
