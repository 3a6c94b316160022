/*
 * Checks the agent's non-fiscal printing end to end: order blanks, route sheets, info checks and
 * service checks. Jobs reach the agent as broker messages or HTTP posts, and each test then looks
 * for the output on the PDF printer or on the register tape. PDF checks note DateTime.Now before
 * the job and let Printed.WaitPdf find the new file that contains a given marker, so older prints
 * are ignored. Settings dictionaries passed to AgentProcess choose the printer, the register
 * driver, templates and the order list URL. The last test also stands up a local HTTP server and
 * checks the agent's request and its order cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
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
        /// <summary>
        /// Sends printer jobs to the CUPS printer named PDF.
        /// </summary>
        private static readonly Dictionary<string, string> OnPdf = new Dictionary<string, string> { { "PrinterName", "PDF" } };
        /// <summary>
        /// Sends printer jobs to the register, whose printer entry has this name.
        /// </summary>
        private static readonly Dictionary<string, string> OnRegister = new Dictionary<string, string> { { "PrinterName", "Фискальный регистратор" } };

        /// <summary>
        /// A shared order whose two lines total 2×450 + 90 = 990, the figure the templates are
        /// checked for.
        /// </summary>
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
                // Taken before publishing so that only PDFs written after this job count.
                var since = DateTime.Now;
                agent.Publish("PrintBlank", Blank("B-1"));

                var text = Printed.WaitPdf(since, "B-1");

                Assert.NotNull(text);
                Assert.Contains("Заказ №", text);
                Assert.Contains("Маргарита", text);
                // The small template prints the total with no decimals, 990₽, while the route
                // sheet prints 990.00₽.
                Assert.Contains("990₽", text);
                Assert.Contains("Наличные", text);
                Assert.Contains("ул. Ленина, 5", text);
                Assert.Contains("79161234567", text);
            }
        }

        [Fact]
        public void DubaiBlankUsesTheDubaiTemplate()
        {
            // The template setting goes in the constructor's second dictionary, not with
            // PrinterName.
            using (var agent = new AgentProcess(OnPdf, new Dictionary<string, string> { { "GlobalTemplateCheck", "dubai" } }).Start())
            {
                var since = DateTime.Now;
                agent.Publish("PrintBlank", Blank("B-2"));

                var text = Printed.WaitPdf(since, "B-2");

                Assert.Contains("ORDER", text);
                Assert.Contains("TO PAY", text);
                Assert.Contains("Маргарита", text);
            }
        }

        [Fact]
        public void BlankAndRouteSheetGoToTheRegisterWithTheFiscalPrinterEntry()
        {
            using (var agent = new AgentProcess(OnRegister).Start())
            {
                agent.Publish("PrintBlank", Blank("B-3"));
                // Waiting for the blank first keeps the two jobs' text apart on the tape.
                agent.WaitTape("Заказ № B-3");
                agent.Publish("RoutingSheet", Blank("S-3"));

                var tape = agent.WaitTape("МАРШРУТНЫЙ ЛИСТ");
                // The counts row comes after the route sheet header, so a second wait ensures the
                // whole sheet has been printed.
                tape = agent.WaitTape("Напитков");

                // On the register, the count prints with one decimal and the line total is 2×450 =
                // 900.00.
                Assert.Matches("Маргарита +2.0 +900.00", tape);
                Assert.Contains("Оплата: Наличные", tape);
                Assert.Contains("Заказ № S-3", tape);
                Assert.Matches("Пакетов +Пицц +Напитков", tape);
                // The packets, pizzas and drinks counts from Blank line up under their headings.
                Assert.Matches("2 +1 +3", tape);
            }
        }

        [Fact]
        public void RouteSheetIsPrintedWithTheRouteSheetTemplate()
        {
            using (var agent = new AgentProcess(OnPdf).Start())
            {
                var since = DateTime.Now;
                agent.Publish("RoutingSheet", Blank("S-1"));

                var text = Printed.WaitPdf(since, "S-1");

                Assert.Contains("МАРШРУТНЫЙ ЛИСТ", text);
                Assert.Contains("Маргарита", text);
                Assert.Contains("ул. Ленина, 5", text);
                Assert.Contains("990.00₽", text);
                Assert.Contains("Напитков", text);
            }
        }

        [Fact]
        public void InfoCheckPrintsTitlesAndValuesWithBoldHeaders()
        {
            using (var agent = new AgentProcess(OnPdf).Start())
            {
                var since = DateTime.Now;
                agent.Publish("PrintCheck", new
                {
                    InfoCheck = new[] { new { Title = "Выручка за день", Value = "", Header = true }, new { Title = "Наличные", Value = "12 500", Header = false } },
                });

                var text = Printed.WaitPdf(since, "Выручка за день");
                // Any PDF in the folder may hold this check, so the font test below accepts a file
                // written from one second before since onward.
                var file = new DirectoryInfo(AgentProcess.PdfDir).GetFiles("*.pdf");

                Assert.Matches("Наличные +12 500", text);
                // The header's bold face is the page's second font.
                Assert.Contains(file, f => f.LastWriteTime >= since.AddSeconds(-1) && Printed.Run("pdffonts", "\"" + f.FullName + "\"").Contains("f-1-"));
            }
        }

        [Fact]
        public void ServiceCheckIsPrintedOnTheNamedPrinter()
        {
            // The agent gets no printer setting; the printer is named in the request body.
            using (var agent = new AgentProcess().Start())
            {
                var since = DateTime.Now;
                var answer = AgentProcess.Post("/print/service", new { PrinterName = "PDF", Items = new[] { new { Title = "Соус", Count = 3m } } });

                var text = Printed.WaitPdf(since, "Соус");

                Assert.Contains("\"success\":true", answer);
                Assert.Contains("Заказ от", text);
                Assert.Matches("Соус +3", text);
            }
        }

        [Fact]
        public void TermoprinterPrintsFiscalOrdersAsBlanks()
        {
            // A random port name per run makes the drawer log line unique to this test.
            var drawerPort = "ttyDrawer" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // KkmDriver 2 prints fiscal checks on the PDF printer as blanks, and the drawer
            // setting points at that port.
            using (var agent = new AgentProcess(new Dictionary<string, string> { { "PrinterName", "PDF" }, { "KkmDriver", "2" }, { "ComPortCashDrawer", drawerPort } }).Start())
            {
                var since = DateTime.Now;
                agent.Publish("PrintCheck", new { IsFiscal = true, OrderNo = "T-1", Items = new[] { new { Name = "Латте", Price = 30m, Count = 2m } } });
                var sale = Printed.WaitPdf(since, "T-1");
                agent.Publish("PrintCheck", new { IsFiscal = true, IsReturn = true, OrderNo = "T-2", Items = new[] { new { Name = "Латте", Price = 30m, Count = 1m } } });

                var refund = Printed.WaitPdf(since, "T-2");

                // The sale totals 2×30 = 60.00.
                Assert.Contains("60.00 AED", sale);
                Assert.Contains("Латте", sale);
                Assert.DoesNotContain("RETURN", sale);
                Assert.Contains("RETURN", refund);
                // An empty tape shows that nothing went to the register.
                Assert.Equal("", agent.Tape);
                // The cash sale signals the drawer on its serial port, which this machine lacks.
                Assert.Contains("Problem sending a signal to the cash drawer " + drawerPort, agent.Log);
            }
        }

        [Fact]
        public void OrderListIsDownloadedAndCached()
        {
            using (var server = new HttpListener())
            {
                // The port must match OrderListUrl below.
                server.Prefixes.Add("http://127.0.0.1:12899/");
                server.Start();
                string asked = null;
                // One BeginGetContext answers only the first request, which is enough to fill the
                // cache.
                server.BeginGetContext(ar =>
                {
                    var context = server.EndGetContext(ar);
                    // The callback keeps the path and query so the test can check the id put into
                    // the URL.
                    asked = context.Request.Url.PathAndQuery;
                    var body = Encoding.UTF8.GetBytes("[{\"Type\":\"доставка\",\"Code\":\"L-1\",\"Products\":[{\"Title\":\"Пицца\",\"Count\":2}]}]");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }, null);
                // The first settings dictionary is null, so only OrderListUrl is set, and its {0}
                // is replaced by the agent id.
                using (var agent = new AgentProcess(null, new Dictionary<string, string> { { "OrderListUrl", "http://127.0.0.1:12899/orders?kkm={0}" } }).Start())
                {
                    // The cache lives under the agent's Home, not under its Dir.
                    var cache = Path.Combine(agent.Home, ".config", "KKMAgent", "orders.xml");

                    Assert.True(Broker.WaitFor(() => File.Exists(cache), 30));
                    Assert.Equal("/orders?kkm=" + agent.Id, asked);
                    // The cache holds the downloaded JSON text as served, even though its name
                    // ends in .xml.
                    Assert.Contains("\"Code\":\"L-1\"", File.ReadAllText(cache));
                }
            }
        }
    }
}
