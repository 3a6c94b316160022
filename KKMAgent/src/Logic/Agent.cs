/*
 * Connects a cash-register agent to a message broker and turns incoming messages into work on
 * local devices. Init calls TryConnect, which subscribes one queue per enabled feature; if that
 * fails, a background thread retries every five seconds. Print orders, blanks and route sheets are
 * first persisted in a LocalQueue, whose worker thread then calls ProcessOrder, PrintBlankEvent or
 * RoutingSheetEvent and retries while they return false. Payment requests run on their own thread
 * and send their responses back through another persisted queue. Fiscal operations are serialised
 * by one static lock.
 */
using Newtonsoft.Json;
using KKMCommon.Messages;
using KKMCommon.Manager;
using KKMAgent.Printer;
using NLog;
using System;
using System.Linq;
using KKMAgent.Logic;
using System.Configuration;
using System.Windows.Forms;
using KKMAgent.KKM;
using Newtonsoft.Json.Linq;

namespace KKMAgent.Logic {
    public class Agent {
        private static readonly NLog.Logger _Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so every Agent instance shares it; ProcessOrder and ProcessCloseSession hold it
        /// while the fiscal device is in use.
        /// </summary>
        private static readonly object _LockObj = new object();
        private MessageManager _MessageManager;
        private string _Id;
        private readonly DeviceManager _DeviceManager;
        private bool _IsProcess;
        /// <summary>
        /// Starts at tick zero, so the first statistic request is never throttled by
        /// ProcessPaymentRequest.
        /// </summary>
        private DateTime _PrintStatisticLastTime = new DateTime(0);
        private bool _PrintStatisticLastType;
        /// <summary>
        /// Volatile because it is set on the broker callback thread and cleared on the payment
        /// worker thread.
        /// </summary>
        private volatile bool _paymentProcessing;
        private System.Threading.Thread _ReconnectThread;
        private readonly BlankPrinter _BlankPrinter;
        private readonly TermoBlankPrinter _TermoBlankPrinter;
        private readonly TemplatesListConfig _Templates;
        private readonly LocalQueue<KkmPrint> _PrintCheckQueue;
        private readonly LocalQueue<PrintOrderBlank> _PrintOrderBlankQueue;
        private readonly LocalQueue<PrintRouteSheet> _PrintRouteSheetQueue;
        private readonly LocalQueue<ProcessPaymentResponse> _SendCashlessPaymentResponseQueues;
        /// <summary>
        /// XML of the blank template used by PrintBlankEvent and returned by GetSaveTemplateCheck;
        /// it is reselected from configuration on every TryConnect.
        /// </summary>
        private string _SaveTemplateCheck = "";

        /// <summary>
        /// Raised with null event args after Init and after the reconnect thread finishes, so
        /// listeners should read Connected rather than the arguments.
        /// </summary>
        public event EventHandler QueueStateChanged;

