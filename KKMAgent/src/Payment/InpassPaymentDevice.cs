/*
 * Drives a card terminal through the DualConnector library, sending SAPacket requests through a
 * DCLink that is opened for each exchange. The terminal id is kept in application settings.
 * DoExchange stamps it on every request and, when the terminal reports a different id, adopts and
 * saves that id and sends the request once more. Link failures come back as packets with Status -1
 * and a readable text, so callers only check Status: 1 is success and anything else is an error.
 * ParseReceiptData cuts the receipt text out of the reply.
 */
using DualConnector;
using KKMCommon.Messages;
using System;
using KKMAgent.Properties;

namespace KKMAgent.Payment
{
    public class InpassPaymentDevice : IPaymentDevice
    {
        public bool HasDriver => true;
        private string _TerminalId;

        public event EventHandler ReinitializationRequired;

        public InpassPaymentDevice()
        {
            _TerminalId = Settings.Default.InpassTerminalId;
        }


        public ProcessPaymentResponse ProcessPayment(ProcessPaymentRequest req)
        {
            var resp = DoExchange(new SAPacket
            {
                Amount = ((int)(req.Amount * 100)).ToString(),
                CurrencyCode = "643",
                OperationCode = 1
            });

            var res = ProcessResponse(resp);
            res.Amount = req.Amount;
            return res;
        }

        /// <summary>
        /// The amount is not set here: ProcessPayment adds it afterwards and ProcessReturn leaves
        /// it unset. A failure with Status 16 and text "X" gives the message "16: X".
        /// </summary>
        private static ProcessPaymentResponse ProcessResponse(ISAPacket resp)
        {
            if (resp.Status == 1)
            {
                return new ProcessPaymentResponse
                {
                    IsSuccess = true,
                    Check = ParseReceiptData(resp),
                    RNN = resp.ReferenceNumber
                };
            } else
            {
                return new ProcessPaymentResponse
                {
                    IsSuccess = false,
                    ErrorMessage = $"{resp.Status}: {resp.TextResponse}"
                };
            }
        }

        private ISAPacket DoExchange(ISAPacket query)
        {
            ISAPacket res = DoExchangeIn(query);
            // The retry happens only for a reply with Status 0 and a different id. The new id is
            // stored and saved through SettingsForm.SaveParameters after the 5-second pause and
            // before the request is sent again.
            if (res.Status == 0 && res.TerminalID != _TerminalId)
            {
                System.Threading.Thread.Sleep(5000);
                _TerminalId = res.TerminalID;
                Settings.Default.InpassTerminalId = _TerminalId;
                SettingsForm.SaveParameters();
                res = DoExchangeIn(query);
            }

            return res;
        }

        private ISAPacket DoExchangeIn(ISAPacket query)
        {
            // The caller's packet is changed in place, which is how the repeated request in
            // DoExchange carries the new id.
            query.TerminalID = _TerminalId;

            using (DCLink dclink = new DCLink())
            {
                if (dclink.InitResources() != 0)
                {
                    return new SAPacket
                    {
                        Status = -1,
                        TextResponse = "Ошибка инициализции: " + dclink.ErrorDescription
                    };
                }

                ISAPacket response = new SAPacket();
                // 180000 is the timeout passed to Exchange, and any non-zero result is turned into
                // a Status -1 packet.
                if (dclink.Exchange(ref query, ref response, 180000) != 0)
                {
                    return new SAPacket
                    {
                        Status = -1,
                        TextResponse = FormatExchangeError(dclink)
                    };
                }

                dclink.Dispose();

                return response;
            }
        }

        private static string FormatExchangeError(DCLink dclink)
        {
            if (string.IsNullOrEmpty(dclink.ErrorDescription))
            {
                return "Неизвестная ошибка";
            }
            // Trim lets the known connection message match even with surrounding whitespace.
            if (dclink.ErrorDescription.Trim() == "Connection error.")
            {
                return "НЕТ СВЯЗИ С ТЕРМИНАЛОМ";
            }

            return "Ошибка получения ответа от терминала: '" + dclink.ErrorDescription + "'";
        }

        public ProcessPaymentResponse ProcessReturn(decimal amount)
        {
            var resp = DoExchange(new SAPacket
            {
                Amount = ((int)(amount * 100)).ToString(),
                CurrencyCode = "643",
                OperationCode = 29
            });

            var res = ProcessResponse(resp);
            return res;
        }

        public string CloseShift()
        {
            var resp = DoExchange(new SAPacket
            {
                OperationCode = 59,
                CurrencyCode = "643"
            });

            return ParseReceiptData(resp);
        }

        public string PrintStatistic(bool detailed = false)
        {
            var resp = DoExchange(new SAPacket
            {
                OperationCode = 63,
                CommandMode2 = detailed ? 21 : 20
            });

            return ParseReceiptData(resp);
        }

        private static string ParseReceiptData(ISAPacket resp)
        {
            // An error packet carries no receipt, only its error text.
            string sReceipt = resp.ReceiptData ?? resp.TextResponse;
            // Singleline lets '.' cross line breaks, so the lazy group takes the possibly
            // multi-line text after "0xDF^^" up to the first '~'. Without that marker the whole
            // text is returned.
            var re = new System.Text.RegularExpressions.Regex("0xDF\\^\\^(.+?)~", System.Text.RegularExpressions.RegexOptions.Singleline);
            var m = re.Match(sReceipt);
            if (m.Success)
            {
                return m.Groups[1].Value;
            }

            return sReceipt;
        }

        public string ServiceMenu()
        {
            // This device has no service menu operation, and the call always throws.
            throw new NotSupportedException();
        }
    }
}
