/*
 * Owns the KKMDevice and the card payment terminal, and is the single entry point through which
 * the HTTP layer and the rest of the agent drive them. Register calls are serialized on one lock
 * and terminal calls on another, so a card payment can run while a check prints. When the register
 * cannot be opened, or drops out mid-print, KKM is set to null and KkmStateChanged fires. A
 * background thread then retries the connection every five seconds until it succeeds. Order
 * printing picks among text, test, thermoprinter and fiscal paths, and recovers once from an open
 * check or an overlong shift before retrying.
 */
using KKMCommon.Messages;
using KKMAgent.KKM;
using KKMAgent.Printer;
using NLog;
using System;
using System.Linq;
using System.Threading;

namespace KKMAgent.Logic
{
    public class DeviceManager : IDisposable
    {
        private static readonly Logger _Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Raised with null args whenever KKM may have changed: at the end of Init, when a
        /// disconnect is detected mid-print, and when the reconnect thread finishes. Handlers read
        /// HasKkm for the actual state.
        /// </summary>
        public event EventHandler KkmStateChanged;
        /// <summary>
        /// Relays the current KKMDevice's own completion event; TryInitKkm attaches the relay anew
        /// to each device it creates.
        /// </summary>
        public event EventHandler<PrintArgs> CheckPrintComplete;
        /// <summary>
        /// Relays the terminal's ReinitializationRequired event, with the terminal as sender.
        /// </summary>
        public event EventHandler RestartApp;

        /// <summary>
        /// Independent of KKM and of both locks; HttpServer calls it directly for service tickets.
        /// </summary>
        public readonly ServiceCheckPrinter ServiceCheckPrinter = new ServiceCheckPrinter();

        /// <summary>
        /// Non-null only while a reconnect loop runs; StartReconnectThread uses it to keep to one
        /// loop at a time.
        /// </summary>
        private Thread _ReconnectThread;
        /// <summary>
        /// Set through SetAgent; only the thermoprinter branch of ProcessKKmOrderIn uses it, for
        /// the check template and the blank printer.
        /// </summary>
        private Agent _Agent;

        /// <summary>
        /// Null when the register is disabled, failed to open, or was dropped after
        /// DeviceIsNotConnected; HasKkm reports this.
        /// </summary>
        private KKMDevice KKM;
        private Payment.IPaymentDevice PaymentDevice;

        /// <summary>
        /// Guards every KKM call, while the payment lock guards the terminal separately; no method
        /// here holds both at once.
        /// </summary>
        private readonly object _kkmLock = new object();
        private readonly object _paymentLock = new object();

        public DeviceManager()
        {
            // The constructor fails when the PaymentDeviceType setting names no known terminal,
            // because UpdatePaymentDevice throws for it.
            UpdatePaymentDevice();
            PaymentDevice.ReinitializationRequired += (o, e) => RestartApp?.Invoke(o, e);
        }

        public void SetAgent(Agent a_agent)
        {
            _Agent = a_agent;
        }

        /// <summary>
        /// Subscribers attached after Init miss its KkmStateChanged, which is raised at the end
        /// whether the register opened, failed or is disabled.
        /// </summary>
        public void Init()
        {
            try
            {
                TryInitKkm();
            }
            catch (Exception e)
            {
                // Ensures HasKkm reads false while the reconnect thread retries.
                KKM = null;

                UIHelper.Instance.Notify("Ошибка ККМ. " + e.Message);

                StartReconnectThread();
            }

            KkmStateChanged?.Invoke(this, null);
        }

        /// <summary>
        /// Casts the stored integer setting; a value outside the enum survives the cast and reaches
        /// the default branch of UpdatePaymentDevice.
        /// </summary>
        public PaymentDeviceType PaymentDeviceType => (PaymentDeviceType)Properties.Settings.Default.PaymentDeviceType;

        /// <summary>
        /// Replaces PaymentDevice with a new instance of the terminal class the setting selects.
        /// Any other setting value throws and leaves the previous device in place.
        /// </summary>
        public void UpdatePaymentDevice()
        {
            switch (PaymentDeviceType)
            {
                case PaymentDeviceType.Sberbank:
                    PaymentDevice = new Payment.SberbankPaymentDevice();
                    break;
                case PaymentDeviceType.Arcus:
                    PaymentDevice = new Payment.ArcusPaymentDevice();
                    break;
                case PaymentDeviceType.Inpass:
                    PaymentDevice = new Payment.InpassPaymentDevice();
                    break;
                default:
                    throw new Exception("Invalid payment device");
            }
        }

