// Stand-in for Unity.Netcode's NetworkManager: one process is the host (server + its own client).
// The host starts it with StartHost and may add further client ids with AddClient (RemoveClient
// drops one); a client (another manager) starts with StartClient.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }
        // raised whenever Singleton is set (LethalLib adds its queued prefabs then)
        internal static event Action<NetworkManager> SingletonSet;

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }

        readonly List<ulong> clients = new List<ulong>();
        public IReadOnlyList<ulong> ConnectedClientsIds => clients;

        // spawned objects by id, and the next id to hand out
        internal readonly Dictionary<ulong, NetworkObject> spawned = new Dictionary<ulong, NetworkObject>();
        internal ulong nextObjectId = 1;

        void Awake() => SetSingleton();

        void OnDestroy()
        {
            if (Singleton == this) Singleton = null;
        }

        // Makes this manager NetworkManager.Singleton again (a second manager's Awake took it).
        public void SetSingleton()
        {
            Singleton = this;
            SingletonSet?.Invoke(this);
        }

        // Starts this process as the host: server and client 0 at once.
        public bool StartHost()
        {
            if (IsListening) return false;
            SetSingleton();
            IsServer = IsHost = IsListening = true;
            LocalClientId = ServerClientId;
            clients.Clear();
            clients.Add(ServerClientId);
            CustomMessagingManager = new CustomMessagingManager(this);
            return true;
        }

        // Host side: a further client has connected.
        public void AddClient(ulong clientId)
        {
            if (!clients.Contains(clientId)) clients.Add(clientId);
        }

        // Host side: a client has disconnected.
        public void RemoveClient(ulong clientId) => clients.Remove(clientId);

        // Starts this process as a client, with the id the host gave it: not the server.
        public bool StartClient(ulong clientId)
        {
            if (IsListening) return false;
            SetSingleton();
            IsListening = true;
            LocalClientId = clientId;
            clients.Clear();
            clients.Add(clientId);
            CustomMessagingManager = new CustomMessagingManager(this);
            return true;
        }

        // Stops the session: every spawned object is despawned and destroyed.
        public void Shutdown()
        {
            foreach (NetworkObject no in spawned.Values.ToArray())
                if (no != null && no.IsSpawned) no.Despawn(true);
            spawned.Clear();
            IsServer = IsHost = IsListening = false;
            clients.Clear();
            CustomMessagingManager = null;
        }

        public void AddNetworkPrefab(GameObject prefab)
        {
            if (prefab != null && !NetworkConfig.Prefabs.Prefabs.Any(p => p.Prefab == prefab))
                NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
        }
    }

    public class NetworkConfig
    {
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
    }

    public class NetworkPrefabs
    {
        public readonly List<NetworkPrefab> Prefabs = new List<NetworkPrefab>();
        public void Add(NetworkPrefab prefab) => Prefabs.Add(prefab);
    }

    public class NetworkPrefab
    {
        public GameObject Prefab;
    }
}
