using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KKMAgent.Tests.Agent
{
    public class StartTests
    {
        [Fact]
        public void StartedAgentMakesItsQueuesAndAnswersTheRegisterVersions()
        {
            using (var agent = new AgentProcess(new Dictionary<string, string> { { "PrinterName", "PDF" }, { "PaymentDeviceType", "2" } }).Start())
            {
                var info = JObject.Parse(AgentProcess.Post("/kkm/info", ""));

                Assert.True((bool)info["success"]);
                Assert.Equal("5.8.100", (string)info["data"]["FirmwareVersion"]);
                Assert.Contains("Firmware 5.8.100", agent.Log);
                foreach (var queue in new[] { "PrintCheck_", "PrintKkmService_", "Payment_", "PrintBlank_", "RoutingSheet_" })
                    Broker.Use(ch => ch.QueueDeclarePassive(queue + agent.Id));
            }
        }
    }
}