        /// <summary>
        /// Disposes the register and aborts a running reconnect loop; the payment device is not
        /// touched.
        /// </summary>
        public void Dispose()
        {
            KKM?.Dispose();

            _ReconnectThread?.Abort();
        }

        /// <summary>
        /// Opens a fresh register connection, disposing any previous one first. With KkmDisabled it
        /// returns at once and leaves KKM unchanged, which the reconnect loop also counts as
        /// success. If the KKMDevice constructor throws, KKM stays null and the exception reaches
        /// the caller.
        /// </summary>
        private void TryInitKkm()
        {
            if (Properties.Settings.Default.KkmDisabled)
            {
                return;
            }

            if (KKM != null)
            {
                KKM.Dispose();
                KKM = null;
            }

            KKM = new KKMDevice();
            KKM.CheckPrintComplete += (o, e) => CheckPrintComplete?.Invoke(o, e);
        }

        /// <summary>
        /// Reprints an earlier document by request.FD, and throws an error when no register is
        /// connected.
        /// </summary>
        public void ProcessCheckByFD(PrintCheckByFD request)
        {
            lock (_kkmLock)
            {
                if (KKM == null)
                {
                    throw new Exception("ККМ не подключена");
                }
                KKM.RepeatCheckByNumber(request.FD);
            }
        }

        /// <summary>
        /// Prints a template as non-fiscal text. An open check left on the register is cancelled
        /// and the print is retried once. An overlong shift is only logged and rethrown, unlike in
        /// ProcessKKmOrder. A lost connection drops KKM, signals the change, starts reconnecting
        /// and rethrows.
        /// </summary>
        public void ProcessKKMPrintNoFiscalData<T>(TemplateValues a_values, T a_template)
        {
            lock (_kkmLock)
            {
                try
                {
                    KKM.TextPrinter.PrintCheckMultilineTemplate(a_values, a_template);
                    return;
                }
                catch (KKMAgent.KKM.AnotherCheckOpenException e)
                {
                    _Logger.Warn("Agent error {0} {1}", e, e.InnerException);
                    KKM.CancelCurrentCheck();
                }
                catch (KKMAgent.KKM.ToLongSessionException)
                {
                    _Logger.Warn("Agent error ToLongSessionException");
                    throw;
                }
                catch (KKMAgent.KKM.DeviceIsNotConnected)
                {
                    _Logger.Error("Agent error DeviceIsNotConnected");
                    // Clearing KKM before rethrowing makes later calls see no register until the
                    // reconnect loop replaces it.
                    KKM = null;
                    KkmStateChanged?.Invoke(this, null);
                    StartReconnectThread();
                    throw;
                }

                // The open check is cancelled, so the text is printed again.
                KKM.TextPrinter.PrintCheckMultilineTemplate(a_values, a_template);
            }
        }

        /// <summary>
        /// Prints an order under the register lock and returns fiscal data only for fiscal checks.
        /// The first attempt may hit an open check, which is cancelled, or an overlong shift, which
        /// is answered with a report under the order's cashier. Either way ProcessKKmOrderIn then
        /// runs once more outside the handlers, so a second failure goes straight to the caller.
        /// </summary>
        public CheckFiscalData ProcessKKmOrder(KkmPrint order)
        {
            lock (_kkmLock)
            {
                _Logger.Info("ProcessOrder {0}. Code {1}, Total {2}, Discount {3}. IsFiscal {4}. IsReturn {5}", 
                order.OrderId, order.OrderNo, order.TotalAmount, order.DiscountAmount, order.IsFiscal, order.IsReturn);
                try
                {
                    return ProcessKKmOrderIn(order);
                }
                catch (KKMAgent.KKM.AnotherCheckOpenException e)
                {
                    _Logger.Warn("Agent error {0} {1}", e, e.InnerException);
                    KKM.CancelCurrentCheck();
                }
                catch (KKMAgent.KKM.ToLongSessionException)
                {
                    _Logger.Warn("Agent error ToLongSessionException");
                    // Prints a report with the close flag set, as CloseShift does by default; the
                    // order is then retried below.
                    KKM.PrintReport(true, order.CashierName);
                }
                catch (KKMAgent.KKM.DeviceIsNotConnected)
                {
                    _Logger.Error("Agent error DeviceIsNotConnected");
                    KKM = null;
                    KkmStateChanged?.Invoke(this, null);
                    StartReconnectThread();
                    throw;
                }

                return ProcessKKmOrderIn(order);
            }
        }

