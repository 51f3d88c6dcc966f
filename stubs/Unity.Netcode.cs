// Stand-in for Unity Netcode for GameObjects (namespace Unity.Netcode): host mode in one process.
// Spawned objects get ids and spawn/despawn callbacks, network variables fire OnValueChanged locally,
// and hand-expanded RPC sends are dispatched at once to the handler registered for their id.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// StartHost must run before Spawn, NetworkObjectReference or any RPC send, since all of them
    /// go through NetworkManager.Singleton; a send runs the handler registered in __rpc_func_table
    /// synchronously, before the send call returns.
    /// </summary>
    public enum LogLevel
    {
        Normal,
    }

    public enum RpcDelivery
    {
        Reliable,
    }

    public enum NetworkVariableReadPermission
    {
        Everyone,
    }

    public enum NetworkVariableWritePermission
    {
        Server,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute
    {
    }

    public struct ServerRpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct ServerRpcParams
    {
        public ServerRpcReceiveParams Receive;
    }

    public struct ClientRpcParams
    {
    }

    public struct __RpcParams
    {
        public ServerRpcParams Server;
    }

    // Records written values in order; the matching reader hands them back in the same order.
    public struct FastBufferWriter
    {
        public struct ForPrimitives
        {
        }

        internal Queue<object> Values;

        public void WriteValueSafe<T>(in T value, ForPrimitives unused = default)
        {
            Values.Enqueue(value);
        }
    }

    public struct FastBufferReader
    {
        internal Queue<object> Values;

        public void ReadValueSafe<T>(out T value, FastBufferWriter.ForPrimitives unused = default)
        {
            value = (T)Values.Dequeue();
        }
    }

    public static class BytePacker
    {
        public static void WriteValueBitPacked(FastBufferWriter writer, int value)
        {
            // Writes the int as one plain value, while Netcode's BytePacker writes a
            // variable-length packed form; either way only the paired ReadValueBitPacked reads it
            // back.
            writer.WriteValueSafe(in value);
        }
    }

    public static class ByteUnpacker
    {
        public static void ReadValueBitPacked(FastBufferReader reader, out int value)
        {
            reader.ReadValueSafe(out value);
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public delegate void RpcReceiveHandler(NetworkBehaviour behaviour, FastBufferReader reader, __RpcParams parameters);

        public static readonly Dictionary<uint, RpcReceiveHandler> __rpc_func_table = new();
        private static readonly HashSet<uint> warnedRpcIds = new();

        public static NetworkManager Singleton { get; private set; }

        public LogLevel LogLevel = LogLevel.Normal;
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new();
        private ulong nextNetworkObjectId = 1;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }

        // Stand-in host mode: this process is both the server and the only client (id 0).
        public bool StartHost()
        {
            if (IsListening)
            {
                return false;
            }

            // Singleton is set only here, so it stays null until a host starts, unlike Netcode,
            // where an enabled NetworkManager sets it.
            Singleton = this;
            LocalClientId = ServerClientId;
            IsServer = IsClient = IsHost = IsListening = true;
            return true;
        }

        // Despawns and destroys what is still spawned, then stops listening.
        public void Shutdown()
        {
            foreach (NetworkObject networkObject in new List<NetworkObject>(SpawnedObjects.Values))
            {
                if (networkObject != null && networkObject.IsSpawned)
                {
                    networkObject.Despawn();
                }
            }

            SpawnedObjects.Clear();
            IsServer = IsClient = IsHost = IsListening = false;
            // Clearing Singleton on shutdown differs from Netcode, which keeps it until the
            // NetworkManager is destroyed.
            if (Singleton == this)
            {
                Singleton = null;
            }
        }

        internal ulong NextNetworkObjectId()
        {
            return nextNetworkObjectId++;
        }

        // Runs the registered receive handler at once; an id with no handler is dropped, as a real receiver would.
        internal static void Dispatch(NetworkBehaviour target, FastBufferWriter writer, uint rpcMethodId, __RpcParams parameters)
        {
            if (!__rpc_func_table.TryGetValue(rpcMethodId, out RpcReceiveHandler handler))
            {
                if (warnedRpcIds.Add(rpcMethodId))
                {
                    Debug.LogWarning($"No RPC handler registered for id {rpcMethodId}; the message is dropped.");
                }
                return;
            }

            handler(target, new FastBufferReader { Values = writer.Values }, parameters);
        }
    }

    public class NetworkObject : Component
    {
        private NetworkManager spawnManager;

        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }
        public ulong OwnerClientId { get; private set; }

        public bool IsOwner
        {
            get
            {
                NetworkManager manager = NetworkManager.Singleton;
                return manager != null && OwnerClientId == manager.LocalClientId;
            }
        }

        public void Spawn(bool destroyWithScene = false)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening)
            {
                throw new InvalidOperationException("NetworkManager is not listening; start a host before spawning objects.");
            }
            if (IsSpawned)
            {
                throw new InvalidOperationException("Object is already spawned.");
            }

            spawnManager = manager;
            NetworkObjectId = manager.NextNetworkObjectId();
            OwnerClientId = NetworkManager.ServerClientId;
            IsSpawned = true;
            manager.SpawnedObjects[NetworkObjectId] = this;
            foreach (NetworkBehaviour behaviour in OwnBehaviours())
            {
                behaviour.OnNetworkSpawn();
            }
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned)
            {
                throw new InvalidOperationException("Object is not spawned.");
            }

            foreach (NetworkBehaviour behaviour in OwnBehaviours())
            {
                behaviour.OnNetworkDespawn();
            }
            IsSpawned = false;
            spawnManager.SpawnedObjects.Remove(NetworkObjectId);
            if (destroy)
            {
                Destroy(gameObject);
            }
        }

        // Destroying a spawned object despawns it first, as on a real server.
        private void OnDestroy()
        {
            if (IsSpawned)
            {
                Despawn(false);
            }
        }

        private List<NetworkBehaviour> OwnBehaviours()
        {
            List<NetworkBehaviour> own = new();
            foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
            {
                if (behaviour.NetworkObject == this)
                {
                    own.Add(behaviour);
                }
            }
            return own;
        }
    }

    public struct NetworkObjectReference
    {
        private readonly ulong networkObjectId;

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null)
            {
                throw new ArgumentNullException(nameof(networkObject));
            }
            if (!networkObject.IsSpawned)
            {
                throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
            }
            networkObjectId = networkObject.NetworkObjectId;
        }

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = null;
            if (networkManager == null)
            {
                networkManager = NetworkManager.Singleton;
            }
            if (networkManager == null || !networkManager.SpawnedObjects.TryGetValue(networkObjectId, out NetworkObject found))
            {
                return false;
            }
            if (found == null)
            {
                return false;
            }
            networkObject = found;
            return true;
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject)
        {
            return new NetworkObjectReference(networkObject);
        }
    }

    // Permissions matter only between processes; in host mode the one process is server and owner.
    public class NetworkVariable<T>
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        public OnValueChangedDelegate OnValueChanged;
        private T value;

        public NetworkVariable(
            T value = default,
            NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        {
            this.value = value;
        }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value))
                {
                    return;
                }
                T previous = this.value;
                this.value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        protected internal enum __RpcExecStage
        {
            None,
            Server,
            Execute,
        }

        protected internal __RpcExecStage __rpc_exec_stage = __RpcExecStage.None;
        private NetworkObject networkObject;

        // The object's own NetworkObject, else the nearest one above it.
        public NetworkObject NetworkObject
        {
            get
            {
                if (networkObject == null)
                {
                    networkObject = GetComponentInParent<NetworkObject>();
                }
                return networkObject;
            }
        }

        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;

        public virtual void OnNetworkSpawn()
        {
        }

        public virtual void OnNetworkDespawn()
        {
        }

        public virtual void OnDestroy()
        {
        }

        protected FastBufferWriter __beginSendServerRpc(uint rpcMethodId, ServerRpcParams serverRpcParams, RpcDelivery rpcDelivery)
        {
            return new FastBufferWriter { Values = new Queue<object>() };
        }

        protected void __endSendServerRpc(ref FastBufferWriter bufferWriter, uint rpcMethodId, ServerRpcParams serverRpcParams, RpcDelivery rpcDelivery)
        {
            __RpcParams parameters = new()
            {
                Server = new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = NetworkManager.LocalClientId } },
            };
            NetworkManager.Dispatch(this, bufferWriter, rpcMethodId, parameters);
        }

        protected FastBufferWriter __beginSendClientRpc(uint rpcMethodId, ClientRpcParams clientRpcParams, RpcDelivery rpcDelivery)
        {
            return new FastBufferWriter { Values = new Queue<object>() };
        }

        protected void __endSendClientRpc(ref FastBufferWriter bufferWriter, uint rpcMethodId, ClientRpcParams clientRpcParams, RpcDelivery rpcDelivery)
        {
            NetworkManager.Dispatch(this, bufferWriter, rpcMethodId, new __RpcParams());
        }
    }
}
