/*
 * Drives a fiscal register through the Atol driver. It connects over USB or TCP/IP, registers sale
 * and return receipts with the discount spread over items and with marking codes, prints
 * plain-text receipts and service slips, runs X/Z and document reports, and prints correction
 * receipts. All work goes through one driver instance: values set with setParam are read by the
 * next command, so each block of setParam calls must stay directly before its command. Most
 * commands pass through ExecuteCommand, which turns negative results into typed exceptions and
 * reconnects once on connection errors. A fiscal sale runs OpenCheck, then RegisterCheckItems,
 * then CloseCheck, then FiscalOrderPrinted, which reads the fiscal data back and raises
 * CheckPrintComplete.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Atol.Drivers10.Fptr;
using BarcodeLib;
using KKMAgent.Properties;
using KKMCommon;
using KKMCommon.Messages;

namespace KKMAgent.Logic
{
    /// <summary>
    /// Holds one opened device for the object's lifetime. The constructor throws if the device
    /// cannot be reached, and Dispose closes the driver and destroys it.
    /// </summary>
    public class KKMDevice : IDisposable
    {
        /// <summary>
        /// Driver instance shared by every method. Its pending parameters are consumed by whichever
        /// command runs next, so interleaving other calls between a setParam block and its command
        /// would send the wrong parameters.
        /// </summary>
        readonly IFptr _Atol;
        /// <summary>
        /// Raised synchronously after a fiscal sale or return has closed, carrying the task and the
        /// fiscal data read back from the device.
        /// </summary>
        public event EventHandler<PrintArgs> CheckPrintComplete;
        readonly Random _Rnd = new Random();

        /// <summary>
        /// The steps are ordered. The port must be open before the text printer, DeviceInfo or the
        /// status query can talk to the device. KkmInfo must be read before any marking code is
        /// written.
        /// </summary>
        public KKMDevice()
        {
            _Atol = new Fptr();
            try
            {
                // Throws when the device cannot be opened, which sends control to the catch below.
                FindPort();
                // The text printer gets this class's command runner, receipt canceller and cutter
                // as callbacks, so its commands get the same error mapping and reconnect
                // behaviour.
                TextPrinter = new AtolTextPrinter(_Atol,ExecuteCommand , CancelCurrentCheck, CutCheck);
                // Read once. WriteMarkingCode later picks its path from KkmInfo.FfdVersion.
                KkmInfo = DeviceInfo();
                // Cancels a receipt left open on the device, so the first OpenCheck starts from a
                // clean state.
                CancelCurrentCheck();
            }
            catch
            {
                // No caller gets an object to dispose, so the driver handle is released here.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Reaches the exception below only when the settings and open commands succeed but the
        /// driver still reports the port as closed. Failing commands throw their own exceptions
        /// from ExecuteCommand first.
        /// </summary>
        private void FindPort()
        {
            if (!TryConnect())
            {
                throw new Exception("Фискальный регистратор не подключен");
            }
        }

        /// <summary>
        /// Rebuilds the driver's connection settings from the application settings each time, so a
        /// reconnect also picks up changed settings.
        /// </summary>
        private bool TryConnect()
        {
            _Atol.setSingleSetting(SETTING_MODEL, MODEL_ID_AUTO.ToString());
            // A KkmConnectionType other than CONNECTION_USB or CONNECTION_ETHERNET sets no port,
            // and the driver keeps whatever port it already had.
            switch (Settings.Default.KkmConnectionType)
            {
                case KKMDevice.CONNECTION_USB:
                    Logger.Debug("Connett via USB");
                    _Atol.setSingleSetting(SETTING_PORT, PORT_USB.ToString());
                    break;
                case KKMDevice.CONNECTION_ETHERNET:
                    _Atol.setSingleSetting(SETTING_PORT, PORT_TCPIP.ToString());
                    // KkmIpPort must have the form host:port. Only the parts before and after the
                    // first colon are used.
                    var ipport = Settings.Default.KkmIpPort.Split(':');
                    Logger.Debug("Connett via TCPIP: " + ipport[0] + " : " + ipport[1]);
                    _Atol.setSingleSetting(SETTING_IPADDRESS, ipport[0]);
                    _Atol.setSingleSetting(SETTING_IPPORT, ipport[1]);
                    break;
            }
            _Atol.setSingleSetting(SETTING_OFD_CHANNEL, OFD_CHANNEL_ID.ToString());

            // noRepeat is true here because ExecuteCommand's reconnect path calls FindPort, which
            // comes back to this method. Allowing a retry would recurse.
            ExecuteCommand(a => a.applySingleSettings(), nameof(IFptr.applySingleSettings), true);
            ExecuteCommand(a => a.open(), nameof(IFptr.open), true);

            // The result comes from the driver's own open state, not from the command results.
            return IsConnected();
        }

        public bool IsConnected()
        {
            return _Atol.isOpened();
        }

        /// <summary>
        /// Queries the device status and cancels only when a receipt is open. It is called before
        /// every receipt, report and at construction.
        /// </summary>
        private void CancelCurrentCheck()
        {
            _Atol.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, Constants.LIBFPTR_DT_STATUS);
            _Atol.queryData();

            // A receipt type of 0 is treated as no open receipt. Any other value triggers
            // CancelCheck.
            if (_Atol.getParamInt(Constants.LIBFPTR_PARAM_RECEIPT_TYPE) != 0)
            {
                CancelCheck();
            }
        }

        /// <summary>
        /// Also called from the constructor's catch, so it must cope with a driver that never
        /// opened. Closing is skipped in that case, but destroy still runs.
        /// </summary>
        public void Dispose()
        {
            if (_Atol.isOpened()) { _Atol.close(); }
            _Atol.destroy();
        }

        /// <summary>
        /// Runs one fiscal sale end to end and returns the fiscal data of the receipt just closed.
        /// Any device error throws out of the step that hit it, and the receipt is then left for
        /// the next CancelCurrentCheck.
        /// </summary>
        public CheckFiscalData PrintFiscalOrder(KkmPrint task)
        {
            OpenCheck(Constants.LIBFPTR_RT_SELL, task.Email, task.CashierName);

            // Hall orders get the order number printed in large text at the top of the fiscal
            // receipt.
            if (task.IsZal)
            {
                PrintLargeOrderNo(task);
            }

            decimal totalAmount;
            // RegisterCheckItems returns the sum it registered, after spreading the discount and
            // clamping. CloseCheck checks that sum against the device.
            RegisterCheckItems(task, "Registration", out totalAmount);
            CloseCheck(task, totalAmount);
            Logger.Debug("CloseCheck {0}", task.OrderId);

            return FiscalOrderPrinted(task);
        }

        /// <summary>
        /// Must run only after closeReceipt, because CollectFiscalData reads the last receipt from
        /// the fiscal storage.
        /// </summary>
        private CheckFiscalData FiscalOrderPrinted(KkmPrint task)
        {
            var fd = CollectFiscalData();
            // Amount comes from the task, not from the device sum. For total 1000 and discount 150
            // it is 850, even if CloseCheck dropped kopecks.
            fd.Amount = task.TotalAmount - task.DiscountAmount;

            if (CheckPrintComplete != null)
            {
                var args = new PrintArgs { Order = task, FD = fd };
                CheckPrintComplete(this, args);
            }

            return fd;
        }
        /// <summary>
        /// Same flow as PrintFiscalOrder with the return receipt type and no large order number. It
        /// returns true whenever no exception was thrown.
        /// </summary>
        public bool ReturnOrder(KkmPrint task)
        {
            OpenCheck(Constants.LIBFPTR_RT_SELL_RETURN, task.Email, task.CashierName);
            decimal totalAmount;
            RegisterCheckItems(task, "Return", out totalAmount);
            CloseCheck(task, totalAmount);
            FiscalOrderPrinted(task);
            return true;
        }

        /// <summary>
        /// Closes a receipt whose items are already registered. It checks the sum, posts payments,
        /// prints trailer text, closes, and confirms the close.
        /// </summary>
        private void CloseCheck(KkmPrint task, decimal totalAmount)
        {
            // From here on, the device's own receipt sum is used rather than the computed one.
            totalAmount = ValidateCheckSum(totalAmount);

            // For a device sum of 850.40 the floor is 850, so receiptTotal is sent with 850 and
            // the 0.40 is dropped. Whole sums skip receiptTotal.
            var roundedTotalAmount = Math.Floor(totalAmount);
            if (totalAmount != roundedTotalAmount) 
            {
                _Atol.setParam(Constants.LIBFPTR_PARAM_SUM, (float)roundedTotalAmount);
                _Atol.receiptTotal();
            }
            // Payments are posted before the trailer text and the close, using the floored total.
            PrintOrderTotals(task, roundedTotalAmount);
            PrintCourier(task);
            PrintFullOrderNo(task);
            PrintBonusInfo(task);
            if (!string.IsNullOrEmpty(task.CashlessPaymentCheck))
            {
                TextPrinter.PrintTextMultiline(task.CashlessPaymentCheck.Trim(), KKmPrintStringAlign.Left);
            }
            PrintCustomQrCode(task);
            // closeReceipt can return before the device knows whether the document closed. The
            // loop below polls for that.
            ExecuteCommand(a => a.closeReceipt(), "close check");
            // Asks again, for about ten seconds, while the device cannot report whether the document
            // closed.
            for (var i = 0; _Atol.checkDocumentClosed() < 0; i++)
            {
                Logger.Warn("checkDocumentClosed: " + _Atol.errorDescription());
                if (i == 100)
                {
                    throw new Exception("Не удалось проверить закрытие документа");
                }
                System.Threading.Thread.Sleep(100);
            }
            // The device answered but says the document is still open. The receipt is cancelled so
            // the next OpenCheck starts clean, and the caller gets an exception.
            if (!_Atol.getParamBool(Constants.LIBFPTR_PARAM_DOCUMENT_CLOSED))
            {
                _Atol.cancelReceipt();
                throw new Exception("Документ не закрылся");
            }

            // The drawer opens only when drawer control is enabled in settings and the task
            // reports cash in the payment.
            if (CashDrawerControl && task.HasCash) { OpenDrawer(); }
        }

        /// <summary>
        /// Reads the open receipt's sum from the device and returns it. A gap above 1 between the
        /// computed and device sums throws. For computed 850 and device 850.60 the delta is 0.60,
        /// so 850.60 is returned. For device 852 it throws.
        /// </summary>
        private decimal ValidateCheckSum(decimal amountCalc)
        {
            _Atol.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, Constants.LIBFPTR_DT_RECEIPT_STATE);
            ExecuteCommand(a => a.queryData(), "queryData (ValidateCheckSum)");
            var amountKkm = (decimal)_Atol.getParamDouble(Constants.LIBFPTR_PARAM_RECEIPT_SUM);
            var delta = Math.Abs(amountCalc - amountKkm);
            if (delta > 1m)
            {
                Logger.Debug($"calc = {amountCalc}, kkm = {amountKkm}");
                throw new Exception("Неверная сумма чека, повтор печати");
            }

            return amountKkm;
        }

        /// <summary>
        /// Does nothing when there is no QR object or its Data is empty. Otherwise it prints the
        /// caption centred between blank lines and then the code itself.
        /// </summary>
        private void PrintCustomQrCode(KkmPrint task)
        {
            if (string.IsNullOrEmpty(task.QR?.Data))
            {
                return;
            }
            TextPrinter.PrintTextMultiline("\n" + task.QR.Text + "\n", KKmPrintStringAlign.Center);

            _Atol.setParam(Constants.LIBFPTR_PARAM_BARCODE, task.QR.Data);
            _Atol.setParam(Constants.LIBFPTR_PARAM_BARCODE_TYPE, Constants.LIBFPTR_BT_QR);
            _Atol.setParam(Constants.LIBFPTR_PARAM_ALIGNMENT, Constants.LIBFPTR_ALIGNMENT_CENTER);
            // Scale 5 sets the QR module size for printBarcode. Alignment and type are set in the
            // same block because printBarcode reads all of them.
            _Atol.setParam(Constants.LIBFPTR_PARAM_SCALE, 5);
            _Atol.printBarcode();
        }

        /// <summary>
        /// Cancels the open receipt. If the device reports an interrupted close, it opens a receipt
        /// and cancels that instead, which leaves the device with no open receipt.
        /// </summary>
        public void CancelCheck()
        {
            try
            {
                ExecuteCommand(a => a.cancelReceipt(), "cancel check");
            }
            catch (CloseReceiptInterruptedException)
            {
                ExecuteCommand(a => a.openReceipt(), "open check for cancel");
                ExecuteCommand(a => a.cancelReceipt(), "cancel check for cancel");
            }
        }

        /// <summary>
        /// Splits the floored total between payment types, with cashless first and capped at the
        /// total. For total 850 and cashless 300: 300 electronically, then 550 cash. For cashless
        /// 1000: 850 electronically and no cash payment.
        /// </summary>
        private void PrintOrderTotals(KkmPrint task, decimal totalAmount)
        {
            totalAmount = Math.Floor(totalAmount);
            if (task.CashlessAmount > 0)
            {
                var cashless = Math.Min(task.CashlessAmount, totalAmount);
                _Atol.setParam(Constants.LIBFPTR_PARAM_PAYMENT_TYPE, Constants.LIBFPTR_PT_ELECTRONICALLY);
                _Atol.setParam(Constants.LIBFPTR_PARAM_PAYMENT_SUM, (double)cashless);
                ExecuteCommand(a => a.payment(), "payment cashless");
                totalAmount -= cashless;
            }

            if (totalAmount > 0)
            {
                _Atol.setParam(Constants.LIBFPTR_PARAM_PAYMENT_TYPE, Constants.LIBFPTR_PT_CASH);
                _Atol.setParam(Constants.LIBFPTR_PARAM_PAYMENT_SUM, (double)totalAmount);
                ExecuteCommand(a => a.payment(), "payment cash");
            }
        }

        /// <summary>
        /// Replaces the pictures in device memory with the given image file. It then writes the new
        /// picture number into device setting 189 and empties setting 190.
        /// </summary>
        internal void LoadClicheImage(string clicheFullPath)
        {
            ExecuteCommand(a => a.clearPictures(), nameof(IFptr.clearPictures));

            // load
            _Atol.setParam(Constants.LIBFPTR_PARAM_FILENAME, clicheFullPath);
            _Atol.setParam(Constants.LIBFPTR_PARAM_SCALE, 100.0);
            ExecuteCommand(a => a.uploadPictureMemory(), nameof(IFptr.uploadPictureMemory));

            // The picture number is assigned by the device during the upload. It must be read
            // right after uploadPictureMemory, before another command overwrites the result.
            var imageId = _Atol.getParamInt(Constants.LIBFPTR_PARAM_PICTURE_NUMBER);
            // set
            _Atol.setParam(Constants.LIBFPTR_PARAM_SETTING_ID, 189);
            _Atol.setParam(Constants.LIBFPTR_PARAM_SETTING_VALUE, $"¶{imageId},center¶");
            ExecuteCommand(a => a.writeDeviceSetting(), nameof(IFptr.writeDeviceSetting));

            //clear
            _Atol.setParam(Constants.LIBFPTR_PARAM_SETTING_ID, 190);
            _Atol.setParam(Constants.LIBFPTR_PARAM_SETTING_VALUE, "");
            ExecuteCommand(a => a.writeDeviceSetting(), nameof(IFptr.writeDeviceSetting));
        }

        /// <summary>
        /// Measurement unit codes passed by BeginMarkinCodeValidation: piece for a count of 1, the
        /// gram code for any other count.
        /// </summary>
        private const int WRITEMC_UNIT_PIECE = 0;
        private const int WRITEMC_UNIT_WEIGHT_GRAM = 11;

        /// <summary>
        /// Registers every task item on the open receipt. It spreads the whole discount over item
        /// prices and keeps the running total at or below floor(TotalAmount) minus the discount.
        /// The total argument returns the sum of the rounded line amounts, which CloseCheck then
        /// compares with the device.
        /// </summary>
        private void RegisterCheckItems(KkmPrint task, string cmd, out decimal totalAmount)
        {
            var discount = task.DiscountAmount;
            // The discount is capped at the order total and floored to whole units. For discount
            // 150.70 on total 1000 it becomes 150.
            if (discount > task.TotalAmount) discount = task.TotalAmount;
            discount = Math.Floor(discount);

            // Discount share rounded up at five decimals. 150 on 1000 gives 0.15; 100 on 3000
            // gives ceil(3333.33)/100000 = 0.03334. A zero total gives 0.
            var discountRatio = task.TotalAmount > 0 ? Math.Ceiling(100000m * discount / task.TotalAmount) / 100000m : 0;
            // Upper bound for the registered lines. Total 1000.50 with discount 150 gives 850.
            var max_check_total = Math.Floor(task.TotalAmount) - discount;

            totalAmount = 0;
            for (int i = 0; i < task.Items.Length; i++)
            {
                var orderItem = task.Items[i];
                var price = orderItem.Price;
                var count = orderItem.Count;

                if (discount > 0)
                {
                    // Item with later priced items, e.g. price 300, count 2, discount left 150,
                    // ratio 0.15. The proportional share is 600 - RoundMoney(510) = 90. Since 150
                    // < 90 is false, the item takes the proportional path. The last item, or one
                    // followed only by zero-price items, always takes all remaining discount.
                    var shouldUseDefaultPrice = i != task.Items.Length - 1
                        && !task.Items.Skip(i + 1).All(x => x.Price == 0) ? discount < price * count - Helpers.RoundMoney(price * (1 - discountRatio) * count)
                        : true;

                    // Taking all remaining discount spreads it per unit, e.g. 60 over one unit
                    // gives 60. The proportional path uses price × ratio, e.g. 300 × 0.15 = 45.
                    var discountPosition = shouldUseDefaultPrice ?
                        discount / count :
                        price * discountRatio;

                    // A per-unit discount that is not whole cents cannot be put on each unit. 10
                    // over 3 units gives 3.333, so the item becomes one line named "x 3" priced
                    // RoundMoney(300 - 10) = 290, and the discount is used up.
                    if (shouldUseDefaultPrice && Math.Floor(discountPosition * 100) * 0.01m != discountPosition)
                    {
                        price = Helpers.RoundMoney(count * orderItem.Price - discount);
                        orderItem.Name += string.Format(" x {0}", count);
                        count = 1;
                        discount = 0;
                    }
                    else
                    {
                        // Price 300 less 45 gives 255. The discount drops by 600 - RoundMoney(510)
                        // = 90, leaving 60 for the later items.
                        price -= Math.Floor(discountPosition * 100) * 0.01m;
                        discount -= orderItem.Price * orderItem.Count - Helpers.RoundMoney(price * count);
                    }
                }

                // Clamp: if this line would push the total past max_check_total, it becomes a
                // single unit priced at what remains. With 800 registered and a max of 850, the
                // line is priced 50.
                if (totalAmount + Helpers.RoundMoney(price * count) > max_check_total)
                {
                    if (orderItem.Count != 1)
                    {
                        orderItem.Name += string.Format(" x {0}", orderItem.Count);
                    }
                    price = max_check_total - totalAmount;
                    count = 1;
                    discount = 0;
                }

                // Same clamp, applied with Math.Round to two places instead of RoundMoney.
                if (totalAmount + Math.Round(price * count, 2) > max_check_total)
                {
                    if (orderItem.Count != 1)
                    {
                        orderItem.Name += string.Format(" x {0}", orderItem.Count);
                    }
                    price = max_check_total - totalAmount;
                    count = 1;
                    discount = 0;
                }

                // The running total uses the same rounding as the first clamp check. The caller
                // later compares this value with the device's receipt sum.
                totalAmount += Helpers.RoundMoney(price * count);

                // The marking code parameters must be set before the registration parameters
                // below, because registration consumes all pending parameters for this line.
                if (!string.IsNullOrEmpty(orderItem.MarkingCode))
                {
                    this.WriteMarkingCode(orderItem);
                }

                _Atol.setParam(Constants.LIBFPTR_PARAM_COMMODITY_NAME, orderItem.Name);
                _Atol.setParam(Constants.LIBFPTR_PARAM_PRICE, (double)price);
                _Atol.setParam(Constants.LIBFPTR_PARAM_QUANTITY, (double)count);
                _Atol.setParam(Constants.LIBFPTR_PARAM_TAX_TYPE, Constants.LIBFPTR_TAX_NO);
                // noRepeat is true, so a connection error during registration is not retried after
                // reconnecting. It throws DeviceIsNotConnected.
                ExecuteCommand(a => a.registration(), "register item", true);
            }
        }

        /// <summary>
        /// A 30-character code gets the ASCII group separator inserted after its first 24
        /// characters, giving 31 characters. Codes of any other length are logged and passed on
        /// unchanged.
        /// </summary>
        private void WriteMarkingCode(OrderItem item)
        {
            string mark = item.MarkingCode;
            if (mark.Length == 30)
            {
                mark = mark.Substring(0, 24) + '\u001d' + mark.Substring(24);
            }
            else
            {
                Logger.Debug("Invalid marking code: " + mark);
            }

            // Devices reporting FFD version 120 or higher go through online validation. Lower
            // versions get the raw-byte path.
            if (KkmInfo.FfdVersion >= FFD_VERSION_120)
            {
                WriteMarkingCodeNewFfd(item, mark);
            }
            else
            {
                WriteMarkingCodeOldFfd(mark);
            }
        }

        /// <summary>
        /// Runs the device's validation exchange for one code. The parameters it leaves set are
        /// then consumed by the registration that follows in RegisterCheckItems.
        /// </summary>
        private void WriteMarkingCodeNewFfd(OrderItem item, string mark)
        {
            var defaultCodeStatus = MARKING_CODE_STATUS_DEFAULT;

            try
            {
                BeginMarkinCodeValidation(item, mark, defaultCodeStatus);
            }
            catch (MarkingCodeValidationInProcessException)
            {
                // A validation left in progress by an earlier item or call is cancelled, and
                // validation is started once more. A second failure propagates.
                ExecuteCommand(a => a.cancelMarkingCodeValidation(), nameof(IFptr.cancelMarkingCodeValidation));
                BeginMarkinCodeValidation(item, mark, defaultCodeStatus);
            }
            bool ready = false;

            // Polls every 100 ms, up to 100 times (about ten seconds), until the device reports a
            // validation result ready.
            for (int i = 0; i < 100; i++)
            {
                ExecuteCommand(a => a.getMarkingCodeValidationStatus(), nameof(IFptr.getMarkingCodeValidationStatus));
                ready = _Atol.getParamBool(PARAM_MARKING_CODE_VALIDATION_READY);

                if (ready)
                {
                    break;
                }

                System.Threading.Thread.Sleep(100);
            }

            if (!ready)
            {
                throw new Exception("Таймаут ожидания данных из Честного знака");
            }

            // The online result is only logged and passed back to the device. It does not stop
            // registration of the item.
            var realMarkCodeStatus = _Atol.getParamInt(PARAM_MARKING_CODE_ONLINE_VALIDATION_RESULT);
            Logger.Debug($"{mark}: {realMarkCodeStatus}");

            // The code is accepted before the parameters for the registration are set, since
            // acceptMarkingCode is itself a command that consumes pending parameters.
            ExecuteCommand(a => a.acceptMarkingCode(), nameof(IFptr.acceptMarkingCode));

            _Atol.setParam(Constants.LIBFPTR_PARAM_MARKING_CODE, mark);
            _Atol.setParam(PARAM_MARKING_PROCESSING_MODE, (uint)0);
            _Atol.setParam(PARAM_MARKING_CODE_STATUS, defaultCodeStatus);
            _Atol.setParam(PARAM_MARKING_CODE_ONLINE_VALIDATION_RESULT, realMarkCodeStatus);
        }

        /// <summary>
        /// Keeps the low byte of each UTF-16 character, which for ASCII text equals its ASCII byte.
        /// For "A1", bytes 41 00 31 00 become 41 31.
        /// </summary>
        private void WriteMarkingCodeOldFfd(string mark)
        {
            var unicodeBytes = System.Text.Encoding.Unicode.GetBytes(mark);
            var asciiBytes = new byte[unicodeBytes.Length / 2];
            for (int i = 0; i < unicodeBytes.Length / 2; i++) asciiBytes[i] = unicodeBytes[i * 2];

            _Atol.setParam(Constants.LIBFPTR_PARAM_MARKING_CODE, asciiBytes);
            _Atol.setParam(PARAM_MARKING_CODE_TYPE, MARKING_CODE_TYPE_OLD_FFD);
        }

        /// <summary>
        /// Sets the parameters for one validation request and starts it. A device that is still
        /// busy with an earlier validation makes ExecuteCommand throw
        /// MarkingCodeValidationInProcessException.
        /// </summary>
        private void BeginMarkinCodeValidation(OrderItem item, string mark, uint status)
        {
            _Atol.setParam(PARAM_MARKING_CODE_TYPE, MARKING_CODE_TYPE_AUTO);
            _Atol.setParam(Constants.LIBFPTR_PARAM_MARKING_CODE, mark);
            _Atol.setParam(PARAM_MARKING_CODE_STATUS, status);
            _Atol.setParam(Constants.LIBFPTR_PARAM_QUANTITY, (double)item.Count);
            // A count of exactly 1 is sent as pieces. Any other count, e.g. 0.5, is sent with the
            // gram unit code.
            if (item.Count == 1)
            {
                _Atol.setParam(PARAM_MEASUREMENT_UNIT, WRITEMC_UNIT_PIECE);
            }
            else
            {
                _Atol.setParam(PARAM_MEASUREMENT_UNIT, WRITEMC_UNIT_WEIGHT_GRAM);
            }
            _Atol.setParam(PARAM_MARKING_WAIT_FOR_VALIDATION_RESULT, true);
            _Atol.setParam(PARAM_MARKING_PROCESSING_MODE, (uint)0);
            ExecuteCommand(a => a.beginMarkingCodeValidation(), nameof(IFptr.beginMarkingCodeValidation));
        }

        /// <summary>
        /// Cancels any open receipt, logs in the cashier, then opens a receipt of the given type.
        /// An electronic copy is requested only when an email is given.
        /// </summary>
        private void OpenCheck(int type, string email, string cashierName)
        {
            this.CancelCurrentCheck();

            SetCachierName(cashierName);

            var hasEmail = !String.IsNullOrEmpty(email);
            // With an empty email the electronic flag is false and no buyer email tag is set.
            _Atol.setParam(Constants.LIBFPTR_PARAM_RECEIPT_ELECTRONICALLY, hasEmail);
            if (hasEmail) { _Atol.setParam(TAG_BUYER_EMAIL, email); }
            _Atol.setParam(Constants.LIBFPTR_PARAM_RECEIPT_TYPE, type);
            ExecuteCommand(a => a.openReceipt(), "open check");
        }

        /// <summary>
        /// Sends an operator login only for a non-blank name, with the cashier tax number set
        /// empty. A blank name sends nothing.
        /// </summary>
        private void SetCachierName(string cashierName)
        {
            if (!string.IsNullOrWhiteSpace(cashierName))
            {
                _Atol.setParam(TAG_CASHIER_NAME, cashierName);
                _Atol.setParam(TAG_CASHIER_INN, "");
                ExecuteCommand(a => a.operatorLogin(), "cachier login");
            }
        }

        /// <summary>
        /// Full cut, used by the text printer and after text messages and service slips.
        /// </summary>
        private void CutCheck()
        {
            _Atol.setParam(Constants.LIBFPTR_PARAM_CUT_TYPE, Constants.LIBFPTR_CT_FULL);
            _Atol.cut();
        }

        /// <summary>
        /// Prints a non-fiscal receipt as plain text through the text printer, with no fiscal
        /// registration. Pre-checks stop after the totals and bonus lines; every other receipt also
        /// gets payment, courier, order number and legal details.
        /// </summary>
        public void PrintOrderAsText(KkmPrint task)
        {
            TextPrinter.OpenCheck(task);

            // Hall orders and pre-checks get the large order number at the top.
            if (task.IsZal || task.IsPrecheck)
            {
                PrintLargeOrderNo(task);
            }
            if (task.IsReturn)
            {
                PrintReturnHeader();
            }
            else if (task.IsPrecheck)
            {
                TextPrinter.PrintString("ПРЕЧЕК", KKmPrintStringAlign.Center);
            }
            else
            {
                TextPrinter.PrintString("КАССОВЫЙ ЧЕК", KKmPrintStringAlign.Center);
                TextPrinter.PrintString("ПРИХОД", KKmPrintStringAlign.Left);
            }

            foreach (var item in task.Items)
            {
                PrintOrderItemAsText(item.Name, item.Count, item.Price);
            }

            if (task.DiscountAmount > 0)
                PrintDiscount(task);

            PrintTotalAmount(task);
            PrintBonusInfo(task);
            // Payment info is printed twice, before and after the courier and order number, under
            // two different headers.
            if (!task.IsPrecheck)
            {
                PrintPaymentInfo(task, "ОПЛАТА");
                PrintCourier(task);
                PrintFullOrderNo(task);
                PrintPaymentInfo(task, "ВСЕГО ОПЛАЧЕНО");
                PrintDepartmentRkevesits(task);
            }
            TextPrinter.CloseCheck(task);
        }

        /// <summary>
        /// Short mode prints only a non-zero point balance in normal text. Full mode prints the
        /// program status and balance in large text, then the message line by line, centred between
        /// blank lines.
        /// </summary>
        private void PrintBonusInfo(KkmPrint task)
        {
            if (task.BonusInfoShort)
            {
                if (task.BonusPoints > 0)
                {
                    TextPrinter.PrintString("Баланс: " + task.BonusPoints + " бонусов", KKmPrintStringAlign.Left);
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(task.BonusProgram))
                {
                    TextPrinter.PrintLargeText("Статус: " + task.BonusProgram, KKmPrintStringAlign.Left);
                }
                if (task.BonusPoints > 0)
                {
                    TextPrinter.PrintLargeText("Баланс: " + task.BonusPoints + " бонусов", KKmPrintStringAlign.Left);
                }
                if (!string.IsNullOrEmpty(task.BonusMessage))
                {
                    TextPrinter.PrintString(" ", KKmPrintStringAlign.Left);
                    foreach (var str in task.BonusMessage.Split('\n'))
                    {
                        TextPrinter.PrintString(str, KKmPrintStringAlign.Center);
                    }
                    TextPrinter.PrintString(" ", KKmPrintStringAlign.Left);
                }
            }
        }

        private void PrintLargeOrderNo(KkmPrint task)
        {
            var hashS = "Заказ " + task.OrderNo;
            TextPrinter.PrintLargeText(hashS, KKmPrintStringAlign.Center);
        }

        /// <summary>
        /// Cash is derived, not stored. For total 1000, discount 150 and cashless 300, cash is 550.
        /// </summary>
        private void PrintPaymentInfo(KkmPrint task, string header)
        {
            TextPrinter.PrintString(header, KKmPrintStringAlign.Left);
            TextPrinter.PrintLeftAndRigth(" ЭЛЕКТРОННЫМИ", FormatMoney(task.CashlessAmount));
            var cashAmount = task.TotalAmount - task.DiscountAmount - task.CashlessAmount;
            TextPrinter.PrintLeftAndRigth(" НАЛИЧНЫМИ", FormatMoney(cashAmount));
        }

        private void PrintReturnHeader()
        {
            TextPrinter.PrintString("ВОЗВРАТ", KKmPrintStringAlign.Left);
            TextPrinter.PrintString(" ", KKmPrintStringAlign.Left);
        }

        /// <summary>
        /// Prints the legal and device details. When fiscal data is attached, the check number,
        /// date and fiscal fields come from it. Otherwise the current time and the task's check
        /// number are used.
        /// </summary>
        private void PrintDepartmentRkevesits(KkmPrint task)
        {
            TextPrinter.PrintLeftAndRigth("Сумма без НДС", FormatMoney(task.TotalAmount - task.DiscountAmount));
            TextPrinter.PrintLeftAndRigth("СНО:", "УСН доход-расход");
            TextPrinter.PrintLeftAndRigth("Сайт ФНС:", "www.nalog.ru");

            if(!string.IsNullOrEmpty(task.LegalName))
            {
                TextPrinter.PrintLeftAndRigth("Пользователь:", task.LegalName);
            }
            if (!string.IsNullOrEmpty(task.Address))
            {
                TextPrinter.PrintLeftAndRigth("Адрес:", task.Address); 
            }

            TextPrinter.PrintString("КАССИР 01", KKmPrintStringAlign.Left);

            // Without fiscal data the tax number is printed here. With fiscal data it is printed
            // later, inside the fiscal block, so it appears once in either case.
            if (!string.IsNullOrEmpty(task.Inn) && task.FD == null)
            {
                TextPrinter.PrintLeftAndRigth("ИНН", task.Inn);
            }
            if (!string.IsNullOrEmpty(task.PrinterNo))
            {
                TextPrinter.PrintLeftAndRigth("ЗН ККТ", task.PrinterNo, true);
            }
            // Uses the session number from the fiscal data, or asks the device when the task has
            // none.
            var s = GetSessionNumber(task);
            TextPrinter.PrintLeftAndRigth("Смена №", s.ToString());

            if (task.FD != null)
            {
                TextPrinter.PrintLeftAndRigth("Чек №", task.FD.CheckNo.ToString());
            }
            else if (task.CheckNo.HasValue)
            {
                TextPrinter.PrintLeftAndRigth("Чек №", task.CheckNo.ToString());
            }

            if (task.FD != null)
            {
                TextPrinter.PrintLeftAndRigth("Дата Время", task.FD.DateTime.ToString("dd.MM.yyyy HH:mm"));
                TextPrinter.PrintLeftAndRigth("ОФД", "ЗАО <ПФ <СКБ КОНТУР>");
                if (!String.IsNullOrEmpty(task.Inn))
                {
                    TextPrinter.PrintLeftAndRigth("ИНН", task.Inn);
                }
                TextPrinter.PrintLeftAndRigth("РН ККТ", task.FD.RnKkm);
                TextPrinter.PrintLeftAndRigth("ФН №", task.FD.FN);
                TextPrinter.PrintLeftAndRigth("ФД №", task.FD.FD.ToString());
                TextPrinter.PrintLeftAndRigth("ФП", task.FD.FP);
            }
            else
            {
                TextPrinter.PrintLeftAndRigth("Дата Время", DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
            }
        }

        /// <summary>
        /// Without fiscal data this queries the device status, which overwrites the driver's
        /// pending result parameters.
        /// </summary>
        private int GetSessionNumber(KkmPrint task)
        {
            if (task.FD != null)
            {
                return task.FD.SessionNo;
            }

            _Atol.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, Constants.LIBFPTR_DT_STATUS);
            _Atol.queryData();
            return (int)_Atol.getParamInt(Constants.LIBFPTR_PARAM_SHIFT_NUMBER);
        }

        private void PrintFullOrderNo(KkmPrint task)
        {
            if (String.IsNullOrEmpty(task.OrderNo)) { return; }

            TextPrinter.PrintString("ЗАКАЗ № " + task.OrderNo, KKmPrintStringAlign.Left);
        }

        private void PrintFullDocNo(KkmPrint task)
        {
            if (!task.CheckNo.HasValue) { return; }

            TextPrinter.PrintString($"ДОК. {task.CheckNo.Value:########}", KKmPrintStringAlign.Left);
        }

        /// <summary>
        /// Blank or whitespace courier names print nothing.
        /// </summary>
        private void PrintCourier(KkmPrint task)
        {
            if (!string.IsNullOrWhiteSpace(task.CourierName))
            {
                TextPrinter.PrintString("Курьер: " + task.CourierName, KKmPrintStringAlign.Center);
            }
        }

        private void PrintDateTime(KkmPrint task)
        {
            int num;

            if (task.CheckNo != null)
            {
                num = (int)((task.CheckNo.Value - _Rnd.Next(5, 20)) % 10000);
            }
            else
            {
                num = _Rnd.Next(9999);
            }
            var leftStr = $"#{num:####}";
            var rightStr = $"K01 {DateTime.Now:dd-MM-yy HH:mm}";

            TextPrinter.PrintLeftAndRigth(leftStr, rightStr);
        }

        /// <summary>
        /// The total after discount, floored at 0. A discount of 1200 on a total of 1000 prints
        /// =0.00.
        /// </summary>
        private void PrintTotalAmount(KkmPrint task)
        {
            var totalAmountStr = FormatMoney(Math.Max(task.TotalAmount - task.DiscountAmount, 0));
            TextPrinter.PrintLargeTextLeftAndRight("ИТОГ", totalAmountStr);
        }

        private void PrintOrderItemAsText(string name, decimal count, decimal price)
        {
            TextPrinter.PrintString(name, KKmPrintStringAlign.Left);
            TextPrinter.PrintLeftAndRigth("01", GetOrderItemPriceDescription(count, price));
        }

        /// <summary>
        /// Invariant culture keeps a dot separator. Count 2 at 150 gives "2.00 X 150.00 =300.00",
        /// and count 1 gives "150.00 =150.00".
        /// </summary>
        private string GetOrderItemPriceDescription(decimal count, decimal price)
        {

            if (count != 1)
            {
                return count.ToString("0.00", CultureInfo.InvariantCulture) + " X "
                        + price.ToString("0.00", CultureInfo.InvariantCulture)
                        + " ="
                        + (count * price).ToString("0.00", CultureInfo.InvariantCulture);
            }
            return price.ToString("0.00", CultureInfo.InvariantCulture)
                + " ="
                + price.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 850 becomes "=850.00", and 12.5 becomes "=12.50".
        /// </summary>
        private static string FormatMoney(decimal amount)
        {
            return "=" + amount.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Printed only when the task has a discount, before the total line.
        /// </summary>
        private void PrintDiscount(KkmPrint task)
        {
            TextPrinter.PrintLeftAndRigth("ВСЕГО", FormatMoney(task.TotalAmount));
            TextPrinter.PrintLeftAndRigth("СКИДКА", FormatMoney(task.DiscountAmount));
        }

        #region X/Z report

        /// <summary>
        /// A Z report closes the shift; an X report does not. An already closed shift is reported
        /// to the user instead of throwing. It returns true whenever no other exception is thrown.
        /// </summary>
        public bool PrintReport(bool closeSession, string cashierName)
        {
            Logger.Debug(closeSession ? "Z-report" : "X-report");

            CancelCurrentCheck();
            SetCachierName(cashierName);
            // Electronic reporting depends only on IsElectrincZReport and is applied to X and Z
            // reports alike.
            _Atol.setParam(PARAM_REPORT_ELECTRONICALLY, IsElectrincZReport);
            _Atol.setParam(Constants.LIBFPTR_PARAM_REPORT_TYPE, closeSession ? REPORT_CLOSE_SHIFT : REPORT_X);
            try
            {
                ExecuteCommand(a => a.report(), "report");
                // Any failure from this check, other than a closed shift, throws out of
                // PrintReport.
                ExecuteCommand(a => a.checkDocumentClosed(), "checkDocumentClosed");
            }
            catch (SessionNotOpenException)
            {
                UIHelper.Instance.Notify("Смена закрыта, снятие отчёта невозможно");
                Logger.Debug("Shift is closed");
            }

            // Runs even when the shift was closed and no report was printed.
            if (CashDrawerControl) { OpenDrawer(); }

            return true;
        }

        /// <summary>
        /// Prints the stored document with the given number. Failures are shown to the user,
        /// logged, and rethrown.
        /// </summary>
        public bool PrintCheckReport(int fd)
        {
            _Atol.setParam(Constants.LIBFPTR_PARAM_REPORT_TYPE, REPORT_DOCUMENT_BY_NUMBER);
            _Atol.setParam(Constants.LIBFPTR_PARAM_DOCUMENT_NUMBER, fd);
            try
            {
                ExecuteCommand(a => a.report(), "report");
            }
            catch (Exception e)
            {
                UIHelper.Instance.Notify("Ошибка печати чека.");
                Logger.Error("Ошибка печати чека: " + e.Message);

                throw;
            }

            return true;
        }

        /// <summary>
        /// True only when the AgentId setting is exactly "fridge", compared case-sensitively.
        /// </summary>
        private bool IsElectrincZReport
        {
            get
            {
                return Settings.Default.AgentId == "fridge";
            }
        }

        public string GetSavedPassword()
        {
            return Settings.Default.ReportPassword;
        }

        /// <summary>
        /// Shows a modal password dialog. It returns the entered password when the dialog reports
        /// OK and null otherwise.
        /// </summary>
        public string QueryPassword()
        {
            using (var f = new PasswordForm())
            {
                f.ShowDialog();
                if (f.IsOK)
                    return f.Password;
            }
            return null;
        }
        #endregion

        private void ExecuteCommand(Func<IFptr, int> cmd, string cmdName)
        {
            ExecuteCommand(cmd, cmdName, false);
        }

        /// <summary>
        /// Runs one driver command, where a negative result means failure. Connection error codes
        /// trigger one FindPort and one retry unless noRepeat is set. Known codes map to typed
        /// exceptions that callers catch, e.g. SessionNotOpenException in PrintReport. Anything
        /// else becomes a generic exception with the code, driver text and command name.
        /// </summary>
        private void ExecuteCommand(Func<IFptr, int> cmd, string cmdName, bool noRepeat)
        {
            if (cmd(_Atol) < 0)
            {
                var errCode = _Atol.errorCode();

                var isConnectionError =
                    (errCode == ERROR_CONNECTION_DISABLED || errCode == ERROR_NO_CONNECTION
                    || errCode == ERROR_PORT_BUSY || errCode == ERROR_PORT_NOT_AVAILABLE);

                // FindPort can itself throw, and that exception then replaces the original error.
                if (isConnectionError && !noRepeat)
                {
                    Logger.Debug("Connection error, try repeat command " + cmdName);
                    FindPort();
                    // A successful retry returns as if the first attempt had succeeded.
                    if (cmd(_Atol) >= 0) return;
                    errCode = _Atol.errorCode();
                }
                // Once the first failure was a connection error, DeviceIsNotConnected is thrown
                // whatever code the retry produced.
                if (isConnectionError)
                {
                    throw new DeviceIsNotConnected();
                }
                if (errCode == ERROR_TOO_LONG_SESSION)
                {
                    throw new ToLongSessionException();
                }
                if (errCode == ERROR_NO_PAPER)
                {
                    throw new Exception("В ККМ закончилась бумага. Замените бумагу для продолжения печати");
                }
                if (errCode == ERROR_INVALID_MODE)
                {
                    throw new InvalidModeException(cmdName);
                }
                if (errCode == ERROR_OPENED_DOCUMENT || errCode == ERROR_SESSION_STATE 
                    || errCode == ERROR_RECEIPT_OPENED)
                {
                    throw new AnotherCheckOpenException();
                }
                if (errCode == ERROR_INVALID_SUM)
                {
                    throw new ReturnInvaludSumException();
                }
                if (errCode == ERROR_INVALID_CMD_LENGTH)
                {
                    throw new InvalidCommandLengthException();
                }
                if (errCode == ERROR_CHECK_CLOSE_INTERRUPTED)
                {
                    throw new CloseReceiptInterruptedException();
                }
                if (errCode == ERROR_SESSION_NOT_OPENED)
                {
                    throw new SessionNotOpenException();
                }
                if (errCode == ERROR_MARKING_VALIDATION_IN_PROCESS) 
                {
                    throw new MarkingCodeValidationInProcessException();
                }
                throw new Exception(String.Format("Ошибка {0}: {1} ({2})", errCode, _Atol.errorDescription(), cmdName));
            }
        }

        /// <summary>
        /// Prints each line with its own alignment and weight, then cuts. An empty line list just
        /// cuts.
        /// </summary>
        public void PrintTextMessage(KkmPrint message)
        {
            foreach (var line in message.Lines)
            {
                PrintTextMessageLine(line);
            }

            CutCheck();
        }

        private void PrintTextMessageLine(KKmPrintStringLine line)
        {
            TextPrinter.PrintString(line.Text, line.Align, line.Bold);
        }

        /// <summary>
        /// Registration number cached for the object's lifetime after the first fiscal storage
        /// query. The serial number fields below follow the same pattern.
        /// </summary>
        string _RnKKm = null;

        private string GetRnKkm()
        {
            if (_RnKKm == null)
            {
                _Atol.setParam(Constants.LIBFPTR_PARAM_FN_DATA_TYPE, Constants.LIBFPTR_FNDT_REG_INFO);
                _Atol.fnQueryData();
                _RnKKm = _Atol.getParamString(TAG_KKT_REG_NUMBER);
            }
            return _RnKKm;
        }

        string _KkmSerialNumber = null;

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

        string _FnSerialNumber = null;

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
        /// Builds the fiscal data of the most recent receipt. The three cached identifiers are
        /// queried only on first use. Document number, fiscal sign and time come from the
        /// last-receipt query, and the check and shift numbers from the shift query.
        /// </summary>
        public CheckFiscalData CollectFiscalData()
        {
            var fd = new CheckFiscalData
            {
                RnKkm = GetRnKkm(),
                ZN = GetKkmSerialNumber(),
                FN = GetFnSerialNumber()
            };

            // Each fnQueryData replaces the previous results, so every value is read right after
            // its own query.
            _Atol.setParam(Constants.LIBFPTR_PARAM_FN_DATA_TYPE, Constants.LIBFPTR_FNDT_LAST_RECEIPT);
            _Atol.fnQueryData();
            fd.FD = (int)_Atol.getParamInt(Constants.LIBFPTR_PARAM_DOCUMENT_NUMBER);
            fd.FP = _Atol.getParamString(Constants.LIBFPTR_PARAM_FISCAL_SIGN);
            fd.DateTime = _Atol.getParamDateTime(Constants.LIBFPTR_PARAM_DATE_TIME);

            _Atol.setParam(Constants.LIBFPTR_PARAM_FN_DATA_TYPE, Constants.LIBFPTR_FNDT_SHIFT);
            _Atol.fnQueryData();
            fd.CheckNo = (int)_Atol.getParamInt(Constants.LIBFPTR_PARAM_RECEIPT_NUMBER);
            fd.SessionNo = (int)_Atol.getParamInt(Constants.LIBFPTR_PARAM_SHIFT_NUMBER);
            return fd;
        }

        /// <summary>
        /// Prints a write-off slip with one line per product, then order details. The two blank
        /// lines before the cut keep the last line clear of the cutter.
        /// </summary>
        public void PrintDeleteProducts(ServiceCheckPrintTask message)
        {
            TextPrinter.PrintLargeText("СПИСАНИЕ БЛЮД", KKmPrintStringAlign.Left);
            TextPrinter.PrintString(" ", KKmPrintStringAlign.Left);   
            // Порядок вывода должен совпадать с образцом на бумаге (числа - справа)
            foreach (var item in message.Products)
            {
                TextPrinter.PrintLeftAndRigth(item.Name, $"x {item.Count}");
            }
            // Separator line between the product list and the details.
            TextPrinter.FillChar('-');
            TextPrinter.PrintLeftAndRigth("Время", message.Time);
            TextPrinter.PrintLeftAndRigth("Заказ", message.OrderCode);

            if (!string.IsNullOrEmpty(message.Table))
            {
                TextPrinter.PrintLeftAndRigth("Стол", message.Table);
            }

            TextPrinter.PrintLeftAndRigth("Пользователь", message.User);
            TextPrinter.PrintString(" ", KKmPrintStringAlign.Left);
            TextPrinter.PrintString(" ", KKmPrintStringAlign.Left);
            CutCheck();
        }

        /// <summary>
        /// Goes through ExecuteCommand, so a failure throws and stops the caller, e.g. after a
        /// receipt has already closed in CloseCheck.
        /// </summary>
        public void OpenDrawer()
        {
            ExecuteCommand(a => a.openDrawer(), "open drawer");
        }

        /// <summary>
        /// Created once in the constructor and bound to this device's driver.
        /// </summary>
        public ITextPrinter TextPrinter { get; }
        /// <summary>
        /// Read from settings on each access, so a changed setting takes effect without
        /// reconnecting.
        /// </summary>
        private bool CashDrawerControl => Settings.Default.CashDrawerControl;

        /// <summary>
        /// Печатает чек коррекции
        /// </summary>
        /// <param name="amount">Сумма</param>
        /// <param name="checkDate">Дата чека</param>
        /// <param name="isCash">Наличными?</param>
        public void PrintCheckCorrection(decimal amount , DateTime checkDate, string cashierName, bool isCash)
        {
            // Builds a correction receipt: it forms a TLV block from tags 1177, 1178 and 1179,
            // opens a receipt carrying that block, then posts the total and the tax.
            _Atol.setParam(Constants.LIBFPTR_PARAM_RECEIPT_ELECTRONICALLY, false);
            if (!string.IsNullOrEmpty(cashierName))
            {
                SetCachierName(cashierName);
            }

            // Tags 1177 to 1179 are set just before utilFormTlv, which packs the pending tags into
            // one TLV byte array.
            _Atol.setParam(1177, "самостоятельная операция");

            // The date is converted to whole seconds since midnight, 1 January 1970. The date's
            // Kind is not considered in the conversion.
            var offset = checkDate.Subtract(new DateTime(1970, 1, 1));
            _Atol.setParam(1178, (int)offset.TotalSeconds);
            _Atol.setParam(1179, "1");
            ExecuteCommand(a => a.utilFormTlv(), "utilFormTlv");

            // Получить данные TLV
            byte[] cashierInfo = _Atol.getParamByteArray(Constants.LIBFPTR_PARAM_TLV_DATA);

            // A positive amount opens a sell correction. Zero or a negative amount opens a buy
            // correction, and the sum is sent as an absolute value, so -500 gives a buy correction
            // of 500.
            if (amount > 0)
            {
                _Atol.setParam(Constants.LIBFPTR_PARAM_RECEIPT_TYPE, Constants.LIBFPTR_RT_SELL_CORRECTION);
            }
            else
            {
                _Atol.setParam(Constants.LIBFPTR_PARAM_RECEIPT_TYPE, Constants.LIBFPTR_RT_BUY_CORRECTION);
            }
            _Atol.setParam(1173, 0);

            // The TLV bytes formed above are attached as tag 1174 before the receipt opens.
            _Atol.setParam(1174, cashierInfo);
            ExecuteCommand(a => a.openReceipt(), "openReceipt");
            _Atol.setParam(Constants.LIBFPTR_PARAM_SUM, Math.Abs((double)amount));
            ExecuteCommand(a => a.receiptTotal(), "receiptTotal");
            _Atol.setParam(Constants.LIBFPTR_PARAM_TAX_TYPE, Constants.LIBFPTR_TAX_NO);
            _Atol.setParam(Constants.LIBFPTR_PARAM_TAX_SUM, 0);
            ExecuteCommand(a => a.receiptTax(), "receiptTax");
            _Atol.setParam(Constants.LIBFPTR_PARAM_PAYMENT_TYPE, isCash ? Constants.LIBFPTR_PT_CASH : Constants.LIBFPTR_PT_ELECTRONICALLY);
            ExecuteCommand(a => a.closeReceipt(), "closeReceipt");
        }

        /// <summary>
        /// Reads firmware and configuration versions with two unit-version queries. It then reads
        /// the FFD version from the registration info and adds the driver version.
        /// </summary>
        public KkmInfo DeviceInfo()
        {
            _Atol.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, Constants.LIBFPTR_DT_UNIT_VERSION);
            _Atol.setParam(Constants.LIBFPTR_PARAM_UNIT_TYPE, Constants.LIBFPTR_UT_FIRMWARE);
            _Atol.queryData();
            string firmwareVersion = _Atol.getParamString(Constants.LIBFPTR_PARAM_UNIT_VERSION);

            _Atol.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, Constants.LIBFPTR_DT_UNIT_VERSION);
            _Atol.setParam(Constants.LIBFPTR_PARAM_UNIT_TYPE, Constants.LIBFPTR_UT_CONFIGURATION);
            _Atol.queryData();
            string configurationVersion = _Atol.getParamString(Constants.LIBFPTR_PARAM_UNIT_VERSION);

            _Atol.setParam(Constants.LIBFPTR_PARAM_FN_DATA_TYPE, Constants.LIBFPTR_FNDT_REG_INFO);
            _Atol.fnQueryData();
            // This value is compared with FFD_VERSION_120 in WriteMarkingCode.
            var ffdVersion = _Atol.getParamInt(TAG_FFD_VERSION);
            return new KkmInfo
            {
                FirmwareVersion = firmwareVersion,
                ConfigurationVersion = configurationVersion,
                FfdVersion = ffdVersion,
                AtolVersion = _Atol.version()
            };
        }

        /// <summary>
        /// Set once in the constructor and never replaced, so a device re-registered under another
        /// FFD version needs a new instance.
        /// </summary>
        private readonly KkmInfo KkmInfo;

        /// <summary>
        /// Values of the KkmConnectionType setting that TryConnect recognises.
        /// </summary>
        public const int CONNECTION_USB = 0;
        public const int CONNECTION_ETHERNET = 1;

        /// <summary>
        /// Keys for setSingleSetting. They take effect only after applySingleSettings.
        /// </summary>
        private const string SETTING_MODEL = "Model";
        private const string SETTING_PORT = "Port";
        private const string SETTING_IPADDRESS = "IPAddress";
        private const string SETTING_IPPORT = "IPPort";
        private const string SETTING_OFD_CHANNEL = "OfdChannel";
        private const int MODEL_ID_AUTO = 500;
        private const int PORT_USB = 1;
        private const int PORT_TCPIP = 2;
        private const int OFD_CHANNEL_ID = 2;

        /// <summary>
        /// Tag numbers passed straight to setParam or getParamString.
        /// </summary>
        private const int TAG_BUYER_EMAIL = 1008;
        private const int TAG_CASHIER_NAME = 1021;
        private const int TAG_CASHIER_INN = 1203;
        private const int TAG_KKT_REG_NUMBER = 1037;
        private const int TAG_FFD_VERSION = 1209;

        private const int REPORT_CLOSE_SHIFT = 0;
        private const int REPORT_X = 1;
        private const int REPORT_DOCUMENT_BY_NUMBER = 7;
        /// <summary>
        /// Parameter numbers used directly where the driver's named constants are not used.
        /// </summary>
        private const int PARAM_REPORT_ELECTRONICALLY = 65749;

        private const uint FFD_VERSION_120 = 120;
        private const int PARAM_MARKING_CODE_TYPE = 65826;
        private const int PARAM_MARKING_WAIT_FOR_VALIDATION_RESULT = 65845;
        private const int PARAM_MARKING_CODE_STATUS = 65846;
        private const int PARAM_MARKING_CODE_VALIDATION_READY = 65850;
        private const int PARAM_MEASUREMENT_UNIT = 65851;
        private const int PARAM_MARKING_PROCESSING_MODE = 65852;
        private const int PARAM_MARKING_CODE_ONLINE_VALIDATION_RESULT = 65886;
        private const uint MARKING_CODE_TYPE_OLD_FFD = 0;
        private const uint MARKING_CODE_TYPE_AUTO = 256;
        private const uint MARKING_CODE_STATUS_DEFAULT = 2;

        /// <summary>
        /// Driver error codes that ExecuteCommand maps to specific exceptions. The first four count
        /// as connection errors and trigger the reconnect retry.
        /// </summary>
        private const int ERROR_CONNECTION_DISABLED = 1;
        private const int ERROR_NO_CONNECTION = 2;
        private const int ERROR_PORT_BUSY = 3;
        private const int ERROR_PORT_NOT_AVAILABLE = 4;
        private const int ERROR_INVALID_MODE = 12;
        private const int ERROR_INVALID_CMD_LENGTH = 27;
        private const int ERROR_NO_PAPER = 44;
        private const int ERROR_OPENED_DOCUMENT = 67;
        private const int ERROR_TOO_LONG_SESSION = 68;
        private const int ERROR_SESSION_STATE = 69;
        private const int ERROR_SESSION_NOT_OPENED = 73;
        private const int ERROR_INVALID_SUM = 80;
        private const int ERROR_RECEIPT_OPENED = 82;
        private const int ERROR_CHECK_CLOSE_INTERRUPTED = 177;
        private const int ERROR_MARKING_VALIDATION_IN_PROCESS = 401;

        /// <summary>
        /// Logger shared by all instances.
        /// </summary>
        static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
}
}
