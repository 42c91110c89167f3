/*
 * Reads a Blockbench JSON model and builds a Unity GameObject tree from it, with one mesh per cube
 * and every group and cube transform registered in a BoneRig. Load picks the texture size and an
 * embedded texture, indexes elements and groups by uuid, and then walks the outliner. In that walk
 * BuildChildren creates group nodes and BuildCube builds textured face quads. Each node is placed
 * relative to its parent's pivot origin, and positions and rotations are mirrored on Z to change
 * handedness. The rig is finished only after the whole tree exists, so its name lookups can see
 * every node.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace CatCompanion
{
    internal static class BbModelLoader
    {
        /// <summary>
        /// Converts model pixels to Unity units, so a 16-pixel cube becomes 0.32 units wide.
        /// </summary>
        public const float UnitSize = 0.02f;

        /// <summary>
        /// Builds a GameObject tree from a Blockbench (.bbmodel) file. The convention here is that
        /// whatever group node a cube belongs to is the same node that animations rotate/translate.
        /// </summary>
        public static GameObject Load(string path, Func<Color, Material> makeMaterial, out BoneRig rig)
        {
            var model = JObject.Parse(File.ReadAllText(path));

            var res = model["resolution"];
            // Falls back to 16x16 when "resolution" is absent; the first texture's uv size can
            // still override this below.
            float texW = (float?)res?["width"] ?? 16f;
            float texH = (float?)res?["height"] ?? 16f;
            // A single material is shared by every cube; it is requested with a white tint.
            var material = makeMaterial(Color.white);

            var textures = (JArray)model["textures"];
            if (textures != null && textures.Count > 0)
            {
                // Only the first texture is read, and its uv_width/uv_height win over "resolution"
                // because face UVs are divided by these values.
                var tex0 = textures[0];
                texW = (float?)tex0["uv_width"] ?? texW;
                texH = (float?)tex0["uv_height"] ?? texH;

                // Embedded textures ship as "data:image/png;base64,..." source strings
                string source = (string)tex0["source"];
                if (!string.IsNullOrEmpty(source) && source.Contains(","))
                {
                    // The 2x2 size is only a starting size, since LoadImage replaces it with the
                    // decoded image's size; point filtering and clamping keep texel edges sharp
                    // and stop wrap-around bleeding.
                    var tex = new Texture2D(2, 2) { name = (string)tex0["name"] ?? "texture" };
                    tex.LoadImage(Convert.FromBase64String(source.Substring(source.IndexOf(',') + 1)));
                    tex.filterMode = FilterMode.Point;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    material.mainTexture = tex;
                }
            }

            var elements = new Dictionary<string, JObject>();
            // The scan covers every element, including ones BuildCube later skips as hidden or
            // non-exported, so those still affect the ground offset.
            float minY = float.MaxValue;
            foreach (JToken el in (JArray)model["elements"])
            {
                var obj = (JObject)el;
                // If two elements share a uuid, the later one replaces the earlier one.
                elements[(string)obj["uuid"]] = obj;
                minY = Mathf.Min(minY, Vec(obj["from"]).y, Vec(obj["to"]).y);
            }

            var groups = new Dictionary<string, JObject>();
            // "groups" is optional and is only consulted for outliner entries that carry no "name"
            // of their own.
            if (model["groups"] is JArray groupList)
                foreach (JToken g in groupList)
                {
                    var obj = (JObject)g;
                    groups[(string)obj["uuid"]] = obj;
                }

            var ctx = new Context { Elements = elements, Groups = groups, Material = material, TexW = texW, TexH = texH, Rig = new BoneRig() };

            // The scale and ground offset go on a "Model" child so that the returned root keeps an
            // identity transform.
            var root = new GameObject((string)model["name"] ?? "bbmodel");
            var modelNode = new GameObject("Model").transform;
            modelNode.SetParent(root.transform, false);
            // Model units are pixels, so scale down and then drop the lowest point onto the ground
            modelNode.localScale = Vector3.one * UnitSize;
            // For example, with minY = -2 pixels the Model node sits at y = 0.04, lifting the
            // lowest point to the root's height.
            modelNode.localPosition = new Vector3(0f, -minY * UnitSize, 0f);

            // Top-level outliner entries are measured from the zero origin.
            BuildChildren(ctx, (JArray)model["outliner"], modelNode, Vector3.zero);

            rig = ctx.Rig;
            // Finish must run after all Add calls, because it scans the collected names for tail
            // and eye bones.
            rig.Finish();
            return root;
        }

        /// <summary>
        /// Holds the lookups and shared values passed unchanged through the recursive build.
        /// </summary>
        private class Context
        {
            public Dictionary<string, JObject> Elements;
            public Dictionary<string, JObject> Groups;
            public Material Material;
            public float TexW, TexH;
            public BoneRig Rig;
        }

        // Minecraft/Blockbench face corners as [x,y,z] selectors for each face's 4 vertices, ordered
        // so each face is (bottom-left, bottom-right, top-left, top-right) when viewed from outside.
        private static readonly Dictionary<string, int[][]> FaceCorners = new Dictionary<string, int[][]>
        {
            ["east"] = new int[][] { new[] { 1, 1, 1 }, new[] { 1, 1, 0 }, new[] { 1, 0, 1 }, new[] { 1, 0, 0 } },
            ["west"] = new int[][] { new[] { 0, 1, 0 }, new[] { 0, 1, 1 }, new[] { 0, 0, 0 }, new[] { 0, 0, 1 } },
            ["up"] = new int[][] { new[] { 0, 1, 0 }, new[] { 1, 1, 0 }, new[] { 0, 1, 1 }, new[] { 1, 1, 1 } },
            ["down"] = new int[][] { new[] { 0, 0, 1 }, new[] { 1, 0, 1 }, new[] { 0, 0, 0 }, new[] { 1, 0, 0 } },
            ["south"] = new int[][] { new[] { 0, 1, 1 }, new[] { 1, 1, 1 }, new[] { 0, 0, 1 }, new[] { 1, 0, 1 } },
            ["north"] = new int[][] { new[] { 1, 1, 0 }, new[] { 0, 1, 0 }, new[] { 1, 0, 0 }, new[] { 0, 0, 0 } },
        };

        /// <summary>
        /// String children are cube uuids, and unknown uuids are skipped; object children are
        /// groups, and a hidden group drops its whole subtree.
        /// </summary>
        private static void BuildChildren(Context ctx, JArray children, Transform parent, Vector3 parentOrigin)
        {
            if (children == null) return;
            foreach (JToken child in children)
            {
                if (child.Type == JTokenType.String)
                {
                    if (ctx.Elements.TryGetValue((string)child, out JObject el))
                        BuildCube(ctx, el, parent, parentOrigin);
                    continue;
                }
                var group = (JObject)child;
                JObject meta = group["name"] != null ? group : ctx.Groups[(string)group["uuid"]];
                if (meta["visibility"] != null && !(bool)meta["visibility"]) continue;

                Vector3 origin = Vec(meta["origin"]);
                var node = new GameObject((string)meta["name"]).transform;
                node.SetParent(parent, false);
                // For example, a group origin of (0,8,4) under a parent origin of (0,8,0) gives
                // (0,0,-4) after the Z mirror.
                node.localPosition = ToUnity(origin - parentOrigin);
                node.localRotation = ToUnityRotation(Vec(meta["rotation"]));
                // Bones are keyed by name, so a later node whose name is already registered is not
                // animated.
                ctx.Rig.Add(node);

                // Children are measured from this group's origin, which matches the position given
                // to this node.
                BuildChildren(ctx, (JArray)group["children"], node, origin);
            }
        }

        /// <summary>
        /// Each cube gets its own transform at its "origin", and its vertices are relative to that
        /// point, so "rotation" turns the cube about its pivot.
        /// </summary>
        private static void BuildCube(Context ctx, JObject e, Transform parent, Vector3 parentOrigin)
        {
            if (((string)e["type"] ?? "cube") != "cube") return;
            if (e["export"] != null && !(bool)e["export"]) return;
            if (e["visibility"] != null && !(bool)e["visibility"]) return;

            Vector3 origin = Vec(e["origin"]);
            float inflate = (float?)e["inflate"] ?? 0f;
            // Example: from (0,0,0), to (4,4,4), inflate 0.5 and origin (2,2,2) give local corners
            // (-2.5,-2.5,-2.5) and (2.5,2.5,2.5).
            Vector3 from = Vec(e["from"]) - Vector3.one * inflate - origin;
            Vector3 to = Vec(e["to"]) + Vector3.one * inflate - origin;

            var go = new GameObject((string)e["name"] ?? "cube");
            var node = go.transform;
            node.SetParent(parent, false);
            node.localPosition = ToUnity(origin - parentOrigin);
            node.localRotation = ToUnityRotation(Vec(e["rotation"]));
            // Cubes are registered as bones as well, so animations can target a cube by its name.
            ctx.Rig.Add(node);

            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            var faces = (JObject)e["faces"];

            foreach (var kv in FaceCorners)
            {
                JToken fj = faces?[kv.Key];
                // A face that is missing, or whose texture is null, adds no geometry.
                if (fj == null || fj["texture"] == null || fj["texture"].Type == JTokenType.Null) continue;

                // Minecraft UVs are in texel units with V down the image; Unity wants normalised with V up
                float[] u = fj["uv"].ToObject<float[]>();
                // Example: uv [0,0,4,4] on a 16x16 texture gives u0 = 0, v0 = 1, u1 = 0.25, v1 =
                // 0.75.
                float u0 = u[0] / ctx.TexW, v0 = 1f - u[1] / ctx.TexH, u1 = u[2] / ctx.TexW, v1 = 1f - u[3] / ctx.TexH;
                var cornerUVs = new[] { new Vector2(u0, v0), new Vector2(u1, v0), new Vector2(u0, v1), new Vector2(u1, v1) };
                // Rotate the whole UV block by the face's rotation
                int steps = ((int?)fj["rotation"] ?? 0) / 90;

                // Every face adds its own four vertices, so RecalculateNormals gives flat faces
                // with no smoothing across cube edges.
                int baseIndex = verts.Count;
                for (int i = 0; i < 4; i++)
                {
                    int[] s = kv.Value[i];
                    // Each selector picks from or to on each axis, and the corner is then mirrored
                    // into Unity space.
                    verts.Add(ToUnity(new Vector3(s[0] == 0 ? from.x : to.x, s[1] == 0 ? from.y : to.y, s[2] == 0 ? from.z : to.z)));
                    uvs.Add(cornerUVs[RotateCorner(i, steps)]);
                }
                // Splits the quad into two triangles that share the diagonal between corners 1 and
                // 2.
                tris.AddRange(new[] { baseIndex, baseIndex + 1, baseIndex + 2, baseIndex + 2, baseIndex + 1, baseIndex + 3 });
            }

            var mesh = new Mesh { name = go.name };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = ctx.Material;
        }

        // Position of a corner after the face has been rotated `steps` * 90deg clockwise as seen from outside
        private static int RotateCorner(int corner, int steps)
        {
            // Corner order is (0,0),(1,0),(0,1),(1,1)
            int col = corner & 1, row = corner >> 1;
            // The double modulo normalises negative steps, so -1 becomes 3; each pass maps
            // (col,row) to (1-row,col), cycling the corners 0→1→3→2→0.
            for (int i = 0; i < ((steps % 4) + 4) % 4; i++)
            {
                int c = 1 - row, r = col;
                col = c; row = r;
            }
            return col | (row << 1);
        }

        private static Vector3 Vec(JToken token)
        {
            // A missing or non-array token reads as zero, which is how absent origins and
            // rotations become no offset.
            if (token == null || token.Type != JTokenType.Array) return Vector3.zero;
            var a = token.ToObject<float[]>();
            return new Vector3(a[0], a[1], a[2]);
        }

        // Blockbench is right-handed Y-up, Unity is left-handed Y-up. Mirroring along Z
        // converts between the two.
        private static Vector3 ToUnity(Vector3 v) => new Vector3(v.x, v.y, -v.z);

        // Blockbench stores Euler angles in degrees, applied in Z*Y*X order: R = Rz * Ry * Rx.
        private static Quaternion ToUnityRotation(Vector3 euler)
        {
            // Zero angles skip the matrix work.
            if (euler == Vector3.zero) return Quaternion.identity;
            Matrix4x4 blockbench = Rot(2, euler.z) * Rot(1, euler.y) * Rot(0, euler.x);
            Matrix4x4 mirror = Matrix4x4.Scale(new Vector3(1f, 1f, -1f));
            // Conjugating by the Z mirror expresses the right-handed rotation in Unity's basis;
            // the result is still a proper rotation, and LookRotation rebuilds it from its forward
            // (column 2) and up (column 1) axes.
            Matrix4x4 unity = mirror * blockbench * mirror;
            return Quaternion.LookRotation(unity.GetColumn(2), unity.GetColumn(1));
        }

        /// <summary>
        /// Fills the 2x2 block of the two axes after `axis` in cyclic order, which yields the
        /// standard right-handed rotation for X, Y and Z alike.
        /// </summary>
        private static Matrix4x4 Rot(int axis, float degrees)
        {
            float r = degrees * Mathf.Deg2Rad, c = Mathf.Cos(r), s = Mathf.Sin(r);
            Matrix4x4 m = Matrix4x4.identity;
            int a1 = (axis + 1) % 3, a2 = (axis + 2) % 3;
            m[a1, a1] = c; m[a1, a2] = -s;
            m[a2, a1] = s; m[a2, a2] = c;
            return m;
        }
    }
}
