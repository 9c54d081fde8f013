/*
 * Holds one delimited text record as a sparse map from zero-based field index to value, and
 * converts it to and from a line. Parse splits a line with a quote-aware state machine and stores
 * every field as a string; ToString writes the fields back with empty slots for gaps. Typed
 * getters convert whatever is stored, either a parsed string or a value written by a typed setter,
 * and their range or length overloads check inclusive bounds. Overloads with a default return it
 * only when the field is absent, so a present but invalid value still throws. Strings keep their
 * quotes in storage, and GetString removes them.
 */
using System;
using System.Text;
using System.Collections;
using System.Globalization;

namespace GARDAREN.MELVATOR.DataConverter.Common
{
    public class Record
    {
        #region Private fields
        /// <summary>
        /// Keys are boxed ints, kept in ascending order so the last key is the highest index.
        /// Values may be any object; the typed setters store strings, longs, decimals or ints.
        /// </summary>
        readonly SortedList fields = new SortedList();
        #endregion

        #region PUBLIC: Index/Count operations
        public int Count
        {
            get { return fields.Count; }
        }

        /// <summary>
        /// Setting null removes the field, so IsEmpty then returns true; reading a missing index
        /// gives null rather than throwing.
        /// </summary>
        public object this[int index]
        {
            set
            {
                if (value != null)
                    fields[index] = value;
                else
                    fields.Remove(index);
            }
            get { return fields[index]; }
        }

        public bool IsEmpty(int index)
        {
            return (!fields.ContainsKey(index));
        }

        public void Remove(int index)
        {
            fields.Remove(index);
        }
        #endregion

        #region Flag byte setter/getter
        /// <summary>
        /// Reads the stored text as hexadecimal, for example "1F" gives 31. The value must be a
        /// string, as written by SetFlagByte or Parse; a field set by SetInteger fails the cast.
        /// </summary>
        public byte GetFlagByte(int index)
        {
            if (!fields.ContainsKey(index))
                throw new ArgumentNullException(index.ToString(), "Field is empty");

            return byte.Parse((string)fields[index], NumberStyles.HexNumber);
        }

        public void SetFlagByte(int index, byte value)
        {
            // Stored as upper-case hex without padding, for example 10 becomes "A".
            fields[index] = value.ToString("X");
        }
        #endregion

        #region Integer setter/getter
        /// <summary>
        /// Missing fields are reported as ArgumentNullException with the index as the parameter
        /// name, here and in the other strict getters.
        /// </summary>
        public long GetInteger(int index)
        {
            if (!fields.ContainsKey(index))
                throw new ArgumentNullException(index.ToString(), "Field is empty");

            // Handles both parsed text and stored numbers; no culture is passed here, unlike
            // GetDecimal.
            return Convert.ToInt64(fields[index]);
        }

        /// <summary>
        /// The default applies only to an absent field; a present but non-numeric value still
        /// throws.
        /// </summary>
        public long GetInteger(int index, long defaultValue)
        {
            if (!fields.ContainsKey(index))
                return defaultValue;

            return GetInteger(index);
        }

        /// <summary>
        /// Both bounds are inclusive, so with 0 and 1 a stored "2" throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public long GetInteger(int index, long minValue, long maxValue)
        {
            long val = GetInteger(index);

            if (val < minValue || val > maxValue)
                throw new ArgumentOutOfRangeException(index.ToString(), val, "Field does not belong to allowed range");

            return val;
        }

        public long GetInteger(int index, long minValue, long maxValue, long defaultValue)
        {
            if (!fields.ContainsKey(index))
                return defaultValue;

            return GetInteger(index, minValue, maxValue);
        }

        public void SetInteger(int index, long value)
        {
            fields[index] = value;
        }

        public void SetInteger(int index, long value, long minValue, long maxValue)
        {
            if (value < minValue || value > maxValue)
                throw new ArgumentOutOfRangeException(index.ToString(), value, "Field does not belong to allowed range");

            fields[index] = value;
        }


        /// <summary>
        /// Only 0 and 1 are accepted, which matches what SetBoolean stores.
        /// </summary>
        public bool GetBoolean(int index)
        {
            return GetInteger(index, 0, 1) == 1;
        }

        public bool GetBoolean(int index, bool defaultValue)
        {
            return GetInteger(index, 0, 1, (defaultValue ? 1 : 0)) == 1;
        }

        public void SetBoolean(int index, bool value)
        {
            fields[index] = (value ? 1 : 0);
        }
        #endregion

        #region Decimal setter/getter
        public decimal GetDecimal(int index)
        {
            if (!fields.ContainsKey(index))
                throw new ArgumentNullException(index.ToString(), "Field is empty");

            // Invariant culture means a parsed "12.50" always reads as twelve and a half, whatever
            // the local decimal separator.
            return Convert.ToDecimal(fields[index], CultureInfo.InvariantCulture);
        }

