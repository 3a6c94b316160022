/*
 * Wraps one RabbitMQ channel for publishing JSON messages, consuming queues with manual
 * acknowledgement, declaring queues and running transactions. With a ConnectionManager the
 * connection is shared: OnReconnected reopens the channel and consumes again. Otherwise the class
 * owns a connection built from a given URI or the "MQ" config entry; on shutdown it either raises
 * Disconnected or starts a 5-second timer that reconnects and consumes again until it succeeds.
 * Subscriptions are kept so each consumer can be cloned onto a new channel. Dispose sets a flag
 * that every reconnect path checks, then rolls back any open transaction and closes the channel
 * and connection.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Text;
using RabbitMQ.Client;
using RabbitMQ.Client.Framing;
using System.IO;
using Newtonsoft.Json;
using Timer = System.Timers.Timer;
using System.Timers;
using RabbitMQ.Client.Exceptions;


namespace KKMCommon.Manager
{
    public class MessageManager : IDisposable
    {
        private IConnection _Connection;
        private IModel _Channel;
        /// <summary>
        /// Set by BeginTransaction and not cleared elsewhere here; while true, reopened channels
        /// get TxSelect and Dispose rolls back.
        /// </summary>
        private bool _IsInTransaction;
        private Timer _reconnectTimer;
        private Timer _monitorTimer;
        /// <summary>
        /// Passed to BasicQos on each opened channel.
        /// </summary>
        private readonly ushort _prefechCount;
        private bool _isDisposed;
        private readonly Guid _instanceId = Guid.NewGuid();
        private readonly string _connectionString;
        public event EventHandler Disconnected;
        /// <summary>
        /// Queue name and first consumer for each subscription, replayed by ConsumeAgain after a
        /// reconnect.
        /// </summary>
        private List<Tuple<string, IEventBasicConsumerCloneable>> _subscribes = new List<Tuple<string, IEventBasicConsumerCloneable>>();
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly ConnectionManager _ConnectionManager;

        /// <summary>
        /// Channel on the shared connection of ConnectionManager, which reconnects it. After a
        /// reconnect a new channel is opened and every subscription is consumed again.
        /// </summary>
        public MessageManager(string[] connectionStrings, ushort prefechCount)
        {
            _prefechCount = prefechCount;
            try
            {
                _ConnectionManager = ConnectionManager.GetOrConnect(connectionStrings);
            }
            catch (BrokerUnreachableException)
            {
                // Callers see QueueConnectionErrorException instead of the client's
                // BrokerUnreachableException.
                throw new QueueConnectionErrorException();
            }
            OpenChannel();
            _ConnectionManager.Reconnected += OnReconnected;
        }

        /// <summary>
        /// Own-connection mode: _ConnectionManager stays null, so CreateChannel falls back to
        /// _Connection.
        /// </summary>
        public MessageManager(ushort prefechCount = 1, string connectionString = null)
        {
            _connectionString = connectionString;
            try
            {
                _prefechCount = prefechCount;
                Connect();
            }
            catch (BrokerUnreachableException)
            {
                _logger.Debug("BrokerUnreachableException was thrown");
                if (_reconnectTimer != null) _reconnectTimer.Stop();
                throw new QueueConnectionErrorException();
            }
        }

        private void Connect()
        {
            _logger.Debug("Start connect... {0}", _instanceId);
            // The argument wins over the "MQ" config entry; the heartbeat is 60 seconds.
            var factory = new ConnectionFactory { Uri = new Uri(_connectionString ?? ConfigurationManager.ConnectionStrings["MQ"].ConnectionString), RequestedHeartbeat = 60 };
            _Connection = factory.CreateConnection();
            _Connection.ConnectionShutdown += (connection, reason) =>
            {
                _logger.Warn("ConnectionShutdown. Reply code: {0}. {1}", reason.ReplyCode, _instanceId);
                if (_isDisposed)
                    return;

                // A normal close reconnects, and so does any close when nobody handles
                // Disconnected. Otherwise only the event is raised.
                if (reason.ReplyCode != Constants.ReplySuccess && Disconnected != null)
                    Disconnected(this, null);
                else
                    StartReconnect();
            };

            OpenChannel();
            _logger.Debug("Connected");
        }

        private IModel CreateChannel()
        {
            return _ConnectionManager?.CreateChannel() ?? _Connection.CreateModel();
        }

        private void OpenChannel()
        {
            _Channel = CreateChannel();
            // Prefetch size 0 means no byte limit and global false applies the count per consumer;
            // with the default 1 the broker sends one unacknowledged message at a time to each
            // consumer.
            _Channel.BasicQos(0, _prefechCount, false);
            // A channel opened after a reconnect keeps the transaction mode of the one it replaces.
            if (_IsInTransaction)
                _Channel.TxSelect();
        }

        private void OnReconnected(object sender, EventArgs args)
        {
            if (_isDisposed)
                return;
            try
            {
                OpenChannel();
                ConsumeAgain();
            }
            catch (Exception ex)
            {
                // Runs from the manager's event, so failures are logged, not thrown.
                _logger.Warn("Resubscribe error: {0} {1}", ex, ex.InnerException);
            }
        }

        private void ConsumeAgain()
        {
            foreach (var sub in _subscribes)
                _Channel.BasicConsume(sub.Item1, false, sub.Item2.Clone(_Channel));
        }

        private void StartReconnect()
        {
            if (_isDisposed)
                return;

            // Repeated shutdowns while a timer exists do not start a second one.
            if (_reconnectTimer == null)
            {
                _reconnectTimer = new Timer(5000);
                _reconnectTimer.Elapsed += ReconnectAttempt;

                _reconnectTimer.Start();
            }
        }

        private void ReconnectAttempt(Object sender, ElapsedEventArgs args)
        {
            if (_isDisposed)
                return;

            _logger.Warn("ReconnectAttempt {0}", _instanceId);
            if (_Connection != null)
            {
                try
                {
                    _Connection.Close();
                }
                catch (AlreadyClosedException) { }
                catch (IOException) { }
                _Connection = null;
            }
            // System.Timers.Timer repeats by default; stopping it keeps a slow Connect from
            // overlapping the next tick.
            _reconnectTimer.Stop();

            try
            {
                Connect();
                // Connect only opens a channel; subscriptions are restored here.
                ConsumeAgain();

                _reconnectTimer.Dispose();
                // Clearing the field lets a later shutdown start a fresh timer.
                _reconnectTimer = null;
            }
            catch (Exception ex)
            {
                _logger.Warn("Reconnect error: {0} {1}", ex, ex.InnerException);
                // On failure the next attempt runs 5 seconds later, repeating until Connect and
                // ConsumeAgain both succeed.
                if (_reconnectTimer != null) _reconnectTimer.Start();
            }
        }

        public void SendMessage(string exchange, string routeKey, object data, bool persistent = true)
        {
            var msg = JsonConvert.SerializeObject(data);
            var body = Encoding.UTF8.GetBytes(msg);

            var properties = _Channel.CreateBasicProperties();
            // AMQP delivery mode 2 is persistent, 1 is transient.
            properties.DeliveryMode = (byte)(persistent ? 2 : 1);
            properties.ContentType = "text/json";
            _Channel.BasicPublish(exchange, routeKey, properties, body);
        }

        public void SendMessage(string exchange, object data)
        {
            var dat = data as IHaveRouteKey;
            // Data not implementing IHaveRouteKey is sent with an empty route key, and always as
            // persistent.
            var routeKey = "";
            if (dat != null)
                routeKey = dat.RouteKey;
            SendMessage(exchange, routeKey, data);
        }

        public void SubscribeQueue<T>(string queueName, Func<T, bool> callback)
        {
            var basicConsumer = new EventBasicConsumer<T>(_Channel, callback);
            // autoAck false means each delivery stays unacknowledged until the consumer
            // acknowledges it; the pair is stored for re-consuming after reconnects.
            _Channel.BasicConsume(queueName, false, basicConsumer);
            _subscribes.Add(Tuple.Create<string, IEventBasicConsumerCloneable>(queueName, basicConsumer));
        }

        public void SubscribeQueueCallback<T>(string queueName, Action<T, Action<bool>> callback)
        {
            var basicConsumer = new EventBasicConsumerCallback<T>(_Channel, callback);
            _Channel.BasicConsume(queueName, false, basicConsumer);
            _subscribes.Add(Tuple.Create<string, IEventBasicConsumerCloneable>(queueName, basicConsumer));
        }

        /// <summary>
        /// Declares an exclusive queue on this connection. False when another connection holds it
        /// or the broker refuses it.
        /// </summary>
        public bool CheckUniqQueue(string queueName)
        {
            try
            {
                // A temporary channel is used so a refused declare does not close _Channel; the
                // queue belongs to the connection and outlives this channel.
                using (var channel = CreateChannel())
                    channel.QueueDeclare(queueName, false, true, false, null);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Warn("CheckUniqQueue {0}: {1}", queueName, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Просто создает очередь и привязывает его к exchange. 
        /// </summary>
        /// <param name="queueName"></param>
        /// <param name="exchangeName"></param>
        /// <param name="routeKey"></param>
        public void CreateAndBindQueue(string queueName, string exchangeName, string routeKey)
        {
            try
            {
                // A durable quorum queue; declaring it again with the same arguments succeeds.
                _Channel.QueueDeclare(queue: queueName,
                                    durable: true,
                                    exclusive: false,
                                    autoDelete: false,
                                    arguments: new Dictionary<string,object> { { "x-queue-type", "quorum" }});
            }catch (OperationInterruptedException e)
            {
                // The broker answers PRECONDITION_FAILED when the queue already exists with other
                // arguments; any other interruption is rethrown.
                if (e.Message.Contains("PRECONDITION_FAILED"))
                    throw new IncompatibleQueueException();
                throw;
            }

            // Binding happens only after the declaration succeeded.
            _Channel.QueueBind(queueName, exchangeName, routeKey);
        }

        public void BeginTransaction()
        {
            // The flag is set first so a channel reopened after a reconnect is also put into
            // transaction mode.
            _IsInTransaction = true;
            _Channel.TxSelect();
        }

        public void Commit()
        {
            // Commit and Rollback act on the current channel and need BeginTransaction to have
            // been called on it.
            _Channel.TxCommit();
        }

        public void Rollback()
        {
            _Channel.TxRollback();
        }

        public void Dispose()
        {
            // Set first so the ConnectionShutdown raised by closing the connection below returns
            // early instead of reconnecting.
            _isDisposed = true;
            if (_ConnectionManager != null)
                _ConnectionManager.Reconnected -= OnReconnected;
            if (_reconnectTimer != null)
                _reconnectTimer.Stop();
            // The channel may already be closed by the broker; the connection is closed all the same.
            try
            {
                if (_IsInTransaction)
                    Rollback();
                _Channel.Close();
            }
            catch (AlreadyClosedException) { }
            catch (IOException) { }
            try
            {
                // Null in shared mode, where only the channel is closed and the ConnectionManager
                // connection stays open.
                _Connection?.Close();
            }
            catch (AlreadyClosedException) { }
            catch (IOException) { }
        }
    }
}
