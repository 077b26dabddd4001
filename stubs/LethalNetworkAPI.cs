// Stand-in for the LethalNetworkAPI library: typed messages between the server and its clients,
// carried as named text messages by the network manager (so across processes), and the
// network-start event.
using System;
using System.Globalization;
using Unity.Netcode;

namespace LethalNetworkAPI
{
    public sealed class LNetworkMessage<T>
    {
        private readonly string _toServer, _toClient;

        private LNetworkMessage(string identifier)
        {
            _toServer = identifier + ":server";
            _toClient = identifier + ":client";
        }

        public static LNetworkMessage<T> Create(string identifier,
            Action<T, ulong> onServerReceived = null, Action<T> onClientReceived = null)
        {
            var m = new LNetworkMessage<T>(identifier);
            var nm = NetworkManager.Singleton;
            if (onServerReceived != null)
                nm.RegisterNamedMessageHandler(m._toServer, (sender, text) => onServerReceived(Parse(text), sender));
            if (onClientReceived != null)
                nm.RegisterNamedMessageHandler(m._toClient, (sender, text) => onClientReceived(Parse(text)));
            return m;
        }

        public void SendServer(T data) =>
            Connected().SendNamedMessage(_toServer, NetworkManager.ServerClientId, Format(data));

        public void SendClient(T data, ulong clientId) =>
            Connected().SendNamedMessage(_toClient, clientId, Format(data));

        public void SendClients(T data) => Connected().SendNamedMessageToAll(_toClient, Format(data));

        private static NetworkManager Connected()
        {
            if (!Utils.LNetworkUtils.IsConnected)
                throw new InvalidOperationException("not connected");
            return NetworkManager.Singleton;
        }

        /// <summary>
        /// Data travels as invariant-culture text, so only values that Convert.ChangeType can
        /// rebuild from text come through, unlike the library, which serializes them.
        /// </summary>
        private static string Format(T data) => Convert.ToString(data, CultureInfo.InvariantCulture);
        private static T Parse(string text) => (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }
}

namespace LethalNetworkAPI.Utils
{
    public static class LNetworkUtils
    {
        // Raised with true when this process starts hosting, with false once it has joined a host.
        public static event Action<bool> OnNetworkStart;

        static LNetworkUtils()
        {
            NetworkManager.Singleton.OnServerStarted += () => OnNetworkStart?.Invoke(true);
            NetworkManager.Singleton.OnClientConnectedCallback += _ => OnNetworkStart?.Invoke(false);
        }

        public static bool IsConnected => NetworkManager.Singleton.IsListening;
        public static bool IsHostOrServer => NetworkManager.Singleton.IsServer;
    }
}