        public decimal GetDecimal(int index, decimal defaultValue)
        {
            if (!fields.ContainsKey(index))
                return defaultValue;

            return GetDecimal(index);
        }

        public decimal GetDecimal(int index, decimal minValue, decimal maxValue)
        {
            decimal val = GetDecimal(index);

            if (val < minValue || val > maxValue)
                throw new ArgumentOutOfRangeException(index.ToString(), val, "Field does not belong to allowed range");

            return val;
        }

        public decimal GetDecimal(int index, decimal minValue, decimal maxValue, decimal defaultValue)
        {
            if (!fields.ContainsKey(index))
                return defaultValue;

            return GetDecimal(index, minValue, maxValue);
        }

        public void SetDecimal(int index, decimal value)
        {
            fields[index] = value;
        }

        public void SetDecimal(int index, decimal value, decimal minValue, decimal maxValue)
        {
            if (value < minValue || value > maxValue)
                throw new ArgumentOutOfRangeException(index.ToString(), value, "Field does not belong to allowed range");

            fields[index] = value;
        }
        #endregion

        #region String setter/getter
        public string GetString(int index)
        {
            if (!fields.ContainsKey(index))
                throw new ArgumentNullException(index.ToString(), "Field is empty");

            // Non-string values are converted first, so a field set by SetInteger(i, 5) reads as
            // "5"; an unquoted parsed field is returned as is.
            string val = Convert.ToString(fields[index]);
            // Strips one pair of outer quotes and collapses the doubled inner quotes that
            // SetString and Parse keep.
            if (val.StartsWith("\"") && val.EndsWith("\""))
                val = val.Substring(1, val.Length - 2).Replace("\"\"", "\"");

            return val;
        }

        public string GetString(int index, string defaultValue)
        {
            if (!fields.ContainsKey(index))
                return defaultValue;

            return GetString(index);
        }

        /// <summary>
        /// The limit applies after unquoting: a stored "a""b" is a"b, which has length 3.
        /// </summary>
        public string GetString(int index, int maxLength)
        {
            string val = GetString(index);

            if (val.Length > maxLength)
                throw new ArgumentOutOfRangeException(index.ToString(), val, "Field is too long");

            return val;
        }

        public string GetString(int index, int maxLength, string defaultValue)
        {
            if (!fields.ContainsKey(index))
                return defaultValue;

            return GetString(index, maxLength);
        }

        public void SetString(int index, string val)
        {
            // Doubles embedded quotes and wraps the value, for example a"b becomes "a""b", which
            // Parse reads back as the same "a""b".
            val = val.Replace("\"", "\"\"");
            val = '\"' + val + '\"';

            fields[index] = val;
        }

        /// <summary>
        /// The limit is checked on the raw value before quotes are added, so it measures the same
        /// text that GetString(index, maxLength) later checks.
        /// </summary>
        public void SetString(int index, string val, int maxLength)
        {
            if (val.Length > maxLength)
                throw new ArgumentOutOfRangeException(index.ToString(), val, "Field is too long");

            SetString(index, val);
        }
        #endregion

        #region ToString
        public override string ToString()
        {
            return ToString(',');
        }

        /// <summary>
        /// Writes slots 0 through the highest stored index, so a record with fields 0 and 2 holding
        /// a and c gives a,,c; an empty record gives an empty string.
        /// </summary>
        public string ToString(char fieldDelimiter)
        {
            if (fields.Count == 0)
                return "";

            int count = (int)fields.GetKey(fields.Count - 1);
            return ToString(count + 1, fieldDelimiter);
        }

        public string ToString(int count)
        {
            return ToString(count, ',');
        }

        /// <summary>
        /// Writes exactly count slots, dropping stored fields at or beyond count and leaving
        /// missing ones empty. Values are formatted with invariant culture, so decimal 1.5 becomes
        /// 1.5, and strings are written with their stored quotes and doubled inner quotes.
        /// </summary>
        public string ToString(int count, char fieldDelimiter)
        {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < count; i++)
            {
                if (i > 0)
                    sb.Append(fieldDelimiter);

                if (fields.ContainsKey(i))
                    sb.AppendFormat(CultureInfo.InvariantCulture, "{0}", fields[i]);
            }

            return sb.ToString();
        }
        #endregion

        #region Parse
        /// <summary>
        /// Uses a comma as the delimiter.
        /// </summary>
        public static Record Parse(string line)
        {
            return Parse(line, ',');
        }

