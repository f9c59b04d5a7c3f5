// Stand-in for Photon PUN 2's small Photon.Pun types (RpcTarget, PunRPC, PhotonMessageInfo, PhotonStream, callbacks, MonoBehaviourPun); the networking library cannot be had here.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
        Others,
        MasterClient,
        AllBuffered,
        OthersBuffered,
    }

    public enum OwnershipOption
    {
        Fixed,
    }

    public enum ViewSynchronization
    {
        UnreliableOnChange,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public struct PhotonMessageInfo
    {
        private readonly int _timeInt;

        public PhotonMessageInfo(Player player, int timestamp, PhotonView view)
        {
            Sender = player;
            _timeInt = timestamp;
            photonView = view;
        }

        public readonly Player Sender;

        public readonly PhotonView photonView;

        public double SentServerTime => (uint)_timeInt / 1000d;

        public override string ToString() => $"[PhotonMessageInfo: Sender='{Sender}' Senttime={SentServerTime}]";
    }

    // What OnPhotonSerializeView writes and reads, in order.
    public class PhotonStream
    {
        private readonly Queue<object> _data;

        public PhotonStream(bool write, object[] incomingData)
        {
            IsWriting = write;
            _data = incomingData != null ? new Queue<object>(incomingData) : new Queue<object>();
        }

        public bool IsWriting { get; }

        /// <summary>
        /// Calling SendNext on a reading stream, or ReceiveNext on a writing one, throws here, and
        /// ReceiveNext past the last item throws too; PUN logs an error and skips such a call, with
        /// ReceiveNext giving null.
        /// </summary>
        public void SendNext(object obj)
        {
            if (!IsWriting)
            {
                throw new InvalidOperationException("PhotonStream is reading; SendNext is not allowed");
            }
            _data.Enqueue(obj);
        }

        public object ReceiveNext()
        {
            if (IsWriting)
            {
                throw new InvalidOperationException("PhotonStream is writing; ReceiveNext is not allowed");
            }
            return _data.Dequeue();
        }

        public object[] ToArray() => _data.ToArray();
    }

    /// <summary>
    /// This interface is empty here, while in PUN it declares OnPhotonSerializeView(PhotonStream,
    /// PhotonMessageInfo).
    /// </summary>
    public interface IPunObservable
    {
    }

    public interface IPunInstantiateMagicCallback
    {
        void OnPhotonInstantiate(PhotonMessageInfo info);
    }

    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);

        void Destroy(GameObject gameObject);
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        private PhotonView _pvCache;

        public PhotonView photonView
        {
            get
            {
                if (_pvCache == null || _pvCache.gameObject != gameObject)
                {
                    _pvCache = GetComponent<PhotonView>();
                }
                return _pvCache;
            }
        }
    }
}
