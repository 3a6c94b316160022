/*
 * Declares the operations a cash register driver gives the agent: connecting and closing, opening,
 * filling, totalling and closing checks, marking codes, reports, drawer and non-fiscal text
 * printing, and reading device info.
 */
using System;
using KKMCommon.Messages;

namespace KKMAgent.KKM
{
    public interface IKKMDriver
    {
        bool TryConnect();
        bool IsConnected();
        void Close();
        bool IsCheckOpen();
        void CancelCheck();
        void OpenCheck(CheckType checkType, string email);
        void CloseCheck();
        void SetCachierName(string cashierName);
        decimal ValidateCheckSum(decimal amountCalc);
        void PrintQrCode(string data);
        void LoadClicheImage(string clicheFullPath);
        void RegiesterCheckItem(string name, decimal price, decimal count, bool excisable);
        void WriteCheckTotals(decimal cash, decimal cashless);
        void SetRoundSum(decimal totalAmount);
        void WriteMarkingCode(OrderItem item, KkmInfo kkmInfo);
        void CutCheck();
        int GetSessionNumber();
        void PrintReport(bool closeShift, bool isElectronically);
        bool RepeatCheckByNumber(int fd);
        CheckFiscalData CollectFiscalData();
        void OpenDrawer();
        void OpenNonFiscal();
        void CloseNonFiscal();
        int GetCharLineLength();
        /// <summary>
        /// isLarge defaults to false, so callers that omit it get normal-size text.
        /// </summary>
        void PrintString(string caption, KKmPrintStringAlign align, bool bold, bool isLarge = false);
        void PrintCheckCorrection(Decimal amount, DateTime checkDate, String cashierName, bool isCash);
        /// <summary>
        /// Returns a KkmInfo, the same type WriteMarkingCode accepts, so device details read here
        /// can be passed back.
        /// </summary>
        KkmInfo DeviceInfo();

    }
}
