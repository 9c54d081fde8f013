/*
 * Builds the text records for fiscal device commands. Each command class holds its parameters and
 * rejects out-of-range values in its property setters. In ToString it fills a fresh Record: field
 * 0 is the command's FiscalCommandNumber and the parameters follow at fixed indexes. Abstract
 * bases such as PluSaleReturnCommand, PaymentCommand and TenderControlCommand hold the shared,
 * checked parameters, so each concrete pair differs only in the command number it writes. Optional
 * parameters either get a default in the record or, when they are trailing, are left out unless
 * set.
 */
using System;
using GARDAREN.MELVATOR.DataConverter.Common;

namespace GARDAREN.MELVATOR.DataConverter.SDRV {

/// <summary>
/// Writes a department return with the department in field 1, the item name in field 2 (null sent
/// as empty), the quantity in field 3 (defaulting to 1) and the price in field 4.
/// </summary>
class DeptReturnCommand: DeptSaleReturnCommand
{   public override string ToString()
    {   Record rec = new Record();
        rec.SetInteger( 0, (long) FiscalCommandNumber.DeptReturn );
        rec.SetInteger( 1, DeptNumber );
        rec.SetString( 2, ItemName ?? "" );
        rec.SetDecimal( 3, Qnty ?? 1M );
        rec.SetDecimal( 4, Price );
        // Field 5 is left out when VoidFlag is null, so the record then ends at field 4.
        if( VoidFlag != null )
            rec.SetBoolean( 5, VoidFlag.Value );
        return rec.ToString();
    }
}

// ФИСКАЛЬНЫЕ КОМАНДЫ

//
//  ПРОДАЖА ШТУЧНОГО ТОВАРА
//

abstract class PluSaleReturnCommand: FiscalCommand
{
    long pluNumber;
    decimal? qnty;
    decimal? price;

    /// <summary>
    /// Accepts 1 through 9999999999999, that is at most 13 digits; 0 or any 14-digit number throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public long PluNumber
    {   get { return pluNumber; }
        set
        {   if( value < 1 || 9999999999999 < value )
                throw new ArgumentOutOfRangeException();
            pluNumber = value;
        }
    }

    /// <summary>
    /// A null value passes this check, because lifted comparisons against null are false, so Qnty
    /// can be cleared. Otherwise it must be 0.001 to 999999.999, so 0.0005 throws.
    /// </summary>
    public decimal? Qnty
    {   get { return qnty; }
        set
        {   if( value < 0.001M || 999999.999M < value )
                throw new ArgumentOutOfRangeException();
            qnty = value;
        }
    }

    /// <summary>
    /// Uses the same null-passing check with a range of 0.00 to 9999999.99, so a zero price is
    /// allowed.
    /// </summary>
    public decimal? Price
    {   get { return price; }
        set
        {   if( value < 0.00M || 9999999.99M < value )
                throw new ArgumentOutOfRangeException();
            price = value;
        }
    }

    // не является обязательным параметром
    public bool? VoidFlag { get; set; }
}

/// <summary>
/// Field 1 is the PLU, field 2 the quantity defaulting to 1, field 3 the price, and field 4 the
/// optional void flag.
/// </summary>
class PluSaleCommand: PluSaleReturnCommand
{   public override string ToString()
    {   Record rec = new Record();
        rec.SetInteger( 0, (long) FiscalCommandNumber.PluSale );
        rec.SetInteger( 1, PluNumber );
        rec.SetDecimal( 2, Qnty ?? 1M );
        // A null price is written as -1 rather than omitted, so field 3 is always present.
        rec.SetDecimal( 3, Price ?? -1M );
        if( VoidFlag != null )
            rec.SetBoolean( 4, VoidFlag.Value );
        return rec.ToString();
    }
}

/// <summary>
/// Uses the same layout as PluSaleCommand, and only the command number in field 0 differs.
/// </summary>
class PluReturnCommand: PluSaleReturnCommand
{   public override string ToString()
    {   Record rec = new Record();
        rec.SetInteger( 0, (long) FiscalCommandNumber.PluReturn );
        rec.SetInteger( 1, PluNumber );
        rec.SetDecimal( 2, Qnty ?? 1M );
        rec.SetDecimal( 3, Price ?? -1M );
        if( VoidFlag != null )
            rec.SetBoolean( 4, VoidFlag.Value );
        return rec.ToString();
    }
}

//
//  ДЕЙСТВИЯ И ПОДИТОГ
//

class ModifierCommand: FiscalCommand
{   int modifierNumber;
    decimal amount;
    decimal? percentRate;

    public int ModifierNumber
    {   get { return modifierNumber; }
        set
        {   if( value < 1 || 99 < value )
                throw new ArgumentOutOfRangeException();
            modifierNumber = value;
        }
    }

