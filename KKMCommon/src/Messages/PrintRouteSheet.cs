namespace KKMCommon.Messages
{
    /// <summary>
    /// Задание на печать маршрутного листа: те же данные, что у бланка заказа.
    /// </summary>
    public class PrintRouteSheet : PrintOrderBlank
    {
    }
}
