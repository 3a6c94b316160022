/*
 * Describes one receipt position; KkmPrint totals each item's Count times Price, rounded to cents,
 * into its TotalAmount.
 */
namespace KKMCommon.Messages
{
    /// <summary>
    /// Позиция чека
    /// </summary>
    public class OrderItem
    {
        public string Name { get; set; }
        public decimal Price { get; set; }
        public decimal Count { get; set; }
        public string MarkingCode { get; set; }
        public bool IsExcisable { get; set; }
    }
}