        /// <summary>
        /// A quoted field keeps its surrounding quotes and doubled inner quotes in the stored value,
        /// as SetString stores it. GetString removes them later.
        /// </summary>
        public static Record Parse(string line, char fieldDelimiter)
        {
            Record record = new Record();
            int fieldIndex;
            StringBuilder field = new StringBuilder();

            // All files are ANSI, so working as with ASCII
            const byte
                eState_Initial = 0,         // None non-blank characters found so far
                eState_Unquoted = 1,        // Non-blank characters are found, but not quoted
                eState_Quoted = 2,          // Non-blank characters are found and beginning quote is found
                eState_AfterUnquoted = 3,   // After unquoted string non-blank character is found
                eState_AfterQuoted = 4,     // After quoted string non-blank character is found
                eState_FieldCompleted = 5;  // After quoted string a blank is found

            // Trace of  "a""b" , 5 : the first quote enters Quoted, the doubled quote passes
            // through AfterQuoted back to Quoted and is kept as two quotes, and the blank after
            // the closing quote completes the field as "a""b" with its quote. The comma stores
            // that as field 0, and 5 becomes field 1. GetString(0) then gives a"b.
            byte state = eState_Initial;

            fieldIndex = 0;
            for (int pos = 0; pos < line.Length; pos++)
            {
                // Leading, interleaving and trailing spaces are ignored always
                if (line[pos] == ' ')
                {
                    // A blank ends an unquoted run, so ab c throws on c, while blanks inside
                    // quotes are kept. Only spaces count here; a tab is treated as an ordinary
                    // character.
                    if (state == eState_Unquoted)
                        state = eState_AfterUnquoted;
                    else if (state == eState_Quoted)
                        field.Append(' ');
                    else if (state == eState_AfterQuoted)
                    {
                        // The closing quote is added only now, because until the next character it
                        // could have been the first half of a doubled quote.
                        state = eState_FieldCompleted;
                        field.Append('\"');
                    }
                    continue;
                }

                // Address quote character; Double quote is escape
                if (line[pos] == '\"')
                {
                    // A quote may only open a field or, inside quotes, close it or escape another
                    // quote; a quote inside or after unquoted text is rejected.
                    if (state == eState_Initial)
                    {
                        state = eState_Quoted;
                        field.Append('\"');
                    }
                    else if (state == eState_Unquoted)
                        throw new FormatException("Field contains illegal quote character");
                    else if (state == eState_Quoted)
                        state = eState_AfterQuoted;
                    else if (state == eState_AfterUnquoted)
                        throw new FormatException("Field contains illegal quote character");
                    else if (state == eState_AfterQuoted)
                    {
                        // A second quote right after a quote is an escaped quote, and it is kept
                        // doubled.
                        state = eState_Quoted;
                        field.Append("\"\"");
                    }
                    else if (state == eState_FieldCompleted)
                        throw new FormatException("Quoted field contains extra characters");

                    continue;
                }

                // Field delimiter
                if (line[pos] == fieldDelimiter)
                {
                    // A delimiter with no field before it is rejected, so a leading delimiter or
                    // an empty field as in a,,b throws, whatever the delimiter character is.
                    if (state == eState_Initial)
                        throw new FormatException("Field contains illegal comma");
                    else if (state == eState_Quoted)
                        field.Append(fieldDelimiter);
                    else if (state == eState_Unquoted ||
                             state == eState_AfterUnquoted ||
                             state == eState_FieldCompleted)
                    {
                        state = eState_Initial;
                        // Unquoted text is stored without the blanks that followed it, since those
                        // blanks were never appended.
                        record[fieldIndex++] = field.ToString();
                        field.Length = 0;
                    }
                    else if (state == eState_AfterQuoted)
                    {
                        state = eState_Initial;
                        // A delimiter right after the closing quote finishes the field, so the
                        // pending closing quote is appended first.
                        field.Append('\"');
                        record[fieldIndex++] = field.ToString();
                        field.Length = 0;
                    }

                    continue;
                }

                // Regular char
                {
                    // The first ordinary character starts an unquoted field; any ordinary
                    // character after a field has ended is rejected.
                    if (state == eState_Initial)
                    {
                        state = eState_Unquoted;
                        field.Append(line[pos]);
                    }
                    else if (state == eState_Unquoted ||
                             state == eState_Quoted)
                        field.Append(line[pos]);
                    else if (state == eState_AfterUnquoted ||
                             state == eState_AfterQuoted ||
                             state == eState_FieldCompleted)
                        throw new FormatException("Quoted field contains extra characters");
                }
            }

            // An empty line, an unterminated quote or a trailing delimiter gives no record.
            if (state != eState_Unquoted &&
                state != eState_AfterUnquoted &&
                state != eState_AfterQuoted &&
                state != eState_FieldCompleted)
                throw new FormatException("Unexpected end of line");

            // This is the same pending closing quote as before a delimiter, for a line that ends
            // right after it.
            if (state == eState_AfterQuoted)
                field.Append('\"');

            // The last field is always stored, so a line of only "" gives one field, which GetString
            // reads as an empty string.
            record[fieldIndex] = field.ToString();

            return record;
        }
        #endregion
    }
}
