using System;
using System.Collections;
using System.Text;
using System.IO;
using GARDAREN.MELVATOR.DataConverter.Common;

namespace GARDAREN.MELVATOR.DataConverter.SDRV
{
	/// <summary>
	/// Base record class for currency, department, tax, flat modifire and file modifier records.
	/// </summary>
    abstract class DataObject
	{
		/// <summary>
		/// Writes an array of object to a file.
		/// </summary>
		/// <param name="filename">Name of the file.</param>
		/// <param name="dataObjects">Array of data data objects.</param>
		public static void WriteToFile(string filename, DataObject[] dataObjects)
		{
            // Writes one record per line and replaces any existing file, because the append flag
            // is false.
            using (StreamWriter sw = new StreamWriter(filename, false)) {
                foreach (DataObject entity in dataObjects) {
                    sw.WriteLine(entity.ToString());
                }
            }
        }

		/// <summary>
		/// Reads objects of a specific type from a file.
		/// </summary>
		/// <param name="filename">Name of the file.</param>
		/// <param name="dataType">Type of the object to read.</param>
		/// <returns>Array of objects.</returns>
		public static DataObject[] ReadFromFile(string filename, DataType dataType)
		{
            ArrayList list = new ArrayList();
            using (StreamReader sr = new StreamReader(filename)) {
                string line = "";
                while ((line = sr.ReadLine()) != null) {
                    // Blank lines are skipped. Any other line that fails to parse aborts the whole
                    // read with an exception.
                    if (line != "") {
                        list.Add(Parse(line, dataType));
                    }
                }
            }
            return (DataObject[])list.ToArray(typeof(DataObject));
        }

		/// <summary>
		/// Parses a string to the specified object type.
		/// </summary>
		/// <param name="str">String representation of data object record.</param>
		/// <param name="type">Record type.</param>
		/// <returns>Returns a data object of the specified type.</returns>
		private static DataObject Parse(string str, DataType type) {
            // Tender and Currency records are parsed by types defined elsewhere. Unknown type
            // values throw ArgumentException rather than FormatException.
            switch (type) {
                case DataType.Dept:         return Department.Parse(str);
                case DataType.Currency:     return Currency.Parse(str);
                case DataType.Tax:          return Tax.Parse(str);
                case DataType.Tender:       return Tender.Parse(str);
                case DataType.Modifier:     return Modifier.Parse(str);
                default: throw new ArgumentException("Unsupported data object type", "type");
            }
        }
    }

	/// <summary>
	/// Department record.
	/// </summary>
	class Department : DataObject
	{
        /// <summary>
        /// Starts at 1 so a new instance is valid, since 0 is outside the allowed range.
        /// </summary>
        private int number = 1;
        /// <summary>
        /// Department number. Range: 1 - 99.
        /// </summary>
        public int Number {
            get { return number; }
            set {
                if (value < 1 || value > 99) {
                    throw new ArgumentOutOfRangeException();
                }
                number = value;
            }
        }

        private string name = "";
        /// <summary>
        /// Name of the department. Max. 20 chars.
        /// </summary>
        public string Name {
            get { return name;  }
            set {
                if (value == null) {
                    throw new ArgumentNullException();
                }
                if (value.Length > 20) {
                    throw new ArgumentOutOfRangeException();
                }
                name = value;
            }
        }

        private decimal price;
        /// <summary>
        /// Department predefined price. Range: 0.00 - 9999999.99
        /// </summary>
        public decimal Price {
            get { return price; }
            set {
                if (value < 0.00M || value > 9999999.99M) {
                    throw new ArgumentOutOfRangeException();
                }
                price = value;
            }
        }

        private int taxNumber;
        /// <summary>
        /// Tax rate number. Range 0 - 99.
        /// </summary>
        public int TaxNumber {
            get { return taxNumber; }
            set {
                if (value < 0 || value > 99) {
                    throw new ArgumentOutOfRangeException();
                }
                taxNumber = value;
            }
        }

        private int highAmountLockout;
        /// <summary>
        /// High amount lockout (0-7).
        /// </summary>
        public int HighAmountLockout {
            get { return highAmountLockout; }
            set {
                if (value < 0 || value > 7) {
                    throw new ArgumentOutOfRangeException();
                }
                highAmountLockout = value;
            }
        }

        private int lowAmountLockout;
        /// <summary>
        /// Low amount lockout (0-7).
        /// </summary>
        public int LowAmountLockout {
            get { return lowAmountLockout; }
            set {
                if (value < 0 || value > 7) {
                    throw new ArgumentOutOfRangeException();
                }
                lowAmountLockout = value;
            }
        }

        /// <summary>
        /// Indicates if the department is negatrice.
        /// </summary>
        public bool IsNegative { get; set; }

