/*
 * Models fiscal commands as objects that each turn into one Record text line whose field 0 is the
 * command's number from FiscalCommandNumber. WriteToFile writes commands in array order, one line
 * each. Each concrete command overrides ToString to add its own fields after that number. The
 * department sale/return base checks department, name, quantity and price in its setters, and
 * DeptSaleCommand fills in values for any that were never set.
 */
using System;
using System.IO;
using System.Text;
using GARDAREN.MELVATOR.DataConverter.Common;

namespace GARDAREN.MELVATOR.DataConverter.SDRV
{
    internal abstract class FiscalCommand
    {
        /// <summary>
        /// These numbers are written into field 0 of every line, so changing a value changes the
        /// file output.
        /// </summary>
        protected enum FiscalCommandNumber
        {
            EnterFiscalMode = 1,
            ExitFiscalMode = 2,
            Comment = 3,
            DeptSale = 4,
            DeptReturn = 5,
            PluSale = 6,
            PluReturn = 7,
            Modifier = 8,
            Subtotal = 9,
            Tender = 10,
            Change = 11,
            ReceiveOnAccount = 12,
            PaidOut = 13,
            CompleteTrn = 14,
            CancelTrn = 15,
            Report = 16,
            NoSale = 17,
            LastReceiptCopy = 18,
            ResumeTrn = 19,
            SuspendTrn = 20,
            ClearError = 101,
        }

        public static void WriteToFile(string filename, FiscalCommand[] fiscalCommands, Encoding encoding)
        {
            // With the append flag false, an existing file is replaced; the using block closes the
            // writer even if a command's ToString throws partway through.
            using (StreamWriter writer = new StreamWriter(filename, false, encoding))
            {
                foreach (FiscalCommand command in fiscalCommands)
                    writer.WriteLine(command.ToString());
            }
        }
    }

    internal class EnterFiscalModeCommand : FiscalCommand
    {
        public bool AllowPercentModifiersWithoutAmount { get; set; }

        public override string ToString()
        {
            Record record = new Record();

            record.SetInteger(0, (long) FiscalCommandNumber.EnterFiscalMode);

            // The single option goes in field 1 as a boolean.
            record.SetBoolean(1, AllowPercentModifiersWithoutAmount);

            return record.ToString();
        }
    }

    internal class ExitFiscalModeCommand : FiscalCommand
    {
        public override string ToString()
        {
            Record record = new Record();

            record.SetInteger(0, (long) FiscalCommandNumber.ExitFiscalMode);

            return record.ToString();
        }
    }

    internal class CommentCommand : FiscalCommand
    {
        public string Text { get; set; }

        public override string ToString()
        {
            Record record = new Record();

            record.SetInteger(0, (long) FiscalCommandNumber.Comment);

            // Text goes into field 1 unchecked; there is no length or null rule on it here.
            record.SetString(1, Text);

            return record.ToString();
        }
    }

    internal abstract class DeptSaleReturnCommand : FiscalCommand
    {
        private int deptNumber;
        private string itemName;
        /// <summary>
        /// Quantity is nullable so that "not set" stays distinct from any value; DeptSaleCommand
        /// writes 1 in that case.
        /// </summary>
        private decimal? qnty;
        private decimal price;

        public int DeptNumber
        {
            get { return deptNumber; }
            set
            {
                // Department numbers run 1 through 99.
                if (value < 1 || 99 < value) throw new ArgumentOutOfRangeException();
                deptNumber = value;
            }
        }

        public string ItemName
        {
            get { return itemName; }
            set
            {
                if (value == null) throw new ArgumentNullException();
                if (value.Length > 20) throw new ArgumentOutOfRangeException();
                itemName = value;
            }
        }

        public decimal? Qnty
        {
            get { return qnty; }
            set
            {
                // A comparison with null is false in C#, so assigning null passes this check and
                // clears the quantity; any other value must be 0.001 through 999999.999.
                if (value < 0.001m || 999999.999m < value) throw new ArgumentOutOfRangeException();
                qnty = value;
            }
        }

        public decimal Price
        {
            get { return price; }
            set
            {
                // Price runs 0.00 through 9999999.99; zero is allowed.
                if (value < 0.00m || 9999999.99m < value) throw new ArgumentOutOfRangeException();
                price = value;
            }
        }

        /// <summary>
        /// Left null, the flag is omitted from the line entirely rather than written as false.
        /// </summary>
        public bool? VoidFlag { get; set; }
    }

    internal class DeptSaleCommand : DeptSaleReturnCommand
    {
        public override string ToString()
        {
            Record record = new Record();

            record.SetInteger(0, (long) FiscalCommandNumber.DeptSale);

            record.SetInteger(1, DeptNumber);

            // ItemName is null only before it is first set, since the setter rejects null; an
            // empty string is written then.
            record.SetString(2, ItemName ?? "");

            // An unset quantity is written as 1, for example a price of 2.50 with no quantity
            // becomes a line for one unit at 2.50.
            record.SetDecimal(3, Qnty ?? 1);

            record.SetDecimal(4, Price);

            // Field 5 is added only when the flag is set, so the line has five fields otherwise.
            if (VoidFlag != null) record.SetBoolean(5, VoidFlag.Value);

            return record.ToString();
        }
    }
}
