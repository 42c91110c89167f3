using BepInEx.Bootstrap;
using CatCompanion;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

// The tests share one engine, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The host's part for the tests: a floor, the local player, and the plug-in created as the mod loader creates it.</summary>
static class Scene
{
    public static PlayerAvatar Player;
    public static Transform Eye;
    public static PhysGrabber Grabber;
    public static InputManager Input;
    public static CatFollower Cat => Plugin.Cat;

    /// <summary>
    /// A floor and the local player at the origin, facing +z. Offline with actor 0, else in a room
    /// as that actor and its master client.
    /// </summary>
    public static void Start(int actor = 0)
    {
        Engine.Reset();
        PhotonNetwork.InRoom = actor != 0;
        PhotonNetwork.LocalPlayer = PhotonNetwork.MasterClient = new Player(actor);
        PhotonNetwork.NetworkingClient = new LoadBalancingClient();
        PhotonNetwork.Sent.Clear();
        Block(new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f));
        new GameObject("Director").AddComponent<GameDirector>();
        var ui = new GameObject("UI");
        ui.AddComponent<Aim>();
        ui.AddComponent<ItemInfoUI>();
        Input = ui.AddComponent<InputManager>();

        var go = new GameObject("Player");
        go.layer = LayerMask.NameToLayer("Player");
        go.AddComponent<PlayerController>();
        Player = Avatar(actor, go);
        var eye = new GameObject("Camera");
        eye.transform.SetParent(go.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        Player.localCamera = eye.AddComponent<PlayerLocalCamera>();
        Eye = eye.transform;
        Grabber = Player.physGrabber = go.AddComponent<PhysGrabber>();
        var beam = Grabber.physGrabBeamComponent = eye.AddComponent<PhysGrabBeam>();
        beam.PhysGrabPointOrigin = eye.transform;
        beam.lineRenderer = eye.AddComponent<LineRenderer>();
        Chainloader.LoadPlugins(typeof(Plugin).Assembly);
    }

    /// <summary>An avatar of the given actor, listed by the game director.</summary>
    public static PlayerAvatar Avatar(int actor, GameObject go = null)
    {
        go ??= new GameObject("Avatar " + actor);
        var avatar = go.AddComponent<PlayerAvatar>();
        avatar.photonView = go.AddComponent<PhotonView>();
        avatar.photonView.OwnerActorNr = actor;
        GameDirector.instance.PlayerList.Add(avatar);
        return avatar;
    }

    public static BoxCollider Block(Vector3 center, Vector3 size)
    {
        var box = new GameObject("Block").AddComponent<BoxCollider>();
        box.transform.position = center;
        box.size = size;
        return box;
    }

    /// <summary>Points the player's eye at a point.</summary>
    public static void Look(Vector3 at) => Eye.rotation = Quaternion.LookRotation(at - Eye.position);

    /// <summary>The middle of the cat's body.</summary>
    public static Vector3 CatCenter => Cat.transform.TransformPoint(Cat.GetComponent<BoxCollider>().center);

    public static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.02f) =>
        Assert.True(Vector3.Distance(expected, actual) <= tolerance, $"Expected {expected}, was {actual}");

    public static T Field<T>(string name) => AccessTools.FieldRefAccess<CatFollower, T>(name)(Cat);
}
