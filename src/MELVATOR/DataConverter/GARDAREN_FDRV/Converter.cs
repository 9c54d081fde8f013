using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text;

using GARDAREN.MELVATOR.DataConverter.SDRV;

namespace GARDAREN.MELVATOR.DataConverter.GARDAREN_FDRV {
    /// <summary>
    /// Runs batches of fiscal command lines through SDRV.exe. A batch is checked and converted
    /// whole before anything is sent, so a bad line sends nothing.
    /// </summary>
    class Converter : IDataConverter {
        // Written and read in the working folder.
        const string SdrvCommandFile = "gardaren_fdrv.sdrv.txt";
        const string SdrvStatusFile = "gardaren_fdrv.status.txt";

        public int Run(string[] cmdLineArgs) {
            if (cmdLineArgs.Length == 0 ||
                (cmdLineArgs.Length == 1 && (cmdLineArgs[0] == "/?" || cmdLineArgs[0] == "-?"))) {
                Console.WriteLine(
                    "\nArguments: <fdrvFile> | /server" +
                    "\n\n<fdrvFile>: fiscal commands, one a line, run as one batch" +
                    "\n/server: batches from standard input, each closed by a blank line, until EXIT");
                return 0;
            }

            if (cmdLineArgs.Length != 1)
                throw new ConverterException("Bad command line syntax", 1);

            if (cmdLineArgs[0].ToLower() == "/server") {
                RunServer();
                return 0;
            }

            try {
                RunBatch(File.ReadAllLines(cmdLineArgs[0], Encoding.Default));
            } catch (FdrvException e) {
                throw new ConverterException(e.Message, e.ErrorCode);
            }
            return (int)ReturnCode.OK;
        }

        /// <summary>
        /// A blank line or the end of input closes a batch; each batch answers with one line, its
        /// return code and, when it failed, the message.
        /// </summary>
        private static void RunServer() {
            ServerModeFlags.IsInServerMode = true;
            List<string> batch = new List<string>();
            string line;
            do {
                line = Console.In.ReadLine();
                if (line != null && line.Trim() != "") {
                    batch.Add(line);
                } else if (batch.Count > 0) {
                    try {
                        RunBatch(batch.ToArray());
                        Console.WriteLine((int)ReturnCode.OK);
                    } catch (FdrvException e) {
                        Console.WriteLine(e.ErrorCode + " " + e.Message);
                    }
                    batch.Clear();
                }
            } while (line != null && !ServerModeFlags.ExitServerMode);
        }

        /// <exception cref="FdrvException">When a line is bad or SDRV.exe fails</exception>
        private static void RunBatch(string[] lines) {
            List<FiscalCommand> commands = new List<FiscalCommand>();
            bool getStatus = false;
            for (int i = 0; i < lines.Length; i++) {
                if (lines[i].Trim() == "")
                    continue;
                try {
                    // The check consumes the parameters it reads, so it gets a command of its own.
                    CommandProcessor.CheckSyntax(new FiscalCommand(lines[i]));
                } catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) {
                    throw new FdrvException("Line " + (i + 1) + ": " + e.Message, (int)ReturnCode.InputFileSyntaxError);
                }
                FiscalCommand command = new FiscalCommand(lines[i]);
                if (command.Name == "EXIT") ServerModeFlags.ExitServerMode = true;
                if (command.Name == "GET_STATUS") getStatus = true;
                commands.Add(command);
            }

            List<SDRV.FiscalCommand> sdrvCommands = CommandProcessor.ConvertToSDRV(commands);
            SDRV.FiscalCommand.WriteToFile(SdrvCommandFile, sdrvCommands.ToArray(), Encoding.Default);
            CheckDriverResult(Driver.ExecuteFiscal, SdrvCommandFile);

            if (getStatus) {
                CheckDriverResult(Driver.ReadFiscalStatus, SdrvStatusFile);
                FiscalStatus status = FiscalStatus.ReadFromFile(SdrvStatusFile, Encoding.Default);
                foreach (FieldInfo field in typeof(FiscalStatus).GetFields())
                    Console.WriteLine(field.Name + "=" + field.GetValue(status));
            }
        }

        /// <summary>
        /// The answers that mean nothing reached the printer give ErrorBeforeCmdSend, any other
        /// failure ErrorDuringCmdsSent.
        /// </summary>
        private static void CheckDriverResult(Func<string, SDRV.ReturnCode> driverCall, string fileName) {
            SDRV.ReturnCode result;
            try {
                result = driverCall(fileName);
            } catch (Win32Exception e) {
                throw new FdrvException("SDRV.exe cannot be started: " + e.Message, (int)ReturnCode.ErrorBeforeCmdSend);
            }
            switch (result) {
                case SDRV.ReturnCode.OK:
                    return;
                case SDRV.ReturnCode.CmdLineOrConfigError:
                case SDRV.ReturnCode.InputFileSyntaxError:
                case SDRV.ReturnCode.BadEcrState:
                    throw new FdrvException("SDRV.exe answered " + result, (int)ReturnCode.ErrorBeforeCmdSend);
                default:
                    throw new FdrvException("SDRV.exe answered " + result, (int)ReturnCode.ErrorDuringCmdsSent);
            }
        }
    }
}
