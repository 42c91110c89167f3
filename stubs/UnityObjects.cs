// Stand-in for Unity's object model (UnityEngine): Object with Unity's rule that a destroyed
// object equals null, GameObject, Component, Transform with a real parent chain, MonoBehaviour
// messages called as the engine calls them, and the engine loop (Engine.RunFrame) that runs a
// frame. Meshes, textures, materials and renderers keep what is set on them; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        bool destroyed;
        public string name { get; set; }

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();

        public static T FindObjectOfType<T>() where T : Object => Component.Live.OfType<T>().FirstOrDefault();

        /// <summary>Destroys at once; a GameObject takes its components and children with it.</summary>
        public static void Destroy(Object obj)
        {
            // Unlike this stub, Unity postpones the actual destruction until after the current
            // Update loop, and the object still compares unequal to null until then.
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var c in go.components.ToArray()) Destroy(c);
                go.transform.SetParent(null, false);
            }
            else if (obj is Component c)
            {
                // A Transform reaches this branch too and is removed like any component; Unity
                // refuses to destroy a Transform component.
                c.gameObject.components.Remove(c);
                Component.Live.Remove(c);
                if (c is MonoBehaviour mb) mb.Send("OnDestroy");
            }
            obj.destroyed = true;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public int layer;
        public Transform transform { get; }

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
        }

        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));

        /// <summary>Creates the component and, for a MonoBehaviour, calls its Awake at once.</summary>
        public Component AddComponent(Type type)
        {
            var c = Attach((Component)Activator.CreateInstance(type));
            // Only Awake is sent; Unity follows it with OnEnable, which this stub never calls.
            if (c is MonoBehaviour mb) mb.Send("Awake");
            return c;
        }

        Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            Component.Live.Add(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T GetComponentInParent<T>() =>
            GetComponent<T>() ?? (transform.parent != null ? transform.parent.gameObject.GetComponentInParent<T>() : default);

        /// <summary>
        /// includeInactive is ignored, as nothing in this stub has an active state.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            components.OfType<T>().Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>())).ToArray();
    }

    public class Component : Object
    {
        /// <summary>Every component alive in the scene, in the order it was added.</summary>
        internal static readonly List<Component> Live = new List<Component>();

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Vector3 position
        {
            get => parent != null ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent != null ? parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parent != null ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent != null ? Quaternion.Inverse(parent.rotation) * value : value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            parent?.children.Add(this);
            // World position and rotation are restored, but localScale is left as it was; Unity
            // also changes localScale to keep the world scale.
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
        }

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot)
        {
            position = pos;
            rotation = rot;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parent != null ? parent.TransformPoint(local) : local;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(localRotation) * ((parent != null ? parent.InverseTransformPoint(p) : p) - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    }

    /// <summary>Messages (Awake, Start, FixedUpdate, Update, OnDestroy) are found by name, private ones too.</summary>
    public class MonoBehaviour : Component
    {
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool started;

        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
                Messages[key] = method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            method?.Invoke(this, null);
        }
    }

    /// <summary>The engine loop, run by the host: one call is one frame.</summary>
    public static class Engine
    {
        static float fixedBacklog;

        /// <summary>
        /// Start for new behaviours, then fixed steps of Time.fixedDeltaTime (every FixedUpdate,
        /// then the physics step), then every Update.
        /// </summary>
        public static void RunFrame(float dt = 1f / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = dt;
            Time.time += dt;
            foreach (var mb in Behaviours().Where(b => !b.started))
            {
                mb.started = true;
                mb.Send("Start");
            }
            for (fixedBacklog += dt; fixedBacklog >= Time.fixedDeltaTime - 1e-6f; fixedBacklog -= Time.fixedDeltaTime)
            {
                foreach (var mb in Behaviours()) mb.Send("FixedUpdate");
                Physics.Step(Time.fixedDeltaTime);
            }
            foreach (var mb in Behaviours()) mb.Send("Update");
        }

        /// <summary>Runs frames for the given number of seconds of game time.</summary>
        public static void Run(float seconds, float dt = 1f / 60f)
        {
            for (float t = 0f; t < seconds; t += dt) RunFrame(dt);
        }

        // A snapshot, skipping behaviours destroyed while the frame runs.
        static IEnumerable<MonoBehaviour> Behaviours() =>
            Component.Live.OfType<MonoBehaviour>().ToArray().Where(b => b != null);

        /// <summary>Empties the scene and rewinds time, as loading a new scene from scratch.</summary>
        public static void Reset()
        {
            foreach (var c in Component.Live.ToArray()) Object.Destroy(c.gameObject);
            Time.time = 0f;
            Time.frameCount = 0;
            fixedBacklog = 0f;
        }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; private set; } = new Vector3[0];
        public Vector2[] uv { get; private set; } = new Vector2[0];
        public Bounds bounds { get; private set; }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        /// <summary>
        /// The channel is ignored, so every call overwrites uv, while in Unity channel 1 and up
        /// fill uv2 and the later sets.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) => uv = uvs.ToArray();
        /// <summary>
        /// Triangles and normals are dropped in this stub; Unity stores the indices, checking them
        /// against the vertex count, and computes normals from them.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh) { }
        public void RecalculateNormals() { }

        public void RecalculateBounds()
        {
            var b = new Bounds(vertices.Length > 0 ? vertices[0] : Vector3.zero, Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always a new shader named as asked; Unity's Shader.Find returns null when no shader has
        /// that name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width, height;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }

        /// <summary>Takes the image's size from a PNG's header; the pixels are not kept.</summary>
        public bool LoadImage(byte[] data)
        {
            // Only a PNG signature is accepted, so JPG data gives false here though Unity loads
            // JPG as well.
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public class Material : Object
    {
        public Color color = Color.white;
        public Texture mainTexture;
        public Vector2 mainTextureOffset;
        public Material(Shader shader) { name = shader.name; }
        /// <summary>
        /// Only name, color and mainTexture are copied; Unity's copy constructor takes every
        /// property, mainTextureOffset included.
        /// </summary>
        public Material(Material source) { name = source.name; color = source.color; mainTexture = source.mainTexture; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode;
        public bool receiveShadows = true;
    }

    public class MeshRenderer : Renderer { }

    public class AnimationCurve { }
    public class Gradient { }
    public enum LineTextureMode { Stretch, Tile }
    public enum LineAlignment { View, TransformZ }

    public class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[0];
        public bool useWorldSpace = true;
        public AnimationCurve widthCurve;
        public float widthMultiplier = 1f;
        public Gradient colorGradient;
        public LineTextureMode textureMode;
        public LineAlignment alignment;
        public int numCapVertices;

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, value);
        }

        public void SetPositions(Vector3[] points) => Array.Copy(points, positions, Math.Min(points.Length, positions.Length));
        public Vector3 GetPosition(int index) => positions[index];
    }

    public enum AnimatorControllerParameterType { Float = 1, Bool = 4 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    public class Animator : Component
    {
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        public readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetBool(string name, bool value) => values[name] = value;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
