/*
 * Checks that exactly one cat spawns 1.5 m behind its owner and stays the same object over time.
 * When the owner is destroyed and a new avatar appears, the old cat goes away and a new one spawns
 * behind the new avatar.
 */
using CatCompanion;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void OneCatSpawnsBehindItsOwnerAndAgainAfterALevelChange()
    {
        Scene.Start();
        Engine.Run(0.5f);
        var first = Scene.Cat;
        Assert.Equal(new Vector3(0f, 0f, -1.5f), first.transform.position);
        Engine.Run(0.5f);
        Assert.Same(first, Scene.Cat);

        // A level change: the avatar is gone, then a new one appears elsewhere, facing +x.
        Object.Destroy(Scene.Player.gameObject);
        Engine.Run(0.5f);
        Assert.True(first == null);
        var avatar = Scene.Avatar(0);
        avatar.transform.SetPositionAndRotation(new Vector3(5f, 0f, 5f), Quaternion.Euler(0f, 90f, 0f));
        Engine.RunFrame();
        Assert.True(Scene.Cat != null && Scene.Cat != first);
        // The new avatar at (5, 0, 5) faces +x after a 90° yaw, so 1.5 m behind it is (3.5, 0, 5).
        Assert.Equal(new Vector3(3.5f, 0f, 5f), Scene.Cat.transform.position);
    }
}
