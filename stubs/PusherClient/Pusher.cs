// Stand-in for the PusherClient library, which no package registry here serves. It holds only the
// members that the print server calls and speaks the Pusher protocol (version 7, JSON text frames)
// over a WebSocket. PUSHER_HOST (host:port) points it at a Pusher service on this machine.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PusherClient
{
    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        WaitingToReconnect
    }

    public class PusherOptions
    {
        public bool Encrypted { get; set; }

        public string Cluster { get; set; }
    }

    public class PusherException : Exception
    {
        public PusherException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// One event received on a channel; Data is the event's data as text.
    /// </summary>
    public class PusherEvent
    {
        public PusherEvent(string data)
        {
            Data = data;
        }

        public string Data { get; }
    }

    public class Channel
    {
        private readonly Dictionary<string, Action<PusherEvent>> listeners = new Dictionary<string, Action<PusherEvent>>();

        internal Channel(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// Calls listener for every event with this name on the channel.
        /// </summary>
        public void Bind(string eventName, Action<PusherEvent> listener)
        {
            lock (listeners)
            {
                // Binding the same event name again replaces the earlier listener in this stub,
                // whereas PusherClient keeps every listener bound to a channel.
                listeners[eventName] = listener;
            }
        }

        internal void Raise(string eventName, string data)
        {
            Action<PusherEvent> listener;
            lock (listeners)
            {
                listeners.TryGetValue(eventName, out listener);
            }
            listener?.Invoke(new PusherEvent(data));
        }
    }

    /// <summary>
    /// A connection to a Pusher application. Subscriptions may come before ConnectAsync; they are
    /// sent on every connection, and a dropped connection is opened again after a short wait.
    /// </summary>
    public class Pusher
    {
        private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(2);

        private readonly Uri uri;
        private readonly Dictionary<string, Channel> channels = new Dictionary<string, Channel>();
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);
        private ClientWebSocket socket;
        private TaskCompletionSource<bool> established;

        public event EventHandler<ConnectionState> ConnectionStateChanged;

        public event EventHandler<PusherException> Error;

        public Pusher(string applicationKey, PusherOptions options)
        {
            string host = Environment.GetEnvironmentVariable("PUSHER_HOST");
            if (!string.IsNullOrEmpty(host))
            {
                uri = new Uri("ws://" + host + "/app/" + applicationKey + "?protocol=7");
            }
            else
            {
                uri = new Uri((options.Encrypted ? "wss" : "ws") + "://ws-" + options.Cluster + ".pusher.com/app/" + applicationKey + "?protocol=7");
            }
        }

        public async Task<Channel> SubscribeAsync(string channelName)
        {
            Channel channel;
            lock (channels)
            {
                if (!channels.TryGetValue(channelName, out channel))
                {
                    channel = new Channel(channelName);
                    channels[channelName] = channel;
                }
            }
            if (established != null && established.Task.Status == TaskStatus.RanToCompletion)
            {
                await SubscribeAsync(channel).ConfigureAwait(false);
            }
            return channel;
        }

        /// <summary>
        /// Connects and waits for the service's pusher:connection_established; throws when that
        /// first connection fails. Later drops are reconnected in the background.
        /// </summary>
        public async Task ConnectAsync()
        {
            try
            {
                await OpenAsync().ConfigureAwait(false);
            }
            catch (PusherException error)
            {
                Error?.Invoke(this, error);
                SetState(ConnectionState.Disconnected);
                throw;
            }
        }

        /// <summary>
        /// Opens one connection and waits for pusher:connection_established; any failure is
        /// thrown as a PusherException.
        /// </summary>
        private async Task OpenAsync()
        {
            SetState(ConnectionState.Connecting);
            socket = new ClientWebSocket();
            // Continuations run on the pool, so the caller of ConnectAsync never runs on the
            // receiving thread.
            established = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                await socket.ConnectAsync(uri, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw new PusherException("Connection failed: " + ex.Message, ex);
            }
            _ = ReceiveAsync(socket, established);
            await established.Task.ConfigureAwait(false);
        }

        private async Task ReceiveAsync(ClientWebSocket current, TaskCompletionSource<bool> connected)
        {
            try
            {
                string message;
                while ((message = await ReadMessageAsync(current).ConfigureAwait(false)) != null)
                {
                    await HandleAsync(JObject.Parse(message), connected).ConfigureAwait(false);
                }
                connected.TrySetException(new PusherException("The service closed the connection."));
            }
            catch (Exception ex)
            {
                PusherException error = new PusherException("Connection lost: " + ex.Message, ex);
                if (!connected.TrySetException(error))
                {
                    Error?.Invoke(this, error);
                }
            }
            if (connected.Task.Status == TaskStatus.RanToCompletion)
            {
                SetState(ConnectionState.Disconnected);
                await ReconnectAsync().ConfigureAwait(false);
            }
        }

        private async Task ReconnectAsync()
        {
            while (true)
            {
                SetState(ConnectionState.WaitingToReconnect);
                await Task.Delay(ReconnectDelay).ConfigureAwait(false);
                try
                {
                    await OpenAsync().ConfigureAwait(false);
                    return;
                }
                catch (PusherException error)
                {
                    Error?.Invoke(this, error);
                    SetState(ConnectionState.Disconnected);
                }
            }
        }

        private async Task HandleAsync(JObject message, TaskCompletionSource<bool> connected)
        {
            string eventName = (string)message["event"];
            JToken data = message["data"];
            string text = data == null ? null : data.Type == JTokenType.String ? (string)data : data.ToString(Formatting.None);

            if (eventName == "pusher:connection_established")
            {
                // Completed before the list is copied, so a channel added meanwhile is subscribed
                // by one side or the other.
                connected.TrySetResult(true);
                List<Channel> subscribed;
                lock (channels)
                {
                    subscribed = new List<Channel>(channels.Values);
                }
                foreach (Channel channel in subscribed)
                {
                    await SubscribeAsync(channel).ConfigureAwait(false);
                }
                SetState(ConnectionState.Connected);
            }
            else if (eventName == "pusher:ping")
            {
                await SendAsync(new JObject { ["event"] = "pusher:pong", ["data"] = new JObject() }).ConfigureAwait(false);
            }
            else if (eventName == "pusher:error")
            {
                Error?.Invoke(this, new PusherException(text));
            }
            else
            {
                string channelName = (string)message["channel"];
                Channel channel = null;
                if (channelName != null)
                {
                    lock (channels)
                    {
                        channels.TryGetValue(channelName, out channel);
                    }
                }
                channel?.Raise(eventName, text);
            }
        }

        private Task SubscribeAsync(Channel channel)
        {
            return SendAsync(new JObject { ["event"] = "pusher:subscribe", ["data"] = new JObject { ["channel"] = channel.Name } });
        }

        private async Task SendAsync(JObject message)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
            await sending.WaitAsync().ConfigureAwait(false);
            try
            {
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                sending.Release();
            }
        }

        /// <summary>
        /// Reads one whole text message, or null when the service closes the connection.
        /// </summary>
        private static async Task<string> ReadMessageAsync(ClientWebSocket current)
        {
            byte[] buffer = new byte[8192];
            using (MemoryStream message = new MemoryStream())
            {
                WebSocketReceiveResult result;
                do
                {
                    result = await current.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        return null;
                    }
                    message.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);
                return Encoding.UTF8.GetString(message.ToArray());
            }
        }

        private void SetState(ConnectionState state)
        {
            ConnectionStateChanged?.Invoke(this, state);
        }
    }
}
