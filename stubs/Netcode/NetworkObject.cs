// Stand-in for Netcode's NetworkObject and NetworkBehaviour: Spawn (server only) gives an id and registers the object in the
// SpawnManager of the host and of every connected client (objects are shared in-process); ownership answers from LocalClientId.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; private set; }
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsOwner => NetworkManager != null && NetworkManager.IsListening && OwnerClientId == NetworkManager.LocalClientId;

        private static NetworkManager Server()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening) throw new NotServerException("NetworkManager is not listening, start a server or host before spawning objects");
            if (!nm.IsServer) throw new NotServerException("Only server can spawn NetworkObjects");
            return nm;
        }
        public void Spawn(bool destroyWithScene = false) => SpawnWithOwnership(NetworkManager.ServerClientId, destroyWithScene);
        /// <summary>
        /// The destroyWithScene argument is ignored in this stub, whereas Netcode uses it to decide
        /// whether the spawned object is destroyed when its scene unloads.
        /// </summary>
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false)
        {
            NetworkManager nm = Server();
            if (IsSpawned) throw new InvalidOperationException("Object is already spawned");
            NetworkObjectId = NetworkManager.NextObjectId(); OwnerClientId = clientId; IsSpawned = true;
            foreach (NetworkManager p in nm.Group) p.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            foreach (NetworkBehaviour b in GetComponentsInChildren<NetworkBehaviour>(true)) if (b.NetworkObject == this) b.OnNetworkSpawn();
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject is NetworkObject o && o != null ? o.NetworkObjectId : 0;
        public bool IsOwner => NetworkObject is NetworkObject o && o != null && o.IsOwner;
        public virtual void OnNetworkSpawn() { }
    }
}
