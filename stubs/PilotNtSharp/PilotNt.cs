// Stand-in for the Sberbank card terminal library (PilotNtSharp: PilotNt, PaymentResponse), written
// from the agent's calls. It is a terminal kept in memory: it approves a positive amount with a reference
// number and a card hash after the moment a card takes, refuses a zero amount as a terminal does, and answers shift close, statistics
// and the service menu with slips of its own running totals.
using System;
using System.Globalization;
using System.Text;

namespace PilotNtSharp
{
    public class PaymentResponse
    {
        public bool IsSuccess { get; set; }
        public int ResponseCode { get; set; }
        public string ErrorMessage { get; set; }
        public string CardHash { get; set; }
        public string RNN { get; set; }
        public string[] Checks { get; set; }
    }

    public class PilotNt
    {
        private const int CardTime = 2000;
        private static readonly object _Lock = new object();
        private static int _Reference = 200000;
        private static int _Payments;
        private static int _Refunds;
        private static decimal _PaymentsSum;
        private static decimal _RefundsSum;

        public string CheckSeparator { get; set; }

        public PaymentResponse Payment(decimal amount, bool alternative)
        {
            return Operation(amount, true);
        }

        public PaymentResponse Return(decimal amount)
        {
            return Operation(amount, false);
        }

        private PaymentResponse Operation(decimal amount, bool payment)
        {
            lock (_Lock)
            {
                if (amount <= 0)
                    return new PaymentResponse { ResponseCode = 4, ErrorMessage = "Неверная сумма" };
                // The customer takes a moment to present the card.
                System.Threading.Thread.Sleep(CardTime);
                if (payment) { _Payments++; _PaymentsSum += amount; }
                else { _Refunds++; _RefundsSum += amount; }
                var rnn = (++_Reference).ToString("D12");
                return new PaymentResponse
                {
                    IsSuccess = true,
                    RNN = rnn,
                    CardHash = Convert.ToBase64String(Encoding.ASCII.GetBytes("4276********" + rnn.Substring(8))),
                    Checks = new[] { Slip(payment ? "ОПЛАТА" : "ВОЗВРАТ",
                        string.Format(CultureInfo.InvariantCulture, "СУММА: {0:0.00} РУБ", amount), "RRN: " + rnn, "ОДОБРЕНО") },
                };
            }
        }

        public PaymentResponse CloseShift()
        {
            lock (_Lock)
            {
                var response = Totals("СВЕРКА ИТОГОВ");
                _Payments = _Refunds = 0;
                _PaymentsSum = _RefundsSum = 0;
                return response;
            }
        }

        public PaymentResponse GetStatistics(bool detailed)
        {
            lock (_Lock)
                return Totals(detailed ? "ПОЛНЫЙ ОТЧЁТ" : "КРАТКИЙ ОТЧЁТ");
        }

        public PaymentResponse ServiceMenu()
        {
            lock (_Lock)
                return Totals("СЛУЖЕБНОЕ МЕНЮ");
        }

        private PaymentResponse Totals(string title)
        {
            return new PaymentResponse
            {
                IsSuccess = true,
                Checks = new[] { Slip(title,
                    string.Format(CultureInfo.InvariantCulture, "ОПЛАТ: {0} НА {1:0.00}", _Payments, _PaymentsSum),
                    string.Format(CultureInfo.InvariantCulture, "ВОЗВРАТОВ: {0} НА {1:0.00}", _Refunds, _RefundsSum)) },
            };
        }

        private static string Slip(params string[] lines)
        {
            return "ТЕРМИНАЛ СБЕРБАНК (стенд)\n" + string.Join("\n", lines);
        }
    }
}
