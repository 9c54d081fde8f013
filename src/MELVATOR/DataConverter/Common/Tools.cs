using System.Diagnostics;

namespace GARDAREN.MELVATOR.DataConverter.Common
{
    public static class Tools
    {
        /// <summary>
        /// Starts the program without the shell, waits for it to end and returns its exit code.
        /// </summary>
        public static int ExecuteProcess(string path, string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(path, arguments);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
