/*
 * Runs the agent as a separate process and drives its card payments end to end, either by
 * publishing kkm_auto_cashless jobs through the broker or by posting to the /cashless HTTP routes.
 * Each test starts an AgentProcess, then checks a broker queue, the HTTP answer, the printed tape
 * or the agent's log, and disposes the process when its using block ends. Queues that must catch a
 * reply are made before the job is published. Anything the agent must find at startup, such as a
 * device folder, a leftover response file or an environment variable, is set up before Start.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KKMAgent.Tests.Agent
{
    /// <summary>
    /// Card payment jobs from the Payment queue and the /cashless routes, on the stand-in terminals.
    /// </summary>
    public class PaymentJobTests
    {
        /// <summary>
        /// Settings that set PaymentDeviceType to 2. Tests that pass them run on that device; tests
        /// that pass nothing get the default device described on StartSberbank.
        /// </summary>
        private static readonly Dictionary<string, string> Inpass = new Dictionary<string, string> { { "PaymentDeviceType", "2" } };

        /// <summary>
        /// Sberbank, the default device, with its c:\sc552\ folder in the program's current folder.
        /// </summary>
        private static AgentProcess StartSberbank()
        {
            var agent = new AgentProcess();
            // On Mono under Linux, a backslash is not a separator and this path is not rooted, so
            // Path.Combine gives one folder literally named c:\sc552\ inside agent.Dir.
            Directory.CreateDirectory(Path.Combine(agent.Dir, @"c:\sc552\"));
            // The folder must exist before Start; the last test in this class shows what the
            // default device answers when it is absent.
            return agent.Start();
        }

        [Fact]
        public void PaymentResponseIsSentToTheCashDesk()
        {
            using (var agent = StartSberbank())
            {
                // The response queue is made before the job is published, so a reply that arrives
                // quickly is still caught.
                var responses = Broker.NewQueue("kkm_cashless_res", "");
                agent.Publish("kkm_auto_cashless", new { Amount = 350.5m, Info = "order 15" });

                var response = JObject.Parse(Broker.Get(responses));

                Assert.True((bool)response["success"]);
                Assert.Equal(350.5m, (decimal)response["amount"]);
                // The slip text shows the amount with two decimals, so 350.5 appears as 350.50.
                Assert.Contains("СУММА: 350.50 РУБ", (string)response["check"]);
                Assert.False(string.IsNullOrEmpty((string)response["cardHash"]));
                Assert.False(string.IsNullOrEmpty((string)response["rnn"]));
                Assert.Equal("order 15", (string)response["info"]);
                // The job carries no id, so the agent fills in its own id as kkm in the response.
                Assert.Equal(agent.Id, (string)response["kkm"]);
            }
        }

        [Fact]
        public void ResponseIsSentOnceTheBrokerIsBack()
        {
            using (var agent = new AgentProcess(Inpass).Start())
            {
                var responses = Broker.NewQueue("kkm_cashless_res", "");
                agent.Publish("kkm_auto_cashless", new { Amount = 75m });
                // The terminal waits for the card; the broker drops the agent meanwhile.
                Assert.True(Broker.WaitFor(() => agent.Log.Contains("Start payment 75")));
                // The broker drops the agent while the payment is still waiting for the card, so
                // the finished result has no connection to go out on.
                Broker.Ctl("close_all_connections test");

                // The longer wait of 30 leaves time for the agent to reconnect before it resends.
                var response = JObject.Parse(Broker.Get(responses, 30));

                Assert.Equal(75m, (decimal)response["amount"]);
                // This log entry shows that the response went out through the resend path.
                Assert.Contains("SendCashlessPayment", agent.Log);
            }
        }

        [Fact]
        public void ResponseLeftOnDiskIsSentOnceTheBrokerIsThere()
        {
            // The agent is not started yet, so the leftover response file is already on disk when
            // the process comes up.
            using (var agent = new AgentProcess(Inpass))
            {
                var responses = Broker.NewQueue("kkm_cashless_res", "");
                Directory.CreateDirectory(Path.Combine(agent.Dir, "ProcessPaymentResponse"));
                // The stored response has no kkm field; the agent adds its id when it sends the
                // file on startup.
                File.WriteAllText(Path.Combine(agent.Dir, "ProcessPaymentResponse", "20240101000000-1.json"), "{\"success\":true,\"amount\":99.0,\"rnn\":\"000000000042\"}");
                agent.Start();

                var response = JObject.Parse(Broker.Get(responses));

                Assert.Equal("000000000042", (string)response["rnn"]);
                Assert.Equal(agent.Id, (string)response["kkm"]);
            }
        }

        [Fact]
        public void RefundReturnsTheAbsoluteAmountAndARefusalIsNotified()
        {
            using (var agent = new AgentProcess(Inpass).Start())
            {
                // A negative amount below one kopeck is refused, and the refusal shows up only as
                // a notification in the log.
                agent.Publish("kkm_auto_cashless", new { Amount = -0.001m });
                Assert.True(Broker.WaitFor(() => agent.Log.Contains("Notify: 16: ОТКАЗ: НЕВЕРНАЯ СУММА")));
                agent.Publish("kkm_auto_cashless", new { Amount = -150m });
                // The statistic counts the -150 job as one return of 150.00, so refunds are
                // recorded by absolute amount.
                agent.Publish("kkm_auto_cashless", new { PrintStatistic = true });

                Assert.Contains("ВОЗВРАТОВ: 1 НА 150.00", agent.WaitTape("ВОЗВРАТОВ"));
            }
        }

        [Fact]
        public void StatisticsArePrintedOnceAMinuteOrSentToAnotherAgent()
        {
            using (var agent = new AgentProcess(Inpass).Start())
            {
                // Stands in for another agent's PrintCheck queue, registered under the id
                // other-agent.
                var other = Broker.NewQueue("PrintCheck", "other-agent");
                agent.Publish("kkm_auto_cashless", new { PrintStatistic = true });
                // The first statistic request prints its short report on this agent's own tape.
                agent.WaitTape("КРАТКИЙ ОТЧЁТ");
                // A second request so soon after the first is blocked, and the log says so.
                agent.Publish("kkm_auto_cashless", new { PrintStatistic = true });
                // Naming another agent in PrintKkm sends the detailed report to that agent's queue
                // instead of printing it here.
                agent.Publish("kkm_auto_cashless", new { PrintStatistic = true, StatisticDetailed = true, PrintKkm = "other-agent" });

                var forwarded = JObject.Parse(Broker.Get(other));

                // The field name is checked exactly as the agent spells it.
                Assert.Equal("other-agent", (string)forwarded["AgetntId"]);
                Assert.Contains("ПОЛНЫЙ ОТЧЁТ", (string)forwarded["TestPrint"]);
                Assert.Contains("Print statistic repeat blocked", agent.Log);
                // Exactly one short report on the tape proves the repeated request printed
                // nothing.
                Assert.Single(Regex.Matches(agent.Tape, "КРАТКИЙ ОТЧЁТ"));
            }
        }

        [Fact]
        public void ServiceMenuSlipIsPrinted()
        {
            using (var agent = StartSberbank())
            {
                agent.Publish("kkm_auto_cashless", new { ServiceMenu = true });

                Assert.Contains("СЛУЖЕБНОЕ МЕНЮ", agent.WaitTape("СЛУЖЕБНОЕ МЕНЮ"));
            }
        }

        [Fact]
        public void PaymentWhileAnotherRunsIsDropped()
        {
            using (var agent = new AgentProcess(Inpass).Start())
            {
                var responses = Broker.NewQueue("kkm_cashless_res", "");
                agent.Publish("kkm_auto_cashless", new { Amount = 100m });
                // The second job arrives while the first payment is still running.
                agent.Publish("kkm_auto_cashless", new { Amount = 200m });

                Assert.Equal(100m, (decimal)JObject.Parse(Broker.Get(responses))["amount"]);
                // Null after the short wait of 3 means the second job produced no response.
                Assert.Null(Broker.Get(responses, 3));
                Assert.Contains("Another payment is processing", agent.Log);
            }
        }

        [Fact]
        public void HttpCashlessRoutes()
        {
            using (var agent = StartSberbank())
            {
                var payment = JObject.Parse(AgentProcess.Post("/cashless/payment", new { Amount = 120m }));
                // A zero amount is refused, and the terminal's code and text come back as the
                // message.
                var refused = JObject.Parse(AgentProcess.Post("/cashless/payment", new { Amount = 0m }));
                var refund = JObject.Parse(AgentProcess.Post("/cashless/return", new { Amount = 20m }));
                var stat = JObject.Parse(AgentProcess.Post("/cashless/stat", new { Detailed = true }));
                var shift = JObject.Parse(AgentProcess.Post("/cashless/closeShift", ""));
                var info = JObject.Parse(AgentProcess.Post("/cashless/info", ""));

                Assert.True((bool)payment["success"]);
                Assert.Contains("ОПЛАТА", (string)payment["message"]);
                Assert.False(string.IsNullOrEmpty((string)payment["cardHash"]));
                Assert.False(string.IsNullOrEmpty((string)payment["rnn"]));
                Assert.Equal("Код 4: Неверная сумма", (string)refused["message"]);
                Assert.True((bool)refund["success"]);
                // The statistic reflects the earlier 120 payment, so these calls must run in this
                // order.
                Assert.Contains("ОПЛАТ: 1 НА 120.00", (string)stat["message"]);
                // The shift close report counts the refund of 20 made above.
                Assert.Contains("ВОЗВРАТОВ: 1 НА 20.00", (string)shift["message"]);
                Assert.Equal("sberbank", (string)info["type"]);
            }
        }

        [Fact]
        public void ShiftCloseWithTheTerminalUnpluggedAnswersTheLinkError()
        {
            var agent = new AgentProcess(Inpass);
            // Set before Start so the agent's process inherits it; the terminal then reports no
            // link.
            agent.EnvironmentVariables["INPASS_TERMINAL"] = "off";
            using (agent.Start())
            {
                var shift = JObject.Parse(AgentProcess.Post("/cashless/closeShift", ""));

                Assert.Equal("НЕТ СВЯЗИ С ТЕРМИНАЛОМ", (string)shift["message"]);
            }
        }

        [Fact]
        public void DefaultDeviceWithoutItsLibraryAnswersAnErrorAndHasNoQueue()
        {
            // Unlike StartSberbank, no c:\sc552\ folder is created, so the default device has
            // nothing to talk to.
            using (var agent = new AgentProcess().Start())
            {
                var answer = JObject.Parse(AgentProcess.Post("/cashless/payment", new { Amount = 120m }));

                Assert.Equal("Отсутствует библиотека для связи со Сбербанком", (string)answer["message"]);
                // A passive declare fails with NOT_FOUND when the queue does not exist, which
                // shows that no Payment queue was set up for this agent.
                Assert.Contains("NOT_FOUND", Assert.ThrowsAny<System.Exception>(() => Broker.Use(ch => ch.QueueDeclarePassive("Payment_" + agent.Id))).Message);
            }
        }
    }
}
