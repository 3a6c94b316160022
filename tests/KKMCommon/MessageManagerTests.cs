using System;
using System.Collections.Generic;
using System.Threading;
using KKMCommon.Manager;
using KKMCommon.Messages;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using Xunit;

namespace KKMAgent.Tests.KKMCommon
{
    public class MessageManagerTests
    {
        private const string Exchange = "test_exchange";

        static MessageManagerTests()
        {
            Broker.Use(ch => ch.ExchangeDeclare(Exchange, "direct", true));
        }

        [Fact]
        public void KkmPrintIsRoutedByItsAgentId()
        {
            var queue = Broker.NewQueue(Exchange, "agent-7");
            using (var manager = new MessageManager(new[] { Broker.Url }, 1))
                manager.SendMessage(Exchange, new KkmPrint { AgetntId = "agent-7", OrderNo = "A-15" });

            Assert.Equal("A-15", (string)JObject.Parse(Broker.Get(queue))["OrderNo"]);
        }

        [Fact]
        public void HandlerReturningFalseGetsTheMessageAgain()
        {
            var queue = Broker.NewQueue(Exchange, "k");
            var calls = 0;
            using (var manager = new MessageManager(new[] { Broker.Url }, 1))
            {
                manager.SubscribeQueue<KkmPrint>(queue, m => Interlocked.Increment(ref calls) > 1);
                Broker.Publish(Exchange, "k", "{\"OrderNo\":\"1\"}");
                Assert.True(Broker.WaitFor(() => calls >= 2));
                // The second answer is acknowledged before the manager closes its channel.
                Assert.True(Broker.WaitForEmpty(queue));
            }
        }

        [Fact]
        public void CallbackThatAcksRemovesTheMessage()
        {
            var queue = Broker.NewQueue(Exchange, "k");
            string received = null;
            using (var manager = new MessageManager(new[] { Broker.Url }, 1))
            {
                manager.SubscribeQueueCallback<KkmPrint>(queue, (m, cb) => { cb(true); received = m.OrderNo; });
                Broker.Publish(Exchange, "k", "{\"OrderNo\":\"2\"}");
                Assert.True(Broker.WaitFor(() => received == "2"));
            }
            Assert.Null(Broker.Get(queue, 1));
        }

        [Fact]
        public void CallbackThatAcksAndThenFailsKeepsItsChannel()
        {
            var queue = Broker.NewQueue(Exchange, "k");
            var received = new List<string>();
            using (var manager = new MessageManager(new[] { Broker.Url }, 1))
            {
                manager.SubscribeQueueCallback<KkmPrint>(queue, (m, cb) =>
                {
                    cb(true);
                    lock (received) received.Add(m.OrderNo);
                    throw new InvalidOperationException("after the acknowledgement");
                });
                Broker.Publish(Exchange, "k", "{\"OrderNo\":\"3\"}");
                Assert.True(Broker.WaitFor(() => received.Contains("3")));
                Thread.Sleep(2000);
                Broker.Publish(Exchange, "k", "{\"OrderNo\":\"4\"}");

                Assert.True(Broker.WaitFor(() => received.Contains("4")));
                Assert.Equal(new[] { "3", "4" }, received);
            }
        }

        [Fact]
        public void TransactionIsCommittedOnTheChannelOpenedAfterAReconnect()
        {
            var queue = Broker.NewQueue(Exchange, "t");
            using (var manager = new MessageManager(new[] { Broker.Url }, 1))
            {
                manager.BeginTransaction();
                Broker.Ctl("close_all_connections test");
                Thread.Sleep(8000);
                manager.SendMessage(Exchange, "t", new { OrderNo = "tx" });
                manager.Commit();
            }

            Assert.Equal("tx", (string)JObject.Parse(Broker.Get(queue))["OrderNo"]);
        }

        [Fact]
        public void UniqQueueIsRefusedToASecondConnection()
        {
            var name = "UniqQueue_" + Guid.NewGuid().ToString("N");
            using (var first = new MessageManager(new[] { Broker.Url }, 1))
            using (var second = new MessageManager(new[] { "amqp://guest:guest@127.0.0.1:5672/" }, 1))
            {
                Assert.True(first.CheckUniqQueue(name));
                Assert.False(second.CheckUniqQueue(name));
            }
        }

        [Fact]
        public void SubscriptionIsConsumedAgainAfterTheBrokerDropsTheConnection()
        {
            var received = new List<string>();
            using (var manager = new MessageManager(new[] { Broker.Url }, 1))
            {
                manager.CreateAndBindQueue("test_reconnect", Exchange, "r");
                manager.SubscribeQueue<KkmPrint>("test_reconnect", m => { lock (received) received.Add(m.OrderNo); return true; });
                Broker.Ctl("close_all_connections test");
                Thread.Sleep(8000);
                Broker.Publish(Exchange, "r", "{\"OrderNo\":\"after\"}");
                Assert.True(Broker.WaitFor(() => received.Contains("after")));
                Assert.True(Broker.WaitForEmpty("test_reconnect"));
            }
            Broker.Use(ch => ch.QueueDelete("test_reconnect", false, false));
        }

        [Fact]
        public void QueueWithOtherArgumentsIsIncompatible()
        {
            var queue = Broker.NewQueue(Exchange, "i");
            using (var manager = new MessageManager(new[] { Broker.Url }, 1))
                Assert.Throws<IncompatibleQueueException>(() => manager.CreateAndBindQueue(queue, Exchange, "i"));

            // A manager with a connection of its own, in a transaction, closes it, though the broker
            // closed its channel.
            var connections = Broker.Ctl("-q list_connections name").Split('\n').Length;
            var own = new MessageManager(1, Broker.Url);
            own.BeginTransaction();
            Assert.Throws<IncompatibleQueueException>(() => own.CreateAndBindQueue(queue, Exchange, "i"));
            own.Dispose();
            Assert.True(Broker.WaitFor(() => Broker.Ctl("-q list_connections name").Split('\n').Length == connections));
        }

        [Fact]
        public void UnreachableBrokerGivesQueueConnectionError()
        {
            Assert.Throws<QueueConnectionErrorException>(() => new MessageManager(new[] { "amqp://guest:guest@localhost:1/" }, 1));
        }
    }
}
