/*
 * Drives a card terminal through the PilotNtSharp wrapper, which is created only when the fixed
 * folder exists. If the folder is missing, HasDriver is false and every operation either returns
 * an error response or notifies the user and returns null. Payment and return catch all exceptions
 * and turn them into error responses. Shift closing, statistics and the service menu pass
 * exceptions from the wrapper on to the caller and return the first check text, or null when there
 * is none. One specific payment failure raises ReinitializationRequired for subscribers.
 */
using KKMAgent.Logic;
using KKMCommon.Messages;
using NLog;
using PilotNtSharp;
using System;
using System.IO;
using System.Linq;
using LogManager = NLog.LogManager;

namespace KKMAgent.Payment
{
    public class SberbankPaymentDevice : IPaymentDevice
    {
        private readonly PilotNt _Pilot;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private const string DirName = @"c:\sc552\";
        public event EventHandler ReinitializationRequired;

        public SberbankPaymentDevice()
        {
            if (Directory.Exists(DirName))
            {
                // The working directory of the whole process is switched to this folder before
                // PilotNt is created and is not set back afterwards.
                Directory.SetCurrentDirectory(DirName);
                _Pilot = new PilotNt();
                _Pilot.CheckSeparator = "~S";
                Logger.Debug("pilot_nt initialized");
            }
        }

        public bool HasDriver => _Pilot != null;

        public ProcessPaymentResponse ProcessPayment(ProcessPaymentRequest req)
        {
            if (!HasDriver)
            {
                return new ProcessPaymentResponse { ErrorMessage = "Отсутствует библиотека для связи со Сбербанком" };
            }

            try
            {
                PaymentResponse resp = _Pilot.Payment(req.Amount, false);
                if (!resp.IsSuccess)
                {
                    Logger.Debug(string.Format("Payment {0} not successful: {1}: {2}", req.Amount, resp.ResponseCode, resp.ErrorMessage));
                    // The event is raised only for code 99 together with this exact message. The
                    // failed response is still returned, and the payment is not retried here.
                    if (resp.ResponseCode == 99 && resp.ErrorMessage == "Ошибка иниц.")
                    {
                        ReinitializationRequired?.Invoke(this, null);
                    }
                    // The failure text has the form "Код 5: text" for response code 5.
                    return new ProcessPaymentResponse { ErrorMessage = string.Format("Код {0}: {1}", resp.ResponseCode, resp.ErrorMessage) };
                }

                Logger.Debug(string.Format("Payment {0} successful {1} {2}", req.Amount, resp.CardHash, resp.RNN));

                return new ProcessPaymentResponse { IsSuccess = true, Check = GetSpipCheck(resp), Amount = req.Amount, CardHash = resp.CardHash, RNN = resp.RNN };
            }
            catch (Exception ex)
            {
                // Exceptions are logged at debug level only, and their message becomes the
                // response's error text.
                Logger.Debug("Payment {0} {1}", req.Amount, ex);
                return new ProcessPaymentResponse { ErrorMessage = ex.Message };
            }
        }

        private static string GetSpipCheck(PaymentResponse paymentRes)
        {
            var cs = paymentRes.Checks;
            if (cs == null)
            {
                return null;
            }
            // Only the first check is returned, with the 0x01 control character removed; null when
            // there are no checks.
            return cs.FirstOrDefault()?.Replace("\x01", "");
        }

        public ProcessPaymentResponse ProcessReturn(decimal amount)
        {
            if (!HasDriver)
            {
                return new ProcessPaymentResponse { ErrorMessage = "Отсутствует библиотека для связи со Сбербанком" };
            }

            try
            {
                PaymentResponse resp = _Pilot.Return(amount);
                if (!resp.IsSuccess)
                {
                    Logger.Debug(string.Format("Return {0} not successful: {1}: {2}", amount, resp.ResponseCode, resp.ErrorMessage));
                    return new ProcessPaymentResponse { ErrorMessage = string.Format("Код {0}: {1}", resp.ResponseCode, resp.ErrorMessage) };
                }

                Logger.Debug(string.Format("Return {0} successful", amount));

                // A successful return carries no amount, card hash or RNN, unlike a payment.
                return new ProcessPaymentResponse { IsSuccess = true, Check = GetSpipCheck(resp) };
            }
            catch (Exception ex)
            {
                Logger.Debug("Return {0} {1}", amount, ex);
                return new ProcessPaymentResponse { ErrorMessage = ex.Message };
            }
        }

        public string CloseShift()
        {
            if (!HasDriver)
            {
                UIHelper.Instance.Notify("Отсутствует библиотека для связи со Сбербанком");
                return null; 
            }

            Logger.Debug("Payment z-report");
            // There is no try block here, so an exception from CloseShift reaches the caller, and
            // a null Checks gives null.
            var cs = _Pilot.CloseShift().Checks;

            return cs?.FirstOrDefault();
        }

        public string PrintStatistic(bool detailed = false)
        {
            if (!HasDriver)
            {
                UIHelper.Instance.Notify("Отсутствует библиотека для связи со Сбербанком");
                return null;
            }

            Logger.Debug("Print statistic");
            var cs = _Pilot.GetStatistics(detailed).Checks;

            return cs?.FirstOrDefault();
        }

        public string ServiceMenu()
        {
            if (!HasDriver)
            {
                UIHelper.Instance.Notify("Отсутствует библиотека для связи со Сбербанком");
                return null;
            }

            Logger.Debug("Service menu");

            var cs = _Pilot.ServiceMenu().Checks;
            return cs?.FirstOrDefault();
        }
    }
}
