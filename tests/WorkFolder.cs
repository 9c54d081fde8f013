/*
 * Creates a uniquely named temporary folder, finds bin/DataConverter.exe and runs it under mono
 * with that folder as its working directory. Start returns the live process with all three streams
 * redirected. Run starts it with empty input, collects output, error and exit code, and gives up
 * after a minute. Dispose deletes the folder and its contents.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace GARDAREN.MELVATOR.DataConverter.Tests
{
    /// <summary>
    /// A temporary working folder in which bin/DataConverter.exe runs under Mono, as a user starts it.
    /// </summary>
    sealed class WorkFolder : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each instance gets its own folder
        /// name.
        /// </summary>
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DataConverter.Tests." + Guid.NewGuid().ToString("N"));

        public WorkFolder()
        {
            Directory.CreateDirectory(Path);
        }

        public string File(string name)
        {
            return System.IO.Path.Combine(Path, name);
        }

        static string FindExe()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!System.IO.File.Exists(System.IO.Path.Combine(dir, "build.sh")))
                dir = System.IO.Path.GetDirectoryName(dir.TrimEnd('/'));
            return System.IO.Path.Combine(dir, "bin", "DataConverter.exe");
        }

        /// <summary>
        /// Writes input to standard input without closing it, so only the program itself ends its run.
        /// </summary>
        public Process Start(string input, params string[] args)
        {
            // Only the executable path is quoted, so it may contain spaces; each argument is
            // joined as given.
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + FindExe() + "\" " + string.Join(" ", args));
            startInfo.WorkingDirectory = Path;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            Process process = Process.Start(startInfo);
            process.StandardInput.Write(input);
            process.StandardInput.Flush();
            return process;
        }

        public Result Run(params string[] args)
        {
            using (Process process = Start("", args))
            {
                // Both streams are read before waiting, so a full output pipe cannot block the
                // child while WaitForExit waits.
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                Task<string> error = process.StandardError.ReadToEndAsync();
                // 60000 ms is 60 seconds.
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                    throw new TimeoutException("DataConverter did not end");
                }
                return new Result { ExitCode = process.ExitCode, Output = output.Result, Error = error.Result };
            }
        }

        public void Dispose()
        {
            // An IOException, such as a file still in use, is ignored, so cleanup never fails the
            // test.
            try { Directory.Delete(Path, true); }
            catch (IOException) { }
        }

        public class Result
        {
            public int ExitCode;
            public string Output;
            public string Error;
        }
    }
}
