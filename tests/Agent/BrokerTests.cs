/*
 * Both tests run real agent processes and judge them only by their logs, their printed tape and
 * the broker's control output, waiting on each through Broker.WaitFor. Each test prints by
 * publishing a PrintCheck message with a TestPrint text and then waits for that text on the
 * agent's tape.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KKMAgent.Tests.Agent
{
    /// <summary>
    /// The agent on the broker: one agent per id, and its queues consumed again after the broker drops it.
    /// </summary>
    public class BrokerTests
    {
        [Fact]
        public void SecondAgentWithTheSameIdStaysUnconnected()
        {
            using (var first = new AgentProcess().Start())
            using (var second = new AgentProcess(new Dictionary<string, string> { { "AgentId", first.Id } }).Start(false))
            {
                Assert.True(Broker.WaitFor(() => second.Log.Contains("a unique queue already exists")));
                first.Publish("PrintCheck", new { TestPrint = "первому агенту" });

                Assert.Contains("первому агенту", first.WaitTape("первому агенту"));
                // The empty tape shows that the message reached only the first agent.
                Assert.Equal("", second.Tape);
                // Each failed try leaves no channel behind on the second agent's connection, the newest one.
                Assert.True(Broker.WaitFor(() => Regex.Matches(second.Log, "CheckUniqQueue UniqQueue_").Count >= 3, 30));
                // Rows that start with a digit are the data rows; ordering them by connected_at as
                // a number puts the newest connection last, and column 1 is its channel count.
                var channels = Broker.Ctl("-q list_connections connected_at channels").Split('\n').Where(l => l.Length > 0 && char.IsDigit(l[0]))
                    .Select(l => l.Split('\t')).OrderBy(c => long.Parse(c[0])).Last()[1];
                Assert.True(int.Parse(channels) <= 1, channels + " channels");
            }
        }

        [Fact]
        public void QueuesAreConsumedAgainAfterTheBrokerDropsTheAgent()
        {
            using (var agent = new AgentProcess().Start())
            {
                // Dropping every connection forces the agent through its shutdown path before the
                // next print.
                Broker.Ctl("close_all_connections test");
                Assert.True(Broker.WaitFor(() => agent.Log.Contains("ConnectionShutdown")));
                agent.Publish("PrintCheck", new { TestPrint = "после обрыва" });

                Assert.Contains("после обрыва", agent.WaitTape("после обрыва"));
            }
        }
    }
}
