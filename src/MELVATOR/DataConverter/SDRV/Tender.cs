/*
 * Represents a tender definition: a checked number, name and currency number, several boolean
 * flags, a subtotal granularity and a drawer flag. ToString writes these as a twelve-field Record
 * line, and Parse reads them back by the same indices. Parse assigns the number, name and currency
 * number through their checking setters and asks for fields 9 through 11 with false as the
 * fallback. Any argument or format error is rewrapped as a FormatException that quotes the line.
 */
using System;
using GARDAREN.MELVATOR.DataConverter.Common;

namespace GARDAREN.MELVATOR.DataConverter.SDRV
{
    internal class Tender : DataObject
    {
        /// <summary>
        /// A new tender starts as number 1 with an empty name, so it passes its own setter rules
        /// before anything is assigned.
        /// </summary>
        private int number = 1;
        private string name = "";
        /// <summary>
        /// Defaults to currency 1, the same default number a new Currency has.
        /// </summary>
        private int currencyNumber = 1;
        /// <summary>
        /// Defaults to 0.01; unlike the other numeric properties, its setter applies no range rule.
        /// </summary>
        private decimal subtotalGranularity = 0.01M;
        /// <summary>
        /// The drawer flag is the only boolean that starts true.
        /// </summary>
        private bool openDrawer = true;

        public int Number
        {
            get
            {
                return this.number;
            }
            set
            {
                if ((value < 1) || (value > 99))
                    throw new ArgumentOutOfRangeException();
                this.number = value;
            }
        }

        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException();
                if (value.Length > 20)
                    throw new ArgumentOutOfRangeException();
                this.name = value;
            }
        }

        public int CurrencyNumber
        {
            get
            {
                return this.currencyNumber;
            }
            set
            {
                // Uses the same 1 through 99 range that Currency.Number enforces.
                if ((value < 1) || (value > 99))
                    throw new ArgumentOutOfRangeException();
                this.currencyNumber = value;
            }
        }

        public bool IsAmountCompulsory { get; set; }

        public bool IsOverTenderProhibited { get; set; }

        public bool IsUnderTenderProhibited { get; set; }

        public bool AuthorizationPrintSlips { get; set; }

        public decimal SubtotalGranularity
        {
            get
            {
                return this.subtotalGranularity;
            }
            set
            {
                this.subtotalGranularity = value;
            }
        }

        public bool OpenDrawer
        {
            get
            {
                return this.openDrawer;
            }
            set
            {
                this.openDrawer = value;
            }
        }

        public bool RaProhibited { get; set; }

        public bool PoProhibited { get; set; }

        public bool ProhibitNegativeDrawer { get; set; }

        public override string ToString()
        {
            Record record = new Record();
            // Field indices 0 through 11 must stay in step with the indices Parse reads; moving
            // one shifts every later field.
            record.SetInteger(0, this.number);
            record.SetString(1, this.Name);
            record.SetInteger(2, this.CurrencyNumber);
            record.SetBoolean(3, this.IsAmountCompulsory);
            record.SetBoolean(4, this.IsOverTenderProhibited);
            record.SetBoolean(5, this.IsUnderTenderProhibited);
            record.SetBoolean(6, this.AuthorizationPrintSlips);
            record.SetDecimal(7, this.SubtotalGranularity);
            record.SetBoolean(8, this.OpenDrawer);
            record.SetBoolean(9, this.RaProhibited);
            record.SetBoolean(10, this.PoProhibited);
            record.SetBoolean(11, this.ProhibitNegativeDrawer);
            return record.ToString();
        }

        public static Tender Parse(string line)
        {
            Tender tender = new Tender();
            try
            {
                Record record = Record.Parse(line);
                // Only three fields are required here, although fields 3 through 8 are read below
                // without a fallback value.
                if (record.Count < 3)
                    throw new FormatException("Tender record must have at least 3 fields");
                // Number, name and currency number pass through their setters, so out-of-range
                // values throw and are rewrapped below.
                tender.Number = (int) record.GetInteger(0);
                tender.Name = record.GetString(1);
                tender.CurrencyNumber = (int) record.GetInteger(2);
                tender.IsAmountCompulsory = record.GetBoolean(3);
                tender.IsOverTenderProhibited = record.GetBoolean(4);
                tender.IsUnderTenderProhibited = record.GetBoolean(5);
                tender.AuthorizationPrintSlips = record.GetBoolean(6);
                // Any decimal read here is stored as is, since SubtotalGranularity has no range
                // rule.
                tender.SubtotalGranularity = record.GetDecimal(7);
                tender.OpenDrawer = record.GetBoolean(8);
                // These three flags are read with false as the fallback value, so a line may end
                // after field 8.
                tender.RaProhibited = record.GetBoolean(9, false);
                tender.PoProhibited = record.GetBoolean(10, false);
                tender.ProhibitNegativeDrawer = record.GetBoolean(11, false);
            }
            catch (ArgumentException ex)
            {
                // Setter failures arrive as ArgumentException subclasses and are turned into a
                // FormatException that carries the line and keeps the original as the inner
                // exception.
                throw new FormatException("Line cannot be parsed to a tender record: " + line, ex);
            }
            catch (FormatException ex)
            {
                // Format errors from Record or from the field-count check get the same message, so
                // callers handle a single exception type.
                throw new FormatException("Line cannot be parsed to a tender record: " + line, ex);
            }
            return tender;
        }
    }
}
