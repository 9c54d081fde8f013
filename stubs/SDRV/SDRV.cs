// Stand-in for SDRV.exe, the fiscal printer's driver (a device program), for machines without the
// printer. It answers only the two calls DataConverter makes, with SDRV's return codes as exit codes:
//   ExecuteFiscal "<file>"     checks the file's command records and, when all of them may run,
//                              appends them to SDRV.journal.txt in the current folder: the printout.
//   ReadFiscalStatus "<file>"  writes the 11-field status record, computed from that journal.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GARDAREN.MELVATOR.DataConverter.Common;

namespace SDRV
{
    static class Program
    {
        const string JournalFile = "SDRV.journal.txt";
        const int OK = 0, CmdLineOrConfigError = 1, InputFileSyntaxError = 2, BadEcrState = 3;
        const int KeylockREG = 4;

        // The printer's state, replayed from the journal.
        static bool fiscalMode, receiptStarted, afterSubtotal;
        static int nextReceiptNumber = 1, nextZReportNumber = 1;
        static decimal subtotal, lastItem;

        static int Main(string[] args)
        {
            if (args.Length != 2 || (args[0] != "ExecuteFiscal" && args[0] != "ReadFiscalStatus"))
                return CmdLineOrConfigError;

            foreach (Record record in ReadRecords(JournalFile))
                Apply(record);

            if (args[0] == "ReadFiscalStatus")
            {
                File.WriteAllText(args[1], StatusRecord().ToString() + Environment.NewLine, Encoding.Default);
                return OK;
            }

            if (!File.Exists(args[1]))
                return CmdLineOrConfigError;
            List<Record> batch;
            int result = OK;
            try
            {
                batch = ReadRecords(args[1]);
                // Every record is checked, so a syntax error after a state error still shows.
                foreach (Record record in batch)
                {
                    if (!Apply(record))
                        result = BadEcrState;
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException)
            {
                return InputFileSyntaxError;
            }
            if (result != OK)
                return result;

            List<string> printout = new List<string>();
            printout.Add("# ExecuteFiscal " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
            foreach (Record record in batch)
                printout.Add(record.ToString());
            File.AppendAllLines(JournalFile, printout, Encoding.Default);
            return OK;
        }

        /// <summary>
        /// The records of a file; blank lines and '#' lines are skipped, and a missing file has none.
        /// </summary>
        static List<Record> ReadRecords(string fileName)
        {
            List<Record> records = new List<Record>();
            if (File.Exists(fileName))
            {
                foreach (string line in File.ReadAllLines(fileName, Encoding.Default))
                {
                    if (line.Trim() != "" && !line.StartsWith("#"))
                        records.Add(Record.Parse(line));
                }
            }
            return records;
        }

        /// <summary>
        /// Runs one record on the state. Returns false for a receipt command outside fiscal mode.
        /// </summary>
        static bool Apply(Record record)
        {
            int number = (int)record.GetInteger(0);
            switch (number)
            {
                case 1: record.GetBoolean(1, false); fiscalMode = true; return true;
                case 2: fiscalMode = false; return true;
                case 101: return true;
            }
            if (number < 3 || number > 20)
                throw new FormatException("Unknown command number " + number);
            if (!fiscalMode)
                return false;

            switch (number)
            {
                case 4: AddItem(record.GetDecimal(3) * record.GetDecimal(4)); break;
                case 5: AddItem(-record.GetDecimal(3) * record.GetDecimal(4)); break;
                // Price -1 asks for the PLU's programmed price; the stand-in has no PLU table, so 0.
                case 6: AddItem(record.GetDecimal(2) * Math.Max(record.GetDecimal(3), 0)); break;
                case 7: AddItem(-record.GetDecimal(2) * Math.Max(record.GetDecimal(3), 0)); break;
                case 8: ApplyModifier((int)record.GetInteger(1, 1, 4), record.GetDecimal(2), record.IsEmpty(3) ? (decimal?)null : record.GetDecimal(3)); break;
                case 9: afterSubtotal = true; break;
                case 10:
                    // Amount -1 pays the whole subtotal.
                    decimal paid = record.GetDecimal(2);
                    if (paid < 0 || paid >= subtotal) CloseReceipt();
                    else subtotal -= paid;
                    break;
                case 14:
                case 15: CloseReceipt(); break;
                case 16:
                    // Daily financial Z report (number 1, type 1) closes the day.
                    if (record.GetInteger(1) == 1 && record.GetInteger(2) == 1) nextZReportNumber++;
                    break;
            }
            return true;
        }

        static void AddItem(decimal amount)
        {
            receiptStarted = true;
            afterSubtotal = false;
            lastItem = amount;
            subtotal += amount;
        }

        /// <summary>
        /// Modifiers 1 and 2 are discounts, 3 and 4 markups; a percent rate applies to the subtotal
        /// right after a subtotal command, else to the last item.
        /// </summary>
        static void ApplyModifier(int modifierNumber, decimal amount, decimal? percentRate)
        {
            if (percentRate != null)
                amount = Math.Round((afterSubtotal ? subtotal : lastItem) * percentRate.Value / 100, 2);
            subtotal += modifierNumber <= 2 ? -amount : amount;
        }

        static void CloseReceipt()
        {
            if (receiptStarted) nextReceiptNumber++;
            receiptStarted = false;
            afterSubtotal = false;
            subtotal = 0;
        }

        /// <summary>
        /// The fields FiscalStatus reads: error state, last error code and message, keylock, fiscal
        /// mode, receipt started, next receipt number, subtotal, next Z report number, command in
        /// progress, drawer open.
        /// </summary>
        static Record StatusRecord()
        {
            Record record = new Record();
            record.SetInteger(0, 0);
            record.SetInteger(1, 0);
            record.SetString(2, "");
            record.SetInteger(3, KeylockREG);
            record.SetBoolean(4, fiscalMode);
            record.SetBoolean(5, receiptStarted);
            record.SetInteger(6, nextReceiptNumber);
            record.SetDecimal(7, subtotal);
            record.SetInteger(8, nextZReportNumber);
            record.SetInteger(9, 0);
            record.SetInteger(10, 0);
            return record;
        }
    }
}
