/*
 * Event data pairing a print order with its fiscal data.
 */
using System;

using KKMCommon.Messages;

namespace KKMAgent.Logic
{
   public class PrintArgs : EventArgs
    {
        public KkmPrint Order;
        public CheckFiscalData FD;
    }
}
