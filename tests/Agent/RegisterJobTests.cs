using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KKMAgent.Tests.Agent
{
    /// <summary>
    /// Register jobs from the PrintCheck and PrintKkmService queues, on the stand-in register's tape.
    /// </summary>
    public class RegisterJobTests
    {
        /// <summary>
        /// A shared sale is used by most tests. Its items add up to 2 × 450 + 120.5 = 1020.50. With
        /// the 100 discount, the tests expect a total of 920.00, which is 420.00 in cash after the
        /// 500 cashless part, so the half rouble does not reach the tape.
        /// </summary>
        private static object Sale(string orderNo) => new
        {
            IsFiscal = true,
            OrderNo = orderNo,
            UniqCode = orderNo,
            CourierName = "Иванов",
            CashierName = "Петрова",
            DiscountAmount = 100,
            CashlessAmount = 500,
            BonusMessage = "Спасибо за заказ!",
            QR = new { Text = "Оцените нас", Data = "https://example.org/q/" + orderNo },
            Items = new[]
            {
                new { Name = "Пицца", Price = 450m, Count = 2m },
                new { Name = "Кола", Price = 120.5m, Count = 1m },
            },
        };

        [Fact]
        public void FiscalSaleIsPrintedAndItsFiscalDataPublished()
        {
            using (var agent = new AgentProcess().Start())
            {
                // Both queues are made before the job is published, so the messages the agent
                // sends afterwards have a place to arrive. The second argument of the fridge
                // queue, 77, is the same as the FridgeId put on the sale.
                var log = Broker.NewQueue("PrintCheckLog", "");
                var fridge = Broker.NewQueue("melvirel-fridges", "77");
                var sale = JObject.FromObject(Sale("A-100"));
                // The key is spelled AgetntId, as the agent reads it, and holds this agent's Id.
                sale["AgetntId"] = agent.Id;
                sale["FridgeId"] = 77;
                agent.Publish("PrintCheck", sale);

                // Waiting for the fiscal document mark means the check has finished printing, so
                // the log and fridge queues are read only after the agent has had its chance to
                // publish.
                var tape = agent.WaitTape("ФД ");
                var published = JObject.Parse(Broker.Get(log));
                var fridgeMessage = JObject.Parse(Broker.Get(fridge));

                Assert.Contains("КАССОВЫЙ ЧЕК ПРИХОД", tape);
                Assert.Contains("Кассир: Петрова", tape);
                Assert.Contains("Пицца", tape);
                Assert.Contains("ЭЛЕКТРОННЫМИ =500.00", tape);
                // Cash is the total after discount minus the cashless part: 920.00 − 500 = 420.00.
                Assert.Contains("НАЛИЧНЫМИ =420.00", tape);
                Assert.Contains("Курьер: Иванов", tape);
                Assert.Contains("ЗАКАЗ № A-100", tape);
                Assert.Contains("Спасибо за заказ!", tape);
                Assert.Contains("[QR: https://example.org/q/A-100]", tape);
                Assert.Equal("A-100", (string)published["OrderNo"]);
                // FD is 1 because this is the first fiscal document of a freshly started agent.
                Assert.Equal(1, (int)published["FD"]["FD"]);
                Assert.False(string.IsNullOrEmpty((string)published["FD"]["FP"]));
                // The fiscal sign sent to the fridge queue must equal the one in the log message,
                // so both come from the same document.
                Assert.Equal((string)published["FD"]["FP"], (string)fridgeMessage["Check"]["FP"]);
            }
        }

        [Fact]
        public void FiscalReturnIsPrintedAndItsFiscalDataPublished()
        {
            using (var agent = new AgentProcess().Start())
            {
                var log = Broker.NewQueue("PrintCheckLog", "");
                var sale = JObject.FromObject(Sale("R-1"));
                // The same sale with IsReturn set is expected to print as a return of income for
                // the same 920.00 total.
                sale["IsReturn"] = true;
                agent.Publish("PrintCheck", sale);

                var tape = agent.WaitTape("ФД ");
                var published = JObject.Parse(Broker.Get(log));

                Assert.Contains("КАССОВЫЙ ЧЕК ВОЗВРАТ ПРИХОДА", tape);
                Assert.Contains("ИТОГ =920.00", tape);
                Assert.True((bool)published["IsReturn"]);
                Assert.Equal(1, (int)published["FD"]["CheckNo"]);
            }
        }

        [Fact]
        public void NonFiscalCheckAndPrecheckArePrintedAsText()
        {
            using (var agent = new AgentProcess().Start())
            {
                var check = JObject.FromObject(Sale("N-1"));
                check["IsFiscal"] = false;
                agent.Publish("PrintCheck", check);
                // Waiting for the non-fiscal check's last line before publishing the precheck
                // keeps the two jobs in a known order on the tape.
                agent.WaitTape("ВСЕГО ОПЛАЧЕНО");
                var precheck = JObject.FromObject(Sale("P-1"));
                precheck["IsFiscal"] = false;
                precheck["IsPrecheck"] = true;
                agent.Publish("PrintCheck", precheck);

                var tape = agent.WaitTape("ПРЕЧЕК");

                Assert.Contains("НЕФИСКАЛЬНЫЙ ДОКУМЕНТ", tape);
                Assert.Contains("СКИДКА", tape);
                Assert.Contains("ЗАКАЗ № N-1", tape);
                // A precheck header has no "№", unlike the non-fiscal check's "ЗАКАЗ № N-1" above
                // it.
                Assert.Contains("ЗАКАЗ P-1", tape);
                // Neither job may produce a fiscal document mark.
                Assert.DoesNotContain("ФД ", tape);
            }
        }

        [Fact]
        public void TextLinesAndTestPrintArePrinted()
        {
            using (var agent = new AgentProcess().Start())
            {
                // Align 2 is expected to centre the text, which the assertion below detects by the
                // eight spaces in front of it.
                agent.Publish("PrintCheck", new { Lines = new[] { new { Text = "Строка по центру", Align = 2, Bold = true } } });
                agent.Publish("PrintCheck", new { TestPrint = "Тестовая печать\nвторая строка" });

                // The test-print text is published last, so its second line marks the end of both
                // jobs.
                var tape = agent.WaitTape("вторая строка");

                Assert.Contains("        Строка по центру", tape);
                Assert.Contains("Тестовая печать", tape);
            }
        }

        [Fact]
        public void ZReportClosesTheShiftThenPrintsTheTerminalSlipAndXReportFollows()
        {
            // PaymentDeviceType 2 is Inpass in the PaymentDeviceType enum, so the shift close also
            // reaches that terminal and its reconciliation slip.
            using (var agent = new AgentProcess(new Dictionary<string, string> { { "PaymentDeviceType", "2" } }).Start())
            {
                agent.Publish("PrintCheck", new { CloseKkmSession = true, CashierName = "Петрова" });
                agent.WaitTape("СВЕРКА ИТОГОВ");
                agent.Publish("PrintCheck", new { PrintXreport = true });

                var tape = agent.WaitTape("ОТЧЁТ БЕЗ ГАШЕНИЯ (X)");

                Assert.Contains("ОТЧЁТ О ЗАКРЫТИИ СМЕНЫ (Z)", tape);
                Assert.Contains("СМЕНА 1 ЗАКРЫТА", tape);
                // The register's Z report must be printed before the terminal's reconciliation
                // slip.
                Assert.True(tape.IndexOf("СМЕНА 1 ЗАКРЫТА") < tape.IndexOf("СВЕРКА ИТОГОВ"));
            }
        }

        [Fact]
        public void CorrectionCheckSellsAPositiveAmountAndBuysOtherwise()
        {
            using (var agent = new AgentProcess().Start())
            {
                // A positive CashlessAmount is expected to give a sell correction and a negative
                // one a buy correction. The tape shows the 250 sell correction as cash
                // (НАЛИЧНЫМИ).
                agent.Publish("PrintCheck", new { CorrectionDate = new DateTime(2024, 3, 1), CashlessAmount = 250, DiscountAmount = 1 });
                agent.WaitTape("ФД ");
                agent.Publish("PrintCheck", new { CorrectionDate = new DateTime(2024, 3, 2), CashlessAmount = -70 });

                var tape = agent.WaitTape("ЧЕК КОРРЕКЦИИ РАСХОДА");

                Assert.Contains("ЧЕК КОРРЕКЦИИ ПРИХОДА", tape);
                Assert.Contains("Основание коррекции: самостоятельная операция", tape);
                Assert.Contains("НАЛИЧНЫМИ =250.00", tape);
                // The second correction is the second fiscal document, FD 2, and its −70 appears
                // as 70.00 electronically.
                Assert.Contains("ЭЛЕКТРОННЫМИ =70.00", agent.WaitTape("ФД 2"));
            }
        }

        [Fact]
        public void SameUniqCodePrintsOnceAndAJobLeftOnDiskIsPrintedAtStart()
        {
            // The agent is built without Start so that the job file can be written into its
            // KkmPrint folder before it runs; the job must then be printed at start-up.
            using (var agent = new AgentProcess())
            {
                var left = JObject.FromObject(Sale("D-1"));
                Directory.CreateDirectory(Path.Combine(agent.Dir, "KkmPrint"));
                File.WriteAllText(Path.Combine(agent.Dir, "KkmPrint", "20240101000000-1.json"), left.ToString());
                agent.Start();
                agent.WaitTape("ЗАКАЗ № D-1");
                agent.Publish("PrintCheck", Sale("D-1"));

                // WaitFor gives true once the condition holds. Publishing the same UniqCode again
                // must be logged as a duplicate, and the order must appear exactly once on the
                // tape.
                Assert.True(Broker.WaitFor(() => agent.Log.Contains("Duplicate check detected: D-1")));
                Assert.Single(Regex.Matches(agent.Tape, "ЗАКАЗ № D-1"));
            }
        }

        [Fact]
        public void WriteOffSlipIsPrinted()
        {
            using (var agent = new AgentProcess().Start())
            {
                agent.Publish("PrintKkmService", new
                {
                    OrderCode = "W-5", User = "Сидоров", Time = "12:30", Table = "7",
                    Products = new[] { new { Name = "Суп", Count = 2m, Price = 100m } },
                });

                var tape = agent.WaitTape("Пользователь");

                Assert.Contains("СПИСАНИЕ БЛЮД", tape);
                // These are regexes: " +" allows the padding the slip puts between a name and its
                // value.
                Assert.Matches("Суп +x 2", tape);
                Assert.Matches("Время +12:30", tape);
                Assert.Matches("Заказ +W-5", tape);
                Assert.Matches("Стол +7", tape);
                Assert.Matches("Пользователь +Сидоров", tape);
            }
        }

        [Fact]
        public void LabelReachesTheLabelPrinter()
        {
            using (var agent = new AgentProcess().Start())
            {
                agent.Publish("PrintKkmService", new { LabelXml = "<label><text>Ролл Филадельфия</text></label>" });

                // A label job does not touch the tape; it is checked by the file that appears at
                // LabelsPath.
                Assert.True(Broker.WaitFor(() => File.Exists(agent.LabelsPath)));
                Assert.Contains("<text>Ролл Филадельфия</text>", File.ReadAllText(agent.LabelsPath));
            }
        }

        [Fact]
        public void HttpCheckAnswersFiscalDataAndOpensTheDrawer()
        {
            using (var agent = new AgentProcess(new Dictionary<string, string> { { "CashDrawerControl", "False" } }).Start())
            {
                var answer = JObject.Parse(AgentProcess.Post("/kkm/check", Sale("H-1")));

                Assert.True((bool)answer["success"]);
                Assert.Equal(1, (int)answer["fiscalData"]["FD"]);
                // The drawer mark must be the last thing on the tape, so the drawer opens after
                // the check has printed.
                Assert.EndsWith("[ДЕНЕЖНЫЙ ЯЩИК ОТКРЫТ]", agent.Tape.Trim());
            }
        }

        [Fact]
        public void HttpCheckWithoutRegisterAnswersAnError()
        {
            using (var agent = new AgentProcess(new Dictionary<string, string> { { "KkmDisabled", "True" } }).Start())
            {
                // With KkmDisabled set, the HTTP answer carries success false and this message.
                var answer = JObject.Parse(AgentProcess.Post("/kkm/check", Sale("H-2")));

                Assert.False((bool)answer["success"]);
                Assert.Equal("ККМ не подключена", (string)answer["message"]);
            }
        }

        [Fact]
        public void HttpRequestFromABrowserPageIsRefused()
        {
            using (var agent = new AgentProcess().Start())
            {
                // The two posts differ only in the third argument. The refused one's text must
                // never reach the tape, while the other's must.
                var refused = JObject.Parse(AgentProcess.Post("/kkm/text", new { Text = "Со страницы" }, "http://example.org"));
                var answered = JObject.Parse(AgentProcess.Post("/kkm/text", new { Text = "Из программы" }));

                Assert.False((bool)refused["success"]);
                Assert.Equal("Запросы из браузера не принимаются", (string)refused["message"]);
                Assert.True((bool)answered["success"]);
                Assert.DoesNotContain("Со страницы", agent.Tape);
                Assert.Contains("Из программы", agent.Tape);
            }
        }

        [Fact]
        public void HttpReportsTextReprintAndUnknownPath()
        {
            using (var agent = new AgentProcess().Start())
            {
                AgentProcess.Post("/kkm/check", Sale("H-3"));
                Assert.True((bool)JObject.Parse(AgentProcess.Post("/kkm/report", new { CloseSession = false }))["success"]);
                Assert.True((bool)JObject.Parse(AgentProcess.Post("/kkm/report", new { CloseSession = true }))["success"]);
                Assert.True((bool)JObject.Parse(AgentProcess.Post("/kkm/text", new { Text = "Привет\nмир", Qr = "QR-DATA" }))["success"]);
                // FD 1 is the fiscal document of the H-3 check posted first. The substring check
                // below makes sure that order number appears after the copy header, so it is found
                // in the reprint and not only in the original check.
                Assert.True((bool)JObject.Parse(AgentProcess.Post("/print/check_by_fd", new { FD = 1 }))["success"]);
                var unknown = JObject.Parse(AgentProcess.Post("/kkm/nothing", ""));

                var tape = agent.Tape;
                Assert.Contains("ОТЧЁТ БЕЗ ГАШЕНИЯ (X)", tape);
                Assert.Contains("ОТЧЁТ О ЗАКРЫТИИ СМЕНЫ (Z)", tape);
                Assert.Contains("мир", tape);
                Assert.Contains("[QR: QR-DATA]", tape);
                Assert.Contains("КОПИЯ ДОКУМЕНТА ФД 1", tape);
                Assert.Contains("ЗАКАЗ № H-3", tape.Substring(tape.IndexOf("КОПИЯ ДОКУМЕНТА ФД 1")));
                // An unknown path is answered with a message naming it.
                Assert.Equal("Unknown method /kkm/nothing", (string)unknown["message"]);
            }
        }
    }
}
