// The host's part, standing in for the game: a floor, the local player's avatar, the plug-in
// created as the mod loader creates it, and frames run while the owner walks and then stops.
using System;
using BepInEx.Bootstrap;
using CatCompanion;
using Photon.Pun;
using UnityEngine;

var floor = new GameObject("Floor").AddComponent<BoxCollider>();
floor.center = new Vector3(0f, -0.5f, 0f);
floor.size = new Vector3(100f, 1f, 100f);

var player = new GameObject("Player");
player.AddComponent<PlayerController>();
var avatar = player.AddComponent<PlayerAvatar>();
avatar.photonView = player.AddComponent<PhotonView>();

Chainloader.LoadPlugins(typeof(Plugin).Assembly);

const float Frame = 1f / 60f;
for (int frame = 1; frame <= 60 * 8; frame++)
{
    // The owner walks 2 m/s along +z for five seconds, then stands still.
    if (frame <= 60 * 5) player.transform.position += new Vector3(0f, 0f, 2f * Frame);
    Engine.RunFrame(Frame);
    if (frame % 30 == 1)
    {
        var cat = GameObject.FindObjectOfType<CatFollower>();
        Vector3 owner = player.transform.position, at = cat.transform.position;
        Console.WriteLine($"t={Time.time:F1}s owner {owner} cat {at} distance {Vector3.Distance(owner, at):F2} m");
    }
}
