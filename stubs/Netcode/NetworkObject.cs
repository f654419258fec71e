// Stand-in for Unity.Netcode's NetworkObject, NetworkBehaviour, NetworkObjectReference and the RPC
// attributes/params. RPCs are plain methods here (the host is its own client), so an RPC call runs
// its body locally.
using System;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed class NetworkObject : MonoBehaviour
    {
        // runtime state, not part of the prefab: a clone starts unspawned
        [field: NonSerialized] public ulong NetworkObjectId { get; internal set; }
        [field: NonSerialized] public ulong OwnerClientId { get; internal set; }
        [field: NonSerialized] public bool IsSpawned { get; internal set; }
        public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;

        // the NetworkBehaviours this object carries (on it and its children, up to a nested NetworkObject)
        NetworkBehaviour[] Behaviours() =>
            GetComponentsInChildren<NetworkBehaviour>(true).Where(b => b.NetworkObject == this).ToArray();

        // Server only: gives the object an id, server ownership, and runs OnNetworkSpawn.
        public void Spawn(bool destroyWithScene = false)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || !nm.IsServer) throw new InvalidOperationException("Only the server can spawn NetworkObjects");
            if (IsSpawned) throw new InvalidOperationException($"{name} is already spawned");
            NetworkObjectId = nm.nextObjectId++;
            OwnerClientId = NetworkManager.ServerClientId;
            IsSpawned = true;
            nm.spawned[NetworkObjectId] = this;
            foreach (NetworkBehaviour b in Behaviours()) b.OnNetworkSpawn();
        }

        // Server only: runs OnNetworkDespawn, then destroys the object when asked.
        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) throw new InvalidOperationException($"{name} is not spawned");
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) throw new InvalidOperationException("Only the server can despawn NetworkObjects");
            Unspawn(nm);
            if (destroy) Destroy(gameObject);
        }

        void Unspawn(NetworkManager nm)
        {
            IsSpawned = false;
            nm?.spawned.Remove(NetworkObjectId);
            foreach (NetworkBehaviour b in Behaviours()) b.OnNetworkDespawn();
        }

        // destroying a spawned object despawns it, as on the server
        void OnDestroy()
        {
            if (IsSpawned) Unspawn(NetworkManager.Singleton);
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => gameObject != null ? GetComponentInParent<NetworkObject>(true) : null;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsOwner => NetworkObject is NetworkObject no && no.IsOwner;
        public ulong OwnerClientId => NetworkObject is NetworkObject no ? no.OwnerClientId : 0;
        public ulong NetworkObjectId => NetworkObject is NetworkObject no ? no.NetworkObjectId : 0;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        // the engine's message; subclasses override it (the base has nothing to release)
        public virtual void OnDestroy() { }
    }

    // A handle to a spawned NetworkObject, by its id.
    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId;

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned) throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects");
            NetworkObjectId = networkObject.NetworkObjectId;
        }

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = null;
            NetworkManager nm = networkManager ?? NetworkManager.Singleton;
            if (nm == null || !nm.spawned.TryGetValue(NetworkObjectId, out NetworkObject no) || no == null) return false;
            networkObject = no;
            return true;
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }

    // The host calls its own ServerRpcs, so the default sender (0) is the host's client id.
    public struct ServerRpcParams
    {
        public ServerRpcReceiveParams Receive;
    }

    public struct ServerRpcReceiveParams
    {
        public ulong SenderClientId;
    }
}
