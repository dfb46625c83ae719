// Stand-in for the networking library's networked script base (Mirror.NetworkBehaviour), written from this project's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    /// <summary>
    /// Script on a networked object. Its state comes from the NetworkIdentity on the same object.
    /// The weaver members are declared so that hand-written weaver output compiles and works;
    /// SerializeSyncVars/DeserializeSyncVars are public here so that `public override` binds.
    /// </summary>
    [RequireComponent(typeof(NetworkIdentity))]
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        private NetworkIdentity identity;

        public NetworkIdentity netIdentity
        {
            get
            {
                if (identity is null)
                {
                    identity = GetComponent<NetworkIdentity>();
                }
                return identity;
            }
        }

        public bool isServer => !(netIdentity is null) && netIdentity.isServer;

        public bool isClient => !(netIdentity is null) && netIdentity.isClient;

        public bool isLocalPlayer => !(netIdentity is null) && netIdentity.isLocalPlayer;

        public uint netId => netIdentity is null ? 0u : netIdentity.netId;

        public NetworkConnectionToClient connectionToClient => netIdentity is null ? null : netIdentity.connectionToClient;

        /// <summary>One bit per SyncVar changed since the last sync; cleared each frame after LateUpdate.</summary>
        protected ulong syncVarDirtyBits { get; private set; }

        public virtual bool Weaved()
        {
            return false;
        }

        public virtual void OnStartServer()
        {
        }

        public virtual void OnStopServer()
        {
        }

        public virtual void OnStartClient()
        {
        }

        public virtual void OnStartLocalPlayer()
        {
        }

        public virtual void SerializeSyncVars(NetworkWriter writer, bool forceAll)
        {
        }

        public virtual void DeserializeSyncVars(NetworkReader reader, bool initialState)
        {
        }

        /// <summary>
        /// Sets the field and its dirty bit when the value differs, then calls the hook, if any,
        /// with the old and new values.
        /// </summary>
        public void GeneratedSyncVarSetter<T>(T value, ref T field, ulong dirtyBit, Action<T, T> OnChanged)
        {
            if (EqualityComparer<T>.Default.Equals(value, field))
            {
                return;
            }
            T oldValue = field;
            field = value;
            syncVarDirtyBits |= dirtyBit;
            OnChanged?.Invoke(oldValue, value);
        }

        /// <summary>Stores a received value and calls the hook, if any, when it changed.</summary>
        public void GeneratedSyncVarDeserialize<T>(ref T field, Action<T, T> OnChanged, T value)
        {
            T previous = field;
            field = value;
            if (OnChanged != null && !EqualityComparer<T>.Default.Equals(previous, value))
            {
                OnChanged(previous, value);
            }
        }

        internal void ClearSyncVarDirtyBits()
        {
            syncVarDirtyBits = 0;
        }
    }
}
