namespace KKMCommon.Messages
{
    /// <summary>
    /// Закрытие смены подразделения
    /// </summary>
    public class SessionClose
    {
        /// <summary>
        /// Department whose register session should be closed.
        /// </summary>
        public long DepartmentId { get; set; }
    }
}
