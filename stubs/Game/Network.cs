// Stand-in for the game's network, run in process: EventBus handlers collected from an assembly by
// key, the server sending answers and host messages to a peer, and the client's NetworkManager
// that connects to the local server with one peer.
using Candide;
using CandideServer.EventBus;
using CandideServer.MessageModels;
using CandideServer.Server;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace CandideServer.MessageModels
{
    /// <summary>
    /// A connection; messages sent to it reach the EventBus of the client that holds it.
    /// </summary>
    public sealed class NetworkPeer(long id)
    {
        public long Id { get; } = id;
        internal EventBusManager? Client { get; set; }
    }
}

namespace CandideServer.EventBus
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EventBusAttribute(string key, bool handOver = false) : Attribute
    {
        public string Key { get; } = key;
        public bool HandOver { get; } = handOver;
    }

    public sealed class EventBusArgs(NetworkPeer peer)
    {
        public NetworkPeer Peer { get; } = peer;
        internal Action<object>? Respond { get; init; }
        internal Action<int>? Fail { get; init; }
    }

    public sealed class EventBusManager
    {
        private readonly Dictionary<string, List<MethodInfo>> _handlers = new();

        /// <summary>
        /// Collects the static [EventBus] methods of the assembly under their keys.
        /// </summary>
        public void Subscribe(Assembly assembly, object? owner = null)
        {
            foreach (var type in assembly.GetTypes())
            {
                foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.GetCustomAttribute<EventBusAttribute>() is not { } bus)
                        continue;
                    if (!_handlers.TryGetValue(bus.Key, out var methods))
                        _handlers[bus.Key] = methods = new List<MethodInfo>();
                    if (!methods.Contains(method))
                        methods.Add(method);
                }
            }
        }

        /// <summary>
        /// Calls each handler of the key with the message, and with the args where it takes them.
        /// </summary>
        public void Deliver(string key, object message, EventBusArgs args)
        {
            if (!_handlers.TryGetValue(key, out var methods))
                return;
            foreach (var method in methods)
                method.Invoke(null, method.GetParameters().Length == 2 ? [message, args] : [message]);
        }
    }
}

namespace CandideServer.Server
{
    public sealed class BaseServer
    {
        public static BaseServer Instance { get; } = new();

        public EventBusManager NetworkEventBusManager { get; } = new();

        public void SendGetResponseMessage(EventBusArgs args, object response, bool reliable)
            => args.Respond?.Invoke(response);

        public void SendGetResponseError(EventBusArgs args, int errorCode)
            => args.Fail?.Invoke(errorCode);

        public void SendHostMessage(string key, object message, NetworkPeer peer)
            => peer.Client?.Deliver(key, message, new EventBusArgs(peer));
    }
}

namespace Candide.Multiplayer.Network
{
    public static class NetworkManager
    {
        private static NetworkPeer? _peer;

        public static bool ClientActive => _peer != null;

        /// <summary>
        /// Connects the game's client to the local server as this peer.
        /// </summary>
        public static void Connect(NetworkPeer peer)
        {
            peer.Client = Globals.Game!.NetworkEventBusManager;
            _peer = peer;
        }

        public static void Disconnect()
        {
            if (_peer != null)
                _peer.Client = null;
            _peer = null;
        }

        public static void Get<T>(string key, object request, Action<T> onResponse, float timeoutSeconds, Action<int> onError, bool reliable)
        {
            BaseServer.Instance.NetworkEventBusManager.Deliver(key, request, new EventBusArgs(_peer!)
            {
                Respond = response => onResponse((T)response),
                Fail = onError
            });
        }

        public static void SendMessage(string key, object message, int channel, bool reliable)
            => BaseServer.Instance.NetworkEventBusManager.Deliver(key, message, new EventBusArgs(_peer!));
    }
}