        /// <summary>
        /// Starts at most one retry loop; while one runs, the field check turns a second call into
        /// a no-op.
        /// </summary>
        private void StartReconnectThread()
        {
            if (_ReconnectThread != null)
            {
                return;
            }

            // Retries TryInitKkm every five seconds until one attempt returns without throwing. It
            // then signals the new state and clears the field, so a later disconnect can start a
            // fresh loop.
            _ReconnectThread = new Thread(_ =>
            {
                while (true)
                {
                    try
                    {
                        TryInitKkm();
                    }
                    catch
                    {
                        Thread.Sleep(5000);
                        continue;
                    }

                    break;
                }

                KkmStateChanged?.Invoke(this, null);
                _ReconnectThread = null;
            });

            _ReconnectThread.Start();
        }

        /// <summary>
        /// Returns null instead of throwing when no register is connected, and HttpServer passes
        /// that on as data.
        /// </summary>
        internal KkmInfo GetKkmInfo()
        {
            lock (_kkmLock)
            {
                if (KKM == null)
                {
                    return null;
                }

                return KKM.DeviceInfo();
            }
        }

        /// <summary>
        /// Chooses one output path per order, in this precedence: a text message, a test print, the
        /// thermoprinter driver, then a fiscal sale, fiscal return or plain text. Only the fiscal
        /// branch returns data; every other branch returns null. Its only caller is
        /// ProcessKKmOrder, which holds _kkmLock.
        /// </summary>
        private CheckFiscalData ProcessKKmOrderIn(KkmPrint order)
        {
            if (order.IsTextMessage)
            {                
                KKM.PrintTextMessage(order);
                return null;
            }

            if (!string.IsNullOrEmpty(order.TestPrint))
            {
                KKM.TextPrinter.PrintCheckMultiline(order.TestPrint);
                return null;
            }

            CheckFiscalData fd = null;

            // With the thermoprinter setting, the order goes to the agent's blank printer using
            // the saved template. It is then also passed to KKM.PrintTermoprinterOrderProcess and
            // never reaches the fiscal path.
            if(SettingsForm._isDriverTermoprinter)
            {
                BlankConfig bcon = BlankConfig.GetFromString(_Agent.GetSaveTemplateCheck());
                // Only the name, price and count of each item reach the blank; marking codes and
                // other item fields are dropped.
                ProductInfo[] products = order.Items.Select(x => new ProductInfo()
                {
                    Name = x.Name,
                    Price = x.Price,
                    Count = x.Count
                }).ToArray();

                PrintOrderBlank blank = new PrintOrderBlank
                {
                    PrinterName = "",
                    OrderNo = order.OrderNo,
                    OperatorName = order.CashierName,
                    DiscountAmount = order.DiscountAmount,
                    Products = products,
                    ApplyTime = DateTime.Now,
                    Currency = " AED"
                };

                // A return only changes the blank header; prices and counts are printed as given.
                if (order.IsReturn)
                {
                    blank.header = "RETURN (يعود)";
                }

                TemplateValues tv = blank.GetTemplateValues(false, false, false, true);

                // Without an agent the blank printer is skipped, while the register call below
                // still runs.
                if (_Agent != null)
                {
                    _Agent.GetBlankPrinter().Print(tv, bcon, Properties.Settings.Default.PrinterName, blank.OrderNo);
                }

                KKM.PrintTermoprinterOrderProcess(order);

                return null;
            }

            // A fiscal order that IsFiscalCheck rejects is still printed, as text, and yields null
            // fiscal data.
            if (IsFiscalCheck(order))
            {
                if (order.IsReturn)
                {
                    fd = KKM.ReturnOrder(order);
                }
                else
                {
                    fd = KKM.PrintFiscalOrder(order);
                }
            }
            else
            {
                KKM.PrintOrderAsText(order);
            }

            return fd;
        }

