/*
 * Adds typed reads of named parameters to Command. Every getter goes through ExtractParameter, so
 * a parameter is removed once read, and reading the same name again throws unless it was given
 * twice. Names must be upper-case because Command stores them that way.
 */
using System;
using System.Globalization;
using GARDAREN.MELVATOR.DataConverter.Common;

namespace GARDAREN.MELVATOR.DataConverter.GARDAREN_FDRV
{
    class FiscalCommand : Command
    {
        public FiscalCommand(string commandText)
            : base(commandText)
        { }

        #region GetInteger
        /// <summary>
        /// Throws FormatException if the parameter is missing or is not an integer; no culture is
        /// passed to the conversion.
        /// </summary>
        public long GetInteger(string name)
        {
            string val = ExtractParameter(name);
            return Convert.ToInt64(val);
        }

        public long GetInteger(string name, int defaultValue)
        {
            if (!HasParameter(name))
                return defaultValue;

            string val = ExtractParameter(name);
            return Convert.ToInt64(val);
        }
        #endregion

        #region GetDecimal
        public decimal GetDecimal(string name)
        {
            string val = ExtractParameter(name);
            return Convert.ToDecimal(val, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uses invariant culture, so a value such as 1.5 must use a dot.
        /// </summary>
        public decimal GetDecimal(string name, decimal defaultValue)
        {
            if (!HasParameter(name))
                return defaultValue;

            string val = ExtractParameter(name);
            return Convert.ToDecimal(val, CultureInfo.InvariantCulture);
        }
        #endregion

        #region GetBoolean
        /// <summary>
        /// Case-insensitive, so Yes, TRUE, no and False are accepted, but 1 or 0 throws
        /// FormatException.
        /// </summary>
        public bool GetBoolean(string name, bool defaultValue)
        {
            if (!HasParameter(name))
                return defaultValue;

            string val = ExtractParameter(name);
            switch (val.ToUpper())
            {
                case "YES":
                case "TRUE":
                    return true;

                case "NO":
                case "FALSE":
                    return false;

                default:
                    throw new FormatException("Bad " + name + " value");
            }
        }
        #endregion

        #region GetString
        public string GetString(string name)
        {
            return ExtractParameter(name);
        }
        #endregion
    }
}
