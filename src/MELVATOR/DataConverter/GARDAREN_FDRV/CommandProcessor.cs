/*
 * Translates a list of FDRV fiscal commands into SDRV command objects. The public ConvertToSDRV
 * wraps the translated sequence in enter and exit fiscal mode commands, unless the first or last
 * command is CONTINUE. It passes each command to a private overload that dispatches on the command
 * name to a Process* handler. Each handler appends zero or more SDRV commands to the one shared
 * output list. CheckSyntax runs the same translation into a throwaway list, so errors surface as
 * FormatException. ServerModeFlags.IsInServerMode decides whether CONTINUE, CONTINUE_MANUALLY and
 * EXIT are accepted.
 */
using System;
using System.Collections.Generic;
using System.Text;

using GARDAREN.MELVATOR.DataConverter.SDRV;

namespace GARDAREN.MELVATOR.DataConverter.GARDAREN_FDRV {
    class CommandProcessor {
        /// <exception cref="FormatException">When fdrvCommand syntax is incorrect</exception>
        public static void CheckSyntax(FiscalCommand fdrvCommand) {
            // The converted list is discarded, so only a thrown FormatException matters here.
            // Handlers consume the parameters they read, so a later conversion of this same object
            // would find those parameters gone.
            List<SDRV.FiscalCommand> commands = new List<SDRV.FiscalCommand>();
            ConvertToSDRV(fdrvCommand, commands);
        }

        /// <exception cref="FormatException">When fdrvCommands syntax is incorrect</exception>
        public static List<SDRV.FiscalCommand> ConvertToSDRV(List<FiscalCommand> fdrvCommands) {
            List<SDRV.FiscalCommand> result = new List<SDRV.FiscalCommand>();
            // An empty input returns an empty list, without enter or exit commands.
            if (fdrvCommands.Count > 0) {
                FiscalCommand firstCommand = fdrvCommands[0];
                FiscalCommand lastCommand = fdrvCommands[fdrvCommands.Count - 1];

                // A leading CONTINUE suppresses the enter command and a trailing one suppresses
                // the exit. For example, [SALE, CONTINUE] yields Enter and PluSale with no Exit,
                // and a following [CONTINUE, TENDER] yields Tender and Exit. For a one-element
                // list, the first and last command are the same object.
                if (firstCommand.Name != "CONTINUE") {
                    // Add enter fiscal mode command.
                    result.Add(new EnterFiscalModeCommand() {
                        AllowPercentModifiersWithoutAmount = true,
                    });
                }

                // Output order follows input order. A FormatException from any command propagates,
                // so no partial list is returned.
                foreach (FiscalCommand fdrvCommand in fdrvCommands) {
                    ConvertToSDRV(fdrvCommand, result);
                }

                if (lastCommand.Name != "CONTINUE") {
                    // Add exit fiscal mode command.
                    result.Add(new ExitFiscalModeCommand());
                }
            }
            return result;
        }

        /// <exception cref="FormatException">When processing of a fdrvCommand fail because its incorrect syntax or value(s)</exception>
        private static void ConvertToSDRV(FiscalCommand fdrvCommand, List<SDRV.FiscalCommand> sdrvCommands) {
            // Each handler reads its parameters through Get* calls, which consume them, so the
            // check after the switch treats any parameter still present as unprocessed.
            switch (fdrvCommand.Name) {
                case "COMMENT":
                    ProcessComment(fdrvCommand, sdrvCommands);
                    break;
                case "SALE":
                case "RETURN":
                    ProcessSaleReturn(fdrvCommand, sdrvCommands);
                    break;
                case "DISCOUNT":
                case "MARKUP":
                    ProcessModifier(fdrvCommand, sdrvCommands);
                    break;
                case "TOTAL":
                    // TOTAL reads no parameters, so any parameter given with it fails the
                    // unprocessed check below.
                    ProcessSubtotal(sdrvCommands);
                    break;
                case "PAYMENT":
                case "TENDER":
                    ProcessTender(fdrvCommand, sdrvCommands);
                    break;
                case "RCV_ON_ACC":
                    ProcessLoan(fdrvCommand, sdrvCommands);
                    break;
                case "PAID_OUT":
                    ProcessPickup(fdrvCommand, sdrvCommands);
                    break;
                case "OPEN_DRAWER":
                    ProcessNoSale(sdrvCommands);
                    break;
                case "LAST_RECEIPT_COPY":
                    ProcessLastReceiptCopy(sdrvCommands);
                    break;
                case "REPORT":
                    ProcessReport(fdrvCommand, sdrvCommands);
                    break;
                // GET_STATUS adds nothing, but it still reaches the parameter check, so parameters
                // on it are rejected.
                case "GET_STATUS":
                    break;
                case "CONTINUE":
                    if (ServerModeFlags.IsInServerMode) {
                        throw new FormatException("CONTINUE is not allowed in server mode");
                    }
                    break;
                case "CONTINUE_MANUALLY":
                    if (ServerModeFlags.IsInServerMode) {
                        throw new FormatException("CONTINUE_MANUALLY is not allowed in server mode");
                    }
                    break;
                case "SHOW_TOTAL":
                case "DISPLAY_ON":
                case "DISPLAY_OFF":
                case "PAUSE":
                    // return, not break, skips the unprocessed-parameter check. These commands
                    // therefore accept any parameters, ignore them and add nothing.
                    return;
                case "EXIT":
                    if (!ServerModeFlags.IsInServerMode) {
                        throw new FormatException("EXIT command is allowed in server mode only");
                    }
                    break;
                case "BARCODE":
                    throw new FormatException("Command is currently not supported: " + fdrvCommand.Name);
                default:
                    throw new FormatException(String.Format("Unknown command: {0}", fdrvCommand.Name));
            }

            // Check if all parameters are processed.
            if (fdrvCommand.ParameterCount > 0) {
                string paramLst = String.Join(", ", fdrvCommand.GetParameterNames());
                throw new FormatException(String.Format("Unprocessed parameter(s) found: {0}", paramLst));
            }
        }

