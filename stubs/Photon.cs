// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): a local player,
// a room flag and a master client set by the host; RaiseEvent keeps what it sends, and the host
// delivers incoming events to whatever registered for them. Nothing crosses a network.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber;
        public Player(int actorNumber) { ActorNumber = actorNumber; }
    }

    public enum ReceiverGroup { Others }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        /// <summary>Hands an event from another player to every registered receiver.</summary>
        public void Deliver(byte code, int sender, object content) =>
            EventReceived?.Invoke(new EventData { Code = code, Sender = sender, CustomData = content });
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static Player LocalPlayer = new Player(1);
        public static Player MasterClient = LocalPlayer;
        public static bool InRoom;
        public static LoadBalancingClient NetworkingClient = new LoadBalancingClient();
        public static readonly List<(byte code, object content, RaiseEventOptions options)> Sent =
            new List<(byte, object, RaiseEventOptions)>();

        public static bool RaiseEvent(byte code, object content, RaiseEventOptions options, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            Sent.Add((code, content, options));
            return true;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int OwnerActorNr;
        public bool IsMine => !PhotonNetwork.InRoom || OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;
    }
}
