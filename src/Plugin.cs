using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Pun;

namespace CatCompanion
{
    /// <summary>
    /// The mod's entry point, created by the mod loader. It binds the settings, joins the network
    /// and keeps the one cat spawned for its owner.
    /// </summary>
    [BepInPlugin(Guid, "Cat Companion", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "catcompanion";

        internal static ManualLogSource Log;
        internal static ConfigEntry<string> CatName;
        internal static ConfigEntry<float> ModelScale, ModelYawOffset, ModelHeightOffset;
        internal static ConfigEntry<float> TeleportDistance, FollowDistance, SitDelay, WalkSpeed, RunSpeed, StepHeight;
        /// <summary>The one cat in the game, or null until its owner's avatar exists.</summary>
        internal static CatFollower Cat;

        void Awake()
        {
            Log = Logger;
            CatName = Config.Bind("Cat", "Name", "Cat", "Shown when the cat is aimed at.");
            ModelScale = Config.Bind("Model", "Scale", 1f, "Scale of the model.");
            ModelYawOffset = Config.Bind("Model", "YawOffset", 0f, "Turns the model about its up axis, in degrees.");
            ModelHeightOffset = Config.Bind("Model", "HeightOffset", 0f, "Raises the model, in metres.");
            TeleportDistance = Config.Bind("Follow", "TeleportDistance", 20f, "Past this distance the cat is put behind its owner.");
            FollowDistance = Config.Bind("Follow", "FollowDistance", 1.5f, "The distance the cat keeps from its owner.");
            SitDelay = Config.Bind("Follow", "SitDelay", 4f, "Seconds idle before the cat sits.");
            WalkSpeed = Config.Bind("Follow", "WalkSpeed", 1.5f, "Walking speed in m/s.");
            RunSpeed = Config.Bind("Follow", "RunSpeed", 4.5f, "Running speed in m/s.");
            StepHeight = Config.Bind("Follow", "StepHeight", 0.3f, "Highest ledge the cat steps up without a hop, in metres.");
            CatNet.Join();
        }

        void Update()
        {
            // A cat whose owner is gone destroys itself, so after a level change a new one is
            // spawned for the new avatar.
            if (Cat != null) return;
            var owner = FindOwner();
            if (owner == null) return;
            Cat = CatFollower.Spawn(owner);
            Log.LogInfo($"{CatName.Value} spawned behind its owner.");
        }

        /// <summary>
        /// Offline the owner is the local avatar; in a room every machine takes the master client's
        /// avatar.
        /// </summary>
        static PlayerAvatar FindOwner()
        {
            if (!CatNet.InMultiplayer) return PlayerAvatar.instance;
            if (GameDirector.instance == null) return null;
            foreach (var p in GameDirector.instance.PlayerList)
                if (p != null && p.photonView != null && p.photonView.OwnerActorNr == PhotonNetwork.MasterClient.ActorNumber)
                    return p;
            return null;
        }
    }
}