    /// <summary>
    /// Accepts 0 to 9999999.99; because this field is not nullable, it is always written in field
    /// 2.
    /// </summary>
    public decimal Amount
    {   get { return amount; }
        set
        {   if( value < 0.000M || 9999999.99M < value )
                throw new ArgumentOutOfRangeException();
            amount = value;
        }
    }

    /// <summary>
    /// Null passes the lifted comparisons, and ToString then leaves out field 3. Otherwise the
    /// value must be 0.00 to 99.99, so 100 throws.
    /// </summary>
    public decimal? PercentRate
    {   get { return percentRate; }
        set
        {   if( value < 0.00M || 99.99M < value )
                throw new ArgumentOutOfRangeException();
            percentRate = value;
        }
    }

    public override string ToString()
    {   Record rec = new Record();
        rec.SetInteger( 0, (long) FiscalCommandNumber.Modifier );
        rec.SetInteger( 1, ModifierNumber );
        rec.SetDecimal( 2, amount );
        if( percentRate != null )
            rec.SetDecimal( 3, (decimal)percentRate );
        return rec.ToString();
    }
}

/// <summary>
/// Carries no parameters; the record holds only the command number.
/// </summary>
class SubtotalCommand: FiscalCommand
{   public override string ToString()
    {   Record rec = new Record();
        rec.SetInteger( 0, (long) FiscalCommandNumber.Subtotal );
        return rec.ToString();
    }
}

//
//  ОПЛАТА
//

abstract class PaymentCommand: FiscalCommand
{   int tenderNumber;
    decimal? amount;

    public int TenderNumber
    {   get { return tenderNumber; }
        set
        {   if( value < 1 || 99 < value )
                throw new ArgumentOutOfRangeException();
            tenderNumber = value;
        }
    }

    /// <summary>
    /// Null is accepted here, and the subclasses write it as -1 in field 2.
    /// </summary>
    public decimal? Amount
    {   get { return amount; }
        set
        {   if( value < 0.000M || 9999999.99M < value )
                throw new ArgumentOutOfRangeException();
            amount = value;
        }
    }

}

class TenderCommand: PaymentCommand
{	public override string ToString()
	{   Record rec = new Record();
        rec.SetInteger( 0, (long) FiscalCommandNumber.Tender );
        rec.SetInteger( 1, TenderNumber );
        rec.SetDecimal( 2, Amount ?? -1M );
        return rec.ToString();
	}
}

/// <summary>
/// Uses the same layout as TenderCommand, with the tender in field 1 and the amount or -1 in field
/// 2; only the command number differs.
/// </summary>
class ChangeCommand: PaymentCommand
{	public override string ToString()
	{   Record rec = new Record();
        rec.SetInteger( 0, (long) FiscalCommandNumber.Change );
        rec.SetInteger( 1, TenderNumber );
        rec.SetDecimal( 2, Amount ?? -1M );
        return rec.ToString();
	}
}

//
//  ДОПОЛНИТЕЛЬНЫЕ ОБОРОТЫ
//

abstract class TenderControlCommand: FiscalCommand
{   int tenderNumber;
    decimal amount;
    int? count;
    int? tenderControlNumber;

    public int TenderNumber
    {   get { return tenderNumber; }
        set
        {   if( value < 1 || 99 < value )
                throw new ArgumentOutOfRangeException();
            tenderNumber = value;
        }
    }

    public decimal Amount
    {   get { return amount; }
        set
        {   if( value < 0.000M || 9999999.99M < value )
                throw new ArgumentOutOfRangeException();
            amount = value;
        }
    }

    // не является обязательным, по умолчанию 1 (в случае команд 12 и 13)
    public int? Count
    {   get { return count; }
        // Null passes as in the other setters; a count that is set must be 1 to 99999999.
        set
        {   if( value < 1 || 99999999 < value )
                throw new ArgumentOutOfRangeException();
            count = value;
        }
    }

