/*
 * Represents a currency as a checked number, name and rate, and converts it to and from one text
 * line through Record. Parse assigns every field through the same setters, so a bad value or a
 * line with fewer than three fields comes out as a FormatException that quotes the line.
 */
using System;
using GARDAREN.MELVATOR.DataConverter.Common;

namespace GARDAREN.MELVATOR.DataConverter.SDRV
{
    internal class Currency : DataObject
    {
        /// <summary>
        /// Starts at number 1 with an empty name and a zero rate, so a new object already passes
        /// every setter's rule.
        /// </summary>
        private int number = 1;
        private string name = "";
        private decimal rate;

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

        public decimal Rate
        {
            get
            {
                return this.rate;
            }
            set
            {
                // Accepts 0 through 99999.99999 inclusive; a negative rate throws.
                if (value < 0.00M || value > 99999.99999M)
                    throw new ArgumentOutOfRangeException();
                this.rate = value;
            }
        }

        public override string ToString()
        {
            // Fields go out in the order Parse reads them: 0 number, 1 name, 2 rate.
            Record record = new Record();
            record.SetInteger(0, this.Number);
            record.SetString(1, this.Name);
            record.SetDecimal(2, this.Rate);
            return record.ToString();
        }

        public static Currency Parse(string line)
        {
            Currency currency = new Currency();
            try
            {
                Record record = Record.Parse(line);
                if (record.Count < 3)
                    throw new FormatException("Currency record must have at least 3 fields");
                // Assigning through the properties applies their range checks, so a field such as
                // number 0 or 100 throws here and is rewrapped below.
                currency.Number = (int) record.GetInteger(0);
                currency.Name = record.GetString(1);
                currency.Rate = record.GetDecimal(2);
            }
            catch (ArgumentException ex)
            {
                // ArgumentOutOfRangeException and ArgumentNullException both derive from
                // ArgumentException, so setter failures land here and keep the original as the
                // inner exception.
                throw new FormatException("Line cannot be parsed to a currency record: " + line, ex);
            }
            catch (FormatException ex)
            {
                // Format errors from Record or from the field-count check are rewrapped the same
                // way, so callers handle one exception type that names the line.
                throw new FormatException("Line cannot be parsed to a currency record: " + line, ex);
            }
            return currency;
        }
    }
}
