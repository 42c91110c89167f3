/*
 * Tests grabbing the cat by driving grab-key input and the eye's aim, then checking state read
 * from the cat's fields and physics body. Covered: carrying along the line of sight, release
 * velocity, toggle mode, walls blocking the aim, the holder dying or being disabled, and the beam
 * drawn while held. Grab is the shared setup: it starts a scene, aims at the cat, presses the key
 * and asserts the grab took.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

public class GrabTests
{
    /// <summary>
    /// The grab point is the centre of the cat's local bounds, moved into world space.
    /// </summary>
    static Vector3 GrabPoint => Scene.Cat.transform.TransformPoint(Scene.Field<Bounds>("localBounds").center);
    static Vector3 Velocity => Scene.Cat.GetComponent<Rigidbody>().linearVelocity;
    /// <summary>
    /// Any nonzero heldBy value counts as held.
    /// </summary>
    static bool Held => Scene.Field<int>("heldBy") != 0;

    static void Key(bool down)
    {
        // The key state is set first and then one frame runs, so callers can assert on the result
        // right away.
        Scene.Input.SetKey(InputKey.Grab, down);
        Engine.RunFrame();
    }

    /// <summary>Aims at the cat behind the player and presses grab.</summary>
    static void Grab(bool toggle = false)
    {
        Scene.Start();
        Scene.Input.toggleGrab = toggle;
        Engine.Run(0.5f);
        Scene.Look(Scene.CatCenter);
        Key(true);
        Assert.True(Held);
    }

    /// <summary>How far the grab point is off the line of sight.</summary>
    static float OffSight => Vector3.Cross(GrabPoint - Scene.Eye.position, Scene.Eye.forward).magnitude;

    [Fact]
    public void ACatAimedAtIsGrabbedCarriedAndThrown()
    {
        Scene.Start();
        Engine.Run(0.5f);
        Scene.Look(Scene.CatCenter);
        Engine.RunFrame();
        Assert.Equal("Cat", ItemInfoUI.instance.shownText);
        Assert.Equal(Aim.State.Grabbable, Aim.instance.state);

        Key(true);
        Engine.Run(1f);
        Assert.Equal(Aim.State.Grab, Aim.instance.state);
        Assert.True(OffSight < 0.05f);
        // The player walks backward at 2 m/s, carrying the cat along the line of sight.
        for (int frame = 0; frame < 60; frame++)
        {
            Scene.Player.transform.position += new Vector3(0f, 0f, -2f / 60f);
            Engine.RunFrame();
        }
        Assert.True(OffSight < 0.1f);
        Key(false);
        Assert.False(Held);
        // Right after release the cat keeps the carry velocity of 2 m/s toward −z, within 0.2.
        Scene.Near(new Vector3(0f, 0f, -2f), Velocity, 0.2f);
        Engine.Run(3f);
        Assert.InRange(Scene.Cat.transform.position.y, -0.02f, 0.02f);
        Assert.InRange(Vector3.Distance(Scene.Cat.transform.position, Scene.Player.transform.position), 1.3f, 2f);
    }

    [Fact]
    public void AFastSwingIsThrownAtNineMetresASecond()
    {
        Grab();
        for (int frame = 0; frame < 6; frame++)
        {
            // Six turns of 30° make a half turn in a tenth of a second. The assert below wants 9
            // m/s within 0.01, so a swing this fast must come out at exactly that speed.
            Scene.Eye.rotation = Quaternion.Euler(0f, 30f, 0f) * Scene.Eye.rotation;
            Engine.RunFrame();
        }
        Key(false);
        Assert.InRange(Velocity.magnitude, 8.99f, 9.01f);
    }

    [Fact]
    public void InToggleModeOnlyASecondPressReleases()
    {
        Grab(toggle: true);
        // In toggle mode, letting go of the key and pressing again must keep the hold. Only the
        // second release and press cycle drops the cat.
        Key(false);
        Key(true);
        Engine.Run(0.5f);
        Assert.True(Held);
        Key(false);
        Key(true);
        Assert.False(Held);
    }

    [Fact]
    public void AWallBetweenTheEyeAndTheCatBlocksTheGrab()
    {
        Scene.Start();
        Engine.Run(0.5f);
        Scene.Look(Scene.CatCenter);
        // The 0.1 m-thick wall sits halfway between the eye and the cat's centre. The grab must
        // fail and no item text may be shown.
        Scene.Block(Vector3.Lerp(Scene.Eye.position, Scene.CatCenter, 0.5f), new Vector3(2f, 2f, 0.1f));
        Key(true);
        Assert.False(Held);
        Assert.Null(ItemInfoUI.instance.shownText);
    }

    [Theory]
    [InlineData("deadSet")]
    [InlineData("isDisabled")]
    public void ADeadOrDisabledHolderDropsIt(string field)
    {
        Grab();
        // FieldRefAccess gives a writable reference to the named bool on the player avatar, so the
        // test sets it to true without any setter.
        AccessTools.FieldRefAccess<PlayerAvatar, bool>(field)(Scene.Player) = true;
        Engine.RunFrame();
        Assert.False(Held);
    }

    [Fact]
    public void AHeldCatsBeamRunsFromTheGrabPointToTheCat()
    {
        Grab();
        Engine.Run(0.5f);
        var beam = Scene.Cat.GetComponentInChildren<LineRenderer>();
        Assert.True(beam.enabled);
        // The beam's first point must match the eye and its last point the grab point, each within
        // 1 mm.
        Scene.Near(Scene.Eye.position, beam.GetPosition(0), 0.001f);
        Scene.Near(GrabPoint, beam.GetPosition(beam.positionCount - 1), 0.001f);
        Key(false);
        Assert.False(beam.enabled);
    }
}
