using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using RabbitMQ.Client;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KKMAgent.Tests
{
    /// <summary>
    /// Test helper: its own connections to the broker on this machine, to declare, publish and read.
    /// </summary>
    public static class Broker
    {
        public const string Url = "amqp://guest:guest@localhost:5672/";

        public static void Use(Action<IModel> action)
        {
            using (var connection = new ConnectionFactory { Uri = new Uri(Url) }.CreateConnection())
            using (var channel = connection.CreateModel())
                action(channel);
        }

        public static string NewQueue(string exchange, string routeKey)
        {
            var name = "test_" + Guid.NewGuid().ToString("N");
            Use(ch =>
            {
                ch.QueueDeclare(name, false, false, false, new Dictionary<string, object> { { "x-expires", 120000 } });
                ch.QueueBind(name, exchange, routeKey);
            });
            return name;
        }

        public static void Publish(string exchange, string routeKey, string json)
        {
            Use(ch => ch.BasicPublish(exchange, routeKey, null, Encoding.UTF8.GetBytes(json)));
        }

        /// <summary>
        /// The next message on the queue, or null when none comes within the time.
        /// </summary>
        public static string Get(string queue, int seconds = 20)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
            {
                BasicGetResult result = null;
                Use(ch => result = ch.BasicGet(queue, true));
                if (result != null)
                    return Encoding.UTF8.GetString(result.Body);
            }
            return null;
        }

        public static string Ctl(string arguments)
        {
            var process = Process.Start(new ProcessStartInfo("rabbitmqctl", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        /// <summary>
        /// Waits until the queue holds no message, ready or unacknowledged.
        /// </summary>
        public static bool WaitForEmpty(string queue)
        {
            return WaitFor(() => Array.Exists(Ctl("-q list_queues name messages").Split('\n'), line => line == queue + "\t0"));
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
                if (condition())
                    return true;
            return condition();
        }
    }
}