        private static void AddComment(List<SDRV.FiscalCommand> outCmds, string text) {
            outCmds.Add(new CommentCommand() { Text = text, });
        }

        private static void ProcessComment(FiscalCommand cmd, List<SDRV.FiscalCommand> outCmds) {
            // The loop ends because each GetString consumes one TEXT. Every repeated TEXT
            // parameter becomes its own CommentCommand, and a COMMENT without TEXT adds nothing.
            while (cmd.HasParameter("TEXT")) {
                AddComment(outCmds, cmd.GetString("TEXT"));
            }
        }

        /// <exception cref="FormatException">When sale/return contain no PLUNR nor DEPTNR</exception>
        private static void ProcessSaleReturn(FiscalCommand cmd, List<SDRV.FiscalCommand> outCmds) {
            // PLUNR wins over DEPTNR. If both are given, DEPTNR stays unread and the caller's
            // parameter check throws. The PLU path reads only PLUNR, PRICE and QNTY, so NAME or
            // AMOUNT on a PLU sale is rejected the same way.
            if (cmd.HasParameter("PLUNR")) {
                ProcessPluSaleReturn(cmd, outCmds);
            } else if (cmd.HasParameter("DEPTNR")) {
                ProcessDeptSaleReturn(cmd, outCmds);
            } else {
                throw new FormatException(cmd.Name + "' must have PLUNR or DEPTNR parameter");
            }
        }

        private static void ProcessPluSaleReturn(FiscalCommand cmd, List<SDRV.FiscalCommand> outCmds) {
            // RETURN selects the return subclass, and any other name reaching here (SALE) selects
            // the sale subclass.
            PluSaleReturnCommand newCmd;
            if (cmd.Name == "RETURN") {
                newCmd = new PluReturnCommand();
            } else {
                newCmd = new PluSaleCommand();
            }

            newCmd.PluNumber = cmd.GetInteger("PLUNR");
            // PRICE and QNTY are optional for PLU items and are only assigned when present.
            if (cmd.HasParameter("PRICE")) {
                newCmd.Price = cmd.GetDecimal("PRICE");
            }
            if (cmd.HasParameter("QNTY")) {
                newCmd.Qnty = cmd.GetDecimal("QNTY");
            }

            outCmds.Add(newCmd);
        }