        private bool allowZeroPrice = true;
        /// <summary>
        /// Indicates if zero price is allowed.
        /// </summary>
        public bool AllowZeroPrice {
            get { return allowZeroPrice;    }
            set {  allowZeroPrice = value;  }
        }

        private DepartmentType deptType = DepartmentType.Normal;
        /// <summary>
        /// Type of department. Supposed tax-exempt dept type is not supported.
        /// </summary>
        public DepartmentType DeptType {
            get { return deptType;  }
            set {   deptType = value;    }
        }

        /// <summary>
		/// Returns a string representaion of the department record.
		/// </summary>
		/// <returns>String representation of the department record.</returns>
		public override string ToString() {
            // Field order here must match the indexes read back in Parse.
            Record record = new Record();
            record.SetInteger(0, Number);
            record.SetString(1, Name);
            record.SetDecimal(2, Price);
            record.SetInteger(3, TaxNumber);
            // The two lockouts, each in the range 0 to 7, are packed into one decimal number. For
            // example, high 3 and low 5 become 35.
            record.SetInteger(4, 10 * HighAmountLockout + LowAmountLockout);
            record.SetBoolean(5, IsNegative);
            record.SetBoolean(6, allowZeroPrice);
            record.SetInteger(7, (int)deptType);
            return record.ToString();
        }

		/// <summary>
		/// Converts a string record to a department record.
		/// </summary>
		/// <param name="line">String representation of the department record.</param>
		/// <exception cref="System.FormatException">When FORMAT error ocurs.</exception>
		/// <returns>Department object.</returns>
		public static Department Parse(string line) {
            Department dept = new Department();
            try {
                Record record = Record.Parse(line);
                // Only 7 fields are checked here, but index 7 is still read below, and a missing
                // eighth field makes the line unparsable too.
                if (record.Count < 7) {
                    throw new FormatException("Department record must have at least 7 fields");
                }
                dept.Number = (int)record.GetInteger(0);
                dept.Name = record.GetString(1);
                dept.Price = record.GetDecimal(2);
                dept.TaxNumber = (int)record.GetInteger(3);
                // The range is limited to 0 to 77. Values like 58 still pass this check, but the
                // setter then rejects 8 and the line is reported as unparsable.
                int lockouts = (int)record.GetInteger(4, 0, 77);
                dept.HighAmountLockout = lockouts / 10;
                dept.LowAmountLockout = lockouts % 10;
                dept.IsNegative = record.GetBoolean(5);
                dept.AllowZeroPrice = record.GetBoolean(6);
                // An integer is cast to the enum without checking that it names a defined value.
                dept.DeptType = (DepartmentType)record.GetInteger(7);  
            } catch (ArgumentException ex) {
                throw new FormatException("Line cannot be parsed to a department record: " + line, ex);
            } catch (FormatException ex2) {
                throw new FormatException("Line cannot be parsed to a department record: " + line, ex2);
            }
            return dept;
        }
        
    }

	/// <summary>
	/// Tax rate record.
	/// </summary>
	class Tax : DataObject
	{
        /// <summary>
        /// Tax number 0 is allowed, unlike department and modifier numbers.
        /// </summary>
        private int number = 1;
        /// <summary>
        /// Tax rate number. Range: 0 - 99.
        /// </summary>
        public int Number {
            get { return number; }
            set {
                if (value < 0 || value > 99) {
                    throw new ArgumentOutOfRangeException();
                }
                number = value;
            }
        }

        private decimal percentRate;
        /// <summary>
        /// Percent rate. Range: 0.00 - 99.99.
        /// </summary>
        public decimal PercentRate {
            get { return percentRate; }
            set {
                if (value < 0.00M || value > 99.99M) {
                    throw new ArgumentOutOfRangeException();
                }
                percentRate = value;
            }
        }

        private TaxType type = TaxType.VAT;
        /// <summary>
        /// Tax type.
        /// </summary>
        public TaxType Type {
            get { return type;  }
            set {    type = value; }
        }

        /// <summary>
		/// Returns a string representaion of the tax rate record.
		/// </summary>
		/// <returns>String representation of the tax rate record.</returns>
		public override string ToString() {
            Record record = new Record();
            record.SetInteger(0, Number);
            record.SetDecimal(1, PercentRate);
            record.SetInteger(2, (int)Type);
            return record.ToString();
        }
        
