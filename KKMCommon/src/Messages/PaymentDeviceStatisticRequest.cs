/*
 * Message for a payment device statistic request, holding only a Detailed flag.
 */
namespace KKMCommon.Messages
{
    public class PaymentDeviceStatisticRequest
    {
        public bool Detailed { get; set; }
    }
}
