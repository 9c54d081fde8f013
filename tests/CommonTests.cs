/*
 * Checks the two line formats under the converters. Command reads "NAME: PARAM=value; ..." lines,
 * and Record reads and writes comma-separated fields. The tests cover both the accepted forms and
 * the exact error message fragments for malformed lines. A last test checks how transl answers bad
 * argument counts and a missing "_to_".
 */
using System;
using GARDAREN.MELVATOR.DataConverter.Common;
using Xunit;
using Record = GARDAREN.MELVATOR.DataConverter.Common.Record;

namespace GARDAREN.MELVATOR.DataConverter.Tests
{
    public class CommonTests
    {
        [Fact]
        public void Command_ParsesQuotedNamesValuesAndComment()
        {
            // The command name is quoted and upper-cased. Backslash escapes a quote or a backslash
            // inside a quoted value, and a quoted semicolon does not split parameters. "#" starts
            // a comment, so Y is never a parameter.
            Command command = new Command("\"sale\": NAME = \"a \\\"b\\\" \\\\c; d\" ; X=1 # Y=2");

            Assert.Equal("SALE", command.Name);
            Assert.Equal(new[] { "NAME", "X" }, command.GetParameterNames());
            Assert.Equal("a \"b\" \\c; d", command.GetParameter("NAME"));
            Assert.Equal("1", command.ExtractParameter("X"));
            Assert.False(command.HasParameter("X"));
        }

        [Fact]
        public void Command_AcceptsBareNameTrailingSemicolonAndRepeatedNames()
        {
            Assert.Equal(0, new Command("TOTAL").ParameterCount);
            Assert.Equal(1, new Command("SALE: A=1;").ParameterCount);
            Assert.Equal(1, new Command("SALE: A=1; ").ParameterCount);

            // Repeated names are kept, and each ExtractParameter removes and returns the next one
            // in line order.
            Command command = new Command("COMMENT: TEXT=a; TEXT=b");
            Assert.Equal("a", command.ExtractParameter("TEXT"));
            Assert.Equal("b", command.ExtractParameter("TEXT"));
        }

        [Theory]
        [InlineData("SALE PLUNR=1", "Missing ':'")]
        [InlineData("SALE: PLUNR", "Missing '='")]
        [InlineData("SALE: A=1 B=2", "Missing ';'")]
        [InlineData("SALE: A=\"x", "Terminating quote")]
        [InlineData(": A=1", "Command name is missing")]
        [InlineData("SALE: =1", "Parameter name is missing")]
        public void Command_RejectsMalformedLine(string line, string message)
        {
            Assert.Contains(message, Assert.Throws<FormatException>(() => new Command(line)).Message);
        }

        [Fact]
        public void Record_ParsesQuotedFieldsAndWritesGapsAsEmptyFields()
        {
            // Spaces around fields are dropped, and a doubled quote inside quotes reads as one
            // quote. A comma inside quotes stays in the value, so the line has three fields.
            Record record = Record.Parse(" 1 , \"a \"\"b\"\", c\" ,x");
            Assert.Equal(3, record.Count);
            Assert.Equal(1, record.GetInteger(0));
            Assert.Equal("a \"b\", c", record.GetString(1));
            Assert.Equal("x", record.GetString(2));

            record = new Record();
            record.SetInteger(0, 3);
            // Index 1 was never set, so it is written as an empty field, and the quote in the
            // string is doubled on output.
            record.SetString(2, "a\"b");
            Assert.Equal("3,,\"a\"\"b\"", record.ToString());
        }

        [Theory]
        [InlineData(",a", "illegal comma")]
        [InlineData("a,,b", "illegal comma")]
        [InlineData("a\"b", "illegal quote")]
        [InlineData("\"a\"b", "extra characters")]
        [InlineData("a b", "extra characters")]
        [InlineData("\"abc", "Unexpected end of line")]
        [InlineData("a,", "Unexpected end of line")]
        public void Record_RejectsMalformedLine(string line, string message)
        {
            Assert.Contains(message, Assert.Throws<FormatException>(() => Record.Parse(line)).Message);
        }

        [Fact]
        public void Transl_ChecksArguments()
        {
            Transl.Converter converter = new Transl.Converter();

            // No arguments and "/?" both print help and return 0. Two arguments raise
            // ConverterException with return code 1. Three arguments whose first lacks "_to_"
            // raise ApplicationException instead.
            Assert.Equal(0, converter.Run(new string[0]));
            Assert.Equal(0, converter.Run(new[] { "/?" }));
            Assert.Equal(1, Assert.Throws<ConverterException>(() => converter.Run(new[] { "utf8_to_1257", "in.txt" })).ReturnCode);
            Assert.Contains("_to_", Assert.Throws<ApplicationException>(() => converter.Run(new[] { "utf8", "in.txt", "out.txt" })).Message);
        }
    }
}