    public int? TenderControlNumber
    {   get { return tenderControlNumber; }
        set
        {   if( value < 1 || 99 < value )
                throw new ArgumentOutOfRangeException();
            tenderControlNumber = value;
        }
    }
}

/// <summary>
/// Fields 1 to 3 are always written, with Count falling back to 1. Field 4 follows only when
/// TenderControlNumber is set, so otherwise the record ends after field 3.
/// </summary>
class ReceiveOnAccountCommand: TenderControlCommand
{   public override string ToString()
    {   Record rec = new Record();
        rec.SetInteger( 0, (long) FiscalCommandNumber.ReceiveOnAccount );
        rec.SetInteger( 1, TenderNumber );
        rec.SetDecimal( 2, Amount );
        rec.SetInteger( 3, Count ?? 1 );
        if( TenderControlNumber != null )
            rec.SetInteger( 4, TenderControlNumber.Value );
        return rec.ToString();
    }
}

/// <summary>
/// Uses the same layout as ReceiveOnAccountCommand, with only the command number changed.
/// </summary>
class PaidOutCommand: TenderControlCommand
{   public override string ToString()
    {   Record rec = new Record();
        rec.SetInteger( 0, (long) FiscalCommandNumber.PaidOut );
        rec.SetInteger( 1, TenderNumber );
        rec.SetDecimal( 2, Amount );
        rec.SetInteger( 3, Count ?? 1 );
        if( TenderControlNumber != null )
            rec.SetInteger( 4, TenderControlNumber.Value );
        return rec.ToString();
    }
}

//
//  ЗАВЕРШЕНИЕ, ОТМЕНА, ПРИОСТАНОВКА И ВСТАВКА ЧЕКА
//

class CompleteTrnCommand: FiscalCommand
{ public override string ToString()
    {   Record rec = new Record();
        // CompleteTrn, CancelTrn and SuspendTrn all carry no parameters and differ only in field
        // 0.
        rec.SetInteger( 0, (long) FiscalCommandNumber.CompleteTrn );
        return rec.ToString();
    }
}

class CancelTrnCommand: FiscalCommand
{	public override string ToString()
    {   Record rec = new Record();
        rec.SetInteger( 0, (long) FiscalCommandNumber.CancelTrn );
        return rec.ToString();
    }
}

/// <summary>
/// The subtotal goes into field 1 only when it is set; otherwise the record carries just the
/// command number.
/// </summary>
class ResumeTrnCommand: FiscalCommand
{ 	public decimal? ResumedTrnSubtotal { get; set; }

    public override string ToString()
    {	Record rec = new Record();
        rec.SetInteger( 0, (long) FiscalCommandNumber.ResumeTrn );
        if( ResumedTrnSubtotal != null )
            rec.SetDecimal( 1, ResumedTrnSubtotal.Value );
        return rec.ToString();
    }
}

class SuspendTrnCommand: FiscalCommand
{ public override string ToString()
    {   Record rec = new Record();
        rec.SetInteger( 0, (long) FiscalCommandNumber.SuspendTrn );
        return rec.ToString();
    }
}

//
//  ОТЧЕТЫ
//

class ReportCommand: FiscalCommand
{   public ReportNumber ReportNumber { get; set; }
    public ReportType Type { get; set; }

    public override string ToString()
    {   Record rec = new Record();
        rec.SetInteger( 0, (long) FiscalCommandNumber.Report );
        // Both enums are cast to their integer values for fields 1 and 2.
        rec.SetInteger( 1, (int)ReportNumber );
        rec.SetInteger( 2, (int)Type );
        return rec.ToString();
    }
}

class ReportByDateRangeCommand: ReportCommand
{   public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }

    /// <summary>
    /// Rebuilds fields 0 to 2 itself instead of calling the base, so any change to ReportCommand's
    /// layout must be repeated here and in ReportByZNumberCommand.
    /// </summary>
    public override string ToString()
    {   Record rec = new Record();
        rec.SetInteger( 0, (long) FiscalCommandNumber.Report );
        rec.SetInteger( 1, (int)ReportNumber );
        rec.SetInteger( 2, (int)Type );
        // Dates are sent as text with a four-digit year and a two-digit month and day, separated
        // by literal dots; the time of day is dropped.
        rec.SetString( 3, FromDate.ToString("yyyy.MM.dd") );
        rec.SetString( 4, ToDate.ToString("yyyy.MM.dd") );
        return rec.ToString();
	}
}

class ReportByZNumberCommand: ReportCommand
{   public int FromZNumber { get; set; }
    public int ToZNumber { get; set; }

    public override string ToString()
    {   Record rec = new Record();
        rec.SetInteger( 0, (long) FiscalCommandNumber.Report );
        rec.SetInteger( 1, (int)ReportNumber );
        rec.SetInteger( 2, (int)Type );
        // Z numbers are written as given, with no check on their order.
        rec.SetInteger( 3, FromZNumber );
        rec.SetInteger( 4, ToZNumber );
        return rec.ToString();
    }
}

//
//  РАЗНЫЕ КОМАНДЫ
//

class NoSaleCommand: FiscalCommand
{   public override string ToString()
    {   Record rec = new Record();
        rec.SetInteger( 0, (long) FiscalCommandNumber.NoSale );
        return rec.ToString();
    }
}

class LastReceiptCopyCommand: FiscalCommand
{ public override string ToString()
    {   Record rec = new Record();
        rec.SetInteger( 0, (long) FiscalCommandNumber.LastReceiptCopy );
        return rec.ToString();
    }
}

/// <summary>
/// As with NoSaleCommand and LastReceiptCopyCommand, the record holds only the command number.
/// </summary>
class ClearErrorCommand: FiscalCommand
{   public override string ToString()
    {   Record rec = new Record();
        rec.SetInteger( 0, (long) FiscalCommandNumber.ClearError );
        return rec.ToString();
    }
}

}
