using Newtonsoft.Json;

namespace KKMCommon.Messages
{
    #region KassaAtol
    /// <summary>
    /// Пришли пачку денег.
    /// PrintKkm - строка, уникальная для каждой отправленной команды. не 0. "cmd-4"
    /// </summary>
    public class ProcessPaymentRequest
    {
        /// <summary>
        /// Request to the card terminal. The reply comes back as ProcessPaymentResponse.
        /// </summary>
        public decimal Amount { get; set; }
        public bool PrintStatistic { get; set; }
        public bool StatisticDetailed { get; set; }
        public bool ServiceMenu { get; set; }
        public string PrintKkm { get; set; }
        /// <summary>
        /// Дополнительная информация, которую необходимо связать с платежом.
        /// Например, номер заказа.
        /// </summary>
        public string Info { get; set; }
    }

    /// <summary>
    /// Вернулись из терминала, пришло описание операции.
    /// </summary>
    public class ProcessPaymentResponse
    {
        /// <summary>
        /// IsOk
        /// </summary>
        [JsonProperty("success")]
        public bool IsSuccess { get; set; }
        /// <summary>
        /// Количество денег, которые зафиксированы на карте
        /// </summary>
        [JsonProperty("amount")]
        public decimal Amount { get; set; }
        /// <summary>
        /// Комментарий ошибки
        /// </summary>
        [JsonProperty("message")]
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Description of the transaction. (Empty or Not "" only if Success = true)
        /// </summary>
        [JsonProperty("check")]
        public string Check { get; set; }
        /// <summary>
        /// Hash of the card number. (May be Empty or Not "" only if Success = true)
        /// </summary>
        [JsonProperty("cardHash")]
        public string CardHash { get; set; }
        /// <summary>
        /// Retrieval Reference Number. (May be Empty or Not "" only if Success = true)
        /// </summary>
        [JsonProperty("rnn")]
        public string RNN { get; set; }

        /// <summary>
        /// Дополнительная информация
        /// </summary>
        [JsonProperty("info")]
        public string Info { get; set; }
        /// <summary>
        /// Id ккм, где запрошен платеж
        /// </summary>
        [JsonProperty("kkm")]
        public string KkmId { get; set; }
    }
    #endregion
}
