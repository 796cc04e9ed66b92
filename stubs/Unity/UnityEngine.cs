/*
 * Stand-in for the Unity engine (UnityEngine): not Unity, only the types and members the plug-in
 * uses, plain enough to run its code outside the game. Objects live in one registry (so
 * Resources.FindObjectsOfTypeAll finds them) and read as null once destroyed, as in Unity. A
 * GameObject holds its components and a Transform tree; Host.Frame is the host's frame step: it
 * runs Update on every active, enabled MonoBehaviour, renders the enabled cameras and moves
 * Time.unscaledTime on. Nothing is drawn: a camera's render only notes which renderers it saw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> All = new List<Object>();
        private bool _destroyed;
        public string name { get; set; } = "";

        public Object() { All.Add(this); }

        /// <summary>
        /// Destroys at once, so the object reads as null straight after the call, whereas Unity's
        /// Destroy waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o == null) return;
            // Given a Transform, this destroys its whole GameObject, whereas Unity refuses to
            // destroy a Transform component.
            if (o is Component c) { o = c is Transform ? c.gameObject : c; }
            if (o is GameObject go)
            {
                go.transform.SetParent(null, false);
                foreach (var child in go.transform.Children.ToArray()) Destroy(child.gameObject);
                foreach (var comp in go.Components.ToArray()) comp.Gone();
            }
            o.Gone();
        }

        private void Gone()
        {
            _destroyed = true;
            All.Remove(this);
            if (this is Component c && !ReferenceEquals(c.gameObject, null)) c.gameObject.Components.Remove(c);
        }

        private static bool Dead(Object o) { return ReferenceEquals(o, null) || o._destroyed; }
        public static bool operator ==(Object a, Object b) { return Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && Dead(this); }
        public override int GetHashCode() { return base.GetHashCode(); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;
        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)Attach(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type t in components)
                if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only flips the flag: unlike Unity, no OnEnable or OnDisable is called.
        /// </summary>
        public void SetActive(bool on) { _active = on; }

        private Component Attach(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            c.name = name;
            Components.Add(c);
            return c;
        }

        public Component AddComponent(Type type)
        {
            Component c = Attach(type);
            // Awake runs here even when the GameObject is inactive, whereas Unity waits until it
            // becomes active; OnEnable and Start are never called.
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
            return c;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public T GetComponent<T>() { return Components.OfType<T>().FirstOrDefault(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Walk(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Walk<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeSelf) return;
            found.AddRange(go.Components.OfType<T>());
            foreach (Transform child in go.transform.Children) Walk(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component, System.Collections.IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        /// <summary>Yaw and pitch in degrees; the stand-in keeps no other rotation.</summary>
        public Vector3 eulerAngles { get; set; }

        public Vector3 position
        {
            // World position is just the sum of the local positions up the tree, leaving out
            // parent rotation and scale, which Unity applies.
            get => parent != null ? parent.position + localPosition : localPosition;
            set => localPosition = parent != null ? value - parent.position : value;
        }

        public Vector3 forward
        {
            get
            {
                double yaw = eulerAngles.y * Math.PI / 180, pitch = eulerAngles.x * Math.PI / 180;
                return new Vector3((float)(Math.Sin(yaw) * Math.Cos(pitch)), (float)-Math.Sin(pitch), (float)(Math.Cos(yaw) * Math.Cos(pitch)));
            }
        }

        public int childCount => Children.Count;
        public Transform GetChild(int index) { return Children[index]; }
        public System.Collections.IEnumerator GetEnumerator() { return Children.ToList().GetEnumerator(); }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
            if (worldPositionStays) position = world;
        }

        public void SetAsFirstSibling() { SetSiblingIndex(0); }
        public int GetSiblingIndex() { return parent != null ? parent.Children.IndexOf(this) : 0; }

        public void SetSiblingIndex(int index)
        {
            if (parent == null) return;
            parent.Children.Remove(this);
            parent.Children.Insert(Math.Max(0, Math.Min(index, parent.Children.Count)), this);
        }

        public void Rotate(float x, float y, float z) { eulerAngles = eulerAngles + new Vector3(x, y, z); }

        public void LookAt(Vector3 target)
        {
            Vector3 d = target - position;
            double flat = Math.Sqrt(d.x * d.x + d.z * d.z);
            eulerAngles = new Vector3((float)(-Math.Atan2(d.y, flat) * 180 / Math.PI), (float)(Math.Atan2(d.x, d.z) * 180 / Math.PI), 0f);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// Always placed at the origin, whereas Unity's rect starts at minus pivot times size.
        /// </summary>
        public Rect rect => new Rect(0f, 0f, sizeDelta.x, sizeDelta.y);
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public bool allowHDR { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        /// <summary>The renderers that the last Render saw; the stand-in draws nothing.</summary>
        public Renderer[] Seen { get; private set; } = new Renderer[0];

        public void Render()
        {
            onPreCull?.Invoke(this);
            // Takes every enabled renderer on an active object, leaving out the cullingMask,
            // layers and the view frustum that Unity's culling applies.
            Seen = All.OfType<Renderer>().Where(r => !r.forceRenderingOff && r.enabled && r.gameObject.activeInHierarchy).ToArray();
            onPostRender?.Invoke(this);
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
    }

    public class Light : Behaviour { }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public enum RenderTextureFormat { ARGB32 = 0 }

    public class RenderTexture : Texture
    {
        public int depth { get; }
        public RenderTextureFormat format { get; }
        public int antiAliasing { get; set; } = 1;
        public bool Released { get; private set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format;
        }

        public void Release() { Released = true; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public class Material : Object
    {
        private readonly HashSet<string> _keywords = new HashSet<string>();
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        public Material() { }

        public Material(Material source)
        {
            name = source.name;
            _keywords.UnionWith(source._keywords);
            foreach (var kv in source._values) _values[kv.Key] = kv.Value;
        }

        public void EnableKeyword(string keyword) { _keywords.Add(keyword); }
        public bool IsKeywordEnabled(string keyword) { return _keywords.Contains(keyword); }
        public void SetFloat(int id, float value) { _values[id] = value; }
        public void SetColor(int id, Color value) { _values[id] = value; }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.All.OfType<T>().ToArray(); }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Application
    {
        public static bool QuitRequested { get; internal set; }
        public static void Quit() { QuitRequested = true; }
    }

    public enum KeyCode { None = 0, Escape = 27 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) { return Down.Contains(key); }
    }

    /// <summary>The host's side of the stand-in: what the engine itself would do each frame.</summary>
    public static class Host
    {
        /// <summary>Runs Update on every active, enabled MonoBehaviour, then renders the enabled cameras by depth.</summary>
        public static void Frame(float seconds = 1f / 60f)
        {
            Time.unscaledTime += seconds;
            // Only Update is called, in registry order; LateUpdate, FixedUpdate and Start never
            // run, unlike Unity's frame.
            foreach (MonoBehaviour b in Object.All.OfType<MonoBehaviour>().ToArray())
                if (b != null && b.enabled && b.gameObject.activeInHierarchy)
                    b.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(b, null);
            foreach (Camera c in Object.All.OfType<Camera>().Where(c => c.enabled && c.gameObject.activeInHierarchy).OrderBy(c => c.depth).ToArray())
                c.Render();
            Input.Down.Clear();
        }

        /// <summary>Holds the key down during the next frame.</summary>
        public static void Press(KeyCode key) { Input.Down.Add(key); }

        /// <summary>Destroys every object, as when the process ends; the static callbacks stay.</summary>
        public static void Reset()
        {
            foreach (GameObject go in Object.All.OfType<GameObject>().ToArray()) Object.Destroy(go);
            foreach (Object o in Object.All.ToArray()) Object.Destroy(o);
            Application.QuitRequested = false;
        }
    }
}

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) { System.Console.WriteLine(message); }
    }
}
