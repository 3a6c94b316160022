using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;
using NLog;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Client.Exceptions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.IO;

namespace KKMCommon.Manager
{
    #region Primitive Connection Manager
    /// <summary>
    /// An object wrapping RabbitMQ Connection object
    /// that guarantees Connection will be always
    /// available, even in case if the underlying
    /// connection was closed by some reasons.
    /// </summary>
    internal sealed class ConnectionManager : IDisposable
    {
        #region Static
        // Static container
        private static readonly Dictionary<string, ConnectionManager> _Instances =
            new Dictionary<string, ConnectionManager>();
        /// <summary>
        /// Guards _Instances, so concurrent callers get one manager per key.
        /// </summary>
        private static readonly Object _InstanceLock = new object();

        /// <summary>
        /// Get an existing or new instance of
        /// self using specified connection string
        /// </summary>
        /// <param name="connectionStrings"></param>
        /// <returns></returns>
        public static ConnectionManager GetOrConnect(string[] connectionStrings)
        {
            // The key is order-sensitive, so the same brokers listed in another order get a
            // separate connection.
            lock (_InstanceLock)
            {
                // Unique connection string
                string key = String.Join(",", connectionStrings);
                if (!_Instances.ContainsKey(key))
                {
                    // The constructor connects at once, so an unreachable broker throws here and
                    // nothing is cached. The next call tries again.
                    _Instances[key] =
                        new ConnectionManager(connectionStrings);
                }
                return _Instances[key];
            }
        }
        #endregion

        #region Private Fields
        /// <summary>
        /// The logger
        /// </summary>
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        #endregion

		/// <summary>
		/// Lets only one reconnect attempt run at a time, since the timer can fire again while one
		/// is still running.
		/// </summary>
		private readonly SemaphoreSlim _SemaphoreReconnect = new SemaphoreSlim(1);

		#region Constructor, Destructor and Helpers
		private IConnection _Connection;

		/// <param name="connectionStrings">Сетевой адрес брокера сообщений</param>
		private ConnectionManager(string[] connectionStrings)
		{
			_connectionStrings = connectionStrings;
			Connect();
		}
		private void Connect()
		{
			// Picks a broker at random on every connect, which spreads load and lets a reconnect
			// land on another broker.
			int i = new Random().Next(_connectionStrings.Length);
			var connectionString = _connectionStrings[i];

			// The client's own recovery is turned off. Reconnection is handled by the timer below
			// instead.
			var connectionFactory = new ConnectionFactory
			{
				Uri = new Uri(connectionString),
				RequestedHeartbeat = 10,
				ContinuationTimeout = TimeSpan.FromSeconds(60),
				AutomaticRecoveryEnabled = false,
				// The shared connection is never closed, so its threads must not keep the process alive.
				UseBackgroundThreadsForIO = true,
			};

			_Connection = connectionFactory.CreateConnection();
			// The handler is attached to each new connection. Closing the old connection during a
			// reconnect also raises it, but StartReconnect ignores that while a timer exists.
			_Connection.ConnectionShutdown += (connection, reason) =>
			{
				// After Dispose, a shutdown must not start new reconnects.
				if (_IsDisposed) return;
				_logger.Warn(
					"ConnectionShutdown. Reply code: {0}. {1}",
					reason.ReplyCode,
					reason.ReplyText);
				StartReconnect();
			};
		}

		public event EventHandler ReconnectError;
        public event EventHandler Reconnected;

		private bool _IsDisposed;
        private readonly string[] _connectionStrings;

        public void Dispose()
        {
            // Stops reconnecting, closes the connection and leaves the cache, so the next
            // GetOrConnect connects anew.
            _IsDisposed = true;
			_reconnectTimer?.Stop();
			_reconnectTimer?.Dispose();
			lock (_InstanceLock)
			{
				_Instances.Remove(String.Join(",", _connectionStrings));
			}
			try
			{
				_Connection?.Close();
			}
			catch (AlreadyClosedException) { }
			catch (System.IO.IOException) { }
		}
        #endregion

        #region Helpers
        /// <summary>
        /// Create a Queue/Topic model
        /// </summary>
        /// <returns></returns>
        public IModel CreateChannel()
        {
			// While a reconnect has no connection yet, the caller gets a connection error.
			var connection = _Connection;
			if (connection == null)
				throw new QueueConnectionErrorException();
			return connection.CreateModel();
        }
		#endregion

