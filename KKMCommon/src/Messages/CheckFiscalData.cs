using System;

namespace KKMCommon.Messages
{
    /// <summary>
    /// Fiscal requisites of a printed receipt, filled in after the register has fiscalised the
    /// document.
    /// </summary>
    public class CheckFiscalData
    {
        /// <summary>
        /// Регистрационный номер ККМ
        /// </summary>
        public string RnKkm { get; set; }
        /// <summary>
        /// Заводской номер ФН
        /// </summary>
        public string FN { get; set; }
        /// <summary>
        /// Ф.д.
        /// </summary>
        public int FD { get; set; }
        /// <summary>
        /// Ф.п.
        /// </summary>
        public string FP { get; set; }
        /// <summary>
        /// Заводской номер ККМ
        /// </summary>
        public string ZN { get; set; }
        /// <summary>
        /// Номер чека
        /// </summary>
        public int CheckNo { get; set; }
        /// <summary>
        /// Порядковый номер о открытии смены
        /// </summary>
        public int SessionNo { get; set; }
        /// <summary>
        /// Сумма фискального документа
        /// </summary>
        public decimal Amount { get; set; }
        /// <summary>
        /// Дата пробития фискального чека
        /// </summary>
        public DateTime DateTime { get; set; }
    }
}
