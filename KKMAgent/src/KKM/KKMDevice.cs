/*
 * Wraps one fiscal-register driver, chosen from settings, and turns print tasks into receipts. The
 * constructor connects, builds a text printer on the same driver and reads device info, and it
 * releases the driver if any step fails. Fiscal sales and returns run OpenCheck, then
 * RegisterCheckItems, then CloseCheck, then FiscalOrderPrinted, which collects fiscal data and
 * raises CheckPrintComplete. PrintOrderAsText instead lays out a non-fiscal receipt through
 * TextPrinter. After cash sales and X-reports the cash drawer is opened as the drawer settings
 * direct, either through the driver or through a serial port. Any open check is cancelled before a
 * new check or a report starts.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using NLog;
using KKMCommon.Messages;
using KKMAgent.Logic;
using System.Globalization;
using KKMCommon;

namespace KKMAgent.KKM
{
    public class KKMDevice : IDisposable
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        public const int CONNECTION_USB = 0;
        public const int CONNECTION_ETHERNET = 1;

        private readonly Random _Rnd = new Random();
        /// <summary>
        /// Read once in the constructor; WriteMarkingCode receives it with every item that has a
        /// marking code.
        /// </summary>
        private readonly KkmInfo KkmInfo;
        private readonly IKKMDriver _Driver;
        
       // ReSharper disable once InconsistentNaming
        public KKMDevice()
        {
            // Created before the try, so Dispose in the catch always has a driver to close. A bad
            // driver setting throws before any connection is attempted.
            _Driver = CreateKKMDriver();

            try
            {
                // Order matters: the device must answer before the text printer or DeviceInfo use
                // the driver, and any check already open on the device is cancelled last.
                FindPort();
                TextPrinter = new KKMTextPrinter(_Driver, CancelCurrentCheck);
                KkmInfo = DeviceInfo();
                CancelCurrentCheck();
            }
            catch
            {
                // No caller gets an object to dispose, so the driver is released here.
                Dispose();
                throw;
            }
        }

        private static IKKMDriver CreateKKMDriver()
        {
            // The setting is an integer cast to the enum. A value matching none of the three cases
            // throws, so no KKMDevice can be built.
            var driverType = (KKMDriverType)Properties.Settings.Default.KkmDriver;
            switch (driverType)
            {
                case KKMDriverType.Atol:
                    return new AtolKKMDriver();
                case KKMDriverType.ShtrihM:
                    return new ShtrihmKKMDriver();
                case KKMDriverType.Termoprinter:
                    return new TermoprinterKKMDriver();
                default:
                    throw new Exception("Invalid driver type");
            }
        }

        private void FindPort()
        {
            // TryConnect reports failure by returning false; turning that into an exception makes
            // the constructor abort and dispose the driver.
            if (!_Driver.TryConnect())
            {
                throw new Exception("Фискальный регистратор не подключен");
            }
        }

        public bool IsConnected()
        {
            return _Driver.IsConnected();
        }

        public void CancelCurrentCheck()
        {
            // Cancelling only when a check is open makes the call harmless to repeat. It runs
            // before every new check and report, and also through KKMTextPrinter.OpenCheck before
            // text receipts.
            if (_Driver.IsCheckOpen())
            {
                _Driver.CancelCheck();
            }
        }

        public void Dispose()
        {
            _Driver.Close();
        }

        // ReSharper disable once InconsistentNaming
        public void PrintTermoprinterOrderProcess(KkmPrint task)
        {
            // Nothing is printed here. The drawer is opened only when drawer control is on and
            // task.HasCash is set.
            if (CashDrawerControl && task.HasCash)
            {
                // The setting value "По умолчанию" selects the driver's own drawer command; any
                // other value is used as a serial port name.
                if (CashDrawerPort() == "По умолчанию")
                {
                    OpenDrawer();
                }
                else
                {
                    OpenDrawerCOMSignal();
                }
            }
        }

        public CheckFiscalData PrintFiscalOrder(KkmPrint task)
        {
            // The check is opened first, then a large order number is printed when IsZal is set,
            // and the items are registered after that.
            OpenCheck(CheckType.Income, task.Email, task.CashierName);
            if (task.IsZal)
            {
                PrintLargeOrderNo(task);
            }

            decimal totalAmount;
            RegisterCheckItems(task, "Registration", out totalAmount);

            CloseCheck(task, totalAmount);
            Logger.Debug("CloseCheck {0}", task.OrderId);

            return FiscalOrderPrinted(task);
        }
        
        private CheckFiscalData FiscalOrderPrinted(KkmPrint task)
        {
            // Amount comes from the task, not the driver: total minus discount, e.g. 300 - 30 =
            // 270.
            var fd = _Driver.CollectFiscalData();
            fd.Amount = task.TotalAmount - task.DiscountAmount;

            // Handlers run synchronously before the fiscal data is returned, and the check is
            // already closed by then. An exception thrown in a handler reaches the caller after
            // the receipt exists.
            if (CheckPrintComplete != null)
            {
                var args = new PrintArgs() { Order = task, FD = fd };
                CheckPrintComplete(this, args);
            }
            return fd;
        }

        public CheckFiscalData ReturnOrder(KkmPrint task)
        {
            // Same flow as a sale but with a return check and no large order number; the same
            // CheckPrintComplete event is raised.
            OpenCheck(CheckType.Return, task.Email, task.CashierName);

            decimal totalAmount;
            RegisterCheckItems(task, "Return", out totalAmount);
            CloseCheck(task, totalAmount);

            return FiscalOrderPrinted(task);
        }

        public event EventHandler<PrintArgs> CheckPrintComplete;

        
        private void CloseCheck(KkmPrint task, decimal totalAmount)
        {
            // The driver may adjust the computed sum; the adjusted value feeds both SetRoundSum
            // and the payment totals.
            totalAmount = _Driver.ValidateCheckSum(totalAmount);
            _Driver.SetRoundSum(totalAmount);
            PrintOrderTotals(task, totalAmount);

            // The courier, order number, bonus, cashless slip and QR lines are printed before the
            // driver closes the check.
            PrintCourier(task);
            PrintFullOrderNo(task);
            PrintBonusInfo(task);

            if (!string.IsNullOrEmpty(task.CashlessPaymentCheck))
            {
                TextPrinter.PrintTextMultiline(task.CashlessPaymentCheck.Trim(), KKmPrintStringAlign.Left);
            }
            PrintCustomQrCode(task);

            _Driver.CloseCheck();

            // The drawer opens only after the check has been closed.
            if (CashDrawerControl && task.HasCash)
            {
                if (CashDrawerPort() == "По умолчанию")
                {
                    OpenDrawer();
                }
                else
                {
                    OpenDrawerCOMSignal();
                }
            }
        }
        
        private void OpenDrawerCOMSignal()
        {
            string portName = CashDrawerPort();
            SerialPort drawerPort = new SerialPort(portName);
            // Failures of Open or Write are logged as a warning and not rethrown, so a drawer
            // problem does not fail the sale that triggered it.
            try
            {
                drawerPort.Open();

                drawerPort.Write(new byte[] { 0xFF }, 0, 1);
            }
            catch (Exception x)
            {
                Logger.Warn("Problem sending a signal to the cash drawer " + portName + ": " + x.Message);
            }
            finally
            {
                // The port is closed in finally whether or not the write succeeded.
                if (drawerPort.IsOpen)
                {
                    drawerPort.Close();
                }
            }
        }

        private void PrintCustomQrCode(KkmPrint task)
        {
            // The null-conditional skips a task with no QR object as well as one whose QR data is
            // empty.
            if (string.IsNullOrEmpty(task.QR?.Data))
            {
                return;
            }
            TextPrinter.PrintTextMultiline("\n" + task.QR.Text + "\n", KKmPrintStringAlign.Center);
            PrintQrCode(task.QR.Data);
        }

        public void PrintQrCode(string qr)
        {
            _Driver.PrintQrCode(qr);
        }

        private void PrintOrderTotals(KkmPrint task, decimal totalAmount)
        {
            // Payment split: the total is floored, cashless takes up to that total and cash gets
            // the rest. Total 270.75 with cashless 100 gives cashless 100 and cash 170. With
            // cashless 300 it gives cashless 270 and cash 0.
            totalAmount = Math.Floor(totalAmount);
            decimal cashAmount = 0;
            decimal cashlessAmount = 0;
            if (task.CashlessAmount > 0)
            {
                cashlessAmount = Math.Min(task.CashlessAmount, totalAmount);
                totalAmount -= cashlessAmount;
            }
            if (totalAmount > 0)
            {
                cashAmount = totalAmount;
            }
            _Driver.WriteCheckTotals(cashAmount, cashlessAmount);
        }
        
        internal void LoadClicheImage(string clicheFullPath)
        {
            _Driver.LoadClicheImage(clicheFullPath);
        }

        /// <summary>
        /// Registers each item and spreads the order discount over item prices so the registered
        /// sum does not exceed the discounted total. totalAmount returns the sum actually
        /// registered, which CloseCheck passes on to the driver.
        /// </summary>
        private void RegisterCheckItems(KkmPrint task, string cmd, out decimal totalAmount)
        {
            // The discount is capped at the order total and floored. discountCoef is the discount
            // share rounded up to five decimals. Total 300 with discount 30.5 gives discount 30,
            // coef 0.1 and actualTotalAmount 270.
            decimal discountAmount = task.DiscountAmount;
            if (discountAmount > task.TotalAmount)
            {
                discountAmount = task.TotalAmount;
            }
            discountAmount = Math.Floor(discountAmount);
            decimal discountCoef = task.TotalAmount > 0 ? Math.Ceiling(100000m * discountAmount / task.TotalAmount) / 100000m : 0;
            decimal actualTotalAmount = Math.Floor(task.TotalAmount) - discountAmount;

            totalAmount = 0;
            for (int i = 0; i < task.Items.Length; i++)
            {
                var taskItem = task.Items[i];
                decimal price = taskItem.Price;
                decimal count = taskItem.Count;
                // Zero-count items are neither priced nor registered.
                if (count == 0) continue;
                if (discountAmount > 0)
                {
                    // An item counts as last when no later item has a nonzero price, since
                    // zero-price items cannot absorb any discount.
                    bool isLastItem = i == task.Items.Length - 1 || task.Items.Skip(i + 1).All(x => x.Price == 0);
                    // The whole remaining discount goes on this item if it is last, or if it is
                    // smaller than what the coefficient would take from this line.
                    bool isApplyEntireDiscount = isLastItem || discountAmount < task.Items[i].Price * task.Items[i].Count - Helpers.RoundMoney(task.Items[i].Price * (1 - discountCoef) * task.Items[i].Count);
                    // The entire discount is divided per unit. Otherwise each unit loses price
                    // times coef, e.g. 100 * 0.1 = 10.
                    decimal discount = isApplyEntireDiscount ? discountAmount / count : task.Items[i].Price * discountCoef;
                    // The per-unit discount is floored to two decimals.
                    decimal roundDiscount = Math.Floor(discount * 100) / 100;
                    if (isApplyEntireDiscount && roundDiscount != discount) //совместимость с сервером. скидки должны быть копеечными, но в случае со всей скидкой это не обязательно
                    {
                        // When the discount does not divide evenly, e.g. 10 over 3 units gives
                        // 3.333..., the line is collapsed to one unit named "name x 3". That unit
                        // is priced at RoundMoney(3 * price - 10), so the line total stays exact.
                        price = Helpers.RoundMoney(count * task.Items[i].Price - discountAmount);
                        taskItem.Name = String.Format("{0} x {1}", taskItem.Name, count);
                        count = 1;
                        discountAmount = 0;
                    }
                    else
                    {
                        price -= roundDiscount;
                        // The remaining discount shrinks by what this line actually lost after
                        // rounding, so later items absorb any remainder.
                        discountAmount -= task.Items[i].Price * task.Items[i].Count - Helpers.RoundMoney(price * count);
                    }
                }

                // Cap: if this line would push the registered sum past actualTotalAmount, it
                // becomes one unit priced at whatever remains and the discount is dropped. When
                // the original count is not 1, that count is added to the name.
                if (totalAmount + Helpers.RoundMoney(price * count) > actualTotalAmount)
                {
                    if (taskItem.Count != 1)
                    {
                        taskItem.Name = String.Format("{0} x {1}", taskItem.Name, taskItem.Count);
                    }

                    price = actualTotalAmount - totalAmount;
                    count = 1;
                    discountAmount = 0;
                }
                // The same cap is tested again, this time with Math.Round to two places instead of
                // RoundMoney.
                if (totalAmount + Math.Round(price * count, 2) > actualTotalAmount)
                {
                    if (taskItem.Count != 1)
                    {
                        taskItem.Name = String.Format("{0} x {1}", taskItem.Name, taskItem.Count);
                    }

                    price = actualTotalAmount - totalAmount;
                    count = 1;
                    discountAmount = 0;
                }
                // The running total uses the final price and count, after any collapse or cap.
                totalAmount += Helpers.RoundMoney(price * count);

                if (!string.IsNullOrEmpty(taskItem.MarkingCode))
                {
                    // The marking code is sent before the item it belongs to is registered.
                    _Driver.WriteMarkingCode(taskItem, KkmInfo);
                }
                // A failed registration is ignored only for an item with no positive price and no
                // marking code. Any other failure propagates, and the next OpenCheck cancels
                // whatever check is still open.
                try
                {
                    _Driver.RegiesterCheckItem(taskItem.Name, price, count, taskItem.IsExcisable);
                }
                catch
                {
                    if (price > 0 || !string.IsNullOrEmpty(taskItem.MarkingCode))
                    {
                        throw;
                    }
                }
            }
        }

        private void OpenCheck(CheckType checkType, string email, string cashierName)
        {
            // Any open check is cancelled first, then the cashier is set and the new check opened,
            // in that order.
            CancelCurrentCheck();
            _Driver.SetCachierName(cashierName);
            _Driver.OpenCheck(checkType, email);
        }

        public void PrintOrderAsText(KkmPrint task)
        {
            // Text receipts take the non-fiscal path of the text printer, whose OpenCheck also
            // cancels any open fiscal check.
            TextPrinter.OpenCheck(task);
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
                // ReSharper disable once LocalizableElement
                TextPrinter.PrintString("ПРЕЧЕК", KKmPrintStringAlign.Center);
            }
            else
            {
                // ReSharper disable once LocalizableElement
                TextPrinter.PrintString("КАССОВЫЙ ЧЕК", KKmPrintStringAlign.Center);
                // ReSharper disable once LocalizableElement
                TextPrinter.PrintString("ПРИХОД", KKmPrintStringAlign.Left);
            }
            // ReSharper disable once InconsistentNaming
            foreach (var Item in task.Items)
            {
                PrintOrderItemAsText(Item.Name, Item.Count, Item.Price);
            }

            // The total and discount lines appear only when there is a discount; the final total
            // is always printed.
            if (task.DiscountAmount > 0)
            {
                PrintDiscount(task);
            }

            PrintTotalAmount(task);
            PrintBonusInfo(task);

            // A precheck stops after the totals and bonus info. Otherwise the payment block is
            // printed twice, before and after the courier and order number.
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

        private void PrintBonusInfo(KkmPrint task)
        {
            // Short mode prints only the balance, and only when it is positive. Full mode prints
            // status and balance in large text, then the message line by line, centred and framed
            // by blank lines.
            if (task.BonusInfoShort)
            {
                if (task.BonusPoints > 0)
                {
                    TextPrinter.PrintString("Баланс: " + task.BonusPoints.ToString() + " бонусов");
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(task.BonusProgram))
                {
                    TextPrinter.PrintLargeText("Статус: " + task.BonusProgram);
                }
                if (task.BonusPoints > 0)
                {
                    TextPrinter.PrintLargeText("Баланс: " + task.BonusPoints.ToString() + " бонусов");
                }
                if (!string.IsNullOrEmpty(task.BonusMessage))
                {
                    TextPrinter.PrintString(" ");
                    var msgLines = task.BonusMessage.Split(new[] { '\n' });
                    foreach (var line in msgLines)
                    {
                        TextPrinter.PrintString(line, KKmPrintStringAlign.Center);
                    }
                    TextPrinter.PrintString(" ");
                }
            }
        }

        private void PrintLargeOrderNo(KkmPrint task)
        {
            // ReSharper disable once LocalizableElement
            string txt = "Заказ " + task.OrderNo;
            TextPrinter.PrintLargeText(txt, KKmPrintStringAlign.Center);
        }
        private void PrintPaymentInfo(KkmPrint task, string header)
        {
            TextPrinter.PrintString(header);
            TextPrinter.PrintLeftAndRigth(" ЭЛЕКТРОННЫМИ", FormatMoney(task.CashlessAmount));
            // Cash is derived, not read: total 300, discount 30 and cashless 100 give 170.
            decimal cash = task.TotalAmount - task.DiscountAmount - task.CashlessAmount;
            TextPrinter.PrintLeftAndRigth(" НАЛИЧНЫМИ", FormatMoney(cash));
        }

        private void PrintReturnHeader()
        {
            TextPrinter.PrintString("ВОЗВРАТ", KKmPrintStringAlign.Left);
            TextPrinter.PrintString(" ", KKmPrintStringAlign.Left);
        }

        private void PrintDepartmentRkevesits(KkmPrint task)
        {
            TextPrinter.PrintLeftAndRigth("Сумма без НДС", FormatMoney(task.TotalAmount - task.DiscountAmount));
            TextPrinter.PrintLeftAndRigth("СНО:", "УСН доход-расход");
            TextPrinter.PrintLeftAndRigth("Сайт ФНС:", "www.nalog.ru");
            if (!string.IsNullOrEmpty(task.LegalName))
            {
                TextPrinter.PrintLeftAndRigth("Пользователь:", task.LegalName);
            }
            if (!string.IsNullOrEmpty(task.Address))
            {
                TextPrinter.PrintLeftAndRigth("Адрес:", task.Address);
            }
            TextPrinter.PrintString("КАССИР 01");
            // INN is printed here only when there is no fiscal data. With fiscal data it is
            // printed later among the fiscal fields, so it appears at most once.
            if (!string.IsNullOrEmpty(task.Inn) && task.FD == null)
            {
                TextPrinter.PrintLeftAndRigth("ИНН", task.Inn);
            }
            if (!string.IsNullOrEmpty(task.PrinterNo))
            {
                TextPrinter.PrintLeftAndRigth("ЗН ККТ", task.PrinterNo, true);
            }
            // The session number comes from the task's fiscal data when present; otherwise it is
            // queried from the driver.
            int sessionNo = GetSessionNumber(task);
            TextPrinter.PrintLeftAndRigth("Смена №", sessionNo.ToString());
            // The check number prefers the fiscal data, then the task's own number. With neither,
            // no check line is printed.
            if (task.FD != null)
            {
                TextPrinter.PrintLeftAndRigth("Чек №", task.FD.CheckNo.ToString());
            }
            else if (task.CheckNo != null)
            {
                TextPrinter.PrintLeftAndRigth("Чек №", task.CheckNo.ToString());
            }

            if (task.FD != null)
            {
                TextPrinter.PrintLeftAndRigth("Дата Время", task.FD.DateTime.ToString("dd.MM.yyyy HH:mm"));
                TextPrinter.PrintLeftAndRigth("ОФД", "ЗАО <ПФ <СКБ КОНТУР>");
                if (!string.IsNullOrEmpty(task.Inn))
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
                // Without fiscal data only the current local time is printed.
                var dt = DateTime.Now;

                TextPrinter.PrintLeftAndRigth("Дата Время", dt.ToString("dd.MM.yyyy HH:mm"));
            }
        }

        private int GetSessionNumber(KkmPrint task)
        {
            int sessionNo;
            if (task.FD != null)
            {
                sessionNo = task.FD.SessionNo;
            }
            else
            {
                sessionNo = _Driver.GetSessionNumber();
            }
            return sessionNo;
        }

        private void PrintFullOrderNo(KkmPrint task)
        {
            if (string.IsNullOrEmpty(task.OrderNo)) return;

            string txt = "ЗАКАЗ № " + task.OrderNo;
            TextPrinter.PrintString(txt);
        }

        // ReSharper disable once UnusedMember.Local
        // ReSharper disable once InconsistentNaming
        private void PrintFullDocNo(KkmPrint task)
        {
            if (task.CheckNo == null) return;
            string txt = string.Format("ДОК. {0:########}", task.CheckNo.Value);
            TextPrinter.PrintString(txt);
        }

        private void PrintCourier(KkmPrint task)
        {
            if (!string.IsNullOrWhiteSpace(task.CourierName))
            {
                // ReSharper disable once LocalizableElement
                string txt = "Курьер: " + task.CourierName;
                TextPrinter.PrintString(txt, KKmPrintStringAlign.Center);
            }
        }

        private void PrintDateTime(KkmPrint task)
        {
            int checkIdx;
            if (task.CheckNo != null)
            {
                checkIdx = (int)((task.CheckNo.Value - _Rnd.Next(5, 20)) % 10000);
            }
            else
            {
                checkIdx = _Rnd.Next(9999);
            }
            string checkNo = string.Format("#{0:####}", checkIdx);
            string now = string.Format("K01 {0:dd-MM-yy HH:mm}", DateTime.Now);
            TextPrinter.PrintLeftAndRigth(checkNo, now);
        }

        private void PrintTotalAmount(KkmPrint task)
        {
            // Clamped at zero, so a discount larger than the total prints as zero.
            var total = FormatMoney(Math.Max(task.TotalAmount - task.DiscountAmount, 0));
            TextPrinter.PrintLargeTextLeftAndRight("ИТОГ", total);
        }

        private void PrintOrderItemAsText(string name, decimal count, decimal price)
        {
            TextPrinter.PrintString(name);
            TextPrinter.PrintLeftAndRigth("01", GetOrderItemPriceDescription(count, price));
        }

        private string GetOrderItemPriceDescription(decimal count, decimal price)
        {
            // Count 1 prints "100.00 =100.00" and count 2 prints "2.00 X 100.00 =200.00". The
            // invariant culture keeps a dot as the decimal separator.
            if (count == 1)
            {
                return price.ToString("0.00", CultureInfo.InvariantCulture) + " =" + price.ToString("0.00", CultureInfo.InvariantCulture);
            }
            else
            {
                return count.ToString("0.00", CultureInfo.InvariantCulture) + " X " + price.ToString("0.00", CultureInfo.InvariantCulture) + " =" + (count * price).ToString("0.00", CultureInfo.InvariantCulture);
            }
        }

        private static string FormatMoney(decimal amount)
        {
            // Every money value on text receipts gets a leading "=" and two decimals, e.g. 170
            // becomes "=170.00".
            return "=" + amount.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private void PrintDiscount(KkmPrint task)
        {
            TextPrinter.PrintLeftAndRigth("ВСЕГО", FormatMoney(task.TotalAmount));
            TextPrinter.PrintLeftAndRigth("СКИДКА", FormatMoney(task.DiscountAmount));
        }

        public bool PrintReport(bool closeSession, string cashierName)
        {
            // closeSession true selects a Z-report and false an X-report, as the log line names
            // them.
            Logger.Debug(closeSession ? "Z-report" : "X-report");
            CancelCurrentCheck();
            _Driver.SetCachierName(cashierName);

            _Driver.PrintReport(closeSession, IsElectrincZReport);
            // The drawer opens only after an X-report, never after closing the session.
            if (CashDrawerControl && !closeSession)
            {
                if (CashDrawerPort() == "По умолчанию")
                {
                    OpenDrawer();
                }
                else
                {
                    OpenDrawerCOMSignal();
                }
            }
            // Always returns true; failures surface as exceptions from the driver.
            return true;
        }

        public void RepeatCheckByNumber(int fd)
        {
            // A false result is shown to the user as a notification instead of being thrown.
            if (!_Driver.RepeatCheckByNumber(fd))
            {
                UIHelper.Instance.Notify("Ошибка печати чека.");
            }
        }

        private bool IsElectrincZReport
        {
            // Electronic Z-reports are requested only when the AgentId setting equals this exact
            // value.
            get { return Properties.Settings.Default.AgentId == "fridge"; }
        }
        public string GetSavedPassword()
        {
            return Properties.Settings.Default.ReportPassword;
        }

        public string QueryPassword()
        {
            // Returns null when the dialog is closed without confirmation.
            using (var pf = new PasswordForm())
            {
                pf.ShowDialog();
                if (pf.IsOK)
                {
                    return pf.Password;
                }
            }
            return null;
        }

        public void PrintTextMessage(KkmPrint message)
        {
            // Each line keeps its own alignment and boldness; the paper is cut after the last
            // line.
            foreach (var item in message.Lines)
            {
                PrintTextMessageLine(item);
            }
            _Driver.CutCheck();
        }

        private void PrintTextMessageLine(KKmPrintStringLine line)
        {
            TextPrinter.PrintString(line.Text, line.Align, line.Bold);
        }

        public void PrintDeleteProducts(ServiceCheckPrintTask message)
        {
            TextPrinter.PrintLargeText("СПИСАНИЕ БЛЮД", KKmPrintStringAlign.Left);
            TextPrinter.PrintString(" ", KKmPrintStringAlign.Left);
            foreach (var item in message.Products)
            {
                TextPrinter.PrintLeftAndRigth(item.Name, string.Format("x {0}", item.Count));
            }
            TextPrinter.FillChar('-');
            TextPrinter.PrintLeftAndRigth("Время", message.Time);
            TextPrinter.PrintLeftAndRigth("Заказ", message.OrderCode);
            if (!string.IsNullOrEmpty(message.Table))
                TextPrinter.PrintLeftAndRigth("Стол", message.Table);
            TextPrinter.PrintLeftAndRigth("Пользователь", message.User);
            // Two blank lines are printed before the cut.
            TextPrinter.PrintString(" ", KKmPrintStringAlign.Left);
            TextPrinter.PrintString(" ", KKmPrintStringAlign.Left);

            _Driver.CutCheck();
        }

        public void OpenDrawer()
        {
            _Driver.OpenDrawer();
        }

        public ITextPrinter TextPrinter { get; private set; }

        /// <summary>
        /// Both drawer settings are read again on every use, so a change takes effect without
        /// rebuilding the device.
        /// </summary>
        private bool CashDrawerControl { get { return Properties.Settings.Default.CashDrawerControl; } }
        private string CashDrawerPort()
        {
            return Properties.Settings.Default.ComPortCashDrawer;
        }

        public void PrintCheckCorrection(decimal amount, DateTime checkDate, string cashierName, bool isCash)
        {
            _Driver.PrintCheckCorrection(amount, checkDate, cashierName, isCash);
        }

        public KkmInfo DeviceInfo()
        {
            return _Driver.DeviceInfo();
        }
    }
}
