/*
 * Defines messages for service and text checks. These are a printer-named list of titled items, a
 * text with an optional Qr string, and a print task with an order code, user, time, table,
 * OrderItem products and label XML.
 */
namespace KKMCommon.Messages
{
    public class ServiceCheckItem
    {
        public string Title { get; set; }
        /// <summary>
        /// Nullable, so an item may carry a title with no count.
        /// </summary>
        public decimal? Count { get; set; }
    }

    
    public class PrintServiceCheckRequest
    {
        public string PrinterName { get; set; }
        public ServiceCheckItem[] Items { get; set; }
    }

    public class PrintTextCheckMessage
    {
        public string Text { get; set; }
        public string Qr { get; set; }
    }

    public class ServiceCheckPrintTask
    {
        public string OrderCode { get; set; }
        public string User { get; set; }
        public string Time { get; set; }
        public string Table { get; set; }
        public OrderItem[] Products { get; set; }
        public string LabelXml { get; set; }
    }
}