        private static void ProcessDeptSaleReturn(FiscalCommand cmd, List<SDRV.FiscalCommand> outCmds) {
            DeptSaleReturnCommand newCmd;
            if (cmd.Name == "RETURN") {
                newCmd = new DeptReturnCommand();
            } else {
                newCmd = new DeptSaleCommand();
            }

            newCmd.DeptNumber = (int)cmd.GetInteger("DEPTNR");
            if (cmd.HasParameter("NAME")) {
                newCmd.ItemName = cmd.GetString("NAME");
            }

            // With QNTY or PRICE given, AMOUNT is only a cross-check. Example: QNTY 2, PRICE 1.50,
            // AMOUNT 3.00 gives Price 1.50 and Qnty 2. With AMOUNT 3.10 instead, a comment like "2
            // x 1.50 =" is printed, and the item is registered as Price 3.10 with Qnty 1.
            if (cmd.HasParameter("QNTY") || cmd.HasParameter("PRICE")) {
                // A missing partner becomes 0. Example: PRICE 5 and AMOUNT 5 without QNTY gives 0
                // * 5 != 5, so the comment "0 x 5 =" is added and 5 is sold as one unit. Without
                // AMOUNT, Qnty stays 0.
                decimal qnty = cmd.GetDecimal("QNTY", 0); // returns 0 if parameter is not present
                decimal price = cmd.GetDecimal("PRICE", 0); // returns 0 if parameter is not present
                if (cmd.HasParameter("AMOUNT")) {
                    decimal amount = cmd.GetDecimal("AMOUNT");
                    if (qnty * price == amount) {
                        newCmd.Price = price;
                        newCmd.Qnty = qnty;
                    } else {
                        // String.Format uses the current culture, so the decimal separator in this
                        // printed line follows that culture.
                        String s = String.Format("{0} x {1} =", qnty, price);
                        AddComment(outCmds, s);

                        newCmd.Price = amount;
                        newCmd.Qnty = 1;
                    }
                } else {
                    newCmd.Price = price;
                    newCmd.Qnty = qnty;
                }
            } else {
                // With neither QNTY nor PRICE, AMOUNT is read unconditionally and sold as a single
                // unit at that price.
                decimal amount = cmd.GetDecimal("AMOUNT");

                newCmd.Price = amount;
                newCmd.Qnty = 1;
            }

            outCmds.Add(newCmd);
        }

        /// <summary>
        /// Mapping: percent discount 1, amount discount 2, percent markup 3, amount markup 4. Only
        /// the two flags affect the result.
        /// </summary>
        private static int GetModifierNumber(ModifierType modifierType, bool isDiscount, bool isPercent) {
            if (isDiscount) {
                return isPercent ? 1 : 2;
            } else {
                return isPercent ? 3 : 4;
            }
        }


        /// <exception cref="FormatException">When command process fail because its incorrect syntax or value(s)</exception>
        private static void ProcessModifier(FiscalCommand cmd, List<SDRV.FiscalCommand> outCmds) {
            // TYPE is read unconditionally and matched case-insensitively through ToUpper.
            string modTypeFDRV = cmd.GetString("TYPE");
            ModifierType modTypeSDRV;
            switch (modTypeFDRV.ToUpper()) {
                case "ITEM":
                    modTypeSDRV = ModifierType.Item;
                    break;
                case "SALE":
                    modTypeSDRV = ModifierType.Subtotal;
                    // For a SALE-type modifier, a SubtotalCommand is emitted ahead of the modifier
                    // command. If the checks below then throw, this entry is lost with the rest of
                    // the list.
                    outCmds.Add(new SubtotalCommand());
                    break;
                default:
                    throw new FormatException("Upsupported modifier type '" + modTypeFDRV + "'");
            }

            bool isDiscount = (cmd.Name == "DISCOUNT");
            // This test must come before GetDecimal("PERCENTS") below, which consumes the
            // parameter and would make it look absent.
            bool isPercent = cmd.HasParameter("PERCENTS");
            int modNumber = GetModifierNumber(modTypeSDRV, isDiscount, isPercent);

            ModifierCommand newCmd = new ModifierCommand();
            newCmd.ModifierNumber = modNumber;
            bool amountNotSet = true;
            // AMOUNT and PERCENTS may both be set. The modifier number is then the percent
            // variant, so DISCOUNT TYPE=ITEM AMOUNT=2 PERCENTS=10 gets number 1 with both values.
            if (cmd.HasParameter("AMOUNT")) {
                newCmd.Amount = cmd.GetDecimal("AMOUNT");
                amountNotSet = false;
            }
            if (cmd.HasParameter("PERCENTS")) {
                newCmd.PercentRate = cmd.GetDecimal("PERCENTS");
                amountNotSet = false;
            }
            if (amountNotSet) {
                throw new FormatException(cmd.Name + "' must have AMOUNT and/or PERCENTS parameter");
            }
            outCmds.Add(newCmd);
        }

        private static void ProcessSubtotal(List<SDRV.FiscalCommand> outCmds) {
            outCmds.Add(new SubtotalCommand());
        }

