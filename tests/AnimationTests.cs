/*
 * Checks the sitting pose: one second after the scene starts the body bone is still within 3° of
 * rest, and five seconds later the body and back-left leg bones have turned.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class AnimationTests
{
    [Fact]
    public void ASittingCatsBodyBonesLeaveTheirRestPose()
    {
        Scene.Start();
        Engine.Run(1f);
        var parts = Scene.Cat.GetComponentsInChildren<Transform>();
        Transform body = parts.First(t => t.name == "body"), leg = parts.First(t => t.name == "leg_back_left");
        Assert.True(Quaternion.Angle(body.localRotation, Quaternion.identity) < 3f);
        Engine.Run(5f);
        // The body must tilt between 25° and 32°, and the leg must turn by more than 45°.
        Assert.InRange(Quaternion.Angle(body.localRotation, Quaternion.identity), 25f, 32f);
        Assert.True(Quaternion.Angle(leg.localRotation, Quaternion.identity) > 45f);
    }
}
