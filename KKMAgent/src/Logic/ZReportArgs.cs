/*
 * Event data carrying one decimal amount for a Z report.
 */
using System;

namespace KKMAgent.Logic
{
   public class ZReportArgs : EventArgs
    {		
	    public decimal Amount;
    }
}