		#region Timer and Reconnect
		private void StartReconnect()
		{
			if (_IsDisposed)
				return;

			// Only one timer exists at a time, so repeated shutdown events do not stack up
			// attempts.
			if (_reconnectTimer == null)
			{
				_reconnectTimer = new System.Timers.Timer(5000);
				_reconnectTimer.Elapsed += ReconnectAttempt;
				_reconnectTimer.Start();
			}
		}
		private async void ReconnectAttempt(object sender, ElapsedEventArgs args)
		{
			if (_IsDisposed) return;

			// Waits for the semaphore, so any later tick queues behind the running attempt instead
			// of overlapping it.
			await _SemaphoreReconnect.WaitAsync().ConfigureAwait(false);

			//В случае параллельного Disconnect(), который происходит, когда клиент
			//(сервер), наоборот подключается или перестартовывает, возможна ошибка подключения к очереди.
			//По этой причине попытка реконнекта запускается раз в 5 секунд.
			if (_Connection?.IsOpen ?? false)
			{
				_SemaphoreReconnect.Release();
				return;
			}

			_logger.Warn("ReconnectAttempt");

			// We need to close a whole connection, rather
			// than a single channel, since otherwise we won't
			// get an event on closed connection.
			if (_Connection != null)
			{
				// Корректно закрывает ошибки socket exception
				try
				{
					// Close can raise its own shutdown event. Errors from closing an already
					// broken connection are expected and ignored.
					_Connection.Close();
				}
				catch (RabbitMQ.Client.Exceptions.AlreadyClosedException)
				{
					// Happens.
				}
				catch (System.IO.IOException)
				{
					// Типа мелкие ошибки
				}
				_Connection = null;
			}

			// The timer is stopped during the attempt, so no new ticks pile up while connecting.
			_reconnectTimer.Stop();
			try
			{
				Connect();
				Reconnected?.Invoke(this, null);

				// Disposed and cleared after success, so the next shutdown creates a fresh timer.
				_reconnectTimer.Dispose();
				_reconnectTimer = null;
				// A connection that shut down before the timer was cleared found it still set.
				if (!(_Connection?.IsOpen ?? false))
					StartReconnect();
			}
			catch (Exception ex)
			{
				// Logging
				_logger.Warn("Reconnect error: {0} {1}", ex, ex.InnerException);

				// Start the timer again
				_reconnectTimer?.Start();

				ReconnectError?.Invoke(this, null);
			}

			// Released on every path after the open-connection check. A throw from the Reconnected
			// or ReconnectError handlers would skip this release.
			_SemaphoreReconnect.Release();
		}

		private System.Timers.Timer _reconnectTimer;
		#endregion
        }
    #endregion

