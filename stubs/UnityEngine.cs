// Stand-in for the engine (Unity): objects and the scene's hierarchy, transforms, components, Unity's
// null for destroyed objects, primitives with box colliders and renderer bounds, Physics.RaycastAll
// against the scene's box colliders, meshes, materials, textures with pixels, time, the screen, GUI
// calls (remembered so they can be read back) and Input read from what the host presses. Nothing is
// drawn: there is no renderer.
using System.Collections;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>
    /// Scene state lives in GameObject.Live and in each object's Destroyed flag. Destroying marks
    /// objects at once, while the == operator and the bool conversion read that flag. Finds,
    /// raycasts and Camera.main all walk Live.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum CursorLockMode { None, Locked, Confined }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class Object
    {
        private static int _ids;
        private readonly int _id = ++_ids;
        internal bool Destroyed;
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        static bool Alive(Object o) => o is not null && !o.Destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) && Alive(b) ? ReferenceEquals(a, b) : Alive(a) == Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object o) => o is Object x ? this == x : o is null && !Alive(this);
        public override int GetHashCode() => _id;
        public override string ToString() => name;

        /// <summary>
        /// The destroy takes effect at once, unlike Unity, where Destroy waits until the end of the
        /// current frame. DestroyImmediate here is the same call.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!Alive(o)) return;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c && c is not Transform) { c.gameObject.Components.Remove(c); c.Destroyed = true; }
            else if (o is not Component) o.Destroyed = true;
        }
        public static void DestroyImmediate(Object o) => Destroy(o);
        public static void DontDestroyOnLoad(Object o) { if (o is GameObject go) go.transform.root.gameObject.Kept = true; else if (o is Component c) c.transform.root.gameObject.Kept = true; }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject g)
            {
                var copy = g.CloneTree(null);
                copy.transform.SetPositionAndRotation(g.transform.position, g.transform.rotation);
                return copy as T;
            }
            if (original is Component c) return (T)(object)Instantiate(c.gameObject).Components.First(x => x.GetType() == c.GetType());
            // Any other object, such as a material or a mesh, throws here, unlike Unity, which can
            // copy any Object.
            throw new NotSupportedException("Only game objects and components are copied.");
        }
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // The copy keeps the original's name, unlike Unity, which appends "(Clone)" with or
            // without a parent.
            if (original is GameObject g) return g.CloneTree(parent) as T;
            throw new NotSupportedException("Only game objects are copied under a parent.");
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        /// <summary>
        /// Only components are searched, so asking for GameObject or any other non-component type
        /// gives an empty array, unlike Unity.
        /// </summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            GameObject.Live.Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        /// <summary>Every game object that is not destroyed, in the order they were made.</summary>
        internal static readonly List<GameObject> Live = new();
        internal readonly List<Component> Components = new();
        internal bool Kept;
        private bool _active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            Live.Add(this);
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => _active = value;
        public GameObject gameObject => this;

        private void Attach(Component c)
        {
            c.gameObject = this;
            if (c is Transform t)
            {
                var old = transform;
                Components.Remove(old);
                Components.Insert(0, t);
                transform = t;
                if (old is not null) t.TakeOver(old);
            }
            else Components.Add(c);
        }

        /// <summary>
        /// Only Awake runs here, unlike Unity, which also calls OnEnable at once and Start before
        /// the next update.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            Attach(c);
            c.Awake();
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                found.AddRange(g.Components.OfType<T>());
                foreach (var child in g.transform.Children.ToArray()) Walk(child.gameObject);
            }
            Walk(this);
            return found.ToArray();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            var size = type switch
            {
                PrimitiveType.Capsule or PrimitiveType.Cylinder => new Vector3(1, 2, 1),
                PrimitiveType.Plane => new Vector3(10, 0, 10),
                PrimitiveType.Quad => new Vector3(1, 1, 0),
                _ => Vector3.one,
            };
            g.AddComponent<MeshFilter>().sharedMesh = Mesh.Block(type.ToString(), size);
            g.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            // Every primitive gets a box collider sized to its block, unlike Unity, which gives a
            // sphere a SphereCollider, a capsule or cylinder a CapsuleCollider, and a plane or
            // quad a MeshCollider.
            g.AddComponent<BoxCollider>().size = size;
            return g;
        }

        internal void DestroyTree()
        {
            foreach (var child in transform.Children.ToArray()) child.gameObject.DestroyTree();
            transform.SetParent(null, false);
            foreach (var c in Components) c.Destroyed = true;
            Destroyed = true;
            Live.Remove(this);
        }

        internal GameObject CloneTree(Transform parent)
        {
            var copy = new GameObject(parent is null ? name + "(Clone)" : name) { layer = layer, hideFlags = hideFlags, _active = _active, tag = tag };
            copy.Attach(transform.CopyFor());
            copy.transform.localPosition = transform.localPosition; copy.transform.localRotation = transform.localRotation; copy.transform.localScale = transform.localScale;
            foreach (var c in Components) if (c is not Transform) copy.Attach(c.CopyFor());
            foreach (var child in transform.Children.ToArray()) child.gameObject.CloneTree(copy.transform);
            copy.transform.SetParent(parent, false);
            return copy;
        }

        /// <summary>A new scene: every object not kept with DontDestroyOnLoad goes.</summary>
        internal static void UnloadScene()
        {
            foreach (var g in Live.Where(g => g.transform.parent is null && !g.Kept).ToArray()) g.DestroyTree();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject?.name ?? ""; set { if (gameObject is not null) gameObject.name = value; } }
        public string tag => gameObject.tag;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        /// <summary>Called once when the component is added, as the engine's Awake.</summary>
        protected internal virtual void Awake() { }
        /// <summary>A copy for a copied game object; parts that must not be shared are copied by the type itself.</summary>
        protected internal virtual Component CopyFor() => (Component)MemberwiseClone();
    }

    public class Behaviour : Component { public bool enabled { get; set; } = true; }
    public class MonoBehaviour : Behaviour { }
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Transform : Component, IEnumerable
    {
        internal List<Transform> Children = new();
        private Transform _parent;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        internal void TakeOver(Transform old)
        {
            localPosition = old.localPosition; localRotation = old.localRotation; localScale = old.localScale;
            _parent = old._parent;
            if (_parent is not null) _parent.Children[_parent.Children.IndexOf(old)] = this;
            foreach (var c in old.Children) { c._parent = this; Children.Add(c); }
            old.Children.Clear();
        }

        protected internal override Component CopyFor()
        {
            var t = (Transform)MemberwiseClone();
            t.Children = new();
            t._parent = null;
            return t;
        }

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent is null ? this : _parent.root;
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale; var rot = rotation;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (!worldPositionStays) return;
            position = pos; rotation = rot;
            var ps = p is null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
        }

        static float Div(float a, float b) => MathF.Abs(b) < 1e-9f ? 0f : a / b;

        public Vector3 position
        {
            get => _parent is null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent is null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 lossyScale => _parent is null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void LookAt(Vector3 point) => rotation = Quaternion.LookRotation(point - position, Vector3.up);

        public Vector3 TransformPoint(Vector3 p)
        {
            var v = localRotation * Vector3.Scale(localScale, p) + localPosition;
            return _parent is null ? v : _parent.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 w)
        {
            var v = _parent is null ? w : _parent.InverseTransformPoint(w);
            v = Quaternion.Inverse(localRotation) * (v - localPosition);
            return new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public bool IsChildOf(Transform t) => t is not null && (ReferenceEquals(this, t) || (_parent is not null && _parent.IsChildOf(t)));

        /// <summary>A child by name, or by a path of names such as "Mask/Image".</summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.name == part);
                if (t is null) return null;
            }
            return t;
        }
    }

    /// <summary>
    /// mesh returns the shared mesh itself, unlike Unity, whose getter makes a copy owned by this
    /// filter and returns that.
    /// </summary>
    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }

    public class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => _materials.FirstOrDefault(); set => _materials = new[] { value }; }
        /// <summary>
        /// material returns the shared material, unlike Unity, which gives this renderer its own
        /// copy when it is first read.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Il2CppReferenceArray<Material> sharedMaterials { get => new(_materials); set => _materials = ((Material[])value).ToArray(); }

        /// <summary>The world box around the mesh's own bounds.</summary>
        public Bounds bounds
        {
            get
            {
                var local = GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? new Bounds(Vector3.zero, Vector3.one);
                return Box.World(transform, local.center, local.size);
            }
        }
    }
    public class MeshRenderer : Renderer { }

    internal static class Box
    {
        internal static Bounds World(Transform t, Vector3 center, Vector3 size)
        {
            Bounds b = default; bool first = true;
            for (int i = 0; i < 8; i++)
            {
                var corner = center + new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f).Scaled(size);
                var w = t.TransformPoint(corner);
                if (first) { b = new Bounds(w, Vector3.zero); first = false; } else b.Encapsulate(w);
            }
            return b;
        }
        static Vector3 Scaled(this Vector3 a, Vector3 b) => Vector3.Scale(a, b);
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider?.transform;
    }

    public static class Physics
    {
        /// <summary>Every box collider of an active object that the ray meets within the distance.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!box.enabled || (box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)) continue;
                // The default mask of -1 includes every layer, unlike Unity's default, which
                // leaves out the Ignore Raycast layer.
                if ((layerMask & (1 << box.gameObject.layer)) == 0) continue;
                var t = box.transform;
                var o = t.InverseTransformPoint(origin) - box.center;
                var d = t.InverseTransformPoint(origin + dir) - box.center - o;
                var half = box.size * 0.5f;
                float near = float.NegativeInfinity, far = float.PositiveInfinity; int axis = -1; float sign = 0;
                bool miss = false;
                for (int a = 0; a < 3 && !miss; a++)
                {
                    if (MathF.Abs(d[a]) < 1e-9f) { if (o[a] < -half[a] || o[a] > half[a]) miss = true; continue; }
                    float t1 = (-half[a] - o[a]) / d[a], t2 = (half[a] - o[a]) / d[a];
                    float s = -1;
                    if (t1 > t2) { (t1, t2) = (t2, t1); s = 1; }
                    if (t1 > near) { near = t1; axis = a; sign = s; }
                    far = MathF.Min(far, t2);
                }
                if (miss || near > far || near < 0 || near > maxDistance || axis < 0) continue;
                var n = Vector3.zero; n[axis] = sign;
                hits.Add(new RaycastHit { collider = box, point = origin + dir * near, normal = (t.rotation * n).normalized, distance = near });
            }
            return hits.ToArray();
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        /// <summary>
        /// Any camera on an active object counts, unlike Unity, which returns the first enabled
        /// camera tagged MainCamera.
        /// </summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault();
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();
        private readonly List<int[]> _triangles = new() { Array.Empty<int>() };
        public Rendering.IndexFormat indexFormat { get; set; }
        public Il2CppStructArray<Vector3> vertices { get => _vertices; set => _vertices = value; }
        public Il2CppStructArray<Vector3> normals { get; set; }
        public Il2CppStructArray<Vector2> uv { get; set; }
        public Bounds bounds { get; set; }
        public int subMeshCount
        {
            get => _triangles.Count;
            set { while (_triangles.Count < value) _triangles.Add(Array.Empty<int>()); while (_triangles.Count > value) _triangles.RemoveAt(_triangles.Count - 1); }
        }
        /// <summary>
        /// Bounds stay as they were, unlike Unity, which recalculates them by default when
        /// triangles are set; only RecalculateBounds updates them here.
        /// </summary>
        public void SetTriangles(Il2CppStructArray<int> triangles, int submesh) => _triangles[submesh] = triangles;
        /// <summary>
        /// Returns the stored array, so writing into it changes the mesh, unlike Unity, which
        /// returns a copy.
        /// </summary>
        public int[] GetTriangles(int submesh) => _triangles[submesh];
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
        internal static Mesh Block(string name, Vector3 size) => new Mesh { name = name, bounds = new Bounds(Vector3.zero, size) };
    }

    public sealed class Shader : Object
    {
        private static readonly string[] Known = { "Universal Render Pipeline/Lit", "Universal Render Pipeline/Simple Lit", "Standard" };
        internal bool Urp;
        public static Shader Find(string name) => Known.Contains(name) ? new Shader { name = name, Urp = name.StartsWith("Universal") } : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new();
        private readonly Dictionary<string, float> _floats = new();
        private readonly HashSet<string> _keywords = new();
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => _colors["_Color"] = value; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        /// <summary>
        /// Only these names answer true, so the Standard shader here has only _Color, though
        /// Unity's Standard shader also has properties such as _Metallic and _EmissionColor.
        /// </summary>
        public bool HasProperty(string property) => property == "_Color" || (shader?.Urp == true && property is "_BaseColor" or "_Metallic" or "_Smoothness" or "_EmissionColor");
        public void SetColor(string property, Color c) => _colors[property] = c;
        public Color GetColor(string property) => _colors.TryGetValue(property, out var c) ? c : Color.white;
        public void SetFloat(string property, float f) => _floats[property] = f;
        public float GetFloat(string property) => _floats.TryGetValue(property, out var f) ? f : 0f;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color[] _pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Resize(width, height);
        internal void Resize(int w, int h) { width = w; height = h; _pixels = new Color[w * h]; }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = c; }
        /// <summary>
        /// Coordinates outside the texture are always clamped to the edge, unlike Unity, where the
        /// texture's wrap mode decides, and that mode is Repeat by default.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public Color32[] GetPixels32() => _pixels.Select(p => (Color32)p).ToArray();
        public void Apply() { }
    }

    public static class ImageConversion
    {
        /// <summary>Reads a PNG or JPEG into the texture, bottom row first as the engine keeps it.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            try
            {
                var img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                tex.Resize(img.Width, img.Height);
                for (int y = 0; y < img.Height; y++)
                    for (int x = 0; x < img.Width; x++)
                    {
                        int i = ((img.Height - 1 - y) * img.Width + x) * 4;
                        tex.SetPixel(x, y, new Color32(img.Data[i], img.Data[i + 1], img.Data[i + 2], img.Data[i + 3]));
                    }
                return true;
            }
            catch { return false; }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot };
    }

    public sealed class Font : Object { }

    public static class Resources
    {
        /// <summary>
        /// Only components of live objects are found, unlike Unity, which also returns assets and
        /// hidden objects such as materials and textures.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);
        /// <summary>
        /// Any path gives a new empty object named after it, unlike Unity, which looks the path up
        /// among its built-in assets.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class LayerMask
    {
        /// <summary>
        /// Only these four names are known, so Unity's other built-in layers, such as Water or
        /// Ignore Raycast, give -1 here.
        /// </summary>
        private static readonly Dictionary<string, int> Layers = new() { ["Default"] = 0, ["UI"] = 5, ["Player"] = 8, ["IconGeneration"] = 29 };
        public static int NameToLayer(string name) => Layers.TryGetValue(name, out var l) ? l : -1;
    }

    public sealed class Event { public static Event current { get; internal set; } }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Only these four settings are copied, so the background and the rest stay at their
        /// defaults, unlike Unity, which copies the whole style.
        /// </summary>
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontSize = other.fontSize; wordWrap = other.wordWrap; normal.textColor = other.normal.textColor; }
        public GUIStyleState normal { get; } = new();
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
    }

    public sealed class GUISkin { public GUIStyle label { get; } = new(); }

    public static class GUI
    {
        /// <summary>The text of every label drawn since the frame began, for whoever looks at the screen.</summary>
        public static readonly List<string> Drawn = new();
        public static GUISkin skin { get; } = new();
        public static void Label(Rect position, string text) => Label(position, text, skin.label);
        public static void Label(Rect position, string text, GUIStyle style) { if (!string.IsNullOrEmpty(text)) Drawn.Add(text); }
    }

    /// <summary>The keyboard and mouse as the legacy input manager reads them; the host presses and releases.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> HeldKeys = new(), DownKeys = new(), UpKeys = new();
        public static Vector2 mouseScrollDelta { get; private set; }
        /// <summary>Set for a build with the Input System only: reading a key here then throws.</summary>
        public static bool Disabled;

        public static bool GetKey(KeyCode k) => Read(HeldKeys, k);
        public static bool GetKeyDown(KeyCode k) => Read(DownKeys, k);
        public static bool GetKeyUp(KeyCode k) => Read(UpKeys, k);
        static bool Read(HashSet<KeyCode> keys, KeyCode k) => Disabled ? throw new InvalidOperationException("The legacy input manager is switched off.") : keys.Contains(k);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        public static void Press(KeyCode k) { if (HeldKeys.Add(k)) DownKeys.Add(k); }
        public static void Release(KeyCode k) { if (HeldKeys.Remove(k)) UpKeys.Add(k); }
        public static void Scroll(float y) => mouseScrollDelta = new Vector2(0, y);
        /// <summary>The end of a frame: what went down or up, and the wheel, are past.</summary>
        public static void EndFrame() { DownKeys.Clear(); UpKeys.Clear(); mouseScrollDelta = Vector2.zero; }
        public static void ReleaseAll() { foreach (var k in HeldKeys.ToArray()) Release(k); }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
        Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}