        public Agent(DeviceManager deviceManager) {
            _DeviceManager = deviceManager;
            var barcodeHelper = new BarcodeHelper();
            _BlankPrinter = new BlankPrinter(barcodeHelper);
            _TermoBlankPrinter = new TermoBlankPrinter(barcodeHelper);
            // Route-sheet templates come from an embedded resource; RoutingSheetEvent later
            // requires exactly one template named route-sheet in it.
            _Templates = TemplatesListConfig.LoadFrom(KKMAgent.Properties.Resources.route_sheet);

            // Each LocalQueue starts its own worker thread and replays files left on disk, so
            // persisted orders may be processed before Init connects to the broker.
            _PrintCheckQueue = new LocalQueue<KkmPrint>(ProcessOrder);
            _PrintOrderBlankQueue = new LocalQueue<PrintOrderBlank>(PrintBlankEvent);
            _PrintRouteSheetQueue = new LocalQueue<PrintRouteSheet>(RoutingSheetEvent);
            // A repeat timeout of 1 makes a failed response send retry after about one second
            // instead of the default ten.
            _SendCashlessPaymentResponseQueues = new LocalQueue<ProcessPaymentResponse>(SendCashlessPayment, new LocalQueueSettings() { RepeatTimeout = 1 });
            _SaveTemplateCheck = KKMAgent.Properties.Resources.xml_small;
            // The small template is the default; only the exact value dubai switches to the
            // alternative.
            if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["GlobalTemplateCheck"]) && ConfigurationManager.AppSettings["GlobalTemplateCheck"] == "dubai")
            {
                _SaveTemplateCheck = KKMAgent.Properties.Resources.xml_dubai;
            }
        }

        /// <summary>
        /// An empty id leaves the agent disconnected with no reconnect thread, so Connected stays
        /// false and QueueStateChanged is not raised.
        /// </summary>
        public void Init(string id) {
            _Id = id;
            if (String.IsNullOrEmpty(_Id)) {
                return;
            }

            try {
                TryConnect(true);
            }
            catch (QueueConnectionErrorException ex) {
                _Logger.Warn("QueueConnectionErrorException {0} {1}", ex, ex.InnerException);
                // TryConnect may have stored a half-subscribed manager before throwing, so it is
                // disposed and cleared here to keep Connected false until the retry succeeds.
                _MessageManager?.Dispose();
                _MessageManager = null;
                StartReconnectTimer();
            }
            catch (Exception ex) {
                _Logger.Warn($"TryConnect other error {ex} {ex.Message}");
                _MessageManager?.Dispose();
                _MessageManager = null;
                StartReconnectTimer();
            }

            // Raised whether or not the connection succeeded.
            QueueStateChanged?.Invoke(this, null);
        }

        /// <summary>
        /// Throws on any broker failure, including a duplicate unique queue. Callers treat every
        /// throw as "retry later". _MessageManager is set before subscribing, so a partial failure
        /// leaves it non-null until the caller disposes and clears it.
        /// </summary>
        private void TryConnect(bool createQueues = true) {
            var connectionString = ConfigurationManager.ConnectionStrings["MQ"].ConnectionString;
            var messageManager = new MessageManager(new string[] { connectionString }, 1);
            _SaveTemplateCheck = KKMAgent.Properties.Resources.xml_small;
            if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["GlobalTemplateCheck"]) && ConfigurationManager.AppSettings["GlobalTemplateCheck"] == "dubai")
            {
                _SaveTemplateCheck = KKMAgent.Properties.Resources.xml_dubai;
            }
            var uniqQueue = false;
            // Any non-empty value other than the exact string false turns on the uniqueness check.
            if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["RabbitCheckUniq"]) && ConfigurationManager.AppSettings["RabbitCheckUniq"] != "false")
            {
                uniqQueue = true;
            }
            // Stored before any subscription so the handlers and Connected see the new manager.
            _MessageManager = messageManager;
            if (!Properties.Settings.Default.KkmDisabled) {
                // Queue names are a fixed prefix plus the agent id, bound with the id as routing
                // key; for id 7 this gives PrintCheck_7 bound to the PrintCheck exchange with key
                // 7.
                var queuePrintCheck = "PrintCheck_" + _Id;
                // The uniqueness check only runs when the fiscal device is enabled.
                if (uniqQueue && !messageManager.CheckUniqQueue("UniqQueue_" + _Id))
                {
                    throw new Exception("a unique queue already exists or an error occurred while creating the queue: " + _Id);
                }
                if (createQueues) {
                    messageManager.CreateAndBindQueue(queuePrintCheck, "PrintCheck", _Id);
                }
                messageManager.SubscribeQueueCallback<KkmPrint>(queuePrintCheck, ProcessOrderMessage);
            }

            var queueServiceCheck = "PrintKkmService_" + _Id;
            if (createQueues) {
                messageManager.CreateAndBindQueue(queueServiceCheck, "PrintKkmService", _Id);
            }
            messageManager.SubscribeQueue<ServiceCheckPrintTask>(queueServiceCheck, ProcessServiceCheck);

            // The payment queue is subscribed only when a payment device is present; blank and
            // route-sheet queues only when a printer name is configured.
            if (_DeviceManager.HasPaymentDevice) {
                var queueKkmCashless = "Payment_" + _Id;
                if (createQueues) {
                    messageManager.CreateAndBindQueue(queueKkmCashless, "kkm_auto_cashless", _Id);
                }
                messageManager.SubscribeQueue<ProcessPaymentRequest>(queueKkmCashless, ProcessPaymentRequest);
            }

            if (!String.IsNullOrEmpty(Properties.Settings.Default.PrinterName)) {
                if (createQueues) {
                    messageManager.CreateAndBindQueue("PrintBlank_" + _Id, "PrintBlank", _Id);
                }
                messageManager.SubscribeQueueCallback<PrintOrderBlank>("PrintBlank_" + _Id, PrintBlankEventMessage);

                if (createQueues) {
                    messageManager.CreateAndBindQueue("RoutingSheet_" + _Id, "RoutingSheet", _Id);
                }
                messageManager.SubscribeQueueCallback<PrintRouteSheet>("RoutingSheet_" + _Id, RoutingSheetEventMessage);
            }
        }

        public void Stop() {
            _MessageManager?.Dispose();
            _MessageManager = null;
            _ReconnectThread?.Abort();
            _ReconnectThread = null;
        }

        public LocalQueue<KkmPrint> GetQueuePrintCheck() {
            return _PrintCheckQueue;
        }

        public bool Connected => _MessageManager != null;

        public BlankPrinter GetBlankPrinter() {
            return _BlankPrinter;
        }

        /// <summary>
        /// Only one reconnect thread runs at a time; a second call while it is alive does nothing.
        /// </summary>
        private void StartReconnectTimer() {
            if (_ReconnectThread != null) {
                return;
            }
            _ReconnectThread = new System.Threading.Thread(_ => {
                while (true) {
                    // Clearing the id ends the retry loop without connecting.
                    if (String.IsNullOrEmpty(_Id))
                    {
                        break;
                    }
                    try {
                        TryConnect(true);
                    }
                    catch (Exception) {
                        _MessageManager?.Dispose();
                        _MessageManager = null;
                        // Waits five seconds between attempts; the loop ends on the first
                        // successful TryConnect.
                        System.Threading.Thread.Sleep(5000);
                        continue;
                    }
                    break;
                }
                _ReconnectThread = null;
                // This runs on the reconnect thread, not on the thread that called Init, so
                // handlers that touch the UI must marshal to it.
                QueueStateChanged?.Invoke(this, null);
            });
            _ReconnectThread.Start();
        }

        /// <summary>
        /// Returns false without a fiscal device after a ten-second pause, so a retrying caller
        /// waits before trying again.
        /// </summary>
        private bool ProcessCloseSession(SessionClose session)
        {
            lock (_LockObj)
            {
                if (!_DeviceManager.HasKkm)
                {
                    System.Threading.Thread.Sleep(10000);
                    return false;
                }
                _DeviceManager.CloseShift(null, true);
            }
            return true;
        }

        /// <summary>
        /// The order is written to disk before cb(true) is called; if cb throws, the file is
        /// deleted and the item is never given to the worker.
        /// </summary>
        private void ProcessOrderMessage(KkmPrint order, Action<bool> cb)
        {
            var item = _PrintCheckQueue.Add(order);
            try
            {
                cb(true);
                _PrintCheckQueue.Run(item);
            }
            catch
            {
                _PrintCheckQueue.Cancel(item);
            }
        }

        /// <summary>
        /// Return value drives LocalQueue: false keeps the order for another attempt after the
        /// queue's repeat timeout, true deletes its file.
        /// </summary>
        private bool ProcessOrder(KkmPrint order)
        {
            if (Properties.Settings.Default.KkmDisabled)
            {
                // With the fiscal device disabled in settings every order is retried forever,
                // about every twenty seconds counting this pause.
                UIHelper.Instance.Notify("ККМ отсутсвует");
                System.Threading.Thread.Sleep(10000);
                return false;
            }
            lock (_LockObj)
            {
                // While another order is being processed, false sends this one back to the queue
                // for a later pass.
                if (_IsProcess)
                {
                    return false;
                }

                if (!_DeviceManager.HasKkm)
                {
                    System.Threading.Thread.Sleep(10000);
                    return false;
                }

                // A UniqCode already stored in the complete folder means the order was printed
                // before, so true drops it without printing again.
                if (order.UniqCode != null && _PrintCheckQueue.CheckComplete(order.UniqCode))
                {
                    _Logger.Warn("Duplicate check detected: " + order.UniqCode);
                    return true;
                }

                if (order == null)
                {
                    _Logger.Error("Agent error Message is null");
                    return true;
                }
                
                try
                {
                    _IsProcess = true;
                    // The flags are checked in this order, so closing the shift wins over an X
                    // report, which wins over an info check, then a correction, then a normal
                    // order.
                    if (order.CloseKkmSession)
                    {
                        _DeviceManager.CloseShift(order.CashierName, true);
                    }
                    else if (order.PrintXreport)
                    {
                        // The same CloseShift call as above, but with false as the second
                        // argument.
                        _DeviceManager.CloseShift(order.CashierName, false);
                    }
                    else if (order.InfoCheck != null)
                    {
                        var printer = new InfoCheckPrinter(_BlankPrinter);
                        printer.Print(order.InfoCheck);
                    }
                    else if (order.CorrectionDate.HasValue)
                    {
                        // The last argument is true only when DiscountAmount is positive.
                        _DeviceManager.PrintCheckCorrection(order.CashlessAmount, order.CorrectionDate.Value, order.CashierName, order.DiscountAmount > 0);
                    }
                    else
                    {
                        _DeviceManager.ProcessKKmOrder(order);
                    }
                }
                catch (KKMAgent.KKM.ReturnInvaludSumException)
                {
                    _Logger.Error("Agent error ReturnInvaludSumException");
                }
                catch (Exception ex)
                {
                    _Logger.Error("Agent error Exception {0} {1}", ex, ex.InnerException);
                    UIHelper.Instance.Notify(ex.Message);
                    System.Threading.Thread.Sleep(10000);
                    return false;
                }
                finally
                {
                    _IsProcess = false;
                }
                // Recording the UniqCode after success is what lets the duplicate check above skip
                // redelivered orders.
                if (order.UniqCode != null)
                {
                    _PrintCheckQueue.SaveComplete(order.UniqCode, order);
                }
            }
            return true;
        }

        private void RoutingSheetEventMessage(PrintRouteSheet order, Action<bool> cb)
        {
            var item = _PrintRouteSheetQueue.Add(order);
            try
            {
                cb(true);
                _PrintRouteSheetQueue.Run(item);
            }
            catch
            {
                _PrintRouteSheetQueue.Cancel(item);
            }
        }

        /// <summary>
        /// Returns true as soon as the print is handed to TaskQueue, so the persisted item is
        /// removed before printing finishes; print errors are only logged and shown.
        /// </summary>
        private bool RoutingSheetEvent(PrintRouteSheet message) {
            if (String.IsNullOrWhiteSpace(Properties.Settings.Default.PrinterName)) {
                _Logger.Error("Empty printer name");
                // With no printer configured the route sheet is dropped, not retried.
                return true;
            }

            // Single throws when there is no route-sheet template or more than one; LocalQueue
            // catches that and retries on its next pass.
            var template = _Templates.TermoTemplates.Single(x => x.TemplateName == "route-sheet");
            var values = message.GetTemplateValues();
            TaskQueue.AddTask(KKMAgent.Properties.Settings.Default.PrinterName, () => {
                try {
                    // When the configured printer is the fiscal device, the sheet is printed
                    // through DeviceManager instead of the thermal blank printer.
                    if (Properties.Settings.Default.PrinterName == KKMAgent.SettingsForm.m_fiscalPrinterName) {

                        _DeviceManager.ProcessKKMPrintNoFiscalData(values, template);

                    } else {
                        _TermoBlankPrinter.Print(values, template, Properties.Settings.Default.PrinterName, null, "route-sheet", null);
                    }
                }
                catch (Exception err) {
                    UIHelper.Instance.Notify($"Error: {err.InnerException}");
                    _Logger.Error($"Error {err} {err.InnerException}");
                }
                return true;
            });

            return true;
        }

        private void PrintBlankEventMessage(PrintOrderBlank order, Action<bool> cb)
        {
            var item = _PrintOrderBlankQueue.Add(order);
            try
            {
                cb(true);
                _PrintOrderBlankQueue.Run(item);
            }
            catch
            {
                _PrintOrderBlankQueue.Cancel(item);
            }
        }

        /// <summary>
        /// Works like RoutingSheetEvent but uses the selected blank template XML and the plain
        /// blank printer.
        /// </summary>
        private bool PrintBlankEvent(PrintOrderBlank message) {
            if (String.IsNullOrWhiteSpace(Properties.Settings.Default.PrinterName)) {
                _Logger.Error("Empty printer name");
                return true;
            }

            string xmlStr = GetSaveTemplateCheck();
            var template = BlankConfig.GetFromString(xmlStr);

            // GetTemplateValues receives whether the target is the fiscal device, so values can be
            // built differently for it.
            bool isFiscal = false;
            if (Properties.Settings.Default.PrinterName == KKMAgent.SettingsForm.m_fiscalPrinterName)
            {
                isFiscal = true;
            }

            var values = message.GetTemplateValues(isFiscal, true, true, false);
            TaskQueue.AddTask(KKMAgent.Properties.Settings.Default.PrinterName, () =>
            {
                try
                {
                    if (Properties.Settings.Default.PrinterName == KKMAgent.SettingsForm.m_fiscalPrinterName)
                    {

                        _DeviceManager.ProcessKKMPrintNoFiscalData(values, template);

                    }
                    else
                    {
                        _BlankPrinter.Print(values, template, Properties.Settings.Default.PrinterName, message.OrderNo);
                    }
                }
                catch (Exception err)
                {
                    UIHelper.Instance.Notify($"Error: {err.InnerException}");
                    _Logger.Error($"Error {err} {err.InnerException}");
                }
                return true;
            });

            return true;
        }

        /// <summary>
        /// Label jobs go straight to the label printer and need no fiscal device; other service
        /// checks wait ten seconds and retry while there is none.
        /// </summary>
        private bool ProcessServiceCheck(ServiceCheckPrintTask message)
        {
            if (message.LabelXml != null)
            {
                _DeviceManager.PrintLabelXml(message.LabelXml);
                return true;
            }
            if (!_DeviceManager.HasKkm)
            {
                System.Threading.Thread.Sleep(10000);
                return false;
            }
            _DeviceManager.PrintDeleteProducts(message);
            return true;
        }

        /// <summary>
        /// Always returns true, so the broker message is consumed even when the request is
        /// throttled or skipped; the payment itself runs on a separate thread.
        /// </summary>
        private bool ProcessPaymentRequest(ProcessPaymentRequest req) {
            if (req.PrintStatistic) {
                // Blocks a repeat of the same report kind within one minute: a detailed report 30
                // seconds after another detailed one is skipped, but a summary report then is
                // printed.
                if (DateTime.Now - _PrintStatisticLastTime < TimeSpan.FromMinutes(1) && _PrintStatisticLastType == req.StatisticDetailed) {
                    _Logger.Debug("Print statistic repeat blocked");
                    return true;
                }
                var result = _DeviceManager.PrintCashlessReport(req.StatisticDetailed);
                if (!string.IsNullOrEmpty(result))
                    PrintCashlessReport(result, req.PrintKkm);
                _PrintStatisticLastTime = DateTime.Now;
                _PrintStatisticLastType = req.StatisticDetailed;
                return true;
            }

            if (req.ServiceMenu) {
                var result = _DeviceManager.CachlessServiceMenu();
                if (!string.IsNullOrEmpty(result))
                    PrintCashlessReport(result, req.PrintKkm);
                return true;
            }

            _Logger.Debug($"Start payment {req.Amount}");
            // Only one payment runs at a time; a request arriving during a payment is dropped, not
            // queued.
            if (_paymentProcessing)
            {
                _Logger.Debug("Another payment is processing");
                return true;
            }
            _paymentProcessing = true;
            var th = new System.Threading.Thread(_ => {
                try {
                    // A negative amount means a refund of its absolute value, e.g. -150 calls
                    // CashlessReturn(150); refund results are not sent back to the broker.
                    if (req.Amount < 0) {
                        ProcessPaymentResponse respReturn = _DeviceManager.CashlessReturn(-req.Amount);
                        if (respReturn.IsSuccess == false)
                            UIHelper.Instance.Notify(respReturn.ErrorMessage);
                    } else {
                        // Without a broker connection the payment is not started at all, because
                        // its result could not be reported.
                        if (_MessageManager == null) {
                            _Logger.Error("MessageManager is null while Payment Processing");
                            UIHelper.Instance.Notify("Отсутствует подключения для отправки ответного сообщения. Перезапустите ККМ-агент");
                            return;
                        }
                        var resp = _DeviceManager.CashlessPayment(req);
                        if (resp != null) {
                            resp.Info = req.Info;
                            // The response is persisted and sent by SendCashlessPayment, which
                            // retries about every second until it succeeds.
                            var item = _SendCashlessPaymentResponseQueues.Add(resp);
                            _SendCashlessPaymentResponseQueues.Run(item);
                        }
                    }

                }
                catch (Exception e) {
                    UIHelper.Instance.Notify("Ошибка при выполнении оплаты");
                    _Logger.Error("ProcessPaymentRequest {0} {1}", e, e.InnerException);
                }
                finally{
                    _paymentProcessing = false;
                }
            });
            th.Start();
            return true;
        }

        /// <summary>
        /// Returns false while disconnected or on a send error, which keeps the response on disk
        /// for another attempt.
        /// </summary>
        private bool SendCashlessPayment(ProcessPaymentResponse res) {
            if (_MessageManager == null) {
                return false;
            }
            try {
                // Stamps the response with this agent's id before sending.
                res.KkmId = _Id;
                _MessageManager.SendMessage("kkm_cashless_res", "", res, true);
                _Logger.Info("Payment response sent");
            }
            catch (Exception e) {
                _Logger.Warn("SendCashlessPayment {0} {1}", e, e.InnerException);
                UIHelper.Instance.Notify("Ошмибка отправки ответа на кассу. Повтор...");
                return false;
            }
            return true;
        }

        /// <summary>
        /// With a target agent id the report text is sent as a PrintCheck message for that agent to
        /// print; otherwise it is printed on the local device.
        /// </summary>
        public void PrintCashlessReport(string resp, string printKkm) {
            if (!string.IsNullOrEmpty(printKkm))
                _MessageManager.SendMessage("PrintCheck", new KkmPrint{AgetntId = printKkm, TestPrint = resp });
            else
                _DeviceManager.PrintTextCheck(resp, null);
        }

        /// <summary>
        /// Attaches the fiscal data to the task and publishes it; while disconnected the log entry
        /// is skipped with only a debug message.
        /// </summary>
        public void PrintChekLog(KkmPrint task, CheckFiscalData fd) {
            task.FD = fd;
            if (_MessageManager != null)
            {
                _MessageManager.SendMessage("PrintCheckLog", task);

                // Orders with a fridge id also publish the fiscal data to a separate exchange,
                // routed by that id.
                if (task.FridgeId != null)
                {
                    _MessageManager.SendMessage("melvirel-fridges", task.FridgeId.ToString(), new { Check = fd }, false);
                }

            }
            else
            {
                _Logger.Debug("Unable object MessageManager");
            }
        }

        public string GetSaveTemplateCheck() {
            return _SaveTemplateCheck;
        }

        /// <summary>
        /// Publishes the shift's Z-report amount together with this agent's id.
        /// </summary>
        public void SendZReportAmount(decimal amount)
        {
            _MessageManager.SendMessage("KkmZReport", new { KKMid = _Id, Amount = amount });
        }
    }
}
