/*
 * Loads a status snapshot from a file holding one comma-separated line of eleven fields and maps
 * each field by position to a readonly member. ReadFromFile reads and trims the whole file, Parse
 * splits it with Record.Parse, and the private constructor reads indexes 0 to 10, so a missing or
 * non-numeric field makes construction throw.
 */
using System;
using System.IO;
using System.Text;
using GARDAREN.MELVATOR.DataConverter.Common;

namespace GARDAREN.MELVATOR.DataConverter.SDRV
{
    class FiscalStatus
    {
        public readonly bool IsInErrorState;
        public readonly int LastErrorCode;
        public readonly string LastErrorMessage;
        public readonly KeylockPosition KeylockPosition;
        public readonly bool IsInFiscalMode;
        public readonly bool ReceiptStarted;
        public readonly int NextReceiptNumber;
        public readonly decimal CurrentSubtotal;
        public readonly int NextDailyFinancialZReportNumber;
        public readonly bool LastCommandExecutionInProgress;
        public readonly bool CashDrawerOpened;

        // Helpers
        public static FiscalStatus ReadFromFile(string filename, Encoding encoding)
        {
            string line;

            using (StreamReader sr = new StreamReader(filename, encoding))
                line = sr.ReadToEnd();

            // Trim drops a final line break, which Record.Parse would otherwise treat as ordinary
            // characters because it skips only spaces.
            return Parse(line.Trim());
        }

        private FiscalStatus(Record record)
        {
            IsInErrorState = record.GetInteger(0) != 0;
            LastErrorCode = (int)record.GetInteger(1);
            LastErrorMessage = record.GetString(2);
            KeylockPosition = (KeylockPosition)record.GetInteger(3);
            // These flags use > 0, so a negative value reads as false; the others use != 0.
            IsInFiscalMode = record.GetInteger(4) > 0;
            ReceiptStarted = record.GetInteger(5) > 0;
            NextReceiptNumber = (int)record.GetInteger(6);
            CurrentSubtotal = record.GetDecimal(7);
            NextDailyFinancialZReportNumber = (int)record.GetInteger(8);
            LastCommandExecutionInProgress = record.GetInteger(9) != 0;
            CashDrawerOpened = record.GetInteger(10) != 0;
        }

        public static FiscalStatus Parse(string str)
        {
            Record record = Record.Parse(str);
            return new FiscalStatus(record);
        }
    }
}
