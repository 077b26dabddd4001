// Stand-in for Unity Netcode: one network manager, spawned objects by id, and named text messages
// for the networking library, one line each over TCP on 127.0.0.1. The host is client 0 and owns
// every spawned object; each client that connects is given the next id.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; } = new NetworkManager();

        private readonly Dictionary<string, Action<ulong, string>> _handlers = new Dictionary<string, Action<ulong, string>>();
        private readonly Dictionary<ulong, TcpClient> _peers = new Dictionary<ulong, TcpClient>();
        private TcpListener _listener;

        // Messages are handled under this lock; the host's own loop holds it for each frame or command.
        public readonly object Sync = new object();

        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();

        public event Action OnServerStarted;
        // Raised on a client once it has connected and has its id.
        public event Action<ulong> OnClientConnectedCallback;

        /// <summary>
        /// This stub takes the port as an argument, whereas Unity Netcode's StartHost and
        /// StartClient take none and return a bool, with the port set on the transport.
        /// </summary>
        public void StartHost(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            IsServer = true;
            IsListening = true;
            LocalClientId = ServerClientId;
            OnServerStarted?.Invoke();
            var listener = _listener;
            new Thread(() =>
            {
                for (ulong id = 1; ; id++)
                {
                    TcpClient peer;
                    try { peer = listener.AcceptTcpClient(); }
                    catch (Exception) { return; }
                    lock (Sync)
                    {
                        _peers[id] = peer;
                        Write(peer, id.ToString());
                    }
                    Listen(peer, id);
                }
            }) { IsBackground = true }.Start();
        }

        public void StartClient(int port)
        {
            var peer = new TcpClient();
            peer.Connect(IPAddress.Loopback, port);
            var reader = new StreamReader(peer.GetStream());
            lock (Sync)
            {
                LocalClientId = ulong.Parse(reader.ReadLine());
                _peers[ServerClientId] = peer;
                IsListening = true;
                Listen(peer, ServerClientId, reader);
                OnClientConnectedCallback?.Invoke(LocalClientId);
            }
        }

        public void Shutdown()
        {
            lock (Sync)
            {
                _listener?.Stop();
                _listener = null;
                foreach (var peer in _peers.Values)
                    peer.Close();
                _peers.Clear();
                IsServer = IsListening = false;
                LocalClientId = ServerClientId;
            }
        }

        /// <summary>
        /// Handlers sit on the manager itself and take text, whereas Unity Netcode registers them
        /// on CustomMessagingManager with buffer readers.
        /// </summary>
        public void RegisterNamedMessageHandler(string name, Action<ulong, string> handler) => _handlers[name] = handler;

        // To one client by id, the server being client 0; a message to this process is handled here.
        public void SendNamedMessage(string name, ulong clientId, string data)
        {
            if (clientId == LocalClientId)
                Receive(LocalClientId, name, data);
            else if (_peers.TryGetValue(clientId, out var peer))
                Write(peer, name + "\t" + data);
        }

        public void SendNamedMessageToAll(string name, string data)
        {
            Receive(LocalClientId, name, data);
            foreach (var peer in _peers.Values)
                Write(peer, name + "\t" + data);
        }

        private void Receive(ulong sender, string name, string data)
        {
            if (_handlers.TryGetValue(name, out var handler))
                handler(sender, data);
        }

        private static void Write(TcpClient peer, string line)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(line + "\n");
            try { peer.GetStream().Write(bytes, 0, bytes.Length); }
            catch (Exception) { }
        }

        // Each line from the peer is handled on arrival, under the lock; a closed peer is dropped.
        private void Listen(TcpClient peer, ulong sender, StreamReader reader = null)
        {
            reader ??= new StreamReader(peer.GetStream());
            new Thread(() =>
            {
                string line;
                try
                {
                    while ((line = reader.ReadLine()) != null)
                    {
                        int tab = line.IndexOf('\t');
                        lock (Sync)
                            Receive(sender, line.Substring(0, tab), line.Substring(tab + 1));
                    }
                }
                catch (Exception) { }
                lock (Sync)
                {
                    if (_peers.TryGetValue(sender, out var known) && known == peer)
                        _peers.Remove(sender);
                }
            }) { IsBackground = true }.Start();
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
