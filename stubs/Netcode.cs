// Stand-in for Unity Netcode: one network manager, spawned objects by id, and named text messages
// for the networking library. This process hosts as client 0 and owns every spawned object.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; } = new NetworkManager();

        private readonly Dictionary<string, Action<ulong, string>> _handlers = new Dictionary<string, Action<ulong, string>>();

        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();

        public event Action OnServerStarted;

        public void StartHost()
        {
            IsServer = true;
            IsListening = true;
            LocalClientId = ServerClientId;
            OnServerStarted?.Invoke();
        }

        public void RegisterNamedMessageHandler(string name, Action<ulong, string> handler) => _handlers[name] = handler;

        // To one client by id; the server is client 0, and a message to this process is handled here.
        public void SendNamedMessage(string name, ulong clientId, string data)
        {
            if (clientId == LocalClientId)
                Receive(LocalClientId, name, data);
        }

        public void SendNamedMessageToAll(string name, string data) => SendNamedMessage(name, LocalClientId, data);

        private void Receive(ulong sender, string name, string data)
        {
            if (_handlers.TryGetValue(name, out var handler))
                handler(sender, data);
        }
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId;
        public ulong OwnerClientId;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServer => NetworkManager.Singleton.IsServer;
        public bool IsOwner => OwnerClientId == NetworkManager.Singleton.LocalClientId;
        public ulong OwnerClientId => GetComponent<NetworkObject>()?.OwnerClientId ?? NetworkManager.ServerClientId;
        public ulong NetworkObjectId => GetComponent<NetworkObject>()?.NetworkObjectId ?? 0;
    }
}
