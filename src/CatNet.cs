/*
 * Keeps the single cat in step between machines over Photon custom events. Local changes go out to
 * the other players as state, grab and release events, and incoming ones are decoded and handed to
 * Plugin.Cat. Join must run before anything can be received, and events arriving while Plugin.Cat
 * is null are dropped.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace CatCompanion
{
    /// <summary>
    /// Keeps the one cat in step between the players' machines over Photon events. The calls
    /// carry no cat, because there is only one per game.
    /// </summary>
    internal static class CatNet
    {
        /// <summary>
        /// OnEvent switches on these codes, so sender and receiver must agree on them; any other
        /// code is ignored.
        /// </summary>
        const byte StateEvent = 181;
        const byte GrabEvent = 182;
        const byte ReleaseEvent = 183;

        public static bool InMultiplayer => PhotonNetwork.InRoom;

        /// <summary>Registers for incoming events; called once, when the plug-in wakes.</summary>
        public static void Join() => PhotonNetwork.NetworkingClient.EventReceived += OnEvent;

        /// <summary>
        /// OnEvent casts data[0] to data[4] in this same order, so a change here must change the
        /// receiving casts too.
        /// </summary>
        public static void SendState(Vector3 pos, float yaw, float speed, float sit, bool airborne) =>
            Raise(StateEvent, new object[] { pos, yaw, speed, sit, airborne }, SendOptions.SendUnreliable);

        public static void SendGrab() => Raise(GrabEvent, null, SendOptions.SendReliable);

        public static void SendRelease(Vector3 pos, Vector3 velocity) =>
            Raise(ReleaseEvent, new object[] { pos, velocity }, SendOptions.SendReliable);

        /// <summary>
        /// Receivers is Others, so the sending machine never gets its own event back.
        /// </summary>
        static void Raise(byte code, object[] content, SendOptions options) =>
            PhotonNetwork.RaiseEvent(code, content, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, options);

        static void OnEvent(EventData ev)
        {
            var cat = Plugin.Cat;
            if (cat == null) return;
            var data = ev.CustomData as object[];
            switch (ev.Code)
            {
                case StateEvent:
                    // The sender's actor number is passed on so the cat can decide whose snapshot
                    // or grab to accept.
                    cat.ReceiveState(ev.Sender, (Vector3)data[0], (float)data[1], (float)data[2], (float)data[3], (bool)data[4]);
                    break;
                case GrabEvent:
                    cat.ReceiveGrab(ev.Sender);
                    break;
                case ReleaseEvent:
                    cat.ReceiveRelease(ev.Sender, (Vector3)data[0], (Vector3)data[1]);
                    break;
            }
        }
    }
}
