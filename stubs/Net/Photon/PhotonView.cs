// Stand-in for Photon PUN 2's Photon.Pun.PhotonView (view ids, ownership, RPCs run on this machine); the networking library cannot be had here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        public enum ObservableSearch
        {
            Manual,
            AutoFindAll,
        }

        // [PunRPC] methods per component type and name.
        private static readonly Dictionary<(Type, string), MethodInfo[]> s_rpcMethods = new Dictionary<(Type, string), MethodInfo[]>();

        private int _viewId;

        public OwnershipOption OwnershipTransfer = OwnershipOption.Fixed;

        public ViewSynchronization Synchronization = ViewSynchronization.UnreliableOnChange;

        public ObservableSearch observableSearch = ObservableSearch.Manual;

        public List<Component> ObservedComponents;

        // Setting the id also sets the owner from it (actor = id / MAX_VIEW_IDS), as PUN does.
        public int ViewID
        {
            get => _viewId;
            set
            {
                PhotonNetwork.UnregisterView(this);
                _viewId = value;
                OwnerActorNr = value / PhotonNetwork.MAX_VIEW_IDS;
                PhotonNetwork.RegisterView(this);
            }
        }

        // 0 is the room (scene objects and room objects), whose controller is the master client.
        public int OwnerActorNr { get; private set; }

        public Player Owner => PhotonNetwork.CurrentRoom.GetPlayer(OwnerActorNr);

        public bool IsRoomView => OwnerActorNr == 0;

        /// <summary>
        /// A view whose owner has left the room keeps that owner here, so it is not the master's,
        /// unlike PUN, which hands control of such views to the master client.
        /// </summary>
        public bool IsMine => OwnerActorNr == 0 ? PhotonNetwork.IsMasterClient : OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;

        public object[] InstantiationData { get; set; }

        // A view that gets here without an id (added at run time, or a copy of a live one) gets a scene id, as a scene's views have.
        private void Awake()
        {
            if (_viewId == 0 || PhotonNetwork.FindLiveView(_viewId) is PhotonView other && other != this)
            {
                ViewID = PhotonNetwork.AllocateViewID(0);
                OwnerActorNr = 0;
            }
            else
            {
                PhotonNetwork.RegisterView(this);
            }
            if (observableSearch != ObservableSearch.Manual)
            {
                FindObservables();
            }
        }

        private void OnDestroy()
        {
            PhotonNetwork.UnregisterView(this);
        }

        public static PhotonView Find(int viewID) => PhotonNetwork.FindLiveView(viewID);

        public void TransferOwnership(Player newOwner)
        {
            OwnerActorNr = newOwner?.ActorNumber ?? 0;
        }

        // IPunObservable components of this object and its children that are not under another view.
        public void FindObservables(bool force = false)
        {
            if (!force && observableSearch == ObservableSearch.Manual)
            {
                return;
            }
            bool includeInactive = force || observableSearch == ObservableSearch.AutoFindAll;
            var found = new List<Component>();
            foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>(includeInactive))
            {
                if (behaviour is IPunObservable && NearestView(behaviour.transform) == this)
                {
                    found.Add(behaviour);
                }
            }
            ObservedComponents = found;
        }

        private static PhotonView NearestView(Transform transform)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                PhotonView view = t.GetComponent<PhotonView>();
                if (view != null)
                {
                    return view;
                }
            }
            return null;
        }

        // Others reach nobody (no other machine); every other target includes this client, the master.
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            // Buffered targets run here like their unbuffered ones, and nothing is kept for
            // players added later, unlike PUN, which replays buffered RPCs to players who join.
            bool here = target switch
            {
                RpcTarget.Others or RpcTarget.OthersBuffered => false,
                RpcTarget.MasterClient => PhotonNetwork.IsMasterClient,
                _ => true,
            };
            if (here)
            {
                ExecuteRpc(methodName, parameters ?? Array.Empty<object>(), PhotonNetwork.LocalPlayer);
            }
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            if (targetPlayer == null)
            {
                Debug.LogError($"PhotonView {ViewID}: RPC {methodName} sent to a null player");
                return;
            }
            if (targetPlayer.IsLocal)
            {
                ExecuteRpc(methodName, parameters ?? Array.Empty<object>(), PhotonNetwork.LocalPlayer);
            }
        }

        // Runs the method on every component of this GameObject that has it, with a PhotonMessageInfo if it asks for one.
        private void ExecuteRpc(string methodName, object[] parameters, Player sender)
        {
            if (this == null)
            {
                return;
            }
            var info = new PhotonMessageInfo(sender, PhotonNetwork.ServerTimestamp, this);
            bool found = false;
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
            {
                if (behaviour == null)
                {
                    continue;
                }
                foreach (MethodInfo method in RpcMethods(behaviour.GetType(), methodName))
                {
                    object[] args = MatchArguments(method, parameters, info);
                    if (args == null)
                    {
                        continue;
                    }
                    found = true;
                    try
                    {
                        // A [PunRPC] method that returns IEnumerator is only invoked here, so none
                        // of its body runs, unlike PUN, which starts it as a coroutine.
                        method.Invoke(behaviour, args);
                    }
                    catch (TargetInvocationException e) when (e.InnerException != null)
                    {
                        ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    }
                    break;
                }
            }
            if (!found)
            {
                string types = string.Join(", ", parameters.Select(p => p?.GetType().Name ?? "null"));
                Debug.LogError($"PhotonView with ID {ViewID} has no [PunRPC] method \"{methodName}\" that takes ({types}).");
            }
        }

        private static MethodInfo[] RpcMethods(Type type, string methodName)
        {
            if (!s_rpcMethods.TryGetValue((type, methodName), out MethodInfo[] methods))
            {
                var list = new List<MethodInfo>();
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    list.AddRange(t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                                   .Where(m => m.Name == methodName && m.IsDefined(typeof(PunRPC), true)));
                }
                s_rpcMethods[(type, methodName)] = methods = list.ToArray();
            }
            return methods;
        }

        private static object[] MatchArguments(MethodInfo method, object[] parameters, PhotonMessageInfo info)
        {
            ParameterInfo[] formal = method.GetParameters();
            bool wantsInfo = formal.Length > 0 && formal[^1].ParameterType == typeof(PhotonMessageInfo);
            int count = wantsInfo ? formal.Length - 1 : formal.Length;
            if (count != parameters.Length)
            {
                return null;
            }
            for (int i = 0; i < count; i++)
            {
                Type type = formal[i].ParameterType;
                bool fits = parameters[i] == null ? !type.IsValueType || Nullable.GetUnderlyingType(type) != null : type.IsInstanceOfType(parameters[i]);
                if (!fits)
                {
                    return null;
                }
            }
            if (!wantsInfo)
            {
                return parameters;
            }
            var args = new object[formal.Length];
            Array.Copy(parameters, args, count);
            args[count] = info;
            return args;
        }

        public override string ToString() => $"View {ViewID} on {(this != null ? gameObject.name : "null")} ({(IsRoomView ? "scene" : "player " + OwnerActorNr)})";
    }
}
