using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace PrilaTec
{
    /// <summary>
    /// Runs the external tools: fbtool.exe from the working folder and the flash script.
    /// </summary>
    internal static class ShellExecutor
    {
        /// <summary>
        /// Starts fileName from workingDir with its standard output and error captured;
        /// shellOutput holds both. A run past timeoutSec is ended and returns -1, else the exit
        /// code.
        /// </summary>
        public static int RunCmd(string fileName, string arguments, out string output, out string errMessage, out string shellOutput, string workingDir, int timeoutSec, bool createNoWindow)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(workingDir, fileName), arguments);
            startInfo.WorkingDirectory = workingDir;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = createNoWindow;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            using (Process proc = Process.Start(startInfo))
            {
                Task<string> readOutput = proc.StandardOutput.ReadToEndAsync();
                Task<string> readError = proc.StandardError.ReadToEndAsync();
                bool exited = proc.WaitForExit(timeoutSec * 1000);
                if (!exited)
                {
                    proc.Kill(true);
                }

                output = readOutput.Result;
                errMessage = readError.Result;
                shellOutput = output + errMessage;
                return exited ? proc.ExitCode : -1;
            }
        }

        /// <summary>
        /// Starts fileName and waits for it, with no limit when timeoutSec is 0; a run past the
        /// limit is ended and returns -1, else the exit code.
        /// </summary>
        public static int RunExe(string fileName, string arguments, int timeoutSec, bool useShellExecute, bool createNoWindow)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments);
            startInfo.UseShellExecute = useShellExecute;
            startInfo.CreateNoWindow = createNoWindow;

            using (Process proc = Process.Start(startInfo))
            {
                if (timeoutSec > 0 && !proc.WaitForExit(timeoutSec * 1000))
                {
                    proc.Kill(true);
                    return -1;
                }

                proc.WaitForExit();
                return proc.ExitCode;
            }
        }
    }
}
