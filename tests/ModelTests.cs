/*
 * Tests the cat model. One test builds the bundled rig and checks its bones, meshes and tail
 * chain. The others write small JSON models to temp files and load them with BbModelLoader,
 * checking that hidden or non-exported cubes and groups are left out, that inflate grows the cube,
 * and that a face rotation turns its UVs.
 */
using System.IO;
using System.Linq;
using CatCompanion;
using UnityEngine;
using Xunit;

public class ModelTests
{
    static readonly string[] Bones =
    {
        "body", "neck", "head", "ear_left", "ear_right", "eye_left", "eye_right",
        "leg_front_left", "leg_front_right", "leg_back_left", "leg_back_right",
    };

    [Fact]
    public void TheBundledModelGivesEveryBoneAMeshAndANestedTail()
    {
        Scene.Start();
        var root = CatModel.Create(new GameObject("Parent").transform, out var rig);
        Assert.IsType<BoneRig>(rig);
        var parts = root.GetComponentsInChildren<Transform>();
        // Eleven named bones, plus tail0 to tail6.
        foreach (var name in Bones.Concat(Enumerable.Range(0, 7).Select(i => "tail" + i)))
        {
            var bone = parts.First(t => t.name == name);
            Assert.Equal(24, bone.GetComponentInChildren<MeshFilter>().sharedMesh.vertices.Length);
            // Each tail link after the first must be parented to the one before. For "tail3", '3'
            // − '1' is 2, so its parent must be "tail2".
            if (name != "tail0" && name.StartsWith("tail")) Assert.Equal("tail" + (name[4] - '1'), bone.parent.name);
        }
    }

    static GameObject Load(string elements, string outliner)
    {
        Scene.Start();
        string path = Path.GetTempFileName();
        File.WriteAllText(path, $"{{\"elements\":[{elements}],\"outliner\":[{outliner}]}}");
        // The material factory ignores its argument and builds a Standard material; the second
        // output is discarded.
        return BbModelLoader.Load(path, c => new Material(Shader.Find("Standard")), out _);
    }

    /// <summary>
    /// Face is left without its closing brace so callers can add keys such as "rotation" inside the
    /// face object before closing it.
    /// </summary>
    const string Face = "{\"uv\":[0,0,16,16],\"texture\":0";

    [Fact]
    public void HiddenPartsAreLeftOutAndInflateGrowsEverySide()
    {
        string Cube(string id, string extra) =>
            $"{{\"uuid\":\"{id}\",\"name\":\"{id}\",\"from\":[0,0,0],\"to\":[4,4,4]{extra},\"faces\":{{\"up\":{Face}}},\"down\":{Face}}}}}}}";
        var root = Load(
            string.Join(",", Cube("a", ",\"inflate\":0.5"), Cube("b", ",\"visibility\":false"), Cube("c", ",\"export\":false"), Cube("d", "")),
            "\"a\",\"b\",\"c\",{\"name\":\"hidden\",\"visibility\":false,\"children\":[\"d\"]}");
        var meshes = root.GetComponentsInChildren<MeshFilter>();
        Assert.Equal("a", meshes.Single().name);
        // Inflate 0.5 pushes each side of the 4-wide cube out by 0.5, giving 5 on every axis.
        Assert.Equal(Vector3.one * 5f, meshes[0].sharedMesh.bounds.size);
    }

    [Fact]
    public void AFacesRotationTurnsItsUvs()
    {
        var root = Load($"{{\"uuid\":\"a\",\"from\":[0,0,0],\"to\":[1,1,1],\"faces\":{{\"east\":{Face},\"rotation\":90}}}}}}", "\"a\"");
        // Corner 0 takes the UV of corner 1, (u1, v0).
        Assert.Equal(new Vector2(1f, 1f), root.GetComponentInChildren<MeshFilter>().sharedMesh.uv[0]);
    }
}
