namespace KKMCommon.Messages
{
    /// <summary>
    /// Печать отчёта ККМ
    /// </summary>
    public class PrintKkmReportMessage
    {
        /// <summary>
        /// Public field, not a property. Newtonsoft still serializes it.
        /// </summary>
        public bool CloseSession;
    }
}
