// Stand-in for the ATOL Driver 10 (Atol.Drivers10.Fptr: IFptr and Fptr), written from the agent's calls.
// It is a register kept in memory: it keeps the parameters it is given, numbers documents, receipts and
// shifts, answers the queries from its own state and appends everything it prints to a tape file,
// KKM_TAPE or tape.txt beside the program. The state is one per process, like one device on one port.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Atol.Drivers10.Fptr
{
    public interface IFptr
    {
        void setSingleSetting(string key, string value);
        int applySingleSettings();
        int open();
        int close();
        bool isOpened();
        void destroy();
        string version();
        int errorCode();
        string errorDescription();

        void setParam(int paramId, string value);
        void setParam(int paramId, bool value);
        void setParam(int paramId, int value);
        void setParam(int paramId, uint value);
        void setParam(int paramId, double value);
        void setParam(int paramId, byte[] value);
        uint getParamInt(int paramId);
        double getParamDouble(int paramId);
        bool getParamBool(int paramId);
        string getParamString(int paramId);
        DateTime getParamDateTime(int paramId);
        byte[] getParamByteArray(int paramId);

        int queryData();
        int fnQueryData();
        int operatorLogin();
        int openReceipt();
        int cancelReceipt();
        int registration();
        int receiptTotal();
        int receiptTax();
        int payment();
        int closeReceipt();
        int checkDocumentClosed();
        int beginNonfiscalDocument();
        int endNonfiscalDocument();
        int printText();
        int printBarcode();
        int cut();
        int openDrawer();
        int report();
        int utilFormTlv();
        int clearPictures();
        int uploadPictureMemory();
        int writeDeviceSetting();
        int beginMarkingCodeValidation();
        int cancelMarkingCodeValidation();
        int getMarkingCodeValidationStatus();
        int acceptMarkingCode();
    }

    public class Fptr : IFptr
    {
        /// <summary>
        /// These identity numbers are fixed here, while the ATOL driver reads them from the
        /// connected register and its fiscal storage.
        /// </summary>
        private const string SerialNumber = "00106107000001";
        private const string FnSerialNumber = "9999078902001234";
        private const string RegistrationNumber = "0000000001012345";

        private class Document
        {
            public int Number;
            public int ReceiptType;
            public decimal Sum;
            public string FiscalSign;
            public DateTime Time;
            public List<string> Lines = new List<string>();
        }

        /// <summary>
        /// The device's state, shared by every Fptr of the process.
        /// </summary>
        private class Device
        {
            public int DocumentNumber;
            public int ShiftNumber = 1;
            public bool ShiftOpen = true;
            public int ReceiptNumber;
            public int ReceiptType;
            public bool NonFiscalOpen;
            public decimal ReceiptSum;
            public decimal? ReceiptTotal;
            public decimal ShiftSales;
            public decimal ShiftReturns;
            public string Operator;
            public Document Current;
            public readonly List<Document> Documents = new List<Document>();
        }

        private static readonly Device _Device = new Device();
        private static readonly object _Lock = new object();
        private static readonly Random _Random = new Random();

        /// <summary>
        /// Settings are stored but never read in this stub, so model, port and address have no
        /// effect; the ATOL driver connects to the device with them.
        /// </summary>
        private readonly Dictionary<string, string> _Settings = new Dictionary<string, string>();
        private readonly Dictionary<int, object> _Input = new Dictionary<int, object>();
        private readonly Dictionary<int, object> _Output = new Dictionary<int, object>();
        private bool _Opened;
        private int _ErrorCode;
        private string _ErrorDescription = "Ошибок нет";

        public static string TapePath => Environment.GetEnvironmentVariable("KKM_TAPE")
            ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tape.txt");

        public void setSingleSetting(string key, string value) => _Settings[key] = value;
        public int applySingleSettings() => Ok();
        /// <summary>
        /// open always succeeds here without any device, unlike the ATOL driver, which returns a
        /// connection error when no register answers.
        /// </summary>
        public int open() { _Opened = true; return Ok(); }
        public int close() { _Opened = false; return Ok(); }
        public bool isOpened() => _Opened;
        public void destroy() => _Opened = false;
        /// <summary>
        /// This stub returns a fixed version string; the ATOL driver reports its own library
        /// version.
        /// </summary>
        public string version() => "10.0.0 (stand-in)";
        public int errorCode() => _ErrorCode;
        public string errorDescription() => _ErrorDescription;

        public void setParam(int paramId, string value) => _Input[paramId] = value;
        public void setParam(int paramId, bool value) => _Input[paramId] = value;
        public void setParam(int paramId, int value) => _Input[paramId] = value;
        public void setParam(int paramId, uint value) => _Input[paramId] = value;
        public void setParam(int paramId, double value) => _Input[paramId] = value;
        public void setParam(int paramId, byte[] value) => _Input[paramId] = value;

        public uint getParamInt(int paramId) => Convert.ToUInt32(Out(paramId) ?? 0u);
        public double getParamDouble(int paramId) => Convert.ToDouble(Out(paramId) ?? 0.0);
        public bool getParamBool(int paramId) => Convert.ToBoolean(Out(paramId) ?? false);
        public string getParamString(int paramId) => Convert.ToString(Out(paramId) ?? "", CultureInfo.InvariantCulture);
        public DateTime getParamDateTime(int paramId) => (DateTime)(Out(paramId) ?? DateTime.MinValue);
        public byte[] getParamByteArray(int paramId) => (byte[])Out(paramId);

        private object Out(int paramId)
        {
            object value;
            return _Output.TryGetValue(paramId, out value) ? value : null;
        }

        private T In<T>(int paramId, T fallback = default(T))
        {
            object value;
            return _Input.TryGetValue(paramId, out value) ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture) : fallback;
        }

        public int queryData()
        {
            return Run(d =>
            {
                // This stub answers only these five data types. Any other type returns success
                // with no outputs set, so getParam* gives 0, false, an empty string or null; the
                // ATOL driver answers many more types.
                switch (In<int>(Constants.LIBFPTR_PARAM_DATA_TYPE))
                {
                    case Constants.LIBFPTR_DT_STATUS:
                        _Output[Constants.LIBFPTR_PARAM_RECEIPT_TYPE] = (uint)d.ReceiptType;
                        _Output[Constants.LIBFPTR_PARAM_SHIFT_NUMBER] = (uint)d.ShiftNumber;
                        break;
                    case Constants.LIBFPTR_DT_RECEIPT_STATE:
                        _Output[Constants.LIBFPTR_PARAM_RECEIPT_TYPE] = (uint)d.ReceiptType;
                        _Output[Constants.LIBFPTR_PARAM_RECEIPT_SUM] = (double)d.ReceiptSum;
                        break;
                    case Constants.LIBFPTR_DT_SERIAL_NUMBER:
                        _Output[Constants.LIBFPTR_PARAM_SERIAL_NUMBER] = SerialNumber;
                        break;
                    case Constants.LIBFPTR_DT_UNIT_VERSION:
                        _Output[Constants.LIBFPTR_PARAM_UNIT_VERSION] =
                            In<int>(Constants.LIBFPTR_PARAM_UNIT_TYPE) == Constants.LIBFPTR_UT_FIRMWARE ? "5.8.100" : "1.0.0";
                        break;
                    case Constants.LIBFPTR_DT_FONT_INFO:
                        _Output[Constants.LIBFPTR_PARAM_RECEIPT_LINE_LENGTH] = 48u;
                        break;
                }
                return 0;
            });
        }

        public int fnQueryData()
        {
            return Run(d =>
            {
                var last = d.Documents.LastOrDefault(x => x.ReceiptType != Constants.LIBFPTR_RT_CLOSED);
                switch (In<int>(Constants.LIBFPTR_PARAM_FN_DATA_TYPE))
                {
                    case Constants.LIBFPTR_FNDT_REG_INFO:
                        _Output[1037] = RegistrationNumber;
                        _Output[1209] = 120u;
                        break;
                    case Constants.LIBFPTR_FNDT_FN_INFO:
                        _Output[Constants.LIBFPTR_PARAM_SERIAL_NUMBER] = FnSerialNumber;
                        break;
                    case Constants.LIBFPTR_FNDT_LAST_RECEIPT:
                        _Output[Constants.LIBFPTR_PARAM_DOCUMENT_NUMBER] = (uint)(last?.Number ?? 0);
                        _Output[Constants.LIBFPTR_PARAM_FISCAL_SIGN] = last?.FiscalSign ?? "";
                        _Output[Constants.LIBFPTR_PARAM_DATE_TIME] = last?.Time ?? DateTime.MinValue;
                        _Output[Constants.LIBFPTR_PARAM_RECEIPT_SUM] = (double)(last?.Sum ?? 0);
                        break;
                    case Constants.LIBFPTR_FNDT_SHIFT:
                        _Output[Constants.LIBFPTR_PARAM_RECEIPT_NUMBER] = (uint)d.ReceiptNumber;
                        _Output[Constants.LIBFPTR_PARAM_SHIFT_NUMBER] = (uint)d.ShiftNumber;
                        break;
                }
                return 0;
            });
        }

        public int operatorLogin()
        {
            return Run(d =>
            {
                d.Operator = In<string>(1021);
                return 0;
            });
        }

        public int openReceipt()
        {
            return Run(d =>
            {
                if (d.ReceiptType != Constants.LIBFPTR_RT_CLOSED || d.NonFiscalOpen)
                    return Error(82, "Чек уже открыт");
                if (!d.ShiftOpen)
                {
                    d.ShiftOpen = true;
                    d.ShiftNumber++;
                    d.ReceiptNumber = 0;
                    d.ShiftSales = d.ShiftReturns = 0;
                    Print(d, null, "ОТКРЫТИЕ СМЕНЫ " + d.ShiftNumber);
                }
                d.ReceiptType = In(Constants.LIBFPTR_PARAM_RECEIPT_TYPE, Constants.LIBFPTR_RT_SELL);
                d.ReceiptSum = 0;
                d.ReceiptTotal = null;
                d.Current = new Document { ReceiptType = d.ReceiptType };
                Print(d, d.Current, ReceiptTitle(d.ReceiptType));
                if (!string.IsNullOrEmpty(d.Operator))
                    Print(d, d.Current, "Кассир: " + d.Operator);
                if (In<bool>(Constants.LIBFPTR_PARAM_RECEIPT_ELECTRONICALLY))
                    Print(d, d.Current, "Эл. адрес покупателя: " + In<string>(1008));
                if (_Input.ContainsKey(1174))
                    Print(d, d.Current, "Основание коррекции: " + ReadTlvText((byte[])_Input[1174], 1177));
                return 0;
            });
        }

        private static string ReceiptTitle(int receiptType)
        {
            switch (receiptType)
            {
                case Constants.LIBFPTR_RT_SELL: return "КАССОВЫЙ ЧЕК ПРИХОД";
                case Constants.LIBFPTR_RT_SELL_RETURN: return "КАССОВЫЙ ЧЕК ВОЗВРАТ ПРИХОДА";
                case Constants.LIBFPTR_RT_SELL_CORRECTION: return "ЧЕК КОРРЕКЦИИ ПРИХОДА";
                case Constants.LIBFPTR_RT_BUY_CORRECTION: return "ЧЕК КОРРЕКЦИИ РАСХОДА";
                default: return "ЧЕК " + receiptType;
            }
        }

        public int cancelReceipt()
        {
            return Run(d =>
            {
                if (d.ReceiptType == Constants.LIBFPTR_RT_CLOSED)
                    return 0;
                Print(d, null, "ЧЕК АННУЛИРОВАН");
                d.ReceiptType = Constants.LIBFPTR_RT_CLOSED;
                d.Current = null;
                return 0;
            });
        }

        public int registration()
        {
            return Run(d =>
            {
                if (d.ReceiptType == Constants.LIBFPTR_RT_CLOSED)
                    return Error(12, "Неверный режим");
                var price = (decimal)In<double>(Constants.LIBFPTR_PARAM_PRICE);
                var quantity = (decimal)In<double>(Constants.LIBFPTR_PARAM_QUANTITY);
                var sum = Math.Round(price * quantity, 2, MidpointRounding.AwayFromZero);
                d.ReceiptSum += sum;
                Print(d, d.Current, In<string>(Constants.LIBFPTR_PARAM_COMMODITY_NAME));
                Print(d, d.Current, string.Format(CultureInfo.InvariantCulture, "  {0:0.###} x {1:0.00} = {2:0.00}", quantity, price, sum));
                if (_Input.ContainsKey(65760))
                    Print(d, d.Current, "  [М] маркировка передана");
                return 0;
            });
        }

        public int receiptTotal()
        {
            return Run(d =>
            {
                d.ReceiptTotal = (decimal)In<double>(Constants.LIBFPTR_PARAM_SUM);
                return 0;
            });
        }

        /// <summary>
        /// receiptTax does nothing in this stub, whereas the ATOL driver registers the tax on the
        /// open receipt.
        /// </summary>
        public int receiptTax() => Run(d => 0);

        public int payment()
        {
            return Run(d =>
            {
                if (d.ReceiptType == Constants.LIBFPTR_RT_CLOSED)
                    return Error(12, "Неверный режим");
                var sum = (decimal)In<double>(Constants.LIBFPTR_PARAM_PAYMENT_SUM);
                var cash = In<int>(Constants.LIBFPTR_PARAM_PAYMENT_TYPE) == Constants.LIBFPTR_PT_CASH;
                Print(d, d.Current, string.Format(CultureInfo.InvariantCulture, "{0} ={1:0.00}", cash ? "НАЛИЧНЫМИ" : "ЭЛЕКТРОННЫМИ", sum));
                return 0;
            });
        }

        public int closeReceipt()
        {
            return Run(d =>
            {
                if (d.ReceiptType == Constants.LIBFPTR_RT_CLOSED)
                    return Error(12, "Неверный режим");
                var doc = d.Current;
                if (_Input.ContainsKey(Constants.LIBFPTR_PARAM_PAYMENT_TYPE))
                    Print(d, doc, string.Format(CultureInfo.InvariantCulture, "{0} ={1:0.00}",
                        In<int>(Constants.LIBFPTR_PARAM_PAYMENT_TYPE) == Constants.LIBFPTR_PT_CASH ? "НАЛИЧНЫМИ" : "ЭЛЕКТРОННЫМИ", d.ReceiptTotal ?? d.ReceiptSum));
                doc.Sum = d.ReceiptTotal ?? d.ReceiptSum;
                doc.Number = ++d.DocumentNumber;
                // The fiscal sign is a random number in this stub, not one produced by a fiscal
                // storage as on a real register.
                doc.FiscalSign = _Random.Next(100000000, 999999999).ToString() + _Random.Next(0, 9);
                doc.Time = DateTime.Now;
                d.ReceiptNumber++;
                if (d.ReceiptType == Constants.LIBFPTR_RT_SELL_RETURN)
                    d.ShiftReturns += doc.Sum;
                else
                    d.ShiftSales += doc.Sum;
                Print(d, doc, string.Format(CultureInfo.InvariantCulture, "ИТОГ ={0:0.00}", doc.Sum));
                Print(d, doc, string.Format("Смена {0} Чек {1} {2:dd.MM.yyyy HH:mm}", d.ShiftNumber, d.ReceiptNumber, doc.Time));
                Print(d, doc, string.Format("РН ККТ {0} ЗН ККТ {1} ФН {2}", RegistrationNumber, SerialNumber, FnSerialNumber));
                Print(d, doc, string.Format("ФД {0} ФП {1}", doc.Number, doc.FiscalSign));
                d.Documents.Add(doc);
                d.Current = null;
                d.ReceiptType = Constants.LIBFPTR_RT_CLOSED;
                return 0;
            });
        }

        public int checkDocumentClosed()
        {
            return Run(d =>
            {
                _Output[Constants.LIBFPTR_PARAM_DOCUMENT_CLOSED] = d.ReceiptType == Constants.LIBFPTR_RT_CLOSED && !d.NonFiscalOpen;
                return 0;
            });
        }

        public int beginNonfiscalDocument()
        {
            return Run(d =>
            {
                if (d.ReceiptType != Constants.LIBFPTR_RT_CLOSED)
                    return Error(82, "Чек уже открыт");
                d.NonFiscalOpen = true;
                Print(d, null, "НЕФИСКАЛЬНЫЙ ДОКУМЕНТ");
                return 0;
            });
        }

        public int endNonfiscalDocument()
        {
            return Run(d =>
            {
                d.NonFiscalOpen = false;
                Print(d, null, "КОНЕЦ НЕФИСКАЛЬНОГО ДОКУМЕНТА");
                return 0;
            });
        }

        public int printText()
        {
            return Run(d =>
            {
                var text = In<string>(Constants.LIBFPTR_PARAM_TEXT) ?? "";
                var large = In<int>(Constants.LIBFPTR_PARAM_FONT) == 2;
                foreach (var line in text.Split('\n'))
                    Print(d, d.Current, Align(large ? line.ToUpperInvariant() : line, In<int>(Constants.LIBFPTR_PARAM_ALIGNMENT)));
                return 0;
            });
        }

        private static string Align(string text, int alignment)
        {
            const int width = 48;
            if (text.Length >= width || alignment == Constants.LIBFPTR_ALIGNMENT_LEFT)
                return text;
            var pad = width - text.Length;
            return new string(' ', alignment == Constants.LIBFPTR_ALIGNMENT_CENTER ? pad / 2 : pad) + text;
        }

        public int printBarcode()
        {
            return Run(d =>
            {
                var type = In<int>(Constants.LIBFPTR_PARAM_BARCODE_TYPE) == Constants.LIBFPTR_BT_QR ? "QR" : "ШК";
                Print(d, d.Current, "[" + type + ": " + In<string>(Constants.LIBFPTR_PARAM_BARCODE) + "]");
                return 0;
            });
        }

        /// <summary>
        /// cut and openDrawer only write a line to the tape file here; the ATOL driver cuts the
        /// paper and opens the cash drawer.
        /// </summary>
        public int cut() => Run(d => { Print(d, null, "---------------- отрезка ----------------"); return 0; });

        public int openDrawer() => Run(d => { Print(d, null, "[ДЕНЕЖНЫЙ ЯЩИК ОТКРЫТ]"); return 0; });

        public int report()
        {
            return Run(d =>
            {
                var electronically = In<bool>(Constants.LIBFPTR_PARAM_REPORT_ELECTRONICALLY);
                switch (In<int>(Constants.LIBFPTR_PARAM_REPORT_TYPE))
                {
                    case Constants.LIBFPTR_RT_X:
                        PrintShiftTotals(d, "ОТЧЁТ БЕЗ ГАШЕНИЯ (X)");
                        return 0;
                    case Constants.LIBFPTR_RT_CLOSE_SHIFT:
                        if (!d.ShiftOpen)
                            return Error(73, "Смена не открыта");
                        PrintShiftTotals(d, "ОТЧЁТ О ЗАКРЫТИИ СМЕНЫ (Z)" + (electronically ? " (в электронном виде)" : ""));
                        d.DocumentNumber++;
                        d.ShiftOpen = false;
                        Print(d, null, "СМЕНА " + d.ShiftNumber + " ЗАКРЫТА, ФД " + d.DocumentNumber);
                        return 0;
                    case Constants.LIBFPTR_RT_FN_DOC_BY_NUMBER:
                        var number = In<int>(Constants.LIBFPTR_PARAM_DOCUMENT_NUMBER);
                        var doc = d.Documents.FirstOrDefault(x => x.Number == number);
                        if (doc == null)
                            return Error(1000, "Документ " + number + " не найден в ФН");
                        Print(d, null, "КОПИЯ ДОКУМЕНТА ФД " + number);
                        foreach (var line in doc.Lines)
                            Print(d, null, line);
                        return 0;
                    default:
                        return Error(12, "Неверный режим");
                }
            });
        }

        private static void PrintShiftTotals(Device d, string title)
        {
            Print(d, null, title);
            Print(d, null, "Смена " + d.ShiftNumber + ", чеков " + d.ReceiptNumber);
            Print(d, null, string.Format(CultureInfo.InvariantCulture, "Приход ={0:0.00}", d.ShiftSales));
            Print(d, null, string.Format(CultureInfo.InvariantCulture, "Возврат прихода ={0:0.00}", d.ShiftReturns));
        }

        public int utilFormTlv()
        {
            return Run(d =>
            {
                var tlv = new List<byte>();
                foreach (var tag in new[] { 1177, 1178, 1179 }.Where(_Input.ContainsKey))
                {
                    var value = _Input[tag] is int ? BitConverter.GetBytes((int)_Input[tag]) : Encoding.UTF8.GetBytes(In<string>(tag));
                    tlv.AddRange(BitConverter.GetBytes((ushort)tag));
                    tlv.AddRange(BitConverter.GetBytes((ushort)value.Length));
                    tlv.AddRange(value);
                }
                _Output[Constants.LIBFPTR_PARAM_TAG_VALUE] = tlv.ToArray();
                return 0;
            });
        }

        private static string ReadTlvText(byte[] tlv, int tag)
        {
            for (var i = 0; i + 4 <= tlv.Length; i += 4 + BitConverter.ToUInt16(tlv, i + 2))
                if (BitConverter.ToUInt16(tlv, i) == tag)
                    return Encoding.UTF8.GetString(tlv, i + 4, BitConverter.ToUInt16(tlv, i + 2));
            return "";
        }

        /// <summary>
        /// Pictures and device settings are accepted and discarded in this stub, and the uploaded
        /// picture number is always 1, unlike the ATOL driver, which stores them on the device.
        /// </summary>
        public int clearPictures() => Run(d => 0);
        public int uploadPictureMemory() => Run(d => { _Output[Constants.LIBFPTR_PARAM_PICTURE_NUMBER] = 1u; return 0; });
        public int writeDeviceSetting() => Run(d => 0);
        /// <summary>
        /// Marking-code validation calls succeed without checking any code, and the status query
        /// returns the same fixed answers every time; the ATOL driver validates the code with the
        /// fiscal storage.
        /// </summary>
        public int beginMarkingCodeValidation() => Run(d => 0);
        public int cancelMarkingCodeValidation() => Run(d => 0);

        public int getMarkingCodeValidationStatus()
        {
            return Run(d =>
            {
                _Output[65850] = true;
                _Output[65886] = 15u;
                return 0;
            });
        }

        public int acceptMarkingCode() => Run(d => 0);

        /// <summary>
        /// Runs one command on the device. The input parameters are used up by the command, as the
        /// driver does; a closed port answers the connection error.
        /// </summary>
        private int Run(Func<Device, int> command)
        {
            lock (_Lock)
            {
                try
                {
                    if (!_Opened)
                        return Error(Constants.LIBFPTR_ERROR_CONNECTION_DISABLED, "Соединение не установлено");
                    _ErrorCode = 0;
                    _ErrorDescription = "Ошибок нет";
                    return command(_Device);
                }
                finally
                {
                    _Input.Clear();
                }
            }
        }

        private int Ok()
        {
            _ErrorCode = 0;
            _ErrorDescription = "Ошибок нет";
            return 0;
        }

        private int Error(int code, string description)
        {
            _ErrorCode = code;
            _ErrorDescription = description;
            return -1;
        }

        private static void Print(Device d, Document doc, string line)
        {
            doc?.Lines.Add(line);
            // Printed lines go to a text file instead of paper.
            File.AppendAllText(TapePath, line + Environment.NewLine, Encoding.UTF8);
        }
    }
}
