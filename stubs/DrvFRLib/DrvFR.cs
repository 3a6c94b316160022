// Stand-in for the ShtrihM register driver (DrvFRLib.DrvFR, a COM object activated by CLSID), written
// from the agent's calls. Compile-only: Mono cannot activate COM, so the ShtrihM driver cannot run here.
using System;

namespace DrvFRLib
{
    /// <summary>
    /// This stub holds only the members the agent uses, whereas the real driver interface has many
    /// more. No class here implements it, so no driver object exists to call.
    /// </summary>
    public interface DrvFR
    {
        int Timeout { get; set; }
        int ComNumber { get; set; }
        bool Connected { get; }
        int ECRMode { get; }
        int FNCurrentDocument { get; }
        int FNSessionState { get; }
        int CheckType { get; set; }
        decimal TaxValue1 { get; set; }
        decimal TaxValue2 { get; set; }
        decimal TaxValue3 { get; set; }
        decimal TaxValue4 { get; set; }
        decimal TaxValue5 { get; set; }
        decimal TaxValue6 { get; set; }
        int TaxType { get; set; }
        string StringForPrinting { get; set; }
        decimal Price { get; set; }
        double Quantity { get; set; }
        bool Summ1Enabled { get; set; }
        bool TaxValueEnabled { get; set; }
        int PaymentTypeSign { get; set; }
        int PaymentItemSign { get; set; }
        decimal Summ1 { get; set; }
        decimal Summ2 { get; set; }
        decimal Summ3 { get; set; }
        decimal Summ4 { get; set; }
        decimal Summ5 { get; set; }
        decimal Summ6 { get; set; }
        decimal Summ7 { get; set; }
        decimal Summ8 { get; set; }
        decimal Summ9 { get; set; }
        decimal Summ10 { get; set; }
        decimal Summ11 { get; set; }
        decimal Summ12 { get; set; }
        decimal Summ13 { get; set; }
        decimal Summ14 { get; set; }
        decimal Summ15 { get; set; }
        decimal Summ16 { get; set; }
        int RoundingSumm { get; set; }
        int ResultCode { get; }
        string ResultCodeDescription { get; }
        int TableNumber { get; set; }
        int FieldNumber { get; set; }
        int RowNumber { get; set; }
        string ValueOfFieldString { get; set; }
        string TableName { get; }
        string KKTRegistrationNumber { get; }
        string SerialNumber { get; }
        int DocumentNumber { get; }
        string FiscalSignAsString { get; }
        int ReceiptNumber { get; }
        int SessionNumber { get; }
        DateTime Date { get; }
        DateTime Time { get; }

        int Connect();
        int GetShortECRStatus();
        int FNGetStatus();
        int CancelCheck();
        int FNCancelDocument();
        int FNCloseCheckEx();
        int CutCheck();
        int FNOperation();
        int ContinuePrint();
        int GetFieldStruct();
        int ReadTable();
        int WriteTable();
        int GetTableStruct();
        int PrintReportWithoutCleaning();
        int PrintReportWithCleaning();
        int FNGetFiscalizationResult();
        int GetLongSerialNumberAndLongRNM();
        int FNGetCurrentSessionParams();
        int PrintWideString();
        int PrintString();
    }
}
