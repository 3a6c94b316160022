/*
 * Holds an order as flat string fields (type, code, address, delivery and prepare values, sum,
 * payment type, blank print) plus product title and count rows.
 */
using System;

namespace KKMCommon.Models
{
    public class OrderInfoTable
    {
        public string Type { get; set; }
        public string Code { get; set; }
        public string Address { get; set; }
        public string Delivery { get; set; }
        public string Prepare { get; set; }
        public string clear_sum { get; set; }
        public string payment_type { get; set; }
        public string blank_print { get; set; }
        public OrderProductTable[] Products { get; set; }
    }

    public class OrderProductTable
    {
        public string Title { get; set; }
        /// <summary>
        /// An integer, unlike the decimal counts of OrderItem and ProductInfo.
        /// </summary>
        public int Count { get; set; }
    }
}