    #region IBasicConsumer Wrapper.
    /// <summary>
    /// Simple Event Wrapper around DefaultConsumer class
    /// </summary>
    internal class EventBasicConsumer<T> :
          DefaultBasicConsumer, IEventBasicConsumerCloneable
    {
        #region Static
        // Statics
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        #endregion

        #region Private Fields
        // Properties
        private readonly Func<T, bool> _OnMessage;
        private IModel _Channel;
        #endregion

        #region Public Events and Constructors
        /// <summary>
        /// Create an instance of self
        /// </summary>
        public EventBasicConsumer(
            IModel channel,
            Func<T, bool> onMessage) :
            base(channel)
        {
            _Channel = channel;
            _OnMessage = onMessage;
        }

        /// <summary>
        /// As soon as a message is delivered to our consumer channel
        /// </summary>
        public override void HandleBasicDeliver(
          string consumerTag,
          ulong deliveryTag,
          bool redelivered,
          string exchange,
          string routingKey,
          IBasicProperties properties,
          byte[] body)
        {
            base.HandleBasicDeliver(
                consumerTag,
                deliveryTag,
                redelivered,
                exchange,
                routingKey,
                properties,
                body);

            try
            {
                var json = Encoding.UTF8.GetString(body);
                var obj = JsonConvert.DeserializeObject<T>(json);
                // False requeues the message, which can then be redelivered at once and
                // repeatedly.
                var success = _OnMessage.Invoke(obj);
                if (success)
                    _Channel.BasicAck(deliveryTag, false);
                else
                    _Channel.BasicReject(deliveryTag, true);
            }
            catch (Exception ex)
            {
                Logger.Error("Error handle basic deliver: {0} {1}", ex, ex.InnerException);
                // The pause throttles redelivery of a message that keeps failing, but it blocks
                // the delivery thread for that second. The message is then requeued.
                Thread.Sleep(1000);
                try
                {
                    // The channel may already be closed, in which case the broker requeues the
                    // unacknowledged message itself.
                    _Channel.BasicReject(deliveryTag, true);
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Implements a deep copy of self
        /// </summary>
        /// <returns></returns>
        public IBasicConsumer Clone(IModel channel)
        {
            // The copy shares the handler but acknowledges on the channel it is given.
            return new EventBasicConsumer<T>(
                channel,
                _OnMessage);
        }
        #endregion
    }

    /// <summary>
    /// Simple async Event Wrapper around DefaultConsumer class
    /// </summary>
    internal class EventBasicConsumerAsync<T> :
          DefaultBasicConsumer, IEventBasicConsumerCloneable
    {
        #region Static
        // Statics
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        #endregion

        #region Private Fields
        // Properties
        private readonly Func<T, Task<bool>> _OnMessage;
        private IModel _Channel;
        #endregion

        #region Public Events and Constructors
        /// <summary>
        /// Create an instance of self
        /// </summary>
        public EventBasicConsumerAsync(
            IModel channel,
            Func<T, Task<bool>> onMessage) :
            base(channel)
        {
            _Channel = channel;
            _OnMessage = onMessage;
        }

        /// <summary>
        /// As soon as a message is delivered to our consumer channel
        /// </summary>
        public override async void HandleBasicDeliver(
          string consumerTag,
          ulong deliveryTag,
          bool redelivered,
          string exchange,
          string routingKey,
          IBasicProperties properties,
          byte[] body)
        {
            base.HandleBasicDeliver(
                consumerTag,
                deliveryTag,
                redelivered,
                exchange,
                routingKey,
                properties,
                body);

            try
            {
                var json = Encoding.UTF8.GetString(body);
                var obj = JsonConvert.DeserializeObject<T>(json);
                // The acknowledgement waits for the handler task, so messages are acknowledged
                // when each task ends, which may not match arrival order.
                var success = await _OnMessage.Invoke(obj);
                if (success)
                    _Channel.BasicAck(deliveryTag, false);
                else
                    _Channel.BasicReject(deliveryTag, true);
            }
            catch (Exception ex)
            {
                Logger.Error("Error handle basic deliver: {0} {1}", ex, ex.InnerException);
                // This blocks a thread for a second even though the method is async.
                Thread.Sleep(1000);
                try
                {
                    _Channel.BasicReject(deliveryTag, true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Implements a deep copy of self
        /// </summary>
        /// <returns></returns>
        public IBasicConsumer Clone(IModel channel)
        {
            return new EventBasicConsumerAsync<T>(
                channel,
                _OnMessage);
        }
        #endregion
    }

    /// <summary>
    /// Simple async Event Wrapper around DefaultConsumer class using callback for message acknowlage
    /// </summary>
    internal class EventBasicConsumerAsyncCallback<T> :
          DefaultBasicConsumer, IEventBasicConsumerCloneable
    {
        #region Static
        // Statics
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        #endregion

        #region Private Fields
        // Properties
        private readonly Func<T, Action<bool>, Task> _OnMessage;
        private IModel _Channel;
        #endregion

        #region Public Events and Constructors
        /// <summary>
        /// Create an instance of self
        /// </summary>
        public EventBasicConsumerAsyncCallback(
            IModel channel,
            Func<T, Action<bool>, Task> onMessage) :
            base(channel)
        {
            _Channel = channel;
            _OnMessage = onMessage;
        }

        /// <summary>
        /// As soon as a message is delivered to our consumer channel
        /// </summary>
        public override async void HandleBasicDeliver(
          string consumerTag,
          ulong deliveryTag,
          bool redelivered,
          string exchange,
          string routingKey,
          IBasicProperties properties,
          byte[] body)
        {
            base.HandleBasicDeliver(
                consumerTag,
                deliveryTag,
                redelivered,
                exchange,
                routingKey,
                properties,
                body);

            // Set by the callback. It must be set before the awaited task finishes, or the
            // message gets requeued; once set, an error no longer rejects the settled message.
            bool wasCalled = false;
            try
            {
                var json = Encoding.UTF8.GetString(body);
                var obj = JsonConvert.DeserializeObject<T>(json);

                await _OnMessage.Invoke(obj, (success) =>
                {
                    if (success)
                        _Channel.BasicAck(deliveryTag, false);
                    else
                        _Channel.BasicReject(deliveryTag, true);

                    wasCalled = true;
                });

                if (!wasCalled)
                    _Channel.BasicReject(deliveryTag, true);
            }
            catch (Exception ex)
            {
                Logger.Error("Error handle basic deliver: {0} {1}", ex, ex.InnerException);
                Thread.Sleep(1000);
                try
                {
                    if (!wasCalled)
                        _Channel.BasicReject(deliveryTag, true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Implements a deep copy of self
        /// </summary>
        /// <returns></returns>
        public IBasicConsumer Clone(IModel channel)
        {
            return new EventBasicConsumerAsyncCallback<T>(
                channel,
                _OnMessage);
        }
        #endregion
    }


    /// <summary>
    /// Simple Event Wrapper around DefaultConsumer class using callback for message acknowlage
    /// </summary>
    internal class EventBasicConsumerCallback<T> :
          DefaultBasicConsumer, IEventBasicConsumerCloneable
    {
        #region Static
        // Statics
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        #endregion

        #region Private Fields
        // Properties
        private readonly Action<T, Action<bool>> _OnMessage;
        private IModel _Channel;
        #endregion

        #region Public Events and Constructors
        /// <summary>
        /// Create an instance of self
        /// </summary>
        public EventBasicConsumerCallback(
            IModel channel,
            Action<T, Action<bool>> onMessage) :
            base(channel)
        {
            _Channel = channel;
            _OnMessage = onMessage;
        }

        /// <summary>
        /// As soon as a message is delivered to our consumer channel
        /// </summary>
        public override void HandleBasicDeliver(
          string consumerTag,
          ulong deliveryTag,
          bool redelivered,
          string exchange,
          string routingKey,
          IBasicProperties properties,
          byte[] body)
        {
            base.HandleBasicDeliver(
                consumerTag,
                deliveryTag,
                redelivered,
                exchange,
                routingKey,
                properties,
                body);

            // Set once the handler has acknowledged or rejected the message; an error after that
            // does not settle it a second time.
            bool wasCalled = false;
            try
            {
                var json = Encoding.UTF8.GetString(body);
                // An empty body is acknowledged and dropped rather than requeued, since it could
                // never be deserialized.
                if (string.IsNullOrEmpty(json))
                {
                    Logger.Error("Empty message");
                    _Channel.BasicAck(deliveryTag, false);
                    return;
                }

                var obj = JsonConvert.DeserializeObject<T>(json);
                _OnMessage.Invoke(
                    obj,
                    (success) =>
                    {
                        wasCalled = true;
                        if (success)
                            _Channel.BasicAck(deliveryTag, false);
                        else
                            _Channel.BasicReject(deliveryTag, true);
                    });
            }
            catch (Exception ex)
            {
                Logger.Error("Error handle basic deliver: {0} {1}", ex, ex.InnerException);
                Thread.Sleep(1000);
                try
                {
                    if (!wasCalled)
                        _Channel.BasicReject(deliveryTag, true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Implements a deep copy of self
        /// </summary>
        /// <returns></returns>
        public IBasicConsumer Clone(IModel channel)
        {
            return new EventBasicConsumerCallback<T>(
                channel,
                _OnMessage);
        }
        #endregion
    }
    #endregion

    /// <summary>
    /// Marker exception for broker connection failures. It carries no extra data.
    /// </summary>
    public class QueueConnectionErrorException : Exception
    { }

    /// <summary>
    /// The queue exists on the broker with other arguments (PRECONDITION_FAILED).
    /// </summary>
    public class IncompatibleQueueException : Exception
    { }

    /// <summary>
    /// A consumer that can be consumed again on a new channel after a reconnect.
    /// </summary>
    internal interface IEventBasicConsumerCloneable
    {
        IBasicConsumer Clone(IModel channel);
    }

    /// <summary>
    /// A message that knows the routing key it is published with.
    /// </summary>
    public interface IHaveRouteKey
    {
        string RouteKey { get; }
    }
}
