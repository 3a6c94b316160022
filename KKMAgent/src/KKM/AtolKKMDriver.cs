/*
 * Drives a fiscal register through the fptr driver library, behind the IKKMDriver interface. Every
 * operation sets parameters on the single _Atol object and then runs a command that reads them, so
 * the setParam calls for a command must come right before it. Commands whose failure matters go
 * through ExecuteCommand. On a connection error it reconnects through TryConnect and repeats the
 * command once, and it turns known error codes into specific exceptions. OpenCheck opens a receipt
 * that CloseCheck or CancelCheck ends. CollectFiscalData then reads back the fiscal data of the
 * last receipt.
 */
using System;
using KKMCommon.Messages;
using Atol.Drivers10.Fptr;
using System.Threading;
using KKMAgent.Logic;

namespace KKMAgent.KKM
{
    class AtolKKMDriver : IKKMDriver
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The single driver handle shared by every method. Parameters set on it are read by the
        /// next command. Close destroys it.
        /// </summary>
        private readonly IFptr _Atol;

        /// <summary>
        /// These are the font numbers passed as LIBFPTR_PARAM_FONT. GetCharLineLength measures with
        /// the normal font, and PrintString switches to the large one when isLarge is set.
        /// </summary>
        private const int FONT_NORMAL = 1;
        private const int FONT_LARGE = 2;
        /// <summary>
        /// These hold the values read by GetRnKkm, GetKkmSerialNumber and GetFnSerialNumber. Each
        /// stays null until its getter first queries the device, and nothing in this class resets
        /// them afterwards.
        /// </summary>
        private string _RnKKm;
        private string _KkmSerialNumber;
        private string _FnSerialNumber;

        public AtolKKMDriver()
        {
            _Atol = new Fptr();
        }

        /// <summary>
        /// Applies the model, port and channel settings, then opens the connection. Both commands
        /// pass noRepeat, so a connection failure here throws DeviceIsNotConnected instead of
        /// calling TryConnect again from inside ExecuteCommand. When no exception is thrown, the
        /// result is whatever isOpened reports afterwards.
        /// </summary>
        public bool TryConnect()
        {
            _Atol.setSingleSetting(Constants.LIBFPTR_SETTING_MODEL, Constants.LIBFPTR_MODEL_ATOL_AUTO.ToString());
            // Any other connection type leaves the port setting untouched.
            switch(Properties.Settings.Default.KkmConnectionType)
            {
                case KKMDevice.CONNECTION_USB:
                    Logger.Debug("Connett via USB");
                    _Atol.setSingleSetting(
                        Constants.LIBFPTR_SETTING_PORT,
                        Constants.LIBFPTR_PORT_USB.ToString()
                    );
                    break;
                case KKMDevice.CONNECTION_ETHERNET:
                    _Atol.setSingleSetting(
                        Constants.LIBFPTR_SETTING_PORT, 
                        Constants.LIBFPTR_PORT_TCPIP.ToString()
                    );
                    // KkmIpPort must have the form host:port. Without a colon, settings[1] throws
                    // IndexOutOfRangeException before any connection attempt is made.
                    var settings = Properties.Settings.Default.KkmIpPort.Split(':');
                    Logger.Debug("Connett via TCPIP: " + settings[0] + " : " + settings[1]);
                    _Atol.setSingleSetting(Constants.LIBFPTR_SETTING_IPADDRESS, settings[0]);
                    _Atol.setSingleSetting(Constants.LIBFPTR_SETTING_IPPORT, settings[1]);
                    break;
            }
            _Atol.setSingleSetting(Constants.LIBFPTR_SETTING_OFD_CHANNEL, 2.ToString());
            ExecuteCommand((fp) => { return fp.applySingleSettings();}, "applySingleSettings", true);
            ExecuteCommand((fp) => { return fp.open();}, "open", true);
            return IsConnected();
        }

        public bool IsConnected()
        {
            return _Atol.isOpened();
        }

        /// <summary>
        /// Closes the connection only if it is open, then destroys the handle in either case.
        /// </summary>
        public void Close()
        {
            if(_Atol.isOpened())
            {
                _Atol.close();
            }
            _Atol.destroy();
        }