        /// <summary>
        /// An order is fiscal only when it is flagged so and either something remains to pay after
        /// the discount or an item carries a marking code. Example: IsFiscal true, TotalAmount 500,
        /// DiscountAmount 500 and no marking codes gives false; with DiscountAmount 100 it gives
        /// true.
        /// </summary>
        private static bool IsFiscalCheck(KkmPrint order)
        {
            if (!order.IsFiscal)
            {
                return false;
            }

            if (order.TotalAmount > order.DiscountAmount)
            {
                return true;
            }

            return order.Items.Any(x => !string.IsNullOrEmpty(x.MarkingCode));
        }

        /// <summary>
        /// Runs a card payment on the terminal. The payment lock allows one terminal operation at a
        /// time without blocking register printing.
        /// </summary>
        public ProcessPaymentResponse CashlessPayment(ProcessPaymentRequest req)
        {
            lock (_paymentLock)
            {
                return PaymentDevice.ProcessPayment(req);
            }
        }

        /// <summary>
        /// Only the amount is passed to the terminal for a refund.
        /// </summary>
        public ProcessPaymentResponse CashlessReturn(decimal amount)
        {
            lock (_paymentLock)
            {
                return PaymentDevice.ProcessReturn(amount);
            }
        }

        public void PrintCheckCorrection(decimal cashlessAmount, DateTime value, string cashierName, bool isCash)
        {
            lock (_kkmLock)
            {
                KKM.PrintCheckCorrection(cashlessAmount, value, cashierName, isCash);
            }
        }

        /// <summary>
        /// Prints the register report first. Then, if the terminal has a driver, it closes the
        /// terminal shift and prints the terminal's report text on the register. Terminal failures
        /// are logged and swallowed, so the register part stands even when the terminal fails. The
        /// register lock is released before the terminal lock is taken, and PrintTextCheck takes it
        /// again afterwards.
        /// </summary>
        public void CloseShift(string cashierName, bool a_closeShift = true)
        {
            lock (_kkmLock)
            {
                KKM.PrintReport(a_closeShift, cashierName);
            }

            if (HasPaymentDevice)
            {
                try
                {
                    var report = ClosePaymentShift();
                    // An empty terminal report prints nothing.
                    if (!string.IsNullOrEmpty(report))
                    {
                        PrintTextCheck(report);
                    }
                }
                catch (Exception e)
                {
                    _Logger.Error("Close payment device shift {0} {1}", e, e.InnerException);
                }
            }
        }

        /// <summary>
        /// Bypasses both locks and ignores the result of PrintFromXml.
        /// </summary>
        public void PrintLabelXml(string labelXml)
        {
            FenlefenWin32.PrintFromXml(labelXml);
        }

        public string ClosePaymentShift()
        {
            lock (_paymentLock)
            {
                return PaymentDevice.CloseShift();
            }
        }

        /// <summary>
        /// Reflects the driver of the current PaymentDevice, which UpdatePaymentDevice may replace.
        /// </summary>
        public bool HasPaymentDevice => PaymentDevice.HasDriver;

        public void PrintTextCheck(string text, string qr = null)
        {
            lock (_kkmLock)
            {
                KKM.TextPrinter.PrintCheckMultiline(text, qr);
            }
        }

        public void PrintQrCode(string qr)
        {
            lock (_kkmLock)
            {
                KKM.PrintQrCode(qr);
            }
        }

        public string PrintCashlessReport(bool statisticDetailed)
        {
            lock (_paymentLock)
            {
                return PaymentDevice.PrintStatistic(statisticDetailed);
            }
        }

        /// <summary>
        /// Read without the lock, so it is a snapshot that the reconnect loop or a disconnect can
        /// change right after.
        /// </summary>
        public bool HasKkm => KKM != null;

        public void PrintDeleteProducts(ServiceCheckPrintTask message)
        {
            lock (_kkmLock)
            {
                KKM.PrintDeleteProducts(message);
            }
        }

        public void PrintKkmReport(bool closeSession, string cashierName)
        {
            lock (_kkmLock)
            {
                KKM.PrintReport(closeSession, cashierName);
            }
        }

        public void OpenDrawer()
        {
            lock (_kkmLock)
            {
                KKM.OpenDrawer();
            }
        }

        public string CachlessServiceMenu()
        {
            lock (_paymentLock)
            {
                return PaymentDevice.ServiceMenu();
            }
        }

        internal void LoadClicheImage(string clicheFullPath)
        {
            lock (_kkmLock)
            {                
                KKM.LoadClicheImage(clicheFullPath);
            }
        }
    }
}
