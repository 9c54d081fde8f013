/*
 * Defines an exception that carries an integer return code with its message, and a converter
 * contract whose Run takes command-line arguments and returns an int.
 */
using System;
using GARDAREN.MELVATOR.DataConverter.Common;

namespace GARDAREN.MELVATOR.DataConverter
{
    public class ConverterException : ApplicationException
    {
        public readonly int ReturnCode;

        public ConverterException(string message, int returnCode)
            : base(message)
        {
            ReturnCode = returnCode;
        }
    }

    public interface IDataConverter
    {
        int Run(string[] cmdLineArgs);
    }
}
