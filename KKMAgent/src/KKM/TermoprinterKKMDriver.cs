/*
 * Implements the driver interface for a plain thermal printer without fiscal functions. Every
 * operation does nothing, connection checks always succeed and no check is ever reported open, so
 * KKMDevice runs its whole flow without error. Queries return fixed values. PrintString is empty,
 * so with this driver the serial-port drawer signal in KKMDevice is the only effect outside the
 * program.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;
using KKMCommon.Messages;
using NLog;
using KKMAgent.Logic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Atol.Drivers10.Fptr;

namespace KKMAgent.KKM
{
    class TermoprinterKKMDriver : IKKMDriver
    {
        public TermoprinterKKMDriver()
        { }

        public bool TryConnect()
        {
            return true;
        }

        public bool IsConnected()
        {
            return true;
        }

        public void Close()
        {}

        public bool IsCheckOpen()
        {
            return false;
        }

        public void CancelCheck()
        {
        }

        public void OpenCheck(CheckType checkType, string email)
        {
        }
        public void CloseCheck()
        { }

        public void SetCachierName(string cashierName)
        {
        }

        public decimal ValidateCheckSum(decimal amountCalc)
        {
            // The computed sum is accepted unchanged.
            return amountCalc;
        }

        public void PrintQrCode(string data)
        {
        }

        public void LoadClicheImage(string clicheFullPath)
        { }
        
        public void RegiesterCheckItem(string name, decimal price, decimal count, bool excisable)
        {}

        public void WriteCheckTotals(decimal cash, decimal cashless)
        {
        }

        public void SetRoundSum(decimal totalAmount)
        {
        }

        public void WriteMarkingCode(OrderItem item, KkmInfo kkmInfo)
        {}

        public void CutCheck()
        {}

        public int GetSessionNumber()
        {
            return 0;
        }

        public void PrintReport(bool closeShift, bool isElectronically)
        { }

        public bool RepeatCheckByNumber(int fd)
        {
            // False makes KKMDevice.RepeatCheckByNumber show its print-error notification.
            return false;
        }

        public CheckFiscalData CollectFiscalData()
        {
            // Numbers are -1 and strings are empty; KKMDevice overwrites Amount anyway, and
            // DateTime is the current time.
            return new CheckFiscalData()
            {
                RnKkm = "",
                FN = "",
                FD = -1,
                FP = "",
                ZN = "",
                CheckNo = -1,
                SessionNo = -1,
                Amount = -1,
                DateTime = DateTime.Now
            };
        }

        public void OpenDrawer()
        { }

        public void OpenNonFiscal()
        {}

        public void CloseNonFiscal()
        { }

        public int GetCharLineLength()
        {
            // Zero makes KKMTextPrinter query the width again on each layout call.
            return 0;
        }
        
        public void PrintString(string caption, KKmPrintStringAlign align, bool bold, bool isLarge = false)
        {}

        public void PrintCheckCorrection(decimal amount, DateTime checkDate, string cashierName, bool isCash)
        { }


        public KkmInfo DeviceInfo()
        {
            return new KkmInfo()
            {
                FirmwareVersion = "",
                ConfigurationVersion = "",
                FfdVersion = 0,
                AtolVersion = ""
            };
        }
    }
}
