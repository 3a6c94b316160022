using KKMCommon.Manager;

namespace KKMCommon.Messages
{
    /// <summary>
    /// Печать чека по его номеру в ФД
    /// </summary>
    public class PrintCheckByFD
    {
        /// <summary>
        /// FD
        /// </summary>
        public int FD { get; set; }
    }
}
