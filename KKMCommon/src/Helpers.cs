/*
 * Adds a decimal extension that rounds money amounts to cents.
 */
using System;
using Newtonsoft.Json;

namespace KKMCommon
{
    public static class Helpers
    {
        public static decimal RoundMoney(this decimal value)
        {
            var r = Math.Round(value, 2);
            // Midpoints always go up: 2.345 rounds to even 2.34, which is 0.005 short, so 2.35 is
            // returned.
            if (r >= value || value - r < 0.005m)
                return r;
            return r + 0.01m;
        }
    }
}
