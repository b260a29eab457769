// Stand-in for Netcode's NetworkManager and named messages: an in-process network of peers. StartHost makes a
// server with client id 0, StartClient joins the listening host as 1..n, and SendNamedMessage copies the bytes and
// runs the receiver's handler with NetworkManager.Singleton set to the receiver (at once, or on DeliverPending).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    public class NotServerException : Exception { public NotServerException(string message) : base(message) { } }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; set; }
        /// <summary>
        /// While this is true, the receiver's handler runs inside the sender's SendNamedMessage
        /// call. While it is false, handlers wait until DeliverPending runs them. Netcode hands
        /// messages to its transport and does not run the receiver inside the send call.
        /// </summary>
        public static bool DeliverImmediately { get; set; } = true;
        public static int MaxUnfragmentedSize { get; set; } = 1300;
        public static readonly List<(string name, ulong from, ulong to, NetworkDelivery delivery, int bytes)> Traffic = new List<(string, ulong, ulong, NetworkDelivery, int)>();
        private static readonly List<NetworkManager> Peers = new List<NetworkManager>();
        private static readonly Queue<Action> Pending = new Queue<Action>();
        private static ulong _nextObjectId = 1;

        private readonly List<ulong> _clientIds = new List<ulong>();
        private readonly List<NetworkManager> _clients = new List<NetworkManager>();
        private NetworkManager _host;
        private ulong _nextClientId = 1;
        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => IsServer ? _clientIds : throw new NotServerException("ConnectedClientIds should only be accessed on server.");
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; }

        public static NetworkManager CreatePeer(string name) => new GameObject(name).AddComponent<NetworkManager>();
        private void Awake() { if (!Peers.Contains(this)) Peers.Add(this); if (Singleton == null) Singleton = this; }
        private void OnDestroy() { Shutdown(); Peers.Remove(this); if (ReferenceEquals(Singleton, this)) Singleton = null; }

        /// <summary>
        /// Singleton is set to the receiving peer only while its handler runs, and the finally
        /// block restores it even when the handler throws. In Netcode, Singleton stays the one
        /// manager of the process.
        /// </summary>
        internal static void RunAs(NetworkManager peer, Action a)
        {
            NetworkManager prev = Singleton;
            Singleton = peer;
            try { a(); } finally { Singleton = prev; }
        }
        private void Begin(bool server, ulong id)
        {
            IsServer = server; IsListening = IsConnectedClient = true; LocalClientId = id;
            CustomMessagingManager = new CustomMessagingManager(this); SpawnManager = new NetworkSpawnManager();
        }
        public bool StartHost()
        {
            if (IsListening) return false;
            Begin(true, ServerClientId);
            _clientIds.Add(ServerClientId);
            return true;
        }
        /// <summary>
        /// The stub joins the first listening host found among the in-process peers and takes the
        /// next id from that host. It returns false when no such host exists, and no transport is
        /// involved.
        /// </summary>
        public bool StartClient()
        {
            if (IsListening) return false;
            NetworkManager host = Peers.FirstOrDefault(p => p != null && p != this && p.IsListening && p.IsServer);
            if (host == null) return false;
            Begin(false, host._nextClientId++);
            _host = host; host._clients.Add(this); host._clientIds.Add(LocalClientId);
            foreach (var o in host.SpawnManager.SpawnedObjects) SpawnManager.SpawnedObjects[o.Key] = o.Value;
            return true;
        }
        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!IsListening) return;
            ulong id = LocalClientId;
            if (IsServer) foreach (NetworkManager c in _clients.ToArray()) c.Shutdown();
            else if (_host != null)
            {
                NetworkManager h = _host;
                h._clients.Remove(this); h._clientIds.Remove(id);
            }
            IsServer = IsListening = IsConnectedClient = false;
            CustomMessagingManager = null; SpawnManager = null; _host = null; _clientIds.Clear(); _clients.Clear(); LocalClientId = 0;
        }

        internal IEnumerable<NetworkManager> Group => IsServer ? new[] { this }.Concat(_clients) : new[] { this };
        internal static ulong NextObjectId() => _nextObjectId++;

        internal void Send(string name, ulong to, FastBufferWriter writer, NetworkDelivery delivery)
        {
            if (!IsListening) throw new InvalidOperationException("NetworkManager is not listening, start a server or host first.");
            if (!IsServer && to != ServerClientId) throw new ArgumentException("Clients may only send messages to ServerClientId");
            byte[] data = writer.ToArray();
            if (delivery != NetworkDelivery.ReliableFragmentedSequenced && data.Length > MaxUnfragmentedSize)
                throw new OverflowException($"Given message size ({data.Length} bytes) is greater than the maximum allowed for the selected delivery method ({delivery}). Use ReliableFragmentedSequenced.");
            NetworkManager target = to == LocalClientId ? this : IsServer ? _clients.Find(c => c.LocalClientId == to) : _host;
            if (target == null) return;
            ulong from = LocalClientId;
            lock (Traffic) Traffic.Add((name, from, to, delivery, data.Length));
            CustomMessagingManager cmm = target.CustomMessagingManager;
            Action deliver = () => { if (cmm != null && target.CustomMessagingManager == cmm) cmm.Receive(name, from, data); };
            if (DeliverImmediately) deliver(); else Pending.Enqueue(deliver);
        }

        public static int DeliverPending()
        {
            int n = 0;
            while (Pending.Count > 0) { Pending.Dequeue()(); n++; }
            return n;
        }

        public static void ResetAll()
        {
            foreach (NetworkManager p in Peers.ToArray()) if (!(p is null)) p.Shutdown();
            Pending.Clear(); Traffic.Clear(); Singleton = null; DeliverImmediately = true;
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        private readonly NetworkManager _nm;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        internal CustomMessagingManager(NetworkManager nm) { _nm = nm; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            _nm.Send(messageName, clientId, messageStream, networkDelivery);

        internal void Receive(string name, ulong sender, byte[] data)
        {
            if (!_handlers.TryGetValue(name, out HandleNamedMessageDelegate h)) return;
            var reader = new FastBufferReader(data, Collections.Allocator.None);
            try { NetworkManager.RunAs(_nm, () => h(sender, reader)); }
            catch (Exception e) { Debug.LogException(e); }
            finally { reader.Dispose(); }
        }
    }
}
