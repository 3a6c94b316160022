namespace KKMCommon.Messages
{
    /// <summary>
    /// Статус заказа.
    /// Приблизительно соответствует 'order_status' из таблица 'orders'.
    /// </summary>
    public enum OrderStatus
    {
        /// <summary>
        /// Создан
        /// </summary>
        Open = 1, // новый
        /// <summary>
        /// Delivered takes the implicit value 3, Deleted 5 and Cancel 6. Reordering members changes
        /// these serialized numbers.
        /// </summary>
        New=2, // на обработке 
        Delivered, // доставляется 

        /// <summary>
        /// Завершён
        /// </summary>
        Closed = 4, // доставлен
        /// <summary>
        /// Удалён
        /// </summary>
        Deleted, // удалён
        /// <summary>
        /// Отменён
        /// </summary>
        Cancel, // отменён

        Pizza=7, 
        
        /// <summary>
        /// Implicitly 8, and CloseWithException is 9.
        /// </summary>
        Test,//Для тестового заказа

        CloseWithException//заказ закрыт с ошибкой 
    }

    /// <summary>
    /// Модель для создания события изменения заказа.
    /// Идентификация по OrderId.
    /// </summary>
    public class OrderStatusChange
    {
        /// <summary>
        /// Перед созданием чека надо закрыть смену
        /// </summary>
        public bool CloseKkmSession { get; set; }
        /// <summary>
        /// Номер заказа БД
        /// </summary>
        public long OrderId { get; set; }
        /// <summary>
        /// Номер накладной приложения
        /// </summary>
        public string Code { get; set; }
        public long DepartmentId { get; set; }
        /// <summary>
        /// Содержимое чека
        /// </summary>
        public OrderItem[] Items { get; set; }

        /// <summary>
        /// Сумма чека
        /// </summary>
        public decimal TotalAmount { get; set; }

        /// <summary>
        /// Can go negative when CashlessAmount exceeds TotalAmount. DiscountAmount is not
        /// subtracted here.
        /// </summary>
        public decimal CashAmount => TotalAmount - CashlessAmount;

        /// <summary>
        /// Сумма, которая уже получена от клиента (больше чем TotalAmount -- сдача)
        /// </summary>
        public decimal CashlessAmount { get; set; }

        /// <summary>
        /// Полная cумма, оплаченная бонусом
        /// </summary>
        public decimal DiscountAmount { get; set; }

        public decimal BonusAmount { get; set; }

        /// <summary>
        /// Any positive cashless sum marks the order as cashless, even a partial one.
        /// </summary>
        public bool IsCashless => CashlessAmount > 0;

        public string CourierName { get; set; }
        public OrderStatus OldStatus { get; set; }
        public OrderStatus NewStatus { get; set; }

        public bool ForceFiscal { get; set; }
        public bool IsPrecheck { get; set; }
        public bool IsZal { get; set; }
        public string Email { get; set; }

        /// <summary>
        /// Имя бонусной программы
        /// </summary>
        public string BonusProgram { get; set; }
        /// <summary>
        /// Зачислить по бонусу на счет клиента, заключенный с Email
        /// </summary>
        public int BonusPoints { get; set; }
        /// <summary>
        /// Выдается, если не = null.
        /// </summary>
        public string BonusMessage { get; set; }
        public string CashlessPaymentCheck { get; set; }
        /// <summary>
        /// На этом холодильнике закрывается заказ
        /// </summary>
        public int? FridgeId { get; set; }
        public string CashierName { get; set; }
    }
}
