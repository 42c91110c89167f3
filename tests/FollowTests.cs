/*
 * Tests how the cat follows its owner in a simulated scene stepped frame by frame. It trails at
 * walking pace and settles behind the owner. It waits before sitting, is put behind an owner who
 * gets too far away, and climbs ledges. It steers round walls and rides moving rigidbodies. Every
 * test calls Scene.Start first, so each one begins from a fresh scene.
 */
using UnityEngine;
using Xunit;

public class FollowTests
{
    static Vector3 Cat => Scene.Cat.transform.position;
    static Vector3 Owner => Scene.Player.transform.position;

    /// <summary>Walks the owner to a point at 2 m/s, a frame at a time, then lets the cat settle.</summary>
    static void Walk(Vector3 to, float settle = 3f)
    {
        // The loop ends by exact equality, which works only because MoveTowards lands exactly on
        // the target once the remaining distance is under one step.
        while (Owner != to)
        {
            // 2/60 m per frame gives the 2 m/s in the summary at 60 frames a second.
            Scene.Player.transform.position = Vector3.MoveTowards(Owner, to, 2f / 60f);
            Engine.RunFrame();
        }
        Engine.Run(settle);
    }

    [Theory]
    [InlineData(0f)]
    [InlineData(0.2f)]   // across a cart at rest: a floor with a rigidbody
    public void TheCatTrailsItsWalkingOwnerOnTheFloorAndHoldsItsDistance(float cart)
    {
        Scene.Start();
        if (cart > 0f)
        {
            // Centring the block at half its height puts its top at y = cart. The kinematic body
            // lets it stand still while still counting as a rigidbody floor.
            Scene.Block(new Vector3(0f, cart / 2f, 0f), new Vector3(4f, cart, 20f))
                .gameObject.AddComponent<Rigidbody>().isKinematic = true;
            Scene.Player.transform.position = new Vector3(0f, cart, 0f);
        }
        Engine.RunFrame();
        // A settle of zero checks the gap while the owner has only just stopped.
        Walk(new Vector3(0f, cart, 8f), 0f);
        // It keeps up at walking speed; a cart under it must not hold it back.
        Assert.InRange(Vector3.Distance(Cat, Owner), 2.3f, 2.8f);
        Engine.Run(3f);
        Assert.InRange(Cat.y, cart - 0.02f, cart + 0.02f);
        // With the owner at z = 8, this puts the cat 1.4 to 1.8 m behind along the walking line.
        Assert.InRange(Cat.z, 6.2f, 6.6f);
        Assert.InRange(Mathf.Abs(Cat.x), 0f, 0.05f);
    }

    [Fact]
    public void ItSitsOnlyAfterTheSitDelayIdle()
    {
        Scene.Start();
        Engine.Run(3.5f);
        // At 3.5 s of idling the sit value must still be exactly zero, and by 5 s it must be past
        // 0.5.
        Assert.Equal(0f, Scene.Field<float>("sit"));
        Engine.Run(1.5f);
        Assert.True(Scene.Field<float>("sit") > 0.5f);
    }

    [Fact]
    public void PastTheTeleportDistanceItIsPutBehindItsOwner()
    {
        Scene.Start();
        Engine.RunFrame();
        Scene.Player.transform.position = new Vector3(30f, 0f, 0f);
        Engine.Run(0.1f);
        // The owner jumps 30 m in one frame. Within 0.1 s the cat must stand 1.5 m behind, on −z,
        // the same offset as the spawn.
        Scene.Near(new Vector3(30f, 0f, -1.5f), Cat);
    }

    [Theory]
    [InlineData(0.25f)]  // stepped up, under StepHeight
    [InlineData(0.6f)]   // hopped
    public void ItClimbsALedgeAcrossItsWay(float height)
    {
        Scene.Start();
        // The ledge spans z 5 to 15 with its top at y = height, so the owner ends at z = 8
        // standing on it.
        Scene.Block(new Vector3(0f, height / 2f, 10f), new Vector3(4f, height, 10f));
        Engine.RunFrame();
        Walk(new Vector3(0f, height, 8f));
        Assert.InRange(Cat.y, height - 0.03f, height + 0.03f);
        Assert.InRange(Cat.z, 6f, 6.8f);
    }

    [Fact]
    public void ItSteersAroundAWall()
    {
        Scene.Start();
        // The wall stands at z = 2, runs from x = −1 to 1 and is 0.2 m thick. The assert below
        // uses a 0.1 m margin, so grazing a corner is allowed.
        Scene.Block(new Vector3(0f, 1f, 2f), new Vector3(2f, 2f, 0.2f));
        Engine.RunFrame();
        Scene.Player.transform.position = new Vector3(0f, 0f, 5f);
        for (int frame = 0; frame < 300; frame++)
        {
            var last = Cat;
            Engine.RunFrame();
            // Neither through the wall (only its corner is grazed, as nothing pushes the body
            // out) nor teleported past it.
            Assert.False(Cat.z > 1.9f && Cat.z < 2.1f && Mathf.Abs(Cat.x) < 0.9f);
            // Any jump of 0.2 m or more in one frame would count as a teleport.
            Assert.True(Vector3.Distance(last, Cat) < 0.2f);
        }
        Assert.InRange(Vector3.Distance(Cat, Owner), 1.3f, 2f);
    }

    [Fact]
    public void AMovingPlatformCarriesIt()
    {
        Scene.Start();
        var platform = Scene.Block(new Vector3(0f, 0.1f, 0f), new Vector3(6f, 0.2f, 6f));
        var body = platform.gameObject.AddComponent<Rigidbody>();
        body.useGravity = false;
        // The platform moves at 1 m/s along +x, the same speed the owner is moved per frame below,
        // so both keep pace.
        body.linearVelocity = new Vector3(1f, 0f, 0f);
        Scene.Player.transform.position = new Vector3(0f, 0.2f, 0f);
        Engine.Run(1f);
        for (int frame = 0; frame < 120; frame++)
        {
            Scene.Player.transform.position += new Vector3(1f / 60f, 0f, 0f);
            Engine.RunFrame();
        }
        Assert.InRange(Cat.y, 0.18f, 0.22f);
        // After the ride, the cat must still be within 0.1 m of the platform centre along x.
        Assert.InRange(Cat.x - platform.transform.position.x, -0.1f, 0.1f);
    }
}
