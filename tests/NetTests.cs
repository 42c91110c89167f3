using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

public class NetTests
{
    const byte State = 181, Grab = 182, Release = 183;

    static int HeldBy => Scene.Field<int>("heldBy");

    /// <summary>The local player is actor 1; the cat belongs to actor 2, the master client, standing at the origin.</summary>
    static void RemoteCopy()
    {
        Scene.Start(actor: 1);
        Scene.Player.transform.position = new Vector3(0f, 0f, 3f);
        PhotonNetwork.MasterClient = new Player(2);
        Scene.Avatar(2);
        Engine.RunFrame();
    }

    static void Deliver(byte code, int sender, params object[] content) =>
        PhotonNetwork.NetworkingClient.Deliver(code, sender, content);

    [Fact]
    public void TheAuthoritySendsUpToFifteenSnapshotsASecond()
    {
        Scene.Start(actor: 1);
        Engine.Run(2f);
        var states = PhotonNetwork.Sent.Where(e => e.code == State).ToList();
        // Frames quantize the throttle: at 60 frames a second it sends every fourth or fifth.
        Assert.InRange(states.Count, 24, 30);
        Assert.Equal(new Vector3(0f, 0f, -1.5f), (Vector3)((object[])states[^1].content)[0]);
    }

    [Fact]
    public void ASnapshotFromTheAuthorityMovesARemoteCopy()
    {
        RemoteCopy();
        Deliver(State, 3, new Vector3(5f, 0f, 5f), 0f, 0f, 0f, false);
        // Behind the master client's avatar, not the local player's; a non-authority snapshot is ignored.
        Assert.Equal(new Vector3(0f, 0f, -1.5f), Scene.Cat.transform.position);
        Deliver(State, 2, new Vector3(1f, 0f, -2f), 90f, 0f, 0f, false);
        Assert.Equal(new Vector3(1f, 0f, -2f), Scene.Cat.transform.position);
        // A near snapshot is blended toward, not snapped to.
        Deliver(State, 2, new Vector3(2f, 0f, -2f), 90f, 0f, 0f, false);
        Engine.RunFrame();
        Assert.InRange(Scene.Cat.transform.position.x, 1.1f, 1.9f);
        Engine.Run(0.5f);
        Scene.Near(new Vector3(2f, 0f, -2f), Scene.Cat.transform.position);
        // A far one is snapped to.
        Deliver(State, 2, new Vector3(2f, 0f, -6f), 90f, 0f, 0f, false);
        Assert.Equal(new Vector3(2f, 0f, -6f), Scene.Cat.transform.position);
        Assert.DoesNotContain(PhotonNetwork.Sent, e => e.code == State);
        // After a second of silence the copy walks to its owner on its own.
        Engine.Run(0.9f);
        Scene.Near(new Vector3(2f, 0f, -6f), Scene.Cat.transform.position);
        Engine.Run(4f);
        Assert.InRange(Scene.Cat.transform.position.magnitude, 1.3f, 2f);
    }

    [Fact]
    public void ALocalGrabAndReleaseAreBroadcast()
    {
        Scene.Start(actor: 1);
        Engine.Run(0.5f);
        Scene.Look(Scene.CatCenter);
        Scene.Input.SetKey(InputKey.Grab, true);
        Engine.RunFrame();
        Assert.Equal(1, HeldBy);
        Assert.Contains(PhotonNetwork.Sent, e => e.code == Grab);
        Scene.Input.SetKey(InputKey.Grab, false);
        Engine.RunFrame();
        var release = (object[])PhotonNetwork.Sent.Last(e => e.code == Release).content;
        Assert.Equal(Scene.Cat.transform.position, (Vector3)release[0]);
    }

    [Fact]
    public void TheLowerActorWinsAGrabRace()
    {
        RemoteCopy();
        // While this machine holds it, only a lower actor takes it.
        PhotonNetwork.LocalPlayer = new Player(4);
        Deliver(Grab, 4);
        Deliver(Grab, 5);
        Assert.Equal(4, HeldBy);
        Deliver(Grab, 3);
        Assert.Equal(3, HeldBy);
        // A client that holds nothing keeps the lower actor too, whichever grab comes last.
        Deliver(Grab, 5);
        Assert.Equal(3, HeldBy);
    }

    [Fact]
    public void AReleaseFromTheHolderThrowsTheCat()
    {
        RemoteCopy();
        Deliver(Grab, 3);
        Deliver(Release, 4, new Vector3(0f, 1f, 0f), new Vector3(3f, 0f, 0f));
        Assert.Equal(3, HeldBy);
        Deliver(Release, 3, new Vector3(0f, 1f, 0f), new Vector3(3f, 0f, 0f));
        Assert.Equal(0, HeldBy);
        Engine.Run(0.3f);
        Vector3 p = Scene.Cat.transform.position;
        Assert.InRange(p.x, 0.7f, 1.0f);
        Assert.InRange(p.y, 0.4f, 0.8f);
    }

    [Fact]
    public void ASilentRemoteHolderIsDropped()
    {
        RemoteCopy();
        Deliver(Grab, 3);
        Engine.Run(1.9f);
        Assert.Equal(3, HeldBy);
        Engine.Run(0.2f);
        Assert.Equal(0, HeldBy);
    }
}
