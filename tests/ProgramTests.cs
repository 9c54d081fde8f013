/*
 * Starts the built DataConverter in a work folder, as a user would. It checks transl output and
 * the exit codes for good, unknown, disabled and failing runs. It also checks the AppController
 * side effects: a trace log when DataConverter.trace.ini exists, a job queued in ToBeSend after an
 * error, and archiving of an oversized log.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace GARDAREN.MELVATOR.DataConverter.Tests
{
    /// <summary>
    /// The program as built, started as a user starts it, with AppController under it.
    /// </summary>
    public class ProgramTests
    {
        [Fact]
        public void Transl_ReencodesUtf8To1257()
        {
            using (WorkFolder folder = new WorkFolder())
            {
                // The input is written without a byte order mark, and the output must be exactly
                // the three bytes below.
                File.WriteAllText(folder.File("in.txt"), "āčē", new UTF8Encoding(false));

                WorkFolder.Result result = folder.Run("transl", "utf8_to_1257", "in.txt", "out.txt");

                Assert.Equal(0, result.ExitCode);
                Assert.Equal(new byte[] { 0xE2, 0xE8, 0xE7 }, File.ReadAllBytes(folder.File("out.txt")));
            }
        }

        [Fact]
        public void NoOrUnknownConverter_ListsConvertersAndEndsWith1()
        {
            using (WorkFolder folder = new WorkFolder())
            {
                // An unknown converter name prints the usage with the converter list, and the exit
                // code stays at its initial 1.
                WorkFolder.Result result = folder.Run("nosuch");

                Assert.Equal(1, result.ExitCode);
                Assert.Contains("transl, gardaren_fdrv", result.Output);
            }
        }

        [Fact]
        public void TraceIni_WritesVerboseLinesToLog()
        {
            using (WorkFolder folder = new WorkFolder())
            {
                // Main sets WriteTraceLogIfTraceIniExists, so the presence of this file makes
                // AppController write DataConverter.log at the verbose level.
                File.WriteAllText(folder.File("DataConverter.trace.ini"), "[ToFile]\n@Default=Verbose\n");

                // transl without arguments only prints help and returns 0, which is enough to
                // produce start and exit log lines.
                Assert.Equal(0, folder.Run("transl").ExitCode);

                string log = File.ReadAllText(folder.File("DataConverter.log"));
                Assert.Contains("MsgType=Verbose       Msg: Application: Name=DataConverter", log);
                Assert.Contains("Msg: ExitMain.End", log);
                // MemTotal in /proc/meminfo is in kB; the log reports whole MB by integer
                // division, e.g. 16384000 kB gives "RAM=16000 MB".
                string memTotal = File.ReadLines("/proc/meminfo").First(line => line.StartsWith("MemTotal:"));
                Assert.Contains("RAM=" + long.Parse(memTotal.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries)[1]) / 1024 + " MB", log);
            }
        }

        [Fact]
        public void DisabledMarker_RefusesStart()
        {
            using (WorkFolder folder = new WorkFolder())
            {
                File.WriteAllText(folder.File("in.txt"), "a");
                File.WriteAllText(folder.File("DataConverter.Disabled.tmp"), "");

                WorkFolder.Result result = folder.Run("transl", "utf8_to_1257", "in.txt", "out.txt");

                // A process exit status keeps only the low 8 bits, so the expected code is masked
                // the same way.
                Assert.Equal(5505 & 0xFF, result.ExitCode);
                Assert.Contains("ERROR: Application is disabled", result.Error);
                Assert.False(File.Exists(folder.File("out.txt")));
            }
        }

        [Fact]
        public void Error_PrintsErrorEndsWith1AndQueuesNotifyInToBeSend()
        {
            using (WorkFolder folder = new WorkFolder())
            {
                File.WriteAllText(folder.File("DataConverter.trace.ini"), "[ToFile]\n@Default=Verbose\n");
                File.WriteAllText(folder.File("in.txt"), "a");

                // "bad" lacks "_to_", so transl throws an ApplicationException that goes through
                // AppController.HandleException, and the exit code stays 1.
                WorkFolder.Result result = folder.Run("transl", "bad", "in.txt", "out.txt");

                Assert.Equal(1, result.ExitCode);
                Assert.Contains("ERROR: Missing \"_to_\"", result.Error);
                Assert.Equal(
                    new[] { "[SendInfo]", "MsgBodyFile=DataConverter.notify.msg.log", "AttachedFiles=DataConverter.notify.log" },
                    File.ReadAllLines(folder.File("ToBeSend/DataConverter.job")));
                Assert.Contains("Missing \"_to_\"", File.ReadAllText(folder.File("ToBeSend/DataConverter.notify.msg.log")));
                Assert.Contains("MsgType=Error", File.ReadAllText(folder.File("ToBeSend/DataConverter.notify.log")));
                // Directory.GetFiles lists files only, so ToBeSend is not counted; the notify
                // files must sit only under ToBeSend, not beside the log.
                Assert.Equal(new[] { "DataConverter.log", "DataConverter.trace.ini", "in.txt" },
                    Directory.GetFiles(folder.Path).Select(Path.GetFileName).OrderBy(name => name, System.StringComparer.Ordinal).ToArray());
            }
        }

        [Fact]
        public void LogPastMaxSize_IsArchivedBy7ZipAndStartedAnew()
        {
            using (WorkFolder folder = new WorkFolder())
            {
                File.WriteAllText(folder.File("DataConverter.trace.ini"), "[General]\nAutoArchiveLogs=true\n[ToFile]\n@Default=Verbose\n");
                // SetLength gives a log of 10,485,761 bytes, one past 10 MiB, enough to trigger
                // archiving at startup without writing any content.
                using (FileStream oldLog = File.Create(folder.File("DataConverter.log")))
                    oldLog.SetLength(10 * 1024 * 1024 + 1);

                Assert.Equal(0, folder.Run("transl").ExitCode);

                Assert.Equal(new[] { "DataConverter_1.7z" }, Directory.GetFiles(folder.File("Archive")).Select(Path.GetFileName).ToArray());
                string[] log = File.ReadAllLines(folder.File("DataConverter.log"));
                Assert.Contains(log, line => line.StartsWith("Application: Name=DataConverter"));
                Assert.Contains(log, line => line.EndsWith("Msg: 7za completed. ExitCode=0"));
            }
        }
    }
}
