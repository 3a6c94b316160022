/*
 * Drives a fiscal register through the DrvFR COM driver, created from its class id, behind the
 * IKKMDriver interface. State passes through properties of the single _driver object. Methods set
 * values such as Summ1, RoundingSumm or StringForPrinting, and these stay in place until changed,
 * so a later command such as FNCloseCheckEx runs with them set. Failing commands go through
 * ExecuteCommand, which retries, resumes printing on code 88 and raises KkmDriverException.
 * Several interface members do nothing, return fixed values or throw NotSupportedException.
 */
using System;
using KKMCommon.Messages;
using DrvFRLib;
using Newtonsoft.Json;
using System.Diagnostics;

namespace KKMAgent.KKM
{
    class ShtrihmKKMDriver : IKKMDriver
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly DrvFR _driver;
        /// <summary>
        /// Holds the floor of cash plus cashless from the last WriteCheckTotals; CollectFiscalData
        /// reports it as Amount.
        /// </summary>
        private decimal _checkTotal;
        /// <summary>
        /// These are cached by their getters on first use and never reset in this class.
        /// </summary>
        private string _KkmRegNumber;
        private string _KkmSerialNumber;
        private string _FnSerialNumber;

        /// <summary>
        /// Creates the driver from its COM class id. The 1000 timeout is set here and again in
        /// TryConnect.
        /// </summary>
        public ShtrihmKKMDriver()
        {
            var type = System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(
                new Guid("E187099F-8C5C-4723-8866-D8DBB6353ADE")
            );

            _driver = (DrvFR)Activator.CreateInstance(type);
            _driver.Timeout = 1000;
        }

        /// <summary>
        /// Uses the configured COM port only when it is positive; otherwise the driver's current
        /// port stays. Connect returning 0 means success.
        /// </summary>
        public bool TryConnect()
        {
            if(Properties.Settings.Default.ComPortNumber > 0)
            {
                _driver.ComNumber = Properties.Settings.Default.ComPortNumber;
            }
            _driver.Timeout = 1000;
            return _driver.Connect() == 0;
        }

        public bool IsConnected()
        {
            return _driver.Connected;
        }

        public void Close()
        {

        }