		/// <summary>
		/// Converts a string record to a tax rate record.
		/// </summary>
		/// <param name="line">String representation of the tax rate record.</param>
		/// <exception cref="System.FormatException">When FORMAT error ocurs.</exception>
		/// <returns>Tax object.</returns>
		public static Tax Parse(string line) {
            Tax tax = new Tax();
            try {
                Record record = Record.Parse(line);
                if (record.Count < 3) {
                    throw new FormatException("Tax record must have at least 3 fields");
                }
                tax.Number = (int)record.GetInteger(0);
                tax.PercentRate = record.GetDecimal(1);
                // An integer is cast to the enum without checking that it names a defined value.
                tax.Type = (TaxType)record.GetInteger(2); 
            } catch (ArgumentException ex) {
                throw new FormatException("Line cannot be parsed to a tax record: " + line, ex);
            } catch (FormatException ex2) {
                throw new FormatException("Line cannot be parsed to a tax record: " + line, ex2);
            }
            return tax;
        }
    }

	/// <summary>
	///  Flat and file modifier record.
	/// </summary>
	class Modifier : DataObject
	{
        private int number = 1;
        /// <summary>
        /// Modifier number. Range: 1 - 99.
        /// </summary>
        public int Number {
            get { return number;    }
            set {
                if (value < 1 || value > 99) {
                    throw new ArgumentOutOfRangeException();
                }
                number = value;
            }
        }

        private string name = "";
        /// <summary>
        /// Modifier name. Max. 20 chars.
        /// </summary>
        public string Name {
            get { return name;  }
            set {
                if (value == null) {
                    throw new ArgumentNullException();
                }
                if (value.Length > 20) {
                    throw new ArgumentOutOfRangeException();
                }
                name = value;
            }
        }

        private decimal amount;
        /// <summary>
        /// Predefined amount. Range: 0.00 - 9999999.99.
        /// </summary>
        public decimal Amount {
            get { return amount; }
            set {
                if (value < 0.00M || value > 9999999.99M) {
                    throw new ArgumentOutOfRangeException();
                }
                amount = value;
            }
        }

        private decimal percentRate;
        /// <summary>
        /// Predefined percentage. Range: 0.00 - 99.99.
        /// </summary>
        public decimal PercentRate {
            get { return percentRate; }
            set {
                if (value < 0.00M || value > 99.99M) {
                    throw new ArgumentOutOfRangeException();
                }
                percentRate = value;
            }
        }

        /// <summary>
        /// Is it a discount.
        /// </summary>
        public bool IsDiscount { get; set; }
        /// <summary>
        /// Is the modifier percent type.
        /// </summary>
        public bool IsPercent { get; set; }
        /// <summary>
        /// Is the modifier a fixed amount (or percentage).
        /// </summary>
        public bool IsFixed { get; set; }

        private ModifierType type = ModifierType.ItemOrSubtotal;
        /// <summary>
        /// Type of modifier.
        /// </summary>
        public ModifierType Type {
            get { return type; }
            set { type = value; }
        }

        /// <summary>
		/// Returns a string representaion of the modifier record.
		/// </summary>
		/// <returns>String representation of the modifier record.</returns>
		public override string ToString() {
            Record record = new Record();
            // The field is used directly, but it matches Number because the setter is the only
            // place that writes it.
            record.SetInteger(0, number);
            record.SetString(1, Name);
            record.SetDecimal(2, Amount);
            record.SetDecimal(3, PercentRate);
            record.SetBoolean(4, IsDiscount);
            record.SetBoolean(5, IsPercent);
            record.SetBoolean(6, IsFixed);
            record.SetInteger(7, (int)Type);
            return record.ToString();
        }

		/// <summary>
		/// Converts a string record to a modifier record.
		/// </summary>
		/// <param name="line">String representation of the modifier record.</param>
		/// <exception cref="System.FormatException">When FORMAT error ocurs.</exception>
		/// <returns>Modifier of object.</returns>
		public static Modifier Parse(string line) {
            Modifier modifier = new Modifier();
            try {
                Record record = Record.Parse(line);
                // All 8 fields are required, including the type at index 7.
                if (record.Count < 8) {
                    throw new FormatException("Modifer record must have at least 8 fields");
                }
                modifier.Number = (int)record.GetInteger(0);
                modifier.Name = record.GetString(1);
                modifier.Amount = record.GetDecimal(2);
                modifier.PercentRate = record.GetDecimal(3);
                modifier.IsDiscount = record.GetBoolean(4);
                modifier.IsPercent = record.GetBoolean(5);
                modifier.IsFixed = record.GetBoolean(6);
                // The field is assigned directly, bypassing the Type property, which has no
                // validation anyway.
                modifier.type = (ModifierType)record.GetInteger(7);
            } catch (ArgumentException ex) {
                throw new FormatException("Line cannot be parsed to a modifier record: " + line, ex);
            } catch (FormatException ex2) {
                throw new FormatException("Line cannot be parsed to a modifier record: " + line, ex2);
            }
            return modifier;
        }
    }
}
