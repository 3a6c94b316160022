using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KKMAgent.Tests.Agent
{
    /// <summary>
    /// Blanks, route sheets, info checks and service checks on the CUPS printer PDF, or as text on the
    /// register with the fiscal-printer entry.
    /// </summary>
    public class PrinterJobTests
    {
        private static readonly Dictionary<string, string> OnPdf = new Dictionary<string, string> { { "PrinterName", "PDF" } };
        private static readonly Dictionary<string, string> OnRegister = new Dictionary<string, string> { { "PrinterName", "Фискальный регистратор" } };

        private static JObject Blank(string orderNo) => JObject.FromObject(new
        {
            OrderNo = orderNo,
            Barcode = "490000001234",
            ClientName = "Анна",
            Phone = "79161234567",
            Address = "ул. Ленина, 5",
            PaymentType = "Наличные",
            Currency = "₽",
            PacketsCount = 2,
            PizzaCount = 1,
            DrinksCount = 3,
            DeliveryTime = new DateTime(2026, 12, 15, 19, 30, 0),
            Products = new[] { new { Name = "Маргарита", Count = 2m, Price = 450m }, new { Name = "Морс", Count = 1m, Price = 90m } },
            Boxes = new object[0],
        });

        [Fact]
        public void OrderBlankIsPrintedWithTheSmallTemplate()
        {
            using (var agent = new AgentProcess(OnPdf).Start())
            {
                var since = DateTime.Now;
                agent.Publish("PrintBlank", Blank("B-1"));

                var text = Printed.WaitPdf(since, "B-1");

                Assert.NotNull(text);
                Assert.Contains("Заказ №", text);
                Assert.Contains("Маргарита", text);
                Assert.Contains("990₽", text);
                Assert.Contains("Наличные", text);
                Assert.Contains("ул. Ленина, 5", text);
                Assert.Contains("79161234567", text);
            }
        }
    }
}