        /// <summary>
        /// ECRMode 8 returns true before the FN status is even queried. Otherwise a non-zero
        /// current FN document counts as an open check.
        /// </summary>
        public bool IsCheckOpen()
        {
            //В режиме 8 (после 24 часов непрерывной работы) можно выполнить только закрытие смены
            ExecuteCommand((x) => x.GetShortECRStatus(), "получения статуса чека");
            if (_driver.ECRMode == 8)
            {
                return true;
            }
            ExecuteCommand((x) => x.FNGetStatus(), "получения статуса фискального документа");
            if (_driver.FNCurrentDocument != 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Both cancels are called directly, and their results are not checked.
        /// </summary>
        public void CancelCheck()
        {
            _driver.CancelCheck();
            _driver.FNCancelDocument();
        }

        /// <summary>
        /// Only sets CheckType: Income gives 0 and Return gives 2. Any other value leaves the
        /// previous CheckType in place, and nothing is sent to the device here.
        /// </summary>
        public void OpenCheck(CheckType checkType, string email)
        {
            switch(checkType)
            {
                case CheckType.Income:
                    _driver.CheckType = 0; break;
                case CheckType.Return:
                    _driver.CheckType = 2; break;
            }
        }

        /// <summary>
        /// Clears the six tax values, the tax type and the print text, then closes with
        /// FNCloseCheckEx. The Summ and RoundingSumm values set earlier by WriteCheckTotals and
        /// SetRoundSum are still set at that point. After cutting, it waits 3 s before returning.
        /// </summary>
        public void CloseCheck()
        {            
            _driver.TaxValue1 = 0m;
            _driver.TaxValue2 = 0m;
            _driver.TaxValue3 = 0m;
            _driver.TaxValue4 = 0m;
            _driver.TaxValue5 = 0m;
            _driver.TaxValue6 = 0m;
            _driver.TaxType = 0;
            _driver.StringForPrinting = "";
            ExecuteCommand((x) => x.FNCloseCheckEx(), "закрытия чека");
            _driver.CutCheck();
            System.Threading.Thread.Sleep(3000);
        }

        /// <summary>
        /// Each item field goes into a driver property, and FNOperation then sends the item.
        /// </summary>
        public void RegiesterCheckItem(string name, decimal price, decimal count, bool excisable = false)
        {
            _driver.StringForPrinting = name;
            _driver.Price = price;
            _driver.Quantity = (double)count;
            _driver.Summ1Enabled = false;
            _driver.TaxValueEnabled = false;
            _driver.PaymentTypeSign = 4; // предмет расчёта
            _driver.PaymentItemSign = 1; // признак способа расчёта
            ExecuteCommand((x) => x.FNOperation(), "регистрации позиции");
        }

        /// <summary>
        /// Cash goes into Summ1 and cashless into Summ2. Summ3 to Summ16 are zeroed so that values
        /// from an earlier receipt do not remain, and nothing is sent yet. _checkTotal keeps the
        /// whole part; for example, 60.30 cash plus 40.50 cashless gives 100.
        /// </summary>
        public void WriteCheckTotals(decimal cash, decimal cashless)
        {
            _driver.Summ1 = cash;
            _driver.Summ2 = cashless;
            _driver.Summ3 = 0;
            _driver.Summ4 = 0;
            _driver.Summ5 = 0;
            _driver.Summ6 = 0;
            _driver.Summ7 = 0;
            _driver.Summ8 = 0;
            _driver.Summ9 = 0;
            _driver.Summ10 = 0;
            _driver.Summ11 = 0;
            _driver.Summ12 = 0;
            _driver.Summ13 = 0;
            _driver.Summ14 = 0;
            _driver.Summ15 = 0;
            _driver.Summ16 = 0;
            _checkTotal = Math.Floor(cash + cashless);
        }

        public void SetRoundSum(decimal totalAmount)
        {
            // The rounding is the fractional part in kopecks: 123.45 gives 45 and a whole amount
            // gives 0. For -1.25, Floor gives -2, so the result is 75.
            _driver.RoundingSumm = (int)(100 * (totalAmount - Math.Floor(totalAmount)));
        }

        private void ExecuteCommand(Func<DrvFR, int> fn, string cmdName)
        {
            // A negative result is retried once after 3 s. If the retry fails, its result is what
            // the checks below see.
            var result = fn(_driver);
            if(result < 0)
            {
                Logger.Debug($"Ошибка {result}: {_driver.ResultCodeDescription}");
                System.Threading.Thread.Sleep(3000);
                if((result = fn(_driver)) == 0)
                {
                    return;
                }
            }
            // Code 88, from the first run or the retry, triggers ContinuePrint, a 3 s wait and one
            // more run whose result replaces it. Code 70 maps to ReturnInvaludSumException. Any
            // other non-zero code becomes KkmDriverException carrying the driver's ResultCode,
            // which SloseShift inspects.
            if(result == 88)
            {
                _driver.ContinuePrint();
                System.Threading.Thread.Sleep(3000);
                result = fn(_driver);
            }
            if(result == 70)
            {
                throw new ReturnInvaludSumException();
            }
            if (result != 0)
            {
                throw new KkmDriverException(_driver.ResultCode, $"Ошибка {cmdName}: { _driver.ResultCodeDescription}");
            }
        }

        /// <summary>
        /// Writes the name into field 2 of rows 1 and 30 of the table whose name matches. For each
        /// row, its structure and current contents are read before the new value is written. If no
        /// table matches, table number 0 is used.
        /// </summary>
        public void SetCachierName(string cashierName)
        {
            if(String.IsNullOrEmpty(cashierName))
            {
                return;
            }
            var tabNumber = GetNumberOfTableByName("ПАРОЛИ КАССИРОВ И АДМИНИСТРАТОРОВ");
            _driver.TableNumber = tabNumber;
            _driver.FieldNumber = 2;
            foreach(var n in new int[] { 1, 30})
            {
                _driver.RowNumber = n;
                _driver.GetFieldStruct();
                _driver.ReadTable();
                _driver.ValueOfFieldString = cashierName;
                _driver.WriteTable();
            }
        }

        /// <summary>
        /// Scans tables 1 to 14 and compares names case-insensitively in the current culture.
        /// Returns 0 when none matches.
        /// </summary>
        private int GetNumberOfTableByName(string TableName)
        {
            const int N = 15;
            for(int intTabNumber = 1; intTabNumber < N; intTabNumber++)
            {
                _driver.TableNumber = intTabNumber;
                _driver.GetTableStruct();
                if(_driver.TableName.Equals(TableName, StringComparison.CurrentCultureIgnoreCase))
                {
                    return intTabNumber;
                }
            }
            return 0;
        }

        public decimal ValidateCheckSum(decimal amountCalc)
        {
            // Returns the computed sum unchanged without asking the device.
            return amountCalc;
        }

        public void PrintQrCode(string data)
        {
        }

        public void LoadClicheImage(string clicheFullPath)
        {
            // реализовано только в Atol
        }

        public void WriteMarkingCode(OrderItem item, KkmInfo kkmInfo)
        {
            throw new Exception("Работа с маркированным товаром не поддерживается!");
        }

        public void CutCheck()
        {
            _driver.CutCheck();
        }

        public int GetSessionNumber()
        {
            return 0;
        }

        public void PrintReport(bool closeShift, bool isElectronically)
        {
            if(closeShift)
            {
                SloseShift();
            }
            else
            {
                ExecuteCommand((x) => x.PrintReportWithoutCleaning(), "снятия X-отчёта");
            }
        }

        /// <summary>
        /// Checks the session state first; a state of 0 logs a warning and skips the Z report.
        /// Error 51 from the report leads to writing a default cashier name and one more attempt.
        /// Any other driver error is rethrown.
        /// </summary>
        private void SloseShift()
        {
            ExecuteCommand((x) => x.FNGetStatus(), "получения статуса смены");
            if(_driver.FNSessionState == 0)
            {
                Logger.Warn("Shit is not open");
                return;
            }
            try
            {
                ExecuteCommand((x) => x.PrintReportWithCleaning(), "снятия Z-отчёта");
            }
            catch(KkmDriverException ex)
            {
                if (ex.ErrorCode == 51) // таблицу нельзя записать, потому что она пустая
                {
                    SetCachierName("КАССИР 1"); // чиним.
                    ExecuteCommand((x) => x.PrintReportWithCleaning(), "снятия Z-отчёта");
                }
                else
                {
                    throw;
                }
            }
        }

        public bool RepeatCheckByNumber(int fd)
        {
            throw new NotSupportedException();
        }

        private string GetKkmRegNumber()
        {
            if (_KkmRegNumber == null)
            {
                _driver.FNGetFiscalizationResult();
                _KkmRegNumber = _driver.KKTRegistrationNumber;
            }
            return _KkmRegNumber;
        }

        private string GetKkmSerialNumber()
        {
            if (_KkmSerialNumber == null)
            {
                _driver.GetLongSerialNumberAndLongRNM();
                _KkmSerialNumber = _driver.SerialNumber.Trim();
            }
            return _KkmSerialNumber;
        }

        private string GetFnSerialNumber()
        {
            if (_FnSerialNumber == null)
            {
                _driver.FNGetStatus();
                _FnSerialNumber = _driver.SerialNumber;
            }
            return _FnSerialNumber;
        }

        /// <summary>
        /// DocumentNumber and FiscalSignAsString are read first, from what the last command left on
        /// the driver, before the later queries run. The timestamp adds the hours, minutes and
        /// seconds of Time to Date, so 14:05:09 added to a date gives that day at 14:05:09.
        /// GetKkmSerialNumber and GetFnSerialNumber both read SerialNumber, each after its own
        /// query.
        /// </summary>
        public CheckFiscalData CollectFiscalData()
        {
            var fdata = new CheckFiscalData
            {
                Amount = _checkTotal,
                FD = _driver.DocumentNumber,
                FP = _driver.FiscalSignAsString
            };
            _driver.FNGetCurrentSessionParams();
            fdata.CheckNo = _driver.ReceiptNumber;
            fdata.SessionNo = _driver.SessionNumber;
            _driver.FNGetStatus();
            fdata.DateTime = _driver.Date
                .AddHours(_driver.Time.Hour)
                .AddMinutes(_driver.Time.Minute)
                .AddSeconds(_driver.Time.Second);
            fdata.ZN = GetKkmSerialNumber();
            fdata.FN = GetFnSerialNumber();
            fdata.RnKkm = GetKkmRegNumber();
            return fdata;
        }

        public void OpenDrawer()
        {
        }

        public void OpenNonFiscal()
        {
        }

        public void CloseNonFiscal()
        {
        }

        public int GetCharLineLength()
        {
            // Returns a fixed width of 50 characters without querying the device.
            return 50;
        }

        public void PrintString(string caption, KKmPrintStringAlign align, bool bold, bool isLarge = false)
        {
            _driver.StringForPrinting = caption;
            // Bold or large text prints as a wide string, and everything else prints as a plain
            // string.
            if (bold || isLarge)
            {
                _driver.PrintWideString();
            }
            else
            {
                _driver.PrintString();
            }
        }

        public void PrintCheckCorrection(decimal amount, DateTime checkDate, string cashierName, bool isCash)
        {
            throw new NotSupportedException();
        }

        public KkmInfo DeviceInfo()
        {
            return new KkmInfo();
        }
    }
}
