/*
 * Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.Events,
 * UnityEngine.SceneManagement): plain objects in a transform tree, copies made by Instantiate,
 * and coroutines. Nothing is drawn. Frames.Step stands for one frame: whoever plays the engine
 * (the example, a test) calls it to move Time.time on and step the coroutines whose wait is over.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // every object not destroyed, for the Find calls
        internal static readonly List<Object> Live = new List<Object>();
        private bool destroyed;

        private string objectName = "";

        public virtual string name { get => objectName; set => objectName = value; }

        public Object() { Live.Add(this); }

        // a destroyed object equals null, as in Unity
        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) && Alive(b) ? ReferenceEquals(a, b) : !Alive(a) && !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Destroy takes effect at once here, children and components included, where Unity waits
        /// until the end of the current frame; the object equals null straight after the call.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!Alive(obj)) return;
            obj.destroyed = true;
            Live.Remove(obj);
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform) Destroy(child.gameObject);
                go.transform.SetParent(null, false);
                foreach (var c in go.components.ToArray()) Destroy(c);
            }
            else if (obj is Component c && c.gameObject != null)
                c.gameObject.components.Remove(c);
        }

        // there is one scene and nothing is unloaded
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            Live.OfType<T>().Where(o => includeInactive || !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();

        /// <summary>
        /// Copies the whole tree in child order, with copies of its components; fields that point
        /// into the copied tree, also inside arrays, point at the copies.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var copy = Copy(original, parent, map);
            copy.name = original.name + "(Clone)";
            var parts = map.Values.OfType<Component>().Where(c => !(c is Transform)).ToList();
            foreach (var c in parts) Remap(c, map);
            // Awake runs on every copied component, including ones on inactive objects, where
            // Unity calls Awake only on objects active in the hierarchy.
            foreach (var c in parts) c.gameObject.Message(c, "Awake");
            return copy;
        }

        private static GameObject Copy(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name);
            go.SetActive(source.activeSelf);
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localScale = source.transform.localScale;
            go.transform.rotation = source.transform.rotation;
            foreach (var c in source.components.Where(c => !(c is Transform)))
            {
                // MemberwiseClone copies every field, private and non-serialized ones too, and a
                // copied List still points at the original's list; Unity's Instantiate copies only
                // serialized fields, each as a fresh value.
                var copy = (Component)c.MemberwiseClone();
                Live.Add(copy);
                copy.gameObject = go;
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in source.transform) Copy(child.gameObject, go.transform, map);
            return go;
        }

        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var t = c.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(c);
                    if (v is Object o && map.TryGetValue(o, out var to)) f.SetValue(c, to);
                    else if (v is Array arr)
                    {
                        var copy = (Array)arr.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var te)) copy.SetValue(te, i);
                        f.SetValue(c, copy);
                    }
                }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public SceneManagement.Scene scene => SceneManagement.SceneManager.GetActiveScene();

        /// <summary>
        /// Only the flag changes: unlike Unity, no OnEnable or OnDisable runs, and the object's
        /// running coroutines carry on, which Unity stops when the object is deactivated.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>Adds the component and runs its Awake, as Unity does.</summary>
        public T AddComponent<T>() where T : Component
        {
            var c = Attach((T)Activator.CreateInstance(typeof(T), true));
            // This stub never calls Start, where Unity runs it before the component's first
            // Update, so the tests call Start themselves.
            Message(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        private T Attach<T>(T c) where T : Component
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        // Unity calls Awake and the like by name, whatever their access
        internal void Message(Component c, string method)
        {
            var m = c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m != null) ((Action)Delegate.CreateDelegate(typeof(Action), c, m))();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        // a component goes by its object's name
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine to its first yield now, as Unity does; Frames.Step moves it on.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The routine starts even on an inactive object, which Unity refuses with an error.
            var c = new Coroutine(this, routine);
            c.Step();
            if (!c.done) Coroutine.Running.Add(c);
            return c;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.done = true;
        }
    }

    public sealed class Coroutine
    {
        internal static readonly List<Coroutine> Running = new List<Coroutine>();
        private readonly MonoBehaviour owner;
        private readonly IEnumerator routine;
        internal float wakeAt;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        internal void Step()
        {
            try
            {
                done = owner == null || !routine.MoveNext();
                // null and anything else wait for the next frame
                wakeAt = Time.time + (routine.Current is WaitForSeconds w ? w.seconds : 0f);
            }
            catch (Exception e)
            {
                done = true;
                Console.Error.WriteLine(e);
            }
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>The engine's frame, called by whoever plays the engine.</summary>
    public static class Frames
    {
        public static void Step(float seconds)
        {
            Time.time += seconds;
            foreach (var c in Coroutine.Running.ToArray())
                if (!c.done && Time.time >= c.wakeAt) c.Step();
            Coroutine.Running.RemoveAll(c => c.done);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public int childCount => children.Count;

        // a child moves with its parent; rotation and scale don't carry down
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            var world = position;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => parent == null ? 0 : parent.children.IndexOf(this);

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parent)
                if (t == p) return true;
            return false;
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        // equal within a small distance, as in Unity
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() ^ z.GetHashCode();
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static int Min(int a, int b) => a < b ? a : b;
    }

    /// <summary>A material is its colour properties; a new one has _Color.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors;

        public Material() { colors = new Dictionary<string, Color> { ["_Color"] = new Color(1f, 1f, 1f) }; }
        public Material(Material source) { colors = new Dictionary<string, Color>(source.colors); }

        public bool HasProperty(string name) => colors.ContainsKey(name);
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors[name];
    }

    public class MeshRenderer : Component
    {
        /// <summary>
        /// A plain property: the getter hands back the material as it was set, shared, where
        /// Unity's Renderer.material makes and returns a copy for this renderer.
        /// </summary>
        public Material material { get; set; }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// The first camera on an active object counts as main here, where Unity picks an enabled
        /// camera tagged MainCamera.
        /// </summary>
        public static Camera main => FindObjectsOfType<Camera>(false).FirstOrDefault();

        // a 1920x1080 screen looking down +z from the camera's position
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var d = position - transform.position;
            float f = 935f / (d.z == 0f ? 1e-6f : d.z);
            return new Vector3(960f + d.x * f, 540f + d.y * f, d.z);
        }
    }

    public static class Application
    {
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public bool IsValid() => name != null;
    }

    /// <summary>One scene, always loaded.</summary>
    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene { name = "Main" };
    }
}

namespace UnityEngine.UI
{
    public class Toggle : MonoBehaviour
    {
        public bool isOn { get; set; }
    }
}

namespace UnityEngine.Events
{
    /// <summary>
    /// Persistent listeners are the ones a scene saves with the event; a scene built in code adds
    /// them with AddPersistentListener.
    /// </summary>
    public abstract class UnityEventBase
    {
        private readonly List<string> persistent = new List<string>();

        public void AddPersistentListener(string methodName) => persistent.Add(methodName);
        public int GetPersistentEventCount() => persistent.Count;
        public string GetPersistentMethodName(int index) => persistent[index];
    }

    public class UnityEvent<T0> : UnityEventBase { }
}
