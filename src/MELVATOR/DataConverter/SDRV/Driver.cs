/*
 * Runs SDRV.exe from the directory of the executing assembly, one process per call, and turns its
 * result into a ReturnCode. Each method builds the argument string from an operation word, the
 * numeric DataType for data transfers, and the file name in quotes, then passes it to
 * Tools.ExecuteProcess. The enums give the numbers used in those arguments and in FiscalStatus.
 */
using GARDAREN.MELVATOR.DataConverter.Common;

namespace GARDAREN.MELVATOR.DataConverter.SDRV
{
    #region Driver class
    internal static class Driver
    {
        /// <summary>
        /// Both paths are computed once, when the class is first used.
        /// </summary>
        static readonly string applicationPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
        static readonly string driverPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(applicationPath), "SDRV.exe");

        public static ReturnCode Read(DataType dataType, string filename, string parameters)
        {
            // Example: Read(DataType.Plu, "plu.txt", "/a") builds Read 3 "plu.txt" /a; parameters
            // are appended unquoted, exactly as given.
            string args = "Read " + (int)dataType + " \"" + filename + "\" " + parameters;
            // An enum cast from a number does not check that the value is one of the listed
            // members.
            return (ReturnCode)Tools.ExecuteProcess(driverPath, args);
        }

        public static ReturnCode ReadAndClear(DataType dataType, string fileName, string parameters)
        {
            string args = "ReadAndClear " + (int)dataType + " \"" + fileName + "\" " + parameters;
            return (ReturnCode)Tools.ExecuteProcess(driverPath, args);
        }

        public static ReturnCode Send(DataType dataType, string fileName, string parameters)
        {
            string args = "Send " + (int)dataType + " \"" + fileName + "\" " + parameters;
            return (ReturnCode)Tools.ExecuteProcess(driverPath, args);
        }

        public static ReturnCode ClearAndSend(DataType dataType, string fileName, string parameters)
        {
            string args = "ClearAndSend " + (int)dataType + " \"" + fileName + "\" " + parameters;
            return (ReturnCode)Tools.ExecuteProcess(driverPath, args);
        }

        public static ReturnCode ExecuteFiscal(string fileName)
        {
            // Fiscal operations take only the file name, with no data type or extra parameters.
            string args = "ExecuteFiscal \"" + fileName + "\"";
            return (ReturnCode)Tools.ExecuteProcess(driverPath, args);
        }

        public static ReturnCode ReadFiscalStatus(string fileName)
        {
            string args = "ReadFiscalStatus \"" + fileName + "\"";
            return (ReturnCode)Tools.ExecuteProcess(driverPath, args);
        }
    }
    #endregion

    #region DataType enum
    /// <summary>
    /// Each member's number is the second argument passed by the data transfer methods.
    /// </summary>
    internal enum DataType
    {
        Dept = 1,
        Plu = 3,
        Tender = 8,
        Modifier = 9,
        Currency = 16,
        Tax = 30,
        Footer = 32,

        VersionReport = 100,
        DailyFinancialReportZ1 = 101,
        DailyFinancialReportZ2 = 102,
        DeptReportZ1 = 103,
        DeptReportZ2 = 104,
        PluReportZ1 = 105,
        PluReportZ2 = 106,
        HourlyReport = 112,
    }
    #endregion

    #region TaxType enum
    internal enum TaxType
    {
        VAT = 1,
        AddOn = 2
    }
    #endregion

    #region DepartmentType enum
    internal enum DepartmentType
    {
        Normal = 1,
        Deposit = 2,
        Tare = 3
    }
    #endregion

    #region ModifierType enum
    internal enum ModifierType
    {
        Item = 1,
        Subtotal = 2,
        ItemOrSubtotal = 3
    }
    #endregion

    #region ReportType enum
    internal enum ReportType
    {
        X = 0,
        Z = 1
    }
    #endregion

    #region ReportNumber enum
    internal enum ReportNumber
    {
        DailyFinancialReportZ1 = 1,
        DailyFinancialReportZ2 = 2,
        DeptReportZ1 = 3,
        DeptReportZ2 = 4,
        PluReportZ1 = 5,
        PluReportZ2 = 6,
        InDrawer = 13
    }
    #endregion

    #region KeylockPosition enum
    /// <summary>
    /// FiscalStatus casts status field 3 to this type without checking the value.
    /// </summary>
    internal enum KeylockPosition
    {
        NONE = 0,
        S = 1,
        PRG = 2,
        OFF = 3,
        REG = 4,
        X = 5,
        Z = 6
    }
    #endregion

    #region ReturnCode enum
    /// <summary>
    /// This is separate from the ReturnCode in the GARDAREN_FDRV namespace and uses different
    /// numbers; for example, InputFileSyntaxError is 2 here and 1 there.
    /// </summary>
    internal enum ReturnCode
    {
        OK = 0,
        CmdLineOrConfigError = 1,
        InputFileSyntaxError = 2,
        BadEcrState = 3,
        CommandError = 4,
        CommunicationError = 5,
        SystemError = 50,
        InternalError = 99,
    }
    #endregion
}