        /// <exception cref="FormatException">When media tender name is not CASH and does not starts with TENDER</exception>
        private static int GetTenderNumber(FiscalCommand cmd) {
            // NAME wins over MEDIA. If both are present, MEDIA stays unread and the caller's
            // parameter check rejects the command.
            string cashcard;
            if (cmd.HasParameter("NAME")) {
                cashcard = cmd.GetString("NAME");
            } else if (cmd.HasParameter("MEDIA")) {
                cashcard = cmd.GetString("MEDIA");
            } else {
                cashcard = "CASH"; // by default TENDER is treated as CASH
            }

            // Matching is case-insensitive. "cash" maps to 1, "Card" to 3, "tender2" to 2, and a
            // missing name to 1.
            cashcard = cashcard.ToUpper();
            if (cashcard == "CASH") {
                cashcard = "TENDER1";
            }

            if (cashcard == "CARD") {
                cashcard = "TENDER3";
            }

            if (!cashcard.StartsWith("TENDER")) {
                throw new FormatException("Unsupported tender media");
            }

            // The digits after the prefix become the number. A bare "TENDER" or a non-numeric
            // suffix makes Convert.ToInt32 throw FormatException.
            int tenderNumber = Convert.ToInt32(cashcard.Substring("TENDER".Length));

            // Just check if there is no such parameter.
            if (cmd.HasParameter("FOREIGNNR")) {
                cmd.GetInteger("FOREIGNNR");
            }

            return tenderNumber;
        }

        private static void ProcessTender(FiscalCommand cmd, List<SDRV.FiscalCommand> outCmds) {
            TenderCommand newCmd = new TenderCommand();
            newCmd.TenderNumber = GetTenderNumber(cmd);
            // AMOUNT is optional for a tender, unlike receive-on-account and paid-out, which read
            // it unconditionally.
            if (cmd.HasParameter("AMOUNT")) {
                // Register actual amount.
                newCmd.Amount = cmd.GetDecimal("AMOUNT");
            }
            outCmds.Add(newCmd);
        }

        private static void ProcessLoan(FiscalCommand cmd, List<SDRV.FiscalCommand> outCmds) {
            // The tender is resolved through the same NAME/MEDIA rules as PAYMENT and TENDER.
            ReceiveOnAccountCommand newCmd = new ReceiveOnAccountCommand();
            newCmd.TenderNumber = GetTenderNumber(cmd);
            newCmd.Amount = cmd.GetDecimal("AMOUNT");
            outCmds.Add(newCmd);
        }

        private static void ProcessPickup(FiscalCommand cmd, List<SDRV.FiscalCommand> outCmds) {
            PaidOutCommand newCmd = new PaidOutCommand();
            newCmd.TenderNumber = GetTenderNumber(cmd);
            newCmd.Amount = cmd.GetDecimal("AMOUNT");
            outCmds.Add(newCmd);
        }
        
        private static void ProcessNoSale(List<SDRV.FiscalCommand> outCmds) {
            outCmds.Add(new NoSaleCommand());
        }

        private static void ProcessLastReceiptCopy(List<SDRV.FiscalCommand> outCmds) {
            outCmds.Add(new LastReceiptCopyCommand());
        }
        /// <exception cref="FormatException">When command process fail because its incorrect syntax or value(s)</exception>
        private static void ProcessReport(FiscalCommand cmd, List<SDRV.FiscalCommand> outCmds) {
            ReportCommand newCmd = new ReportCommand();

            // TYPE wins over MODE. With TYPE the report number is fixed, and a MODE given
            // alongside it stays unread and is rejected. X_CASHINDRAWER selects an X report on the
            // in-drawer number.
            if (cmd.HasParameter("TYPE")) {
                switch (cmd.GetString("TYPE").ToUpper()) {
                    case "X":
                        newCmd.Type = ReportType.X;
                        newCmd.ReportNumber = ReportNumber.DailyFinancialReportZ1;
                        break;
                    case "Z":
                        newCmd.Type = ReportType.Z;
                        newCmd.ReportNumber = ReportNumber.DailyFinancialReportZ1;
                        break;
                    case "X_CASHINDRAWER":
                        newCmd.Type = ReportType.X;
                        newCmd.ReportNumber = ReportNumber.InDrawer;
                        break;
                    default:
                        throw new FormatException("Unknown report type");
                }
            } else {
                // Without TYPE, both MODE and NUMBER are read unconditionally.
                switch (cmd.GetString("MODE").ToUpper()) {
                    case "X":
                        newCmd.Type = ReportType.X;
                        break;
                    case "Z":
                        newCmd.Type = ReportType.Z;
                        break;
                    default:
                        throw new FormatException("Unknown report mode");
                }

                // NUMBER is cast straight to the ReportNumber enum.
                newCmd.ReportNumber = (ReportNumber)cmd.GetInteger("NUMBER");
            }

            outCmds.Add(newCmd);
        }
    }
}
