/*
 * Sets up AppController for a console run with no message loop, then initializes it under the name
 * DataConverter with the assembly version. It picks a converter by the first argument and passes
 * it the rest. Whatever code results goes to AppController's exit sequence. A ConverterException
 * prints its message to standard error and supplies the exit code. Any other exception goes to
 * AppController.HandleException.
 */
using System;
using System.Reflection;

namespace GARDAREN.MELVATOR.DataConverter
{
    /// <summary>
    /// Starts AppController and hands the rest of the command line to the converter that the first
    /// argument names.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Matching ignores case, so "GARDAREN_FDRV" also works; an unknown name yields null, which
        /// Main answers with the usage text.
        /// </summary>
        static IDataConverter CreateConverter(string name)
        {
            switch (name.ToLower())
            {
                case "transl": return new Transl.Converter();
                case "gardaren_fdrv": return new GARDAREN_FDRV.Converter();
                default: return null;
            }
        }

        [STAThread]
        static void Main(string[] args)
        {
            AppController.MessageLoopUsed = false;
            AppController.Interactive = true;
            AppController.WriteTraceLogIfTraceIniExists = true;
            AppController.WriteNotifyLogIfTraceIniExists = true;
            AppController.SendNotifyLog = true;
            AppController.WriteToScreenProcedure += Console.WriteLine;
            AppController.Initialize("DataConverter", Assembly.GetExecutingAssembly().GetName().Version.ToString(), AppType.Console);

            // Stays 1 when no converter is found or when an exception other than
            // ConverterException escapes; for example, a transl argument without "_to_" ends with
            // 1.
            int exitCode = 1;
            try
            {
                IDataConverter converter = args.Length > 0 ? CreateConverter(args[0]) : null;
                if (converter == null)
                    Console.WriteLine("\nArguments: <converter> <converter arguments>\n\nConverters: transl, gardaren_fdrv");
                else
                {
                    // A converter is found only when args has at least one element, so this length
                    // is never negative.
                    string[] converterArgs = new string[args.Length - 1];
                    Array.Copy(args, 1, converterArgs, 0, converterArgs.Length);
                    exitCode = converter.Run(converterArgs);
                }
            }
            catch (ConverterException e)
            {
                Console.Error.WriteLine(e.Message);
                exitCode = e.ReturnCode;
            }
            catch (Exception e)
            {
                AppController.HandleException(typeof(Program), e);
            }

            AppController.BeginExit(exitCode);
            AppController.ExitMain();
        }
    }
}
