/*
 * Checks CommandProcessor.ConvertToSDRV by turning command lines into SDRV records rendered as
 * text, and comparing them with expected record strings or error messages. Each converted batch
 * opens with a "1,1" record and closes with a "2" record, so most tests index [1] or skip one
 * record to reach the first converted command. FiscalStatus.Parse is checked against an
 * eleven-field status line.
 */
using System;
using System.Linq;
using GARDAREN.MELVATOR.DataConverter.GARDAREN_FDRV;
using GARDAREN.MELVATOR.DataConverter.SDRV;
using Xunit;
using FdrvCommand = GARDAREN.MELVATOR.DataConverter.GARDAREN_FDRV.FiscalCommand;

namespace GARDAREN.MELVATOR.DataConverter.Tests
{
    /// <summary>
    /// Every test here leaves ServerModeFlags as it found them: off.
    /// </summary>
    public class CommandProcessorTests
    {
        /// <summary>
        /// Builds one command per line, converts the whole list at once, and renders each resulting
        /// SDRV command with ToString.
        /// </summary>
        static string[] Convert(params string[] lines)
        {
            return CommandProcessor.ConvertToSDRV(lines.Select(line => new FdrvCommand(line)).ToList())
                .Select(command => command.ToString()).ToArray();
        }

        /// <summary>
        /// Conversion errors surface as FormatException; the message is returned so callers can
        /// look for a fragment.
        /// </summary>
        static string ConversionError(params string[] lines)
        {
            return Assert.Throws<FormatException>(() => Convert(lines)).Message;
        }

        [Fact]
        public void Continue_FirstSkipsEnterAndLastSkipsExit()
        {
            // A lone TOTAL becomes the subtotal record "9" between the opening "1,1" and the
            // closing "2".
            Assert.Equal(new[] { "1,1", "9", "2" }, Convert("TOTAL"));
            // CONTINUE as the first line drops the opening record, and as the last line drops the
            // closing one; an empty batch yields no records at all.
            Assert.Equal(new[] { "9", "2" }, Convert("CONTINUE", "TOTAL"));
            Assert.Equal(new[] { "1,1", "9" }, Convert("TOTAL", "CONTINUE"));
            Assert.Empty(Convert());
        }

        [Fact]
        public void ContinueAndExit_DependOnServerMode()
        {
            Assert.Contains("server mode only", ConversionError("EXIT"));
            Convert("CONTINUE_MANUALLY");
            // ServerModeFlags is static and shared by every test, so the finally block must turn
            // server mode off again even when an assertion fails.
            ServerModeFlags.IsInServerMode = true;
            try
            {
                Assert.Equal(new[] { "1,1", "2" }, Convert("EXIT"));
                Assert.Contains("not allowed in server mode", ConversionError("CONTINUE"));
                Assert.Contains("not allowed in server mode", ConversionError("CONTINUE_MANUALLY"));
            }
            finally
            {
                ServerModeFlags.IsInServerMode = false;
            }
        }

        [Fact]
        public void UnprocessedParametersBarcodeAndUnknownCommands_AreRejected()
        {
            Assert.Contains("Unprocessed parameter(s) found: X", ConversionError("TOTAL: X=1"));
            Assert.Contains("Unprocessed parameter(s) found: DEPTNR", ConversionError("SALE: PLUNR=1; DEPTNR=2"));
            Assert.Contains("not supported: BARCODE", ConversionError("BARCODE: CODE=1"));
            Assert.Contains("Unknown command: FOO", ConversionError("FOO"));
            // PAUSE accepts its parameter without complaint and adds no record of its own.
            Assert.Equal(new[] { "1,1", "2" }, Convert("PAUSE: ANY=1"));
        }

