/*
 * An application exception that carries an integer error code, set once at construction, alongside
 * its message.
 */
using System;
using System.ServiceProcess;

namespace GARDAREN.MELVATOR.DataConverter.GARDAREN_FDRV
{
    internal class FdrvException : ApplicationException
    {
        public readonly int ErrorCode;

        public FdrvException(string message, int errorCode) : base(message)
        {
            this.ErrorCode = errorCode;
        }
    }
}
