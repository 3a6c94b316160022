using System;
using System.Linq;
using KKMCommon.Manager;

namespace KKMCommon.Messages
{
    /// <summary>
    /// Задание на печать чека согласно ФФД 1.0
    /// 
    /// Возвращаем код OK. Если ошибка, низкоуровневая эксепшн, сааппорт хелп
    /// Со стороны клиента - кассир такого не бывает. Такими случаями занимается
    /// сааппорт хелп и сист админ.
    /// Со стороны ККМ - ккм вернул ошибку. Нужно возвращать нормализованную ошибку и
    /// кассиру проявлять её.
    /// </summary>
    public class KkmPrint : IHaveRouteKey
    {
        /// <summary>
        /// Признак необходимости закрытия смены
        /// </summary>
        public bool CloseKkmSession { get; set; }
        /// <summary>
        /// Распечатать XReport
        /// </summary>
        public bool PrintXreport { get; set; }
        public string UniqCode { get; set; }
        /// <summary>
        /// Сумма онлайн заказа, который нужно будет закрыть из order-sender-3.
        /// </summary>
        public decimal CashlessAmount { get; set; }

        /// <summary>
        /// Общая сумма скидки по заказу
        /// </summary>
        public decimal DiscountAmount { get; set; }

        /// <summary>
        /// Признак, онлайн ли заказ. Если онлайн, то нужно печатать чек "оплата онлайн"
        /// </summary>
        public bool IsCashless => CashlessAmount > 0;

        /// <summary>
        /// Имеет ли смысл печатать чек "наличные" (например, онлайн платежи - глупо печатать такой чек)
        /// </summary>
        public bool HasCash => TotalAmount - DiscountAmount - CashlessAmount > 1;
        /// <summary>
        /// ФИО курьера, который принял наличные
        /// </summary>
        public string CourierName { get; set; }
        /// <summary>
        /// Список позиций
        /// </summary>
        public OrderItem[] Items { get; set; }
        /// <summary>
        /// Фискальный чек или нет
        /// </summary>
        public bool IsFiscal { get; set; }
        /// <summary>
        /// id шлюза на который необходимо отправить чек
        /// </summary>
        public string AgetntId { get; set; }
        /// <summary>
        /// Возврат?
        /// </summary>
        public bool IsReturn { get; set; }
        /// <summary>
        /// ИНН ККМ
        /// </summary>
        public string Inn { get; set; }
        public string PrinterNo { get; set; }
        /// <summary>
        /// Номер чека при его возврате
        /// </summary>
        public long? CheckNo { get; set; }

        /// <summary>
        /// Routing key for the gateway. It is never null: an unset AgetntId routes with an empty
        /// key.
        /// </summary>
        public string RouteKey => AgetntId ?? "";

        /// <summary>
        /// When Items has any entries, the total is always recomputed from them and an assigned
        /// value is ignored. The assigned value is used only when Items is null or empty; with no
        /// value and null Items the total is 0.
        /// </summary>
        public decimal TotalAmount
        {
            get
            {
                if (_TotalAmount.HasValue)
                {
                    if (Items == null || Items.Length == 0)
                        return _TotalAmount.Value;
                }

                if (Items == null)
                    return 0;

                // Each line is rounded before summing, so the total can differ from rounding the
                // raw sum. For example, 3 × 0.335 = 1.005 gives 1.01 for that line.
                return Items.Sum(o => (o.Count * o.Price).RoundMoney());
            }
            set
            {
                _TotalAmount = value;
            }
        }

        /// <summary>
        /// Holds the explicitly set total. It stays null until the setter is used.
        /// </summary>
        private decimal? _TotalAmount;
        public long OrderId { get; set; }
        public string OrderNo { get; set; }
        /// <summary>
        /// Обязательный параметр для печати, если кассир работает в зале, а не на кассе
        /// </summary>
        public bool IsZal { get; set; }
        /// <summary>
        /// Электронный адрес покупателя, или номер телефона
        /// </summary>
        public string Email { get; set; }
        /// <summary>
        /// Наименование юр. отдела
        /// </summary>
        public string LegalName { get; set; }
        /// <summary>
        /// Адрес расчетов
        /// </summary>
        public string Address { get; set; }
        /// <summary>
        /// Если установлено свойство, то на кассе печатается указанный в свойстве текст.
        /// </summary>
        public KKmPrintStringLine[] Lines { get; set; }
        /// <summary>
        /// Указывает, имеет ли смысл входное свойство Lines
        /// </summary>
        public bool IsTextMessage => Lines?.Length > 0;
        public bool IsPrecheck { get; set; }
        /// <summary>
        /// Имя бонусной программы
        /// </summary>
        public string BonusProgram { get; set; }

        /// <summary>
        /// Бонусные баллы
        /// </summary>
        public int BonusPoints { get; set; }

        /// <summary>
        /// Новый бонусный аккаунт по его номеру
        /// </summary>
        public string BonusMessage { get; set; }
        /// <summary>
        /// короткая инфрмация по бонусам - надпись "бонусы начислены"
        /// </summary>
        public bool BonusInfoShort { get; set; }
        /// <summary>
        /// Фискальный документ (заполнение на ККМ)
        /// </summary>
        public CheckFiscalData FD { get; set; }
        /// <summary>
        /// Имя принтера, к которому подключается шлюз по сети
        /// </summary>
        public string WinPrinterName { get; set; }
        public string CashlessPaymentCheck { get; set; }
        /// <summary>
        /// По этому полю можно только проверить - если не == null, то агент отправляет чек на печать. Чек содержит только свойство TestPrint.
        /// </summary>
        public string TestPrint { get; set; }
        public int? FridgeId { get; set; }

        /// <summary>
        /// Альтернативное имя для AgetntId
        /// </summary>
        public string KkmId
        {
            // Same storage as AgetntId, so setting either one changes RouteKey.
            get { return AgetntId; }
            set { AgetntId = value; }
        }

        public string Code
        {
            // Same storage as OrderNo.
            get { return OrderNo; }
            set { OrderNo = value; }
        }
        public string CashierName { get; set; }
        public DateTime? CorrectionDate { get; set; }
        public KkmPrintQr QR { get; set; }
        public InfoCheckItem[] InfoCheck { get; set; }
    }


    public class KKmPrintStringLine
    {
        public string Text { get; set; }
        public KKmPrintStringAlign Align { get; set; }
        public bool Bold { get; set; }
    }

    public class KkmPrintQr
    {
        public string Text { get; set; }
        public string Data { get; set; }
    }

    public class InfoCheckItem
    {
        public string Title { get; set; }
        public string Value { get; set; }
        public bool Header { get; set; }
    }
}