        [Fact]
        public void TenderNames_MapToTenderNumbers()
        {
            // PAYMENT without parameters pays with tender 1 and amount -1; in SDRV.exe's journal
            // replay, an amount below 0 pays the whole subtotal.
            Assert.Equal("10,1,-1", Convert("PAYMENT")[1]);
            Assert.Equal("10,1,5", Convert("PAYMENT: NAME=cash; AMOUNT=5")[1]);
            Assert.Equal("10,3,-1", Convert("TENDER: MEDIA=Card")[1]);
            // RCV_ON_ACC becomes record 12, with FOREIGNNR appended as a fourth field after tender
            // 2 and the amount.
            Assert.Equal("12,2,5,1", Convert("RCV_ON_ACC: NAME=TENDER2; AMOUNT=5; FOREIGNNR=1")[1]);
            Assert.Contains("Unsupported tender media", ConversionError("PAYMENT: NAME=CHEQUE"));
            ConversionError("PAID_OUT: NAME=TENDER; AMOUNT=1");
        }

        [Fact]
        public void Report_TypeOrModeWithNumber()
        {
            Assert.Equal("16,1,0", Convert("REPORT: TYPE=X")[1]);
            Assert.Equal("16,1,1", Convert("REPORT: TYPE=z")[1]);
            Assert.Equal("16,13,0", Convert("REPORT: TYPE=X_CASHINDRAWER")[1]);
            // With MODE and NUMBER, the number goes into the second field and the mode into the
            // third; Z gives 1, as with TYPE=Z.
            Assert.Equal("16,3,1", Convert("REPORT: MODE=Z; NUMBER=3")[1]);
            Assert.Contains("Unknown report type", ConversionError("REPORT: TYPE=Y"));
            Assert.Contains("Unknown report mode", ConversionError("REPORT: MODE=Y; NUMBER=1"));
        }

        [Fact]
        public void Modifier_NeedsAmountOrPercents()
        {
            Assert.Equal("8,4,1.5", Convert("MARKUP: TYPE=ITEM; AMOUNT=1.5")[1]);
            // A sale-level percent markup is preceded by a subtotal record "9" and has 0 in its
            // amount field, with the rate in the fourth field.
            Assert.Equal(new[] { "9", "8,3,0,5" }, Convert("MARKUP: TYPE=SALE; PERCENTS=5").Skip(1).Take(2));
            Assert.Contains("must have AMOUNT and/or PERCENTS", ConversionError("DISCOUNT: TYPE=ITEM"));
            Assert.Contains("Upsupported modifier type", ConversionError("DISCOUNT: TYPE=ALL; AMOUNT=1"));
        }

        [Fact]
        public void DeptSale_AmountWinsOverQuantityTimesPrice()
        {
            // With QNTY=2 and no price, 2 × 0 differs from AMOUNT 5.00, so a text record shows "2
            // x 0 =" and the item goes as quantity 1 at 5.00. In the RETURN line, 2 × 1.50 equals
            // 3.00, so quantity and price are kept and no text record is expected.
            Assert.Equal(new[] { "3,\"2 x 0 =\"", "4,1,\"\",1,5.00" }, Convert("SALE: DEPTNR=1; QNTY=2; AMOUNT=5.00").Skip(1).Take(2));
            Assert.Equal("5,2,\"\",2,1.50", Convert("RETURN: DEPTNR=2; QNTY=2; PRICE=1.50; AMOUNT=3.00")[1]);
            Assert.Equal("4,1,\"\",1,7", Convert("SALE: DEPTNR=1; AMOUNT=7")[1]);
        }

        [Fact]
        public void FiscalStatus_ReadsAllElevenFields()
        {
            FiscalStatus status = FiscalStatus.Parse("1,7,\"Paper out\",4,1,0,12,3.50,5,0,1");

            Assert.True(status.IsInErrorState);
            Assert.Equal(7, status.LastErrorCode);
            Assert.Equal("Paper out", status.LastErrorMessage);
            Assert.Equal(KeylockPosition.REG, status.KeylockPosition);
            Assert.True(status.IsInFiscalMode);
            Assert.False(status.ReceiptStarted);
            Assert.Equal(12, status.NextReceiptNumber);
            Assert.Equal(3.50m, status.CurrentSubtotal);
            Assert.Equal(5, status.NextDailyFinancialZReportNumber);
            Assert.False(status.LastCommandExecutionInProgress);
            Assert.True(status.CashDrawerOpened);
            // Ten fields, one short of the status record, throws ArgumentNullException rather than
            // FormatException.
            Assert.Throws<ArgumentNullException>(() => FiscalStatus.Parse("0,0,\"\",4,0,0,1,0,1,0"));
        }
    }
}
