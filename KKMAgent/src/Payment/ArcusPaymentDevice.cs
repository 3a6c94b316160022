/*
 * Drives a card payment terminal through ArcCom COM objects that are created by ProgID on every
 * call. Each operation goes through DoOperation: the caller's lambda fills a fresh request packet,
 * and a new connector exchanges it for a reply packet with 60 passed as its timeout. The reply's
 * host response code, text, slip, reference number and hash are then mapped into the common
 * response types, or the slip text alone is returned.
 */
using KKMCommon.Messages;
using NLog;
using System;
using ARCCOMLib;

namespace KKMAgent.Payment
{
    public class ArcusPaymentDevice : IPaymentDevice
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public event EventHandler ReinitializationRequired;

        public bool HasDriver => true;

        public ProcessPaymentResponse ProcessPayment(ProcessPaymentRequest req)
        {
            var resp = DoOperation(request =>
            {
                // The amount is sent in hundredths as an integer string, and the cast truncates,
                // so 12.345 becomes 1234.5 and then "1234".
                request.Amount = ((int) (req.Amount * 100)).ToString();
                request.OperationCode = 1;
                request.CurrencyCode = "643";
            });

            Logger.Debug(string.Format("Payment {0} {1} {2} {3}", req.Amount, resp.ResponseCodeHost, resp.ReferenceNumber, resp.Hash));
            Logger.Debug(resp.Slip);

            // Success needs a numeric host code equal to zero; a missing or non-numeric code
            // counts as failure.
            var isSuccess = int.TryParse(resp.ResponseCodeHost, out var responseCodeHost) && responseCodeHost == 0;
            var errMsg = resp.TextResponse;
            // A zero code is still treated as declined when there is no reference number and the
            // slip contains the word ОТКАЗ. The fallback message is used only when the terminal
            // sent no text of its own.
            if (isSuccess && string.IsNullOrEmpty(resp.ReferenceNumber) && !string.IsNullOrEmpty(resp.Slip) && resp.Slip.Contains("ОТКАЗ"))
            {
                isSuccess = false;
                if (string.IsNullOrEmpty(errMsg))
                {
                    errMsg = "ОТКАЗ (пустой RNN)";
                }
            }

            var res = new ProcessPaymentResponse
            {
                IsSuccess = isSuccess,
                ErrorMessage = errMsg,
                Check = GetSlipCheck(resp.Slip),
                CardHash = resp.Hash,
                Amount = req.Amount,
                RNN = resp.ReferenceNumber
            };

            return res;
        }

        private string GetSlipCheck(string slip)
        {
            if (slip == null)
            {
                return "";
            }

            // Everything before the first run of ten '=' is kept as the check. A slip that starts
            // with the run (index 0) or lacks it is returned whole, so "A\n==========\nB" yields
            // "A\n".
            int separator = slip.IndexOf("==========");
            if (separator > 0)
            {
                return slip.Substring(0, separator);
            }
            return slip;
        }

        public ProcessPaymentResponse ProcessReturn(decimal amount)
        {
            var resp = DoOperation(request =>
            {
                request.Amount = ((int)(amount * 100)).ToString();
                request.OperationCode = 3;
                request.CurrencyCode = "643";
            });

            Logger.Debug(string.Format("Return {0} {1}", amount, resp.ResponseCodeHost));

            int responseCodeHost;

            var res = new ProcessPaymentResponse
            {
                IsSuccess = int.TryParse(resp.ResponseCodeHost, out responseCodeHost)
                            && responseCodeHost == 0,
                ErrorMessage = resp.TextResponse
            };

            return res;
        }

        private ISAPacketObj DoOperation(Action<SAPacketObj> fn)
        {
            // Both types are looked up on every call, so no COM object is reused between
            // operations.
            var objType = Type.GetTypeFromProgID("ArcCom.SAPacketObj.1");
            var connType = Type.GetTypeFromProgID("ArcCom.PCPOSTConnectorObj.1");

            var request = (SAPacketObj)Activator.CreateInstance(objType);
            // The reply packet is created empty and is filled by Exchange through its ref
            // parameter.
            var rep = (SAPacketObj)Activator.CreateInstance(objType);

            fn.Invoke(request);

            var connector = (IPCPOSTConnectorObj)Activator.CreateInstance(connType);
            connector.Exchange(ref request, ref rep, 60);
            
            return rep;
        }

        public string CloseShift()
        {
            ISAPacketObj resp = DoOperation(request =>
            {
                request.OperationCode = 11;
            });

            Logger.Debug(resp.Slip);
            return resp.Slip;
        }

        public string PrintStatistic(bool detailed = false)
        {
            ISAPacketObj resp = DoOperation(request =>
            {
                request.OperationCode = detailed ? 7 : 8;
            });

            Logger.Debug(resp.Slip);
            return resp.Slip;
        }

        public string ServiceMenu()
        {
            ISAPacketObj resp = DoOperation(request =>
            {
                request.OperationCode = 98;
            });

            Logger.Debug(resp.Slip);
            return resp.Slip;
        }
    }
}
