// Stand-in for FishNet's networking pieces the mod touches: instance finder, prefab collections, spawning (no real network).
using System;
using System.Collections.Generic;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Managing.Server;
using UnityEngine;
using UnityEngine.SceneManagement;
using NetworkObject = Il2CppFishNet.Object.NetworkObject;

namespace Il2CppFishNet
{
    /// <summary>
    /// IsServer is a settable flag here that defaults to true, whereas FishNet works it out from
    /// whether a server has been started.
    /// </summary>
    public static class InstanceFinder
    {
        // Host setting: true for a single-player game or a lobby host, false on a lobby client.
        public static bool IsServer { get; set; } = true;
        public static NetworkManager NetworkManager => Managing.NetworkManager.Current;
        public static ServerManager ServerManager => NetworkManager != null ? NetworkManager.ServerManager : null;
    }
}

namespace Il2CppFishNet.Connection
{
    public sealed class NetworkConnection : Il2CppSystem.Object
    {
    }
}

namespace Il2CppFishNet.Object
{
    public sealed class NetworkObject : MonoBehaviour
    {
        public ushort PrefabId;
        public ushort SpawnableCollectionId;
        public int ObjectId = -1;
        public ulong _SceneId_k__BackingField;
        public bool IsSpawned;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                {
                    var nob = t.GetComponent<NetworkObject>();
                    if (nob != null) return nob;
                }
                return null;
            }
        }

        // Called on the server when the object is spawned.
        public virtual void OnStartServer() { }
    }
}

namespace Il2CppFishNet.Managing
{
    public sealed class NetworkManager : MonoBehaviour
    {
        internal static NetworkManager Current;
        private readonly Dictionary<ushort, Managing.Object.PrefabObjects> _collections = new Dictionary<ushort, Managing.Object.PrefabObjects>();
        private ServerManager _server;

        public ServerManager ServerManager => _server ??= new ServerManager();

        public T GetPrefabObjects<T>(ushort spawnableCollectionId, bool createIfMissing) where T : Managing.Object.PrefabObjects
        {
            if (_collections.TryGetValue(spawnableCollectionId, out var existing)) return existing as T;
            if (!createIfMissing) return null;
            var created = ScriptableObject.CreateInstance<T>();
            created.CollectionId = spawnableCollectionId;
            _collections[spawnableCollectionId] = created;
            return created;
        }

        protected override void Awake() => Current = this;

        protected override void OnDestroy()
        {
            if (Current == this) Current = null;
        }
    }
}

namespace Il2CppFishNet.Managing.Object
{
    public abstract class PrefabObjects : ScriptableObject
    {
        public ushort CollectionId { get; internal set; }

        public abstract void Clear();
        public abstract void AddObject(NetworkObject networkObject, bool checkForDuplicates = false);
        public abstract void InitializePrefabRange(int startIndex);
    }

    public sealed class SinglePrefabObjects : PrefabObjects
    {
        public readonly List<NetworkObject> Prefabs = new List<NetworkObject>();

        public override void Clear() => Prefabs.Clear();

        public override void AddObject(NetworkObject networkObject, bool checkForDuplicates = false)
        {
            if (networkObject == null || (checkForDuplicates && Prefabs.Contains(networkObject))) return;
            Prefabs.Add(networkObject);
        }

        // Numbers the prefabs from startIndex in add order and stamps this collection's id on them.
        public override void InitializePrefabRange(int startIndex)
        {
            for (var i = 0; i < Prefabs.Count; i++)
            {
                Prefabs[i].PrefabId = (ushort)(startIndex + i);
                Prefabs[i].SpawnableCollectionId = CollectionId;
            }
        }
    }
}

namespace Il2CppFishNet.Managing.Server
{
    public sealed class ServerManager : Il2CppSystem.Object
    {
        private int _nextObjectId;

        // Gives the object the next object id and starts its network behaviours on the server.
        public void Spawn(NetworkObject nob, NetworkConnection ownerConnection = null, Scene scene = default)
        {
            if (nob == null) throw new ArgumentNullException(nameof(nob));
            if (!InstanceFinder.IsServer)
            {
                Debug.LogWarning($"Cannot spawn {nob.name}, the server is not active.");
                return;
            }
            if (scene.isLoaded && nob.transform.parent == null) SceneManager.MoveGameObjectToScene(nob.gameObject, scene);
            // This only numbers the object from a counter and calls OnStartServer on its
            // behaviours. FishNet also announces the spawned object to observing clients, which
            // nothing here does.
            nob.ObjectId = _nextObjectId++;
            nob.IsSpawned = true;
            foreach (var behaviour in nob.GetComponentsInChildren<Il2CppFishNet.Object.NetworkBehaviour>(true)) behaviour.OnStartServer();
        }
    }
}
