/*
 * Parses one command line such as NAME: P1=V1; P2=V2 # note into an upper-cased name and ordered
 * lists of parameter names and values. The constructor does all the parsing, moving the cursor ptr
 * over line through SkipIdentifier and SkipSpaces, and throws FormatException at the first syntax
 * error. Parameter names are upper-cased but values are not, and lookups compare names exactly, so
 * callers must pass upper-case names. ExtractParameter removes what it returns, so after reading,
 * the remaining names show which parameters were not used.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GARDAREN.MELVATOR.DataConverter.Common
{
    public class Command
    {
        #region Private fields
        private readonly string line;

        // Work area
        private int ptr;

        // Fields filled in constructor
        private readonly string name;
        /// <summary>
        /// Kept parallel to paramValues: the value for paramNames[i] is paramValues[i], and a
        /// repeated name is stored twice.
        /// </summary>
        private readonly List<string> paramNames = new List<string>();
        private readonly List<string> paramValues = new List<string>();
        #endregion

        #region PRIVATE: Skip spaces
        /// <summary>
        /// ptr only moves forward and equals line.Length at the end; this leaves it on the first
        /// character that is not a space or tab, or at line.Length, and the first check keeps
        /// line[ptr] from being read past the end.
        /// </summary>
        void SkipSpaces()
        {
            if (ptr == line.Length)
                return;

            while (line[ptr] == ' ' || line[ptr] == '\t')
            {
                ptr++;
                if (ptr == line.Length)
                    return;
            }
        }
        #endregion

        #region PRIVATE: Parse identifier (can be quoted)
        /// <summary>
        /// Reads one token and the blanks after it, so the caller finds the next delimiter at ptr.
        /// A quoted token may hold any character and treats a backslash as an escape only before a
        /// backslash or quote, so "a\"b" gives a"b. An unquoted token stops at : = , ; # a blank or
        /// NUL. Returns an empty string at end of line or when ptr already sits on a stop
        /// character.
        /// </summary>
        string SkipIdentifier()
        {
            SkipSpaces();

            if (ptr == line.Length)
                return "";

            StringBuilder ident = new StringBuilder();

            // Skip quote
            if (line[ptr] == '"')
            {
                while (++ptr < line.Length && line[ptr] != '"')
                {
                    // Quote escape
                    if (line[ptr] == '\\' && ptr + 1 < line.Length &&
                        (line[ptr + 1] == '\\' || line[ptr + 1] == '"'))
                        ptr++;

                    ident.Append(line[ptr]);
                }
                // The loop ran out of characters before a closing quote.
                if (ptr == line.Length)
                    throw new FormatException("Terminating quote is missing");
                ptr++;
            }
            // Or skip everything till "stop" char
            else
                while (line[ptr] != ':' && line[ptr] != '=' &&
                       line[ptr] != ',' && line[ptr] != ';' &&
                       line[ptr] != ' ' && line[ptr] != '#' &&
                       line[ptr] != '\t' && line[ptr] != 0)
                {
                    ident.Append(line[ptr]);
                    if (++ptr == line.Length)
                        break;
                }

            SkipSpaces();


            return ident.ToString();
        }
        #endregion


        /// <summary>
        /// Example: Print: Text="Hi; there"; Copies=2 # c gives name PRINT and parameters TEXT =
        /// Hi; there and COPIES = 2; the ';' inside quotes is part of the value, and the text after
        /// '#' is ignored.
        /// </summary>
        public Command(string fiscalCmd)
        {
            this.line = fiscalCmd;
            this.ptr = 0;

            name = SkipIdentifier().ToUpper();
            if (name == "")
                throw new FormatException("Command name is missing");


            // A bare name such as RESET is a command with no parameters; anything else after the
            // name must start with ':'.
            if (ptr == line.Length)
                return;

            if (line[ptr] != ':')
                throw new FormatException("Missing ':' after command name");

            ptr++;


            while (ptr < line.Length)
            {
                string paramName = SkipIdentifier().ToUpper();
                // Also reached for input like "CMD: " where only blanks follow the colon.
                if (paramName == "")
                    throw new FormatException("Parameter name is missing");

                if (ptr == line.Length || line[ptr] != '=')
                    throw new FormatException("Missing '=' after parameter " + paramName);

                ptr++;


                // An empty value, such as A= or A="", is allowed.
                string paramValue = SkipIdentifier();


                paramNames.Add(paramName);
                paramValues.Add(paramValue);


                if (ptr < line.Length)
                {
                    if (line[ptr] == '#')
                        return;

                    // A trailing ';' is accepted, also before blanks or a comment, because the
                    // loop ends when ptr reaches the end.
                    if (line[ptr] != ';')
                        throw new FormatException("Missing ';' after '" + paramName + " = " + paramValue + "'");
                    else
                    {
                        ptr++;
                        SkipSpaces();
                        if (ptr < line.Length && line[ptr] == '#')
                            return;
                    }
                }
            }
        }

        public string Name
        {
            get { return name; }
        }

        public int ParameterCount
        {
            get { return paramNames.Count; }
        }

        public bool HasParameter(string paramName)
        {
            return paramNames.Contains(paramName);
        }

        /// <summary>
        /// Finds the first entry with exactly this name; removing it lets a repeated parameter be
        /// read again from its next occurrence.
        /// </summary>
        private string GetParameter(string paramName, bool removeFromParams)
        {
            if (!HasParameter(paramName))
                throw new FormatException("Parameter '" + paramName + "' is missing");

            int index = paramNames.IndexOf(paramName);
            string paramValue = paramValues[index];
            
            if (removeFromParams)
            {
                paramNames.RemoveAt(index);
                paramValues.RemoveAt(index);
            }                

            return paramValue;
        }

        public string GetParameter(string paramName)
        {
            return GetParameter(paramName, false);
        }

        public string ExtractParameter(string paramName)
        {
            return GetParameter(paramName, true);
        }

        /// <summary>
        /// Returns a copy, in input order, of the names still present after any extractions.
        /// </summary>
        public string[] GetParameterNames()
        {
            return paramNames.ToArray();
        }
    }
}
