// Stand-in for the Unity engine (UnityEngine.dll): objects, game objects with components and
// child transforms, sprites, textures (PNG decoding handed on to StbImageSharp), resources,
// logging and time, with plain bodies. Not the engine: nothing is drawn or played.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // Every live object, for Resources.FindObjectsOfTypeAll.
        internal static readonly List<Object> All = new List<Object>();

        public string name { get; set; }

        public Object() { lock (All) All.Add(this); }

        internal Object ShallowCopy()
        {
            Object copy = (Object)MemberwiseClone();
            lock (All) All.Add(copy);
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)CloneObject(original, null);
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            // This overload ignores instantiateInWorldSpace. The copy always keeps its local
            // position under the new parent, as Unity does when that argument is false.
            return (T)CloneObject(original, parent);
        }

        private static Object CloneObject(Object original, Transform parent)
        {
            if (original == null) throw new ArgumentNullException(nameof(original));
            if (original is GameObject go) return go.CloneHierarchy(parent);
            return original.ShallowCopy();
        }

        /// <summary>
        /// The body is empty. In Unity this keeps the object alive when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // A destroyed object is no longer found by Resources.FindObjectsOfTypeAll.
        public static void Destroy(Object obj) { lock (All) All.Remove(obj); }

        public override string ToString() { return name; }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unity calls the new instance's Awake and OnEnable; this stub calls neither.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) { return (ScriptableObject)Activator.CreateInstance(type, true); }
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject?.transform; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        // Unity steps a coroutine on later frames; here the host steps the returned Coroutine.
        public Coroutine StartCoroutine(IEnumerator routine) { return new Coroutine(routine); }
    }

    public sealed class Coroutine
    {
        public readonly IEnumerator Routine;
        internal Coroutine(IEnumerator routine) { Routine = routine; }
    }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        public Transform parent
        {
            get { return parentTransform; }
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public Vector3 position
        {
            // The parent's offset is only added. Unlike Unity, the parent's rotation and scale are
            // not applied.
            get { return parentTransform == null ? localPosition : parentTransform.position + localPosition; }
            set { localPosition = parentTransform == null ? value : value - parentTransform.position; }
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 p = parentTransform == null ? new Vector3(1f, 1f, 1f) : parentTransform.lossyScale;
                return new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z);
            }
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        internal bool inScene = true;
        public bool activeSelf { get; private set; } = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public SceneManagement.Scene scene { get { return new SceneManagement.Scene(inScene); } }

        /// <summary>
        /// The flag is the only thing that changes here. Unity would also call OnEnable or
        /// OnDisable on the object's components.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        private void Attach(Component c)
        {
            c.gameObject = this;
            if (string.IsNullOrEmpty(c.name)) c.name = name;
            components.Add(c);
        }

        // Creates the component and calls its Awake, as Unity does.
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            Attach(c);
            for (Type t = typeof(T); t != null; t = t.BaseType)
            {
                MethodInfo awake = t.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (awake != null) { awake.Invoke(c, null); break; }
            }
            return c;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(transform, found, includeInactive);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }

        private static void Collect<T>(Transform t, List<T> found, bool includeInactive)
        {
            if (!includeInactive && !t.gameObject.activeSelf) return;
            found.AddRange(t.gameObject.components.OfType<T>());
            foreach (Transform child in t.children) Collect(child, found, includeInactive);
        }

        // Copies the object, its components and its children.
        internal GameObject CloneHierarchy(Transform parent)
        {
            GameObject copy = new GameObject(name) { activeSelf = activeSelf };
            // The original's Transform comes first, so the copy's does too.
            copy.components.Clear();
            foreach (Component c in components)
            {
                Component cc = (Component)c.ShallowCopy();
                if (cc is Transform ct)
                {
                    ct.parentTransform = null;
                    ct.children = new List<Transform>();
                }
                cc.gameObject = copy;
                copy.components.Add(cc);
            }
            foreach (Transform child in transform.children.ToList())
                child.gameObject.CloneHierarchy(copy.transform);
            copy.transform.parent = parent;
            return copy;
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public string sortingLayerName { get; set; } = "Default";
        public int sortingOrder { get; set; }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }

        public Bounds bounds
        {
            get
            {
                if (sprite == null) return new Bounds(transform.position, Vector3.zero);
                Vector3 size = sprite.bounds.size;
                Vector3 s = transform.lossyScale;
                return new Bounds(transform.position, new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)));
            }
        }
    }

    public class SpriteMask : Behaviour
    {
        public Sprite sprite { get; set; }
    }

    public class BoxCollider2D : Behaviour { }

    public class AudioClip : Object { }

    public enum SpriteMeshType { FullRect, Tight }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        // Held in pixels, as Unity reports it.
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public Bounds bounds
        {
            get
            {
                Vector2 size = rect.size / pixelsPerUnit;
                Vector2 center = (rect.size * 0.5f - pivot) / pixelsPerUnit;
                return new Bounds(new Vector3(center.x, center.y, 0f), new Vector3(size.x, size.y, 0f));
            }
        }

        // The pivot is given normalized to the rect.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
        {
            if (texture == null || pixelsPerUnit <= 0f) return null;
            return new Sprite { texture = texture, rect = rect, pivot = pivot * rect.size, pixelsPerUnit = pixelsPerUnit };
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public class Texture2D : Object
    {
        private Color32[] pixels;
        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public int mipmapCount { get; private set; }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Resize(width, height);
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(width, height), 2)) : 1;
        }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color32[w * h];
        }

        public Color32[] GetPixels32() { return (Color32[])pixels.Clone(); }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("Array size must match the texture size");
            Array.Copy(colors, pixels, colors.Length);
        }

        /// <summary>
        /// The body is empty. In Unity, Apply uploads the pixels to the GPU and can rebuild the
        /// mipmaps.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        // Decodes PNG (or JPG) bytes into the texture, resizing it; false when the bytes are no image.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch { return false; }
            if (img == null || img.Data == null) return false;
            tex.Resize(img.Width, img.Height);
            Color32[] px = new Color32[img.Width * img.Height];
            // Unity's rows run bottom-up; the decoder's run top-down.
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int s = ((img.Height - 1 - y) * img.Width + x) * 4;
                    px[y * img.Width + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            tex.SetPixels32(px);
            return true;
        }
    }

    public static class Resources
    {
        // Assets by path (without extension), as the game ships them under its Resources folders.
        private static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>(StringComparer.Ordinal);

        internal static void Add(string path, Object asset)
        {
            if (asset is GameObject go) go.inScene = false;
            Assets[path] = asset;
        }

        public static T Load<T>(string path) where T : Object
        {
            Object o;
            return path != null && Assets.TryGetValue(path, out o) ? o as T : null;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            lock (Object.All) return Object.All.OfType<T>().ToArray();
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        internal static void Raise(string condition, string stackTrace, LogType type) { logMessageReceived?.Invoke(condition, stackTrace, type); }
    }

    public static class Debug
    {
        public static void LogError(object message)
        {
            Console.WriteLine("Error: " + message);
            Application.Raise(message?.ToString(), Environment.StackTrace, LogType.Error);
        }
    }

    public static class Time
    {
        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        // The host advances the frame count as it runs frames.
        public static int frameCount { get; set; }
        public static float timeScale { get; set; } = 1f;
        /// <summary>
        /// This is real elapsed time and ignores timeScale. Unity's Time.time is the start time of
        /// the current frame and is scaled by timeScale.
        /// </summary>
        public static float time { get { return (float)Clock.Elapsed.TotalSeconds; } }
        public static float realtimeSinceStartup { get { return (float)Clock.Elapsed.TotalSeconds; } }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly bool valid;
        internal Scene(bool valid) { this.valid = valid; }
        public bool IsValid() { return valid; }
    }
}
