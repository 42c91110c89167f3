/*
 * Loads cat.bbmodel from this assembly's folder with a colour-to-Standard-material factory,
 * parents the result under parent keeping its local pose, and returns it with the loader's bone
 * rig.
 */
using System.IO;
using UnityEngine;

namespace CatCompanion
{
    /// <summary>The cat's model, built from the bbmodel that ships beside the plug-in.</summary>
    internal static class CatModel
    {
        const string FileName = "cat.bbmodel";

        public static GameObject Create(Transform parent, out ICatRig rig)
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(CatModel).Assembly.Location), FileName);
            var root = BbModelLoader.Load(path, c => new Material(Shader.Find("Standard")) { color = c }, out BoneRig bones);
            root.transform.SetParent(parent, false);
            rig = bones;
            return root;
        }
    }
}
