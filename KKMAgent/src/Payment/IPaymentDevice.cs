using System;
using KKMCommon.Messages;

namespace KKMAgent.Payment
{
    /// <summary>
    /// A card terminal. The slips it answers are printed on the register.
    /// </summary>
    public interface IPaymentDevice
    {
        bool HasDriver { get; }
        event EventHandler ReinitializationRequired;
        ProcessPaymentResponse ProcessPayment(ProcessPaymentRequest req);
        ProcessPaymentResponse ProcessReturn(decimal amount);
        string CloseShift();
        string PrintStatistic(bool detailed = false);
        string ServiceMenu();
    }
}