        /// <summary>
        /// Queries the device status. Any receipt type other than closed counts as an open check,
        /// whether it is a sale or a return.
        /// </summary>
        public bool IsCheckOpen()
        {
            _Atol.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, Constants.LIBFPTR_DT_STATUS);
            _Atol.queryData();
            return _Atol.getParamInt(Constants.LIBFPTR_PARAM_RECEIPT_TYPE) != Constants.LIBFPTR_RT_CLOSED;
        }

        /// <summary>
        /// Error 177 from cancelReceipt becomes CloseReceiptInterruptedException in ExecuteCommand.
        /// In that case a receipt is opened first and then cancelled.
        /// </summary>
        public void CancelCheck()
        {
            try
            {
                ExecuteCommand((fp) => { return fp.cancelReceipt(); }, "cancel check");
            }
            catch(CloseReceiptInterruptedException)
            {
                ExecuteCommand((fp) => { return fp.openReceipt(); }, "open check for cancel");
                ExecuteCommand((fp) => { return fp.cancelReceipt(); }, "cancel check for cancel");
            }
        }

        /// <summary>
        /// Electronic delivery is switched on exactly when email is non-empty, and the address goes
        /// into parameter 1008. Income maps to a sell receipt, and every other CheckType maps to a
        /// sell return.
        /// </summary>
        public void OpenCheck(CheckType checkType, string email)
        {
            var hasEmail = !String.IsNullOrEmpty(email);
            _Atol.setParam(Constants.LIBFPTR_PARAM_RECEIPT_ELECTRONICALLY, hasEmail);
            if (hasEmail)
            {
                _Atol.setParam(1008, email);
            }

            var atolCheckType = checkType == CheckType.Income ? Constants.LIBFPTR_RT_SELL : Constants.LIBFPTR_RT_SELL_RETURN;
            _Atol.setParam(Constants.LIBFPTR_PARAM_RECEIPT_TYPE, atolCheckType);
            ExecuteCommand((fp) => { return fp.openReceipt(); }, "open check");
        }

        /// <summary>
        /// After closeReceipt, checkDocumentClosed is polled until it returns a non-negative value.
        /// If the device then reports the document as not closed, the receipt is cancelled and an
        /// exception is raised.
        /// </summary>
        public void CloseCheck()
        {
            ExecuteCommand((fp) => { return fp.closeReceipt();}, "close check");
            // Asks again, for about ten seconds, while the device cannot report whether the document
            // closed.
            for (var i = 0; _Atol.checkDocumentClosed() < 0; i++)
            {
                Logger.Warn("checkDocumentClosed: "+_Atol.errorDescription());
                // i reaches 100 on the 101st failed check, after 100 sleeps of 100 ms each.
                if (i == 100)
                {
                    throw new Exception("Не удалось проверить закрытие документа");
                }
                System.Threading.Thread.Sleep(100);
            }

            if(!_Atol.getParamBool(Constants.LIBFPTR_PARAM_DOCUMENT_CLOSED))
            {
                // cancelReceipt is called directly, without ExecuteCommand. A failure here is
                // therefore not mapped to an exception, and the "not closed" exception still
                // follows.
                _Atol.cancelReceipt();
                throw new Exception("Документ не закрылся");
            }
        }

        /// <summary>
        /// Null, empty or whitespace-only names skip the login. Otherwise the name goes into
        /// parameter 1021 and parameter 1203 is cleared before operatorLogin runs.
        /// </summary>
        public void SetCachierName(string cashierName)
        {
            if(!String.IsNullOrWhiteSpace(cashierName))
            {
                _Atol.setParam(1021, cashierName);
                _Atol.setParam(1203, "");
                _Atol.operatorLogin();
            }
        }

        /// <summary>
        /// Drops the kopecks by setting the receipt total to the floor of the amount. For example,
        /// 123.45 becomes 123, while a whole 123.00 sends nothing. The sum is passed as a float.
        /// </summary>
        public void SetRoundSum(decimal totalAmount)
        {
            decimal roundedSum = Math.Floor(totalAmount);
            if (totalAmount != roundedSum)
            {
                _Atol.setParam(Constants.LIBFPTR_PARAM_SUM, (float)roundedSum);
                _Atol.receiptTotal();
            }
        }

        /// <summary>
        /// Reads the receipt sum the device has accumulated. It is accepted when it lies within 1
        /// of amountCalc, and the device's figure is returned. For example, calc 250.40 against
        /// device 250 passes and returns 250, while calc 252 against 250 throws.
        /// </summary>
        public decimal ValidateCheckSum(decimal amountCalc)
        {
            _Atol.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, Constants.LIBFPTR_DT_RECEIPT_STATE);
            ExecuteCommand((fp) => { return fp.queryData(); }, "queryData (ValidateCheckSum)");
            var kkmAmount = (decimal)_Atol.getParamDouble(Constants.LIBFPTR_PARAM_RECEIPT_SUM);
            if (Math.Abs(amountCalc - kkmAmount) > 1m)
            {
                Logger.Debug($"calc = {amountCalc}, kkm = {kkmAmount}");
                throw new Exception("Неверная сумма чека, повтор печати");
            }
            return kkmAmount;
        }

        /// <summary>
        /// Prints data as a centred QR code at scale 5. printBarcode is called directly, so its
        /// result is not mapped to an exception.
        /// </summary>
        public void PrintQrCode(string data)
        {
            _Atol.setParam(Constants.LIBFPTR_PARAM_BARCODE, data);
            _Atol.setParam(Constants.LIBFPTR_PARAM_BARCODE_TYPE, Constants.LIBFPTR_BT_QR);
            _Atol.setParam(Constants.LIBFPTR_PARAM_ALIGNMENT, Constants.LIBFPTR_ALIGNMENT_CENTER);
            _Atol.setParam(Constants.LIBFPTR_PARAM_SCALE, 5);
            _Atol.printBarcode();
        }

        /// <summary>
        /// Price and quantity are sent as doubles, and the tax type is always none. Parameter 1212
        /// gets 2 for excisable items and 1 otherwise. registration uses noRepeat, so a connection
        /// error while registering throws DeviceIsNotConnected without reconnecting.
        /// </summary>
        public void RegiesterCheckItem(string name, decimal price, decimal itemCount, bool IsExcisable = false)
        {
            _Atol.setParam(Constants.LIBFPTR_PARAM_COMMODITY_NAME, name);
            _Atol.setParam(Constants.LIBFPTR_PARAM_PRICE, (double)price);
            _Atol.setParam(Constants.LIBFPTR_PARAM_QUANTITY, (double)itemCount);
            _Atol.setParam(Constants.LIBFPTR_PARAM_TAX_TYPE, Constants.LIBFPTR_TAX_NO);
            if (IsExcisable)
            {
                _Atol.setParam(1212, 2);
            }
            else
            {
                _Atol.setParam(1212, 1);
            }
            ExecuteCommand((fp) => { return fp.registration(); }, "register item", true);
        }

        /// <summary>
        /// Sends one payment for each positive amount, cash first, then electronic. A zero or
        /// negative amount sends no payment. With cash 300 and cashless 0, only the cash payment is
        /// registered.
        /// </summary>
        public void WriteCheckTotals(decimal cashAmount, decimal cachlessAmount)
        {
            if (cashAmount > 0)
            {
                _Atol.setParam(Constants.LIBFPTR_PARAM_PAYMENT_TYPE, Constants.LIBFPTR_PT_CASH);
                _Atol.setParam(Constants.LIBFPTR_PARAM_PAYMENT_SUM, (double)cashAmount);
                ExecuteCommand((fp) => { return fp.payment(); }, "payment cash");
            }
            if(cachlessAmount > 0)
            {
                _Atol.setParam(Constants.LIBFPTR_PARAM_PAYMENT_TYPE, Constants.LIBFPTR_PT_ELECTRONICALLY);
                _Atol.setParam(Constants.LIBFPTR_PARAM_PAYMENT_SUM, (double)cachlessAmount);
                ExecuteCommand((fp) => { return fp.payment(); }, "payment cashless");
            }
        }

        /// <summary>
        /// Replaces the pictures in device memory with the given file and reads back the number the
        /// device assigned to it. That number goes into device setting 189 in the form ¶N,center¶;
        /// picture 3, for example, gives ¶3,center¶. Setting 190 is then cleared. The steps depend
        /// on their order, because the picture number exists only after uploadPictureMemory.
        /// </summary>
        public void LoadClicheImage(string clicheFullPath)
        {
            ExecuteCommand((fp) => { return fp.clearPictures(); }, "clearPictures");
            _Atol.setParam(Constants.LIBFPTR_PARAM_FILENAME, clicheFullPath);
            _Atol.setParam(65685, 100.0);
            ExecuteCommand((fp) => { return fp.uploadPictureMemory(); }, "uploadPictureMemory");
            var imageNumber = _Atol.getParamInt(Constants.LIBFPTR_PARAM_PICTURE_NUMBER);
            _Atol.setParam(Constants.LIBFPTR_PARAM_SETTING_ID, 189);
            _Atol.setParam(Constants.LIBFPTR_PARAM_SETTING_VALUE, $"¶{imageNumber},center¶");
            ExecuteCommand((fp) => { return fp.writeDeviceSetting(); }, "writeDeviceSetting");
            _Atol.setParam(Constants.LIBFPTR_PARAM_SETTING_ID, 190);
            _Atol.setParam(Constants.LIBFPTR_PARAM_SETTING_VALUE, "");
            ExecuteCommand((fp) => { return fp.writeDeviceSetting(); }, "writeDeviceSetting");
        }

        /// <summary>
        /// Runs a command with reconnect-and-repeat enabled.
        /// </summary>
        private void ExecuteCommand(Func<IFptr, int> cmd, string cmdName)
        {
            ExecuteCommand(cmd, cmdName, false);
        }

        /// <summary>
        /// A negative return means failure, and errorCode then selects the outcome. For the four
        /// connection codes, unless noRepeat is set, TryConnect rebuilds the connection and the
        /// command runs once more. Success returns at once; otherwise the new error code is
        /// classified in place of the first. TryConnect passes noRepeat itself, which keeps this
        /// from recursing.
        /// </summary>
        private void ExecuteCommand(Func<IFptr, int> cmd, string cmdName, bool noRepeat)
        {
            var result = cmd(_Atol);
            if(result < 0)
            {
                var errorCode = _Atol.errorCode();
                var connectionError = errorCode == Constants.LIBFPTR_ERROR_CONNECTION_DISABLED ||
                    errorCode == Constants.LIBFPTR_ERROR_NO_CONNECTION || 
                    errorCode == Constants.LIBFPTR_ERROR_PORT_NOT_AVAILABLE ||
                    errorCode == Constants.LIBFPTR_ERROR_PORT_BUSY;

                if (connectionError && !noRepeat)
                {
                    Logger.Debug("Connection error, try repeat command " + cmdName);
                    TryConnect();
                    if(cmd(_Atol) >= 0)
                    {
                        return;
                    }
                    errorCode = _Atol.errorCode();
                    connectionError = errorCode == Constants.LIBFPTR_ERROR_CONNECTION_DISABLED ||
                        errorCode == Constants.LIBFPTR_ERROR_NO_CONNECTION ||
                        errorCode == Constants.LIBFPTR_ERROR_PORT_NOT_AVAILABLE ||
                        errorCode == Constants.LIBFPTR_ERROR_PORT_BUSY;
                }
                if(connectionError)
                {
                    throw new DeviceIsNotConnected();
                }
                // The remaining known codes map to dedicated exceptions that callers catch by
                // type: CancelCheck catches 177, PrintReport catches 73 and WriteMarkingCodeNewFfd
                // catches 401. Any other code falls through to a generic exception that includes
                // the result, the code, its description and the command name.
                if(errorCode == 68)
                {
                    throw new ToLongSessionException();
                }
                if(errorCode == 44)
                {
                    throw new Exception("В ККМ закончилась бумага. Замените бумагу для продолжения печати");    
                }
                if(errorCode == 12)
                {
                    throw new InvalidModeException(cmdName);
                }
                if(errorCode == 67 || errorCode == 69 || errorCode == 82)
                {
                    throw new AnotherCheckOpenException(errorCode);
                }
                if(errorCode == 80)
                {
                    throw new ReturnInvaludSumException();
                }
                if(errorCode == 27)
                {
                    throw new InvalidCommandLengthException();
                }
                if(errorCode == 177)
                {
                    throw new CloseReceiptInterruptedException();
                }
                if(errorCode == 73)
                {
                    throw new SessionNotOpenException();
                }
                if (errorCode == 401)
                {
                    throw new MarkingCodeValidationInProcessException();
                }
                throw new Exception($"Ошибка {result} {errorCode}: {_Atol.errorDescription()} ({cmdName})");
            }
        }

        /// <summary>
        /// Reads the registration data with fnQueryData once and caches parameter 1037 as a string.
        /// </summary>
        private string GetRnKkm()
        {
            if (_RnKKm == null)
            {
                _Atol.setParam(Constants.LIBFPTR_PARAM_FN_DATA_TYPE, Constants.LIBFPTR_FNDT_REG_INFO);
                _Atol.fnQueryData();
                _RnKKm = _Atol.getParamString(1037);
            }
            return _RnKKm;
        }

        /// <summary>
        /// Uses the same lazy cache as GetRnKkm for the device serial, but queries with queryData
        /// instead of fnQueryData.
        /// </summary>
        private string GetKkmSerialNumber()
        {
            if (_KkmSerialNumber == null)
            {
                _Atol.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, Constants.LIBFPTR_DT_SERIAL_NUMBER);
                _Atol.queryData();
                _KkmSerialNumber = _Atol.getParamString(Constants.LIBFPTR_PARAM_SERIAL_NUMBER);
            }
            return _KkmSerialNumber;
        }

        /// <summary>
        /// Lazily caches the serial number reported for the FN info data type.
        /// </summary>
        private string GetFnSerialNumber()
        {
            if (_FnSerialNumber == null)
            {
                _Atol.setParam(Constants.LIBFPTR_PARAM_FN_DATA_TYPE, Constants.LIBFPTR_FNDT_FN_INFO);
                _Atol.fnQueryData();
                _FnSerialNumber = _Atol.getParamString(Constants.LIBFPTR_PARAM_SERIAL_NUMBER);
            }
            return _FnSerialNumber;
        }

        /// <summary>
        /// The cached identifiers are fetched first. Then two fnQueryData calls each overwrite the
        /// shared result parameters, so every getParam must follow its own query. The last-receipt
        /// query supplies FD, FP and the date-time, and the shift query supplies the receipt and
        /// shift numbers. Amount is left unset here.
        /// </summary>
        public CheckFiscalData CollectFiscalData()
        {
            var fdata = new CheckFiscalData
            {
                RnKkm = GetRnKkm(),
                ZN = GetKkmSerialNumber(),
                FN = GetFnSerialNumber()
            };
            _Atol.setParam(Constants.LIBFPTR_PARAM_FN_DATA_TYPE, Constants.LIBFPTR_FNDT_LAST_RECEIPT);
            _Atol.fnQueryData();
            fdata.FD = (int)_Atol.getParamInt(Constants.LIBFPTR_PARAM_DOCUMENT_NUMBER);
            fdata.FP = _Atol.getParamString(Constants.LIBFPTR_PARAM_FISCAL_SIGN);
            fdata.DateTime = _Atol.getParamDateTime(Constants.LIBFPTR_PARAM_DATE_TIME);
            _Atol.setParam(Constants.LIBFPTR_PARAM_FN_DATA_TYPE, Constants.LIBFPTR_FNDT_SHIFT);
            _Atol.fnQueryData();
            fdata.CheckNo = (int)_Atol.getParamInt(Constants.LIBFPTR_PARAM_RECEIPT_NUMBER);
            fdata.SessionNo = (int)_Atol.getParamInt(Constants.LIBFPTR_PARAM_SHIFT_NUMBER);
            return fdata;
        }

        public void OpenDrawer()
        {
            ExecuteCommand((fp) => { return fp.openDrawer(); }, "open drawer");
        }

        public void OpenNonFiscal()
        {
            _Atol.setParam(Constants.LIBFPTR_PARAM_RECEIPT_ELECTRONICALLY, false);
            ExecuteCommand((fp) => { return fp.beginNonfiscalDocument(); }, "begin doc");
        }

        public void CloseNonFiscal()
        {
            ExecuteCommand((fp) => { return fp.endNonfiscalDocument(); }, "end doc");
        }

        /// <summary>
        /// Measures the receipt line length in characters for the normal font. A reported 0 falls
        /// back to 36.
        /// </summary>
        public int GetCharLineLength()
        {
            _Atol.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, Constants.LIBFPTR_DT_FONT_INFO);
            _Atol.setParam(Constants.LIBFPTR_PARAM_FONT, FONT_NORMAL);
            _Atol.queryData();
            var len = (int)_Atol.getParamInt(Constants.LIBFPTR_PARAM_RECEIPT_LINE_LENGTH);
            if (len == 0)
            {
                len = 36;
            }
            return len; 
        }

        /// <summary>
        /// Alignment defaults to left for any value other than Center or Right. isLarge switches to
        /// the large font with double width and height. Text wraps at word boundaries.
        /// </summary>
        public void PrintString(string caption, KKmPrintStringAlign align, bool bold, bool isLarge = false)
        {
            _Atol.setParam(Constants.LIBFPTR_PARAM_TEXT, caption);
            switch(align)
            {
                case KKmPrintStringAlign.Center:
                    _Atol.setParam(Constants.LIBFPTR_PARAM_ALIGNMENT, Constants.LIBFPTR_ALIGNMENT_CENTER);
                    break;
                case KKmPrintStringAlign.Right:
                    _Atol.setParam(Constants.LIBFPTR_PARAM_ALIGNMENT, Constants.LIBFPTR_ALIGNMENT_RIGHT);
                    break;
                default:
                    _Atol.setParam(Constants.LIBFPTR_PARAM_ALIGNMENT, Constants.LIBFPTR_ALIGNMENT_LEFT);
                    break;
            }
            _Atol.setParam(Constants.LIBFPTR_PARAM_FONT, isLarge ? FONT_LARGE : FONT_NORMAL);
            _Atol.setParam(Constants.LIBFPTR_PARAM_FONT_DOUBLE_WIDTH, isLarge);
            _Atol.setParam(Constants.LIBFPTR_PARAM_FONT_DOUBLE_HEIGHT, isLarge);
            _Atol.setParam(Constants.LIBFPTR_PARAM_TEXT_WRAP, Constants.LIBFPTR_TW_WORDS);
            ExecuteCommand((fp) => { return fp.printText(); }, "print text");
        }

        /// <summary>
        /// Builds a correction receipt. Parameters 1177 to 1179 are packed into a TLV blob by
        /// utilFormTlv, and that blob is passed as parameter 1174 when the receipt is opened. A
        /// positive amount opens a sell correction, while zero or a negative amount opens a buy
        /// correction. The total uses the absolute value, so -500 records 500.
        /// </summary>
        public void PrintCheckCorrection(decimal amount, DateTime checkDate, string cashierName, bool isCash)
        {
            _Atol.setParam(Constants.LIBFPTR_PARAM_RECEIPT_ELECTRONICALLY, false);
            if(!String.IsNullOrEmpty(cashierName))
            {
                SetCachierName(cashierName);
            }
            _Atol.setParam(1177, "самостоятельная операция");
            // checkDate is sent as whole seconds since the Unix epoch, truncated by the int cast.
            // A value one day after the epoch gives 86400.
            _Atol.setParam(1178, (int)(checkDate - new DateTime(1970, 1, 1)).TotalSeconds);
            _Atol.setParam(1179, "1");
            ExecuteCommand((fp) => { return fp.utilFormTlv(); }, "utilFormTlv");
            byte[] byteArr = _Atol.getParamByteArray(Constants.LIBFPTR_PARAM_TAG_VALUE);
            if(amount > 0)
            {
                _Atol.setParam(Constants.LIBFPTR_PARAM_RECEIPT_TYPE, Constants.LIBFPTR_RT_SELL_CORRECTION);
            }
            else
            {
                _Atol.setParam(Constants.LIBFPTR_PARAM_RECEIPT_TYPE, Constants.LIBFPTR_RT_BUY_CORRECTION);
            }
            _Atol.setParam(1173, 0);
            _Atol.setParam(1174, byteArr);
            ExecuteCommand((fp) => { return fp.openReceipt(); }, "openReceipt");
            _Atol.setParam(Constants.LIBFPTR_PARAM_SUM, Math.Abs((double)amount));
            ExecuteCommand((fp) => { return fp.receiptTotal(); }, "receiptTotal");
            _Atol.setParam(Constants.LIBFPTR_PARAM_TAX_TYPE, Constants.LIBFPTR_TAX_NO);
            _Atol.setParam(Constants.LIBFPTR_PARAM_TAX_SUM, 0);
            ExecuteCommand((fp) => { return fp.receiptTax(); }, "receiptTax");
            _Atol.setParam(Constants.LIBFPTR_PARAM_PAYMENT_TYPE, isCash ? Constants.LIBFPTR_PT_CASH : Constants.LIBFPTR_PT_ELECTRONICALLY);
            ExecuteCommand((fp) => { return fp.closeReceipt(); }, "closeReceipt");
        }

        /// <summary>
        /// Three queries read the firmware version, the configuration version and the number in
        /// parameter 1209 of the registration data. WriteMarkingCode compares that number with 120
        /// to choose its path.
        /// </summary>
        public KkmInfo DeviceInfo()
        {
            _Atol.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, Constants.LIBFPTR_DT_UNIT_VERSION);
            _Atol.setParam(Constants.LIBFPTR_PARAM_UNIT_TYPE, Constants.LIBFPTR_UT_FIRMWARE);
            _Atol.queryData();
            var firmwareVersion = _Atol.getParamString(Constants.LIBFPTR_PARAM_UNIT_VERSION);

            _Atol.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, Constants.LIBFPTR_DT_UNIT_VERSION);
            _Atol.setParam(Constants.LIBFPTR_PARAM_UNIT_TYPE, Constants.LIBFPTR_UT_CONFIGURATION);
            _Atol.queryData();
            var configurationVersion = _Atol.getParamString(Constants.LIBFPTR_PARAM_UNIT_VERSION);

            _Atol.setParam(Constants.LIBFPTR_PARAM_FN_DATA_TYPE, Constants.LIBFPTR_FNDT_REG_INFO);
            _Atol.fnQueryData();
            var ffdVersion = _Atol.getParamInt(1209);

            Logger.Debug($"Firmware {firmwareVersion}, FFD {ffdVersion}, configuration {configurationVersion}");
            
            return new KkmInfo { 
                FirmwareVersion = firmwareVersion, 
                ConfigurationVersion = configurationVersion, 
                FfdVersion = ffdVersion,
                AtolVersion = _Atol.version()
            };
        }

        /// <summary>
        /// A code without the separator character is repaired only for two lengths. A 30-character
        /// code gets it after the first 24 characters (24, separator, 6), and a 37-character code
        /// gets it after the first 31. Any other length is logged and sent unchanged. A null
        /// MarkingCode throws at IndexOf.
        /// </summary>
        public void WriteMarkingCode(OrderItem item, KkmInfo kkmInfo)
        {
            var dataMatrix = item.MarkingCode;
            if(dataMatrix.IndexOf(Escape) < 0)  // нет кода безопасности
            {
                // такое может быть, - код в таком формате можно увидеть на упаковке
                if(dataMatrix.Length == 30)
                {
                    dataMatrix = dataMatrix.Substring(0, 24) + Escape + dataMatrix.Substring(24);
                }
                else if (dataMatrix.Length == 37)
                {
                    dataMatrix = dataMatrix.Substring(0, 31) + Escape + dataMatrix.Substring(31);
                }
                else
                {
                    Logger.Debug("Invalid marking code: " + dataMatrix);
                }
            }
            // An FfdVersion of 120 or above uses the validation commands; anything lower uses the
            // byte-parameter path.
            if(kkmInfo.FfdVersion >= 120)
            {
                WriteMarkingCodeNewFfd(item, dataMatrix);
            }
            else
            {
                WriteMarkingCodeOldFfd(dataMatrix);
            }
        }

        /// <summary>
        /// Starts validation with initial status 2. If the device reports a validation still in
        /// progress, it cancels and restarts once; a second in-progress error propagates. It then
        /// polls the status, reads the resulting status from parameter 65886 and accepts the code.
        /// Finally it sets the mark, the initial status and the resulting status as parameters.
        /// </summary>
        private void WriteMarkingCodeNewFfd(OrderItem item, string mark)
        {
            var status = 2u;
            try
            {
                BeginMarkinCodeValidation(item, mark, status);
            }
            catch(MarkingCodeValidationInProcessException)
            {
                // отмена действия, в случае, если ККМ выдала код ошибки, связанный с таймаутом валидации штрихкода
                // нужно отменить действие и начать сначала
                 ExecuteCommand((fp) => { return fp.cancelMarkingCodeValidation(); }, "cancelMarkingCodeValidation");
                 BeginMarkinCodeValidation(item, mark, status);
            }

            bool isComplete = false;
            for (var i = 0; i < 100; i++) //ждем окончания валидации, продолжительность не гарантирована.
            {
                ExecuteCommand((fp) => { return fp.getMarkingCodeValidationStatus(); }, "getMarkingCodeValidationStatus");
                isComplete = _Atol.getParamBool(65850);
                if (isComplete)
                {
                    break;
                }
                System.Threading.Thread.Sleep(100);
            }
            // 100 polls without completion take roughly ten seconds of sleeping before this
            // throws.
            if(!isComplete)
            {
                throw new Exception("Таймаут ожидания данных из Честного знака");
            }
            
            var newStatus = _Atol.getParamInt(65886);
            Logger.Debug($"{mark}: {newStatus}");
            ExecuteCommand((fp) => { return fp.acceptMarkingCode(); }, "acceptMarkingCode");
            _Atol.setParam(65760, mark);
            _Atol.setParam(65852, 0);
            _Atol.setParam(65846, status);
            _Atol.setParam(65886, newStatus);
        }

        /// <summary>
        /// Keeps every even-indexed byte of the UTF-16 little-endian encoding, which is the low
        /// byte of each character, giving one byte per character. For example, "01" encodes as 30
        /// 00 31 00 and becomes 30 31. Characters above U+00FF lose their high byte.
        /// </summary>
        private void WriteMarkingCodeOldFfd(string mark)
        {
            //это не иделаьно, но Atol тоже не иделаен - блобавить маркировку в позицию "старым" методом драйвер не дает.
            var bytes = System.Text.Encoding.Unicode.GetBytes(mark);
            var newBytes = new byte[bytes.Length/2];
            for(int i=0; i<bytes.Length/2; i++)
            {
                newBytes[i] = bytes[i * 2];
            }
            Logger.Debug($"Marking code {mark} {newBytes.Length}");
            _Atol.setParam(65760, newBytes);
            _Atol.setParam(65826, 0);
        }

        /// <summary>
        /// Loads the mark and the quantity. The unit parameter is 0 only when Count is exactly 1,
        /// and any other count, 2 or 0.5 alike, uses 11. Parameter 65826 is 0x100 here but 0 in the
        /// old path.
        /// </summary>
        private void BeginMarkinCodeValidation(OrderItem item, string mark, uint status)
        {
            _Atol.setParam(65826, 0x100); // автоматом выяснять маркирку
            _Atol.setParam(65760, mark);
            _Atol.setParam(65846, status);
            _Atol.setParam(Constants.LIBFPTR_PARAM_QUANTITY, (double)item.Count);
            if(item.Count == 1)
            {
                _Atol.setParam(65851, 0);    // шт
            }
            else
            {
                _Atol.setParam(65851, 11);   // кг
            }
            _Atol.setParam(65845, true);
            _Atol.setParam(65852, 0);
            ExecuteCommand((fp) => { return fp.beginMarkingCodeValidation(); }, "beginMarkingCodeValidation");
        }


        /// <summary>
        /// Passes cut type 0 and calls cut directly, without ExecuteCommand's error mapping.
        /// </summary>
        public void CutCheck()
        {
            _Atol.setParam(Constants.LIBFPTR_PARAM_CUT_TYPE, 0);
            _Atol.cut();
        }

        /// <summary>
        /// Returns the shift number from the status query, narrowed to int.
        /// </summary>
        public int GetSessionNumber()
        {
            _Atol.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, Constants.LIBFPTR_DT_STATUS);
            _Atol.queryData();
            var sessionNumber = _Atol.getParamInt(Constants.LIBFPTR_PARAM_SHIFT_NUMBER);
            return (int)sessionNumber;
        }

        /// <summary>
        /// The report type is close-shift when closeSession is true and an X report otherwise. A
        /// closed shift (error 73) is shown to the user and logged instead of thrown; any other
        /// error propagates.
        /// </summary>
        public void PrintReport(bool closeSession, bool isElectronically)
        {
            _Atol.setParam(Constants.LIBFPTR_PARAM_REPORT_ELECTRONICALLY, isElectronically);
            _Atol.setParam(Constants.LIBFPTR_PARAM_REPORT_TYPE, closeSession ? Constants.LIBFPTR_RT_CLOSE_SHIFT : Constants.LIBFPTR_RT_X);
            try
            {
                ExecuteCommand((fp) => { return fp.report(); }, "report");
                ExecuteCommand((fp) => { return fp.checkDocumentClosed(); }, "checkDocumentClosed");
            }
            catch(SessionNotOpenException)
            {
                UIHelper.Instance.Notify("Смена закрыта, снятие отчёта невозможно");
                Logger.Debug("Shift is closed");
            }
        }

        /// <summary>
        /// Prints the stored document with number fd. Every failure, connection errors included, is
        /// logged and returned as false.
        /// </summary>
        public bool RepeatCheckByNumber(int fd)
        {
            _Atol.setParam(Constants.LIBFPTR_PARAM_REPORT_TYPE, Constants.LIBFPTR_RT_FN_DOC_BY_NUMBER);
            _Atol.setParam(Constants.LIBFPTR_PARAM_DOCUMENT_NUMBER, fd);
            try
            {
                ExecuteCommand((fp) => { return fp.report(); }, "report");
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка печати чека: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The control character expected inside marking codes; WriteMarkingCode inserts it when it
        /// is missing.
        /// </summary>
        private static readonly char Escape = '\u001D';
    }
}
