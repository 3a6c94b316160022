// Stand-in for the Inpass card terminal library (DualConnector: DCLink, SAPacket, ISAPacket), written
// from the agent's calls. It is a terminal kept in memory: it approves a positive amount with a reference
// number after the moment a card takes, refuses a zero amount as a terminal does, and answers shift close and statistics with slips of
// its own running totals. A slip comes in ReceiptData between the 0xDF^^ and ~ marks. With INPASS_TERMINAL=off
// it is unplugged: every exchange fails as the link fails with no terminal.
using System;
using System.Globalization;
using System.Text;

namespace DualConnector
{
    public interface ISAPacket
    {
        string Amount { get; set; }
        string CurrencyCode { get; set; }
        int OperationCode { get; set; }
        int CommandMode2 { get; set; }
        string TerminalID { get; set; }
        int Status { get; set; }
        string TextResponse { get; set; }
        string ReferenceNumber { get; set; }
        string ReceiptData { get; set; }
    }

    public class SAPacket : ISAPacket
    {
        public string Amount { get; set; }
        public string CurrencyCode { get; set; }
        public int OperationCode { get; set; }
        public int CommandMode2 { get; set; }
        public string TerminalID { get; set; }
        public int Status { get; set; }
        public string TextResponse { get; set; }
        public string ReferenceNumber { get; set; }
        public string ReceiptData { get; set; }
    }

    public class DCLink : IDisposable
    {
        private const int OperationPayment = 1;
        private const int OperationRefund = 29;
        private const int OperationCloseShift = 59;
        private const int OperationStatistics = 63;

        private const int CardTime = 2000;
        private static readonly object _Lock = new object();
        private static int _Reference = 100000;
        private static int _Payments;
        private static int _Refunds;
        private static decimal _PaymentsSum;
        private static decimal _RefundsSum;

        public string ErrorDescription { get; private set; }

        public int InitResources() => 0;

        public int Exchange(ref ISAPacket request, ref ISAPacket response, int timeout)
        {
            // INPASS_TERMINAL=off: the terminal is unplugged, and the link answers as it does then.
            if (Environment.GetEnvironmentVariable("INPASS_TERMINAL") == "off")
            {
                ErrorDescription = "Connection error.";
                return -1;
            }
            lock (_Lock)
            {
                response = Answer(request);
                return 0;
            }
        }

        private static ISAPacket Answer(ISAPacket request)
        {
            var response = new SAPacket { TerminalID = request.TerminalID, OperationCode = request.OperationCode };
            switch (request.OperationCode)
            {
                case OperationPayment:
                case OperationRefund:
                    var amount = decimal.Parse(request.Amount ?? "0", CultureInfo.InvariantCulture) / 100;
                    if (amount <= 0)
                    {
                        response.Status = 16;
                        response.TextResponse = "ОТКАЗ: НЕВЕРНАЯ СУММА";
                        return response;
                    }
                    // The customer takes a moment to present the card.
                    System.Threading.Thread.Sleep(CardTime);
                    var payment = request.OperationCode == OperationPayment;
                    if (payment) { _Payments++; _PaymentsSum += amount; }
                    else { _Refunds++; _RefundsSum += amount; }
                    response.Status = 1;
                    response.ReferenceNumber = (++_Reference).ToString("D12");
                    response.TextResponse = "ОДОБРЕНО";
                    response.ReceiptData = Slip(payment ? "ОПЛАТА" : "ВОЗВРАТ",
                        string.Format(CultureInfo.InvariantCulture, "СУММА: {0:0.00} РУБ", amount),
                        "RRN: " + response.ReferenceNumber, "ОДОБРЕНО");
                    return response;
                case OperationCloseShift:
                case OperationStatistics:
                    response.Status = 1;
                    response.ReceiptData = Slip(request.OperationCode == OperationCloseShift ? "СВЕРКА ИТОГОВ" :
                            request.CommandMode2 == 21 ? "ПОЛНЫЙ ОТЧЁТ" : "КРАТКИЙ ОТЧЁТ",
                        string.Format(CultureInfo.InvariantCulture, "ОПЛАТ: {0} НА {1:0.00}", _Payments, _PaymentsSum),
                        string.Format(CultureInfo.InvariantCulture, "ВОЗВРАТОВ: {0} НА {1:0.00}", _Refunds, _RefundsSum));
                    if (request.OperationCode == OperationCloseShift)
                    {
                        _Payments = _Refunds = 0;
                        _PaymentsSum = _RefundsSum = 0;
                    }
                    return response;
                default:
                    response.Status = 0;
                    response.TextResponse = "ОПЕРАЦИЯ НЕ ПОДДЕРЖИВАЕТСЯ";
                    return response;
            }
        }

        private static string Slip(params string[] lines)
        {
            var text = new StringBuilder("ТЕРМИНАЛ INPASS (стенд)\n");
            foreach (var line in lines)
                text.Append(line).Append('\n');
            return "0xDF^^" + text + "~";
        }

        public void Dispose()
        {
        }
    }
}
