/*
 * Exposes the devices of a DeviceManager as a small JSON-over-HTTP API on port 12888, bound to
 * loopback or to every interface depending on the HttpExternal setting. Start runs a background
 * accept loop that retries start-up up to 50 times, one second apart. Each accepted request goes
 * to GetContextCallback, which rejects browser requests and dispatches by exact URL path under one
 * static lock. It always answers 200, with a JSON body whose success flag tells the outcome. Stop
 * clears the shared listener field, and the callback checks that field first to drop late
 * requests.
 */
using Newtonsoft.Json;
using KKMCommon.Messages;
using NLog;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace KKMAgent.Logic
{
    public sealed class HttpServer
    {
        private static readonly Logger _Logger = LogManager.GetCurrentClassLogger();

        private readonly DeviceManager _DeviceManager;
        private HttpListener _Listener;
        private static readonly object _ProcessRequestLock = new object();

        public HttpServer(DeviceManager devicemanager)
        {
            _DeviceManager = devicemanager;
        }

        public void Start()
        {
            // Runs on a pool thread so Start returns at once; if all 50 attempts fail, the only
            // signs are a log entry and a user notice.
            Task.Factory.StartNew(() =>
            {
                // Each pass either serves until the listener stops and then returns, or fails,
                // cleans up, waits a second and tries again. About 50 seconds of failures end the
                // loop.
                for (int i = 0; i < 50; ++i)
                {
                    try
                    {
                        // The loop keeps its own listener, since Stop clears the field while it waits.
                        var listener = _Listener = new HttpListener();
                        if (Properties.Settings.Default.HttpExternal)
                        {
                            listener.Prefixes.Add("http://*:12888/");
                        }
                        else
                        {
                            listener.Prefixes.Add("http://127.0.0.1:12888/");
                        }

                        listener.Start();

                        // Posts one accept at a time and waits until a request arrives before
                        // posting the next; the request itself is processed in GetContextCallback.
                        while (listener.IsListening)
                        {
                            listener.BeginGetContext(GetContextCallback, listener).AsyncWaitHandle.WaitOne();
                        }

                        listener.Stop();
                    }
                    catch (Exception e)
                    {
                        // Stops whatever listener the field still holds, tolerating one already
                        // disposed, so the next attempt can bind the port again.
                        if (_Listener != null)
                        {
                            try
                            {
                                _Listener.Stop();
                            }
                            catch (ObjectDisposedException)
                            {
                            }
                        }

                        _Listener = null;

                        _Logger.Error("Cannot start http server {0} {1}", e, e.InnerException);
                        Thread.Sleep(1000);

                        continue;
                    }

                    // Reached only after the listener stops listening normally; no new start
                    // attempt follows a stop.
                    return;
                }

                _Logger.Error("Cannot start http server");
                UIHelper.Instance.Notify("Ошибка старта HTTP-сервера");
            });
        }

        /// <summary>
        /// Clearing the field also makes GetContextCallback ignore any request whose callback
        /// starts afterwards.
        /// </summary>
        public void Stop()
        {
            if (_Listener != null)
            {
                _Listener.Stop();
                _Listener = null;
            }
        }

        /// <summary>
        /// Finishes one accept and answers it. EndGetContext throws once the listener is stopped or
        /// closed or the accept is aborted, and each of these cases simply ends the callback.
        /// </summary>
        private void GetContextCallback(IAsyncResult ar)
        {
            if (_Listener == null)
            {
                return;
            }

            HttpListenerContext ctx;
            try
            {
                ctx = ((HttpListener)ar.AsyncState).EndGetContext(ar);
            }
            catch (ArgumentException) // Aborted
            {
                return;
            }
            catch (HttpListenerException) // Stopped
            {
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            try
            {
                var request = ctx.Request;
                string path = request.Url.AbsolutePath;

                // The body is read before the Origin check, so even a rejected request has its
                // stream consumed.
                string requestBody = ReadRequestBody(request);

                Response response;
                // A browser names the page's origin; no web page may drive the register or the terminal.
                if (request.Headers["Origin"] != null)
                {
                    response = Response.CreateError("Запросы из браузера не принимаются");
                }
                else
                {
                    // The static lock lets only one request at a time reach the devices, across
                    // all server instances. This keeps multi-step operations, such as printing and
                    // then opening the drawer, from interleaving.
                    lock (_ProcessRequestLock)
                    {
                        response = ProcessRequest(path, requestBody);
                    }
                }

                var responseString = JsonConvert.SerializeObject(response);
                var buffer = Encoding.UTF8.GetBytes(responseString);

                var resp = ctx.Response;
                resp.ContentType = "application/json";
                resp.ContentLength64 = buffer.Length;
                // Errors are also sent with status 200, so clients must read the success field.
                resp.StatusCode = (int)HttpStatusCode.OK;
                resp.OutputStream.Write(buffer, 0, buffer.Length);
                resp.OutputStream.Close();
            }
            catch (Exception e)
            {
                // A client that went away before its answer leaves the server running.
                _Logger.Warn("Request not answered {0}", e.Message);
            }
        }

        /// <summary>
        /// StreamReader decodes the body as UTF-8 unless a byte order mark says otherwise, and
        /// disposing it also closes the request stream.
        /// </summary>
        private string ReadRequestBody(HttpListenerRequest request)
        {
            using (var sr = new StreamReader(request.InputStream))
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// Dispatches on the exact, case-sensitive URL path. Deserialization and device errors
        /// become an error response carrying the exception message, and an unknown path yields an
        /// error naming it. Both /kkm/check and /print/check_by_fd call PrintCheck, with the
        /// overload chosen by the deserialized type.
        /// </summary>
        private Response ProcessRequest(string path, string body)
        {
            try
            {
                switch (path)
                {
                    case "/kkm/check":
                        var order = JsonConvert.DeserializeObject<KkmPrint>(body);
                        return PrintCheck(order);
                    case "/kkm/report":
                        var report = JsonConvert.DeserializeObject<PrintKkmReportMessage>(body);
                        return PrintKkmReport(report);
                    case "/kkm/text":
                        var message = JsonConvert.DeserializeObject<PrintTextCheckMessage>(body);
                        return PrintKkmTextMessage(message);
                    case "/kkm/info":
                        return GetKkmInfo();
                    case "/cashless/payment":
                        var payment = JsonConvert.DeserializeObject<ProcessPaymentRequest>(body);
                        return CashlessPayment(payment);
                    case "/cashless/return":
                        var ret = JsonConvert.DeserializeObject<ProcessPaymentRequest>(body);
                        return CashlessReturn(ret);
                    case "/cashless/closeShift":
                        return CashlessCloseShift();
                    case "/cashless/stat":
                        var statRequest = JsonConvert.DeserializeObject<PaymentDeviceStatisticRequest>(body);
                        return CashlessStatistic(statRequest);
                    case "/cashless/info":
                        return CashlessInfo();
                    case "/print/service":
                        var printCheckRequest = JsonConvert.DeserializeObject<PrintServiceCheckRequest>(body);
                        return PrintServiceCheck(printCheckRequest);
                    case "/print/check_by_fd":
                        var requestData = JsonConvert.DeserializeObject<PrintCheckByFD>(body);
                        return PrintCheck(requestData);
                }
            }
            catch (Exception e)
            {
                _Logger.Error("Error {0} {1}", e, e.InnerException);
                return Response.CreateError(e.Message);
            }

            return Response.CreateError("Unknown method " + path);
        }

        /// <summary>
        /// Success is true even with no register, in which case data is null.
        /// </summary>
        private KkmInfoResponse GetKkmInfo()
        {
            return new KkmInfoResponse()
            {
                Success = true,
                Data = _DeviceManager.GetKkmInfo()
            };
        }

        private Response PrintServiceCheck(PrintServiceCheckRequest request)
        {
            _DeviceManager.ServiceCheckPrinter.Print(request);

            return Response.CreateSuccess();
        }

        /// <summary>
        /// Catches device errors itself, such as the not-connected error from ProcessCheckByFD, and
        /// returns them as an error response.
        /// </summary>
        private Response PrintCheck(PrintCheckByFD request)
        {
            try
            {
                _DeviceManager.ProcessCheckByFD(request);
                return Response.CreateSuccess();
            }
            catch (Exception e)
            {
                return Response.CreateError(e.Message);
            }
        }

        /// <summary>
        /// Returns the terminal's shift report text in message.
        /// </summary>
        private Response CashlessCloseShift()
        {
            var report = _DeviceManager.ClosePaymentShift();
            return new Response()
            {
                Success = true,
                Message = report
            };
        }

        /// <summary>
        /// Checks for a register before printing, passes no cashier name, and opens the cash drawer
        /// after the report.
        /// </summary>
        private Response PrintKkmReport(PrintKkmReportMessage req)
        {
            if (!_DeviceManager.HasKkm)
            {
                return Response.CreateError("ККМ не подключена");
            }

            _DeviceManager.PrintKkmReport(req.CloseSession, null);
            _DeviceManager.OpenDrawer();

            return Response.CreateSuccess();
        }

        private Response PrintKkmTextMessage(PrintTextCheckMessage message)
        {
            _DeviceManager.PrintTextCheck(message.Text, message.Qr);
            
            return Response.CreateSuccess();
        }

        private Response CashlessStatistic(PaymentDeviceStatisticRequest request)
        {
            var report = _DeviceManager.PrintCashlessReport(request.Detailed);

            return new Response()
            {
                Success = true,
                Message = report
            };
        }

        /// <summary>
        /// On success the terminal's check text goes out as message, along with its card hash and
        /// RNN.
        /// </summary>
        private Response CashlessPayment(ProcessPaymentRequest request)
        {
            var responce = _DeviceManager.CashlessPayment(request);
            if (!responce.IsSuccess)
            {
                return Response.CreateError(responce.ErrorMessage);
            }

            return new PaymentResponse()
            {
                Success = true,
                Message = responce.Check,
                CardHash = responce.CardHash,
                RNN = responce.RNN
            };
        }

        /// <summary>
        /// Only request.Amount is used; the other request fields are ignored.
        /// </summary>
        private Response CashlessReturn(ProcessPaymentRequest request)
        {
            var responce = _DeviceManager.CashlessReturn(request.Amount);
            if (!responce.IsSuccess)
            {
                return Response.CreateError(responce.ErrorMessage);
            }

            return new Response()
            {
                Success = true
            };
        }

        /// <summary>
        /// Reports the configured terminal type as the lower-case enum name.
        /// </summary>
        private CashlessInfoReponse CashlessInfo()
        {
            return new CashlessInfoReponse
            {
                Success = true,
                DeviceType = _DeviceManager.PaymentDeviceType.ToString().ToLower()
            };
        }

        /// <summary>
        /// Base JSON reply; JsonConvert serializes the runtime type, so subclasses add their fields
        /// to the same object.
        /// </summary>
        class Response
        {
            [JsonProperty("success")]
            public bool Success;
            [JsonProperty("message")]
            public string Message;

            public static Response CreateSuccess()
            {
                return new Response()
                {
                    Success = true
                };
            }

            public static Response CreateError(string message)
            {
                return new Response()
                {
                    Success = false,
                    Message = message
                };
            }
        }

        class PaymentResponse : Response
        {
            [JsonProperty("cardHash")]
            public string CardHash { get; set; }
            [JsonProperty("rnn")]
            public string RNN { get; set; }
        }

        /// <summary>
        /// Carries the fiscal data of a printed check, which is null for every non-fiscal path.
        /// </summary>
        class PrintCheckReponse : Response
        {
            [JsonProperty("fiscalData")]
            public CheckFiscalData FiscalData { get; set; }
        }

        class CashlessInfoReponse : Response
        {
            [JsonProperty("type")]
            public string DeviceType { get; set; }
        }

        class KkmInfoResponse : Response
        {
            [JsonProperty("data")]
            public KkmInfo Data { get; set; }
        }

        /// <summary>
        /// Rejects the order up front when no register is connected, then prints it, and opens the
        /// cash drawer only for orders with cash.
        /// </summary>
        private Response PrintCheck(KkmPrint order)
        {
            if (!_DeviceManager.HasKkm)
            {
                return Response.CreateError("ККМ не подключена");
            }

            var fd = _DeviceManager.ProcessKKmOrder(order);

            if (order.HasCash)
            {
                _DeviceManager.OpenDrawer();
            }

            return new PrintCheckReponse()
            {
                Success = true,
                FiscalData = fd
            };
        }
    }
}
