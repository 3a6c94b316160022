namespace KKMCommon.Messages
{
    /// <summary>
    /// Выравнивание строки в чеке.
    /// </summary>
    public enum KKmPrintStringAlign
    {
        /// <summary>
        /// Values serialize as numbers by default (Left=0, Right=1, Center=2), so the order must
        /// not change.
        /// </summary>
        Left, Right, Center
    }
}
