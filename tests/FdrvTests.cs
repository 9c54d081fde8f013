/*
 * Runs the built gardaren_fdrv converter in a work folder through WorkFolder, together with
 * SDRV.exe, which appends accepted batches to SDRV.journal.txt. It checks the SDRV command file
 * written, the journal, the printed status and the exit codes for file, server and failing runs.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace GARDAREN.MELVATOR.DataConverter.Tests
{
    /// <summary>
    /// gardaren_fdrv as built, with the SDRV.exe stand-in beside it.
    /// </summary>
    public class FdrvTests
    {
        [Fact]
        public void Batch_RunsReceiptThroughSdrv()
        {
            using (WorkFolder folder = new WorkFolder())
            {
                File.WriteAllLines(folder.File("receipt.txt"), new[] {
                    "SALE: PLUNR=5; QNTY=2; PRICE=1.50",
                    "SALE: DEPTNR=1; NAME=Milk; QNTY=2; PRICE=1.50; AMOUNT=3.10",
                    "",
                    "DISCOUNT: TYPE=SALE; PERCENTS=10",
                    "PAYMENT: NAME=CARD; AMOUNT=20",
                    "GET_STATUS",
                });

                // The blank line is skipped, and GET_STATUS adds no record but makes the run print
                // each FiscalStatus field as name=value.
                WorkFolder.Result result = folder.Run("gardaren_fdrv", "receipt.txt");

                Assert.Equal(0, result.ExitCode);
                // Worked through the journal replay: the PLU sale gives 2 × 1.50 = 3.00, and the
                // department sale adds 3.10, making 6.10. The 10% discount after the subtotal
                // takes 0.61, leaving 5.49. The payment of 20 covers it, which closes the receipt,
                // so NextReceiptNumber becomes 2; the closing "2" record then leaves fiscal mode.
                Assert.Equal(
                    new[] { "1,1", "6,5,2,1.50", "3,\"2 x 1.50 =\"", "4,1,\"Milk\",1,3.10", "9", "8,1,0,10", "10,3,20", "2" },
                    File.ReadAllLines(folder.File("gardaren_fdrv.sdrv.txt")));
                Assert.Contains("NextReceiptNumber=2", result.Output);
                Assert.Contains("IsInFiscalMode=False", result.Output);
            }
        }

        [Fact]
        public void Server_AnswersEachBatchAndEndsAtExit()
        {
            using (WorkFolder folder = new WorkFolder())
            using (Process process = folder.Start("COMMENT: TEXT=\"say \\\"hi\\\"\"; # greeting\nSALE: DEPTNR=1; AMOUNT=2\nPAYMENT\n\nSALE: PLUNR=99999999999999999999\n\nOPEN_DRAWER\nEXIT\n\n", "gardaren_fdrv", "/server"))
            {
                // Standard input stays open: only EXIT ends the server.
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
                // The first batch answers 0. The second fails the syntax check on its oversized
                // PLU number, so it answers code 1 with its line number and the message. The batch
                // holding EXIT answers 0 and ends the loop.
                Assert.Matches("^0\n1 Line 1: .+\n0\n$", process.StandardOutput.ReadToEnd());
                // The OPEN_DRAWER record "17" in the journal shows that the EXIT batch reached
                // SDRV.exe before the server stopped.
                Assert.Contains("17", File.ReadAllLines(folder.File("SDRV.journal.txt")));
            }
        }

        [Fact]
        public void Errors_GiveReturnCodesAndSyntaxErrorSendsNothing()
        {
            using (WorkFolder folder = new WorkFolder())
            {
                File.WriteAllLines(folder.File("bad.txt"), new[] { "SALE: DEPTNR=1; AMOUNT=2", "SALE: DEPTNR=100; AMOUNT=1" });
                WorkFolder.Result result = folder.Run("gardaren_fdrv", "bad.txt");
                Assert.Equal(1, result.ExitCode);
                Assert.Contains("Line 2:", result.Error);
                // The syntax check runs over the whole batch before any conversion, so a bad
                // second line leaves neither the command file nor the journal behind.
                Assert.False(File.Exists(folder.File("gardaren_fdrv.sdrv.txt")));
                Assert.False(File.Exists(folder.File("SDRV.journal.txt")));

                // Without an open fiscal mode, SDRV.exe refuses a CONTINUE batch: nothing reached the printer.
                File.WriteAllLines(folder.File("continue.txt"), new[] { "CONTINUE", "SALE: DEPTNR=1; AMOUNT=2" });
                result = folder.Run("gardaren_fdrv", "continue.txt");
                Assert.Equal(2, result.ExitCode);
                Assert.Contains("BadEcrState", result.Error);
                Assert.False(File.Exists(folder.File("SDRV.journal.txt")));
            }
        }
    }
}
