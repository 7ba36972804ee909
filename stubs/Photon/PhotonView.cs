// Stand-in for the networking library's networked-object identity (Photon.Pun.PhotonView): a view
// id registry, ownership by actor number, and RPCs run on the behaviours of the view's GameObject.
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    /// <summary>
    /// A networked object. The host gives it a ViewID (the same on every client for the same
    /// object) and an owner; OwnerActorNr 0 is a scene object owned by the master client.
    /// </summary>
    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        private int _viewId;

        public int ViewID
        {
            get { return _viewId; }
            set
            {
                if (_viewId != 0 && Views.TryGetValue(_viewId, out PhotonView old) && ReferenceEquals(old, this))
                {
                    Views.Remove(_viewId);
                }
                _viewId = value;
                if (value != 0)
                {
                    Views[value] = this;
                }
            }
        }

        public int OwnerActorNr { get; set; }

        public Player Owner
        {
            get { return OwnerActorNr == 0 ? PhotonNetwork.MasterClient : PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr); }
        }

        public Player Controller => Owner;

        public bool IsMine
        {
            get
            {
                if (!PhotonNetwork.InRoom)
                {
                    return true;
                }
                return OwnerActorNr == 0 ? PhotonNetwork.IsMasterClient : OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;
            }
        }

        /// <summary>
        /// Only sets the owner on this client, unlike PUN, whose TransferOwnership overloads also
        /// send the change to the other clients.
        /// </summary>
        public void TransferOwnership(int newOwnerId)
        {
            OwnerActorNr = newOwnerId;
        }

        public void TransferOwnership(Player newOwner)
        {
            OwnerActorNr = newOwner != null ? newOwner.ActorNumber : 0;
        }

        /// <summary>The live view with this id, or null.</summary>
        public static PhotonView Find(int viewID)
        {
            return Views.TryGetValue(viewID, out PhotonView v) && v != null ? v : null;
        }

        internal static IEnumerable<PhotonView> All => Views.Values;

        /// <summary>Calls the method on this object's behaviours for the targets: locally at once, remotely through the relay.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            bool all = target == RpcTarget.All || target == RpcTarget.AllBuffered || target == RpcTarget.AllViaServer || target == RpcTarget.AllBufferedViaServer;
            ReceiverGroup group = target == RpcTarget.MasterClient ? ReceiverGroup.MasterClient : all ? ReceiverGroup.All : ReceiverGroup.Others;
            Send(methodName, group, null, parameters);
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            Send(methodName, ReceiverGroup.Others, new[] { targetPlayer != null ? targetPlayer.ActorNumber : -1 }, parameters);
        }

        private void Send(string methodName, ReceiverGroup group, int[] targets, object[] parameters)
        {
            parameters = parameters ?? new object[0];
            byte[] args = Wire.Encode(parameters);
            if (PhotonHost.Online)
            {
                PhotonHost.Send(PhotonHost.KindRpc, group, targets, PhotonHost.RpcBody(ViewID, methodName, args));
            }
            if (PhotonNetwork.Includes(group, targets, PhotonNetwork.LocalPlayer.ActorNumber))
            {
                InvokeRpc(methodName, (object[])Wire.Decode(args), PhotonNetwork.LocalPlayer);
            }
        }

        /// <summary>Runs every method of that name whose parameters fit, on each behaviour of this GameObject.</summary>
        internal void InvokeRpc(string methodName, object[] args, Player sender)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            int found = 0;
            foreach (MonoBehaviour mb in GetComponents<MonoBehaviour>())
            {
                foreach (MethodInfo m in mb.GetType().GetMethods(flags))
                {
                    // Unlike PUN, which calls only methods marked [PunRPC] and starts an
                    // IEnumerator RPC as a coroutine, this stub invokes through reflection every
                    // method of this name whose parameters fit. An IEnumerator method is only
                    // created here and never run.
                    if (m.Name != methodName)
                    {
                        continue;
                    }
                    ParameterInfo[] ps = m.GetParameters();
                    object[] call = args;
                    if (ps.Length == args.Length + 1 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo))
                    {
                        call = new object[ps.Length];
                        args.CopyTo(call, 0);
                        call[args.Length] = new PhotonMessageInfo(sender, this);
                    }
                    else if (ps.Length != args.Length)
                    {
                        continue;
                    }
                    found++;
                    MonoBehaviour target = mb;
                    PhotonNetwork.Guard(() => m.Invoke(target, call));
                }
            }
            if (found == 0)
            {
                Debug.LogWarning("[net] RPC " + methodName + " not found on view " + ViewID);
            }
        }

        private void OnDestroy()
        {
            if (_viewId != 0 && Views.TryGetValue(_viewId, out PhotonView v) && ReferenceEquals(v, this))
            {
                Views.Remove(_viewId);
            }
        }
    }
}
