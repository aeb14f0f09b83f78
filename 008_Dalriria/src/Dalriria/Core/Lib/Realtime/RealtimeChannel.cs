using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Dalriria.Core.Messenger;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace Dalriria.Core.Lib.Realtime
{
    /// <summary>
    /// The realtime channel: connects to the push server, authenticates with the access token, joins
    /// the selected workspace's room and passes the updates on: items and previews (after the
    /// <see cref="RealtimeIncomingFilter"/>) and notifications to its events, a user update as a
    /// RefreshUserInformation message. A refused or dropped connection is tried again after a
    /// <see cref="RealtimeBackoff"/> delay; an invalid token stops the channel until the next
    /// <see cref="Start"/>. JSController starts <see cref="Shared"/> after login and on ReConnectRealTime.
    /// </summary>
    public sealed class RealtimeChannel
    {
        public static RealtimeChannel Shared { get; } = new RealtimeChannel();

        private readonly RealtimeHost _host;
        private readonly RealtimeIncomingFilter _filter = new RealtimeIncomingFilter();
        private readonly object _lock = new object();
        private IRealtimeSocket _socket;
        private IDisposable _retry;
        /// <summary>
        /// Grows on every (re)connect and stop, so the callbacks of an older socket are ignored.
        /// </summary>
        private int _generation;
        private bool _started;
        private int _attempt;
        private int _authUnavailable;
        private int _unknownRefusals;
        private DateTime _joinedAt;

        /// <summary>
        /// An item that was created, changed, deleted or is uploading: its JSON with "action".
        /// </summary>
        public event Action<JObject> ItemUpdated;

        public event Action<JObject> PreviewUpdated;

        public event Action<JObject> NotificationReceived;

        public bool IsJoined { get; private set; }

        public RealtimeChannel() : this(RealtimeHost.Production())
        {
        }

        internal RealtimeChannel(RealtimeHost host)
        {
            _host = host;
            if (host.SubscribeSystemHooks)
            {
                try
                {
                    NetworkChange.NetworkAvailabilityChanged += (sender, e) => { if (e.IsAvailable) Wake(RealtimeConstants.NetworkLossGrace.TotalSeconds); };
                    SystemEvents.PowerModeChanged += (sender, e) => { if (e.Mode == PowerModes.Resume) Wake(RealtimeConstants.WakeJitterSeconds); };
                }
                catch (Exception e)
                {
                    _host.Log.Debug("Realtime > system hooks unavailable: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Connects anew, with the current token and workspace, dropping any connection there was.
        /// </summary>
        public void Start()
        {
            int generation;
            lock (_lock)
            {
                _started = true;
                _attempt = _authUnavailable = _unknownRefusals = 0;
                generation = Drop();
            }
            Task.Run(() => Connect(generation));
        }

        public void Stop()
        {
            lock (_lock)
            {
                _started = false;
                Drop();
            }
        }

        /// <summary>
        /// Call under the lock: cancels a pending retry, closes the socket, returns the new generation.
        /// </summary>
        private int Drop()
        {
            _retry?.Dispose();
            _retry = null;
            IRealtimeSocket socket = _socket;
            _socket = null;
            IsJoined = false;
            if (socket != null)
            {
                Task.Run(async () =>
                {
                    try
                    {
                        await socket.DisconnectAsync();
                    }
                    catch { }
                    socket.Dispose();
                });
            }
            return ++_generation;
        }

        private async Task Connect(int generation)
        {
            string token = _host.Credentials.GetToken() ?? "";
            if (token.Length < RealtimeConstants.TokenMinLength || token.Length > RealtimeConstants.TokenMaxLength)
            {
                _host.Log.Info("Realtime > no usable access token, not connecting");
                return;
            }
            try
            {
                IRealtimeSocket socket = _host.SocketFactory.Create(_host.Credentials.GetServerUrl(),
                    new Dictionary<string, string> { { "Authorization", "Bearer " + token } }, RealtimeConstants.ConnectTimeout);
                lock (_lock)
                {
                    if (generation != _generation)
                    {
                        socket.Dispose();
                        return;
                    }
                    _socket = socket;
                }
                socket.On(RealtimeConstants.EventItemsUpdated, json => PassItems(json, ItemUpdated));
                socket.On(RealtimeConstants.EventPreviewsUpdated, json => PassItems(json, PreviewUpdated));
                socket.On(RealtimeConstants.EventNotification, json => Pass(json, NotificationReceived));
                socket.On(RealtimeConstants.EventUserUpdate, json => MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.RefreshUserInformation)));
                socket.Disconnected += (sender, reason) => Dropped(generation, reason);
                socket.Error += (sender, error) => _host.Log.Debug("Realtime > socket error: " + error);
                using (CancellationTokenSource timeout = new CancellationTokenSource(RealtimeConstants.ConnectTimeout))
                {
                    await socket.ConnectAsync(timeout.Token);
                }
                string refusal = Refusal(await Emit(socket, RealtimeConstants.EventAuthentication,
                    new Dictionary<string, string> { { "token", token } }, RealtimeConstants.AuthTimeout));
                if (refusal == null)
                {
                    refusal = Refusal(await Emit(socket, RealtimeConstants.EventJoin,
                        new Dictionary<string, string> { { "workspace_id", _host.Credentials.GetWorkspaceId() } }, RealtimeConstants.AckTimeout));
                }
                if (refusal != null)
                {
                    Refused(generation, refusal);
                    return;
                }
                lock (_lock)
                {
                    if (generation != _generation)
                    {
                        return;
                    }
                    IsJoined = true;
                    _joinedAt = _host.Clock.UtcNow;
                    _authUnavailable = _unknownRefusals = 0;
                }
                _host.Log.Info("Realtime > joined workspace " + _host.Credentials.GetWorkspaceId());
            }
            catch (Exception e)
            {
                _host.Log.Info("Realtime > connect failed: " + e.Message);
                Retry(generation, RealtimeConstants.FirstRetryWindowSeconds, RealtimeConstants.BackoffCapSeconds);
            }
        }

        private static async Task<string> Emit(IRealtimeSocket socket, string eventName, object payload, TimeSpan timeout)
        {
            TaskCompletionSource<string> ack = new TaskCompletionSource<string>();
            await socket.EmitAsync(eventName, payload, reply => ack.TrySetResult(reply));
            if (await Task.WhenAny(ack.Task, Task.Delay(timeout)) != ack.Task)
            {
                throw new TimeoutException(eventName + " was not answered");
            }
            return ack.Task.Result;
        }

        /// <summary>
        /// Null for an ack {"ok": true}; otherwise its reason ("unknown" when it names none).
        /// </summary>
        private string Refusal(string ack)
        {
            try
            {
                JObject reply = JObject.Parse(ack);
                if ((bool?)reply["ok"] == true)
                {
                    return null;
                }
                _host.Log.Info("Realtime > refused: " + (ack.Length > RealtimeConstants.AckErrorLogChars ? ack.Substring(0, RealtimeConstants.AckErrorLogChars) : ack));
                return (string)reply["reason"] ?? "unknown";
            }
            catch (Exception)
            {
                return "unknown";
            }
        }

        /// <summary>
        /// An invalid token ends the attempts; an unavailable sign-in service is tried again under a
        /// higher ceiling after some attempts; other reasons a few times only.
        /// </summary>
        private void Refused(int generation, string reason)
        {
            double cap = RealtimeConstants.BackoffCapSeconds;
            lock (_lock)
            {
                if (generation != _generation)
                {
                    return;
                }
                bool giveUp = reason == RealtimeConstants.ReasonInvalidToken;
                if (reason == RealtimeConstants.ReasonAuthUnavailable)
                {
                    if (++_authUnavailable > RealtimeConstants.AuthUnavailableCeilingAfter)
                    {
                        cap = RealtimeConstants.AuthUnavailableCeilingSeconds;
                    }
                }
                else if (!giveUp)
                {
                    giveUp = ++_unknownRefusals > RealtimeConstants.UnknownReasonMaxRetries;
                }
                if (giveUp)
                {
                    _host.Log.Info("Realtime > giving up: " + reason);
                    _started = false;
                    Drop();
                    return;
                }
            }
            Retry(generation, RealtimeConstants.FirstRetryWindowSeconds, cap);
        }

        /// <summary>
        /// A drop by the server or the network is tried again; the first wait after an unexpected drop
        /// is longer. A connection that held for the stability window starts the attempts over.
        /// </summary>
        private void Dropped(int generation, string reason)
        {
            lock (_lock)
            {
                if (generation != _generation)
                {
                    return;
                }
                if (IsJoined && _host.Clock.UtcNow - _joinedAt >= RealtimeConstants.StabilityWindow)
                {
                    _attempt = 0;
                }
                IsJoined = false;
            }
            _host.Log.Info("Realtime > disconnected: " + reason);
            bool unexpected = reason == RealtimeConstants.DisconnectTransportClose || reason == RealtimeConstants.DisconnectPingTimeout;
            Retry(generation, unexpected ? RealtimeConstants.UnexpectedDropFirstWindowSeconds : RealtimeConstants.FirstRetryWindowSeconds,
                RealtimeConstants.BackoffCapSeconds);
        }

        private void Retry(int generation, double firstWindowSeconds, double capSeconds)
        {
            lock (_lock)
            {
                if (generation != _generation || !_started)
                {
                    return;
                }
                int next = Drop();
                TimeSpan delay = RealtimeBackoff.Delay(++_attempt, capSeconds, _host.Random, firstWindowSeconds);
                _host.Log.Debug("Realtime > retry " + _attempt + " in " + delay.TotalSeconds.ToString("0.0") + " s");
                _retry = _host.Clock.Schedule(delay, () => Connect(next));
            }
        }

        /// <summary>
        /// After the network comes back or the machine wakes, a started channel that is not joined
        /// connects after a short random wait instead of its backoff.
        /// </summary>
        private void Wake(double jitterSeconds)
        {
            lock (_lock)
            {
                if (!_started || IsJoined)
                {
                    return;
                }
                int next = Drop();
                _retry = _host.Clock.Schedule(TimeSpan.FromSeconds(_host.Random.NextDouble() * jitterSeconds), () => Connect(next));
            }
        }

        /// <summary>
        /// Hands each item of {"items": [...]} (or of a bare array or object) that the filter lets
        /// through to the handler.
        /// </summary>
        private void PassItems(string json, Action<JObject> handler)
        {
            try
            {
                JToken token = JToken.Parse(json);
                JToken items = token is JObject update && update["items"] is JArray list ? list : token is JArray ? token : new JArray(token);
                foreach (JObject item in items.OfType<JObject>())
                {
                    bool fresh;
                    lock (_filter)
                    {
                        fresh = _filter.ShouldProcess((string)item["code"], (string)item["state"], (string)item["action"],
                            (string)item["progress"], _host.Clock.UtcNow);
                    }
                    if (fresh)
                    {
                        handler?.Invoke(item);
                    }
                }
            }
            catch (Exception e)
            {
                _host.Log.Debug("Realtime > unreadable update: " + e.Message);
            }
        }

        private void Pass(string json, Action<JObject> handler)
        {
            try
            {
                JObject update = JObject.Parse(json);
                handler?.Invoke(update["notification"] as JObject ?? update);
            }
            catch (Exception e)
            {
                _host.Log.Debug("Realtime > unreadable update: " + e.Message);
            }
        }
    }
}
