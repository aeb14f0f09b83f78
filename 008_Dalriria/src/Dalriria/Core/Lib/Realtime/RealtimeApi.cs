/*
 * Declares the abstractions a realtime client is built on. These are a clock that reports UTC time
 * and schedules a delayed callback, returning a disposable handle, and a source for the token,
 * workspace id and server URL. There are also a two-level logger and a random-number source. The
 * last is a socket that raises connection events, routes named events to string handlers,
 * connects, disconnects and emits payloads with an acknowledgement callback, and a factory that
 * builds such sockets from a URL, headers and a connect timeout.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SocketIOClient;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Dalriria.Core.Lib.Realtime
{
    internal interface IRealtimeClock
    {
        DateTime UtcNow { get; }

        IDisposable Schedule(TimeSpan delay, Action callback);
    }

    internal interface IRealtimeCredentials
    {
        string GetToken();

        string GetWorkspaceId();

        string GetServerUrl();
    }

    internal interface IRealtimeLog
    {
        void Info(string message);

        void Debug(string message);
    }

    internal interface IRealtimeRandom
    {
        double NextDouble();
    }

    internal interface IRealtimeSocket : IDisposable
    {
        event EventHandler Connected;

        event EventHandler<string> Disconnected;

        event EventHandler<string> Error;

        void On(string eventName, Action<string> handler);

        Task ConnectAsync(CancellationToken cancellationToken);

        Task DisconnectAsync();

        Task EmitAsync(string eventName, object payload, Action<string> ack);
    }

    internal interface IRealtimeSocketFactory
    {
        IRealtimeSocket Create(string url, IDictionary<string, string> headers, TimeSpan connectTimeout);
    }
}
