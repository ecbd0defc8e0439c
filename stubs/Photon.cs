/*
 * Stand-in for Photon PUN, the game's networking: RPC attributes and targets, a PhotonView whose
 * RPC to All runs the named [PunRPC] method on its own object at once, and the master-client
 * flag, which the host sets.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute
    {
    }

    public struct PhotonMessageInfo
    {
    }

    public enum RpcTarget { All }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            foreach (var component in gameObject.components)
            {
                var method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method is null || !method.IsDefined(typeof(PunRPC), false))
                    continue;
                var arguments = method.GetParameters().Length > parameters.Length
                    ? parameters.Append(new PhotonMessageInfo()).ToArray()
                    : parameters;
                method.Invoke(component, arguments);
            }
        }
    }

    public static class PhotonNetwork
    {
        public static bool IsMasterClient { get; set; }
    }
}
