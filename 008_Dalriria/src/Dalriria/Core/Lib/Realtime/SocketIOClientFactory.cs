/*
 * Wraps a SocketIOClient connection behind IRealtimeSocket for the realtime channel. Create copies
 * the caller's headers into the options, sets the connect timeout and returns a Socket that
 * forwards connection events with itself as sender. Every event handler and ack callback receives
 * only the first argument as raw JSON text, which the channel then parses.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SocketIOClient;

namespace Dalriria.Core.Lib.Realtime
{
    /// <summary>
    /// Makes <see cref="IRealtimeSocket"/>s over the SocketIOClient package. The package's own
    /// reconnection is off: the channel decides when to try again.
    /// </summary>
    internal sealed class SocketIOClientFactory : IRealtimeSocketFactory
    {
        public IRealtimeSocket Create(string url, IDictionary<string, string> headers, TimeSpan connectTimeout)
        {
            SocketIOOptions options = new SocketIOOptions
            {
                Reconnection = false,
                ConnectionTimeout = connectTimeout,
                ExtraHeaders = new Dictionary<string, string>(headers)
            };
            return new Socket(new SocketIO(url, options));
        }

        /// <summary>
        /// Hands on each event's first argument, and each ack's, as its JSON text.
        /// </summary>
        private sealed class Socket : IRealtimeSocket
        {
            private readonly SocketIO _io;

            public event EventHandler Connected;
            public event EventHandler<string> Disconnected;
            public event EventHandler<string> Error;

            public Socket(SocketIO io)
            {
                _io = io;
                _io.OnConnected += (sender, e) => Connected?.Invoke(this, e);
                _io.OnDisconnected += (sender, reason) => Disconnected?.Invoke(this, reason);
                _io.OnError += (sender, error) => Error?.Invoke(this, error);
            }

            public void On(string eventName, Action<string> handler)
            {
                _io.On(eventName, response => handler(First(response)));
            }

            public async Task ConnectAsync(CancellationToken cancellationToken)
            {
                Task connect = _io.ConnectAsync();
                // The delay can only end through cancellation, so when the caller's timeout fires
                // first this throws; the underlying connect is not cancelled and keeps running.
                if (await Task.WhenAny(connect, Task.Delay(Timeout.Infinite, cancellationToken)) != connect)
                {
                    throw new OperationCanceledException("connect was cancelled");
                }
                // Awaiting again rethrows any failure of the connect itself.
                await connect;
                // A connect that finishes without a live connection also counts as failure, so the
                // channel's catch schedules a retry.
                if (!_io.Connected)
                {
                    throw new InvalidOperationException("not connected");
                }
            }

            public Task DisconnectAsync()
            {
                return _io.DisconnectAsync();
            }

            public Task EmitAsync(string eventName, object payload, Action<string> ack)
            {
                return _io.EmitAsync(eventName, response => ack(First(response)), payload);
            }

            public void Dispose()
            {
                _io.Dispose();
            }

            private static string First(SocketIOResponse response)
            {
                // No arguments yields "", which JObject.Parse rejects, so the channel's Refusal
                // reports "unknown".
                return response.Count > 0 ? response.GetValue(0).GetRawText() : "";
            }
        }
    }
}
