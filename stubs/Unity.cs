// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement): objects and components, a frame
// loop that the host runs, keyboard input, and an IMGUI that records each control it draws so that the host can
// print the screen and click a control by its text.
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        static int nextId;
        readonly int id = Interlocked.Increment(ref nextId);
        internal bool destroyed, persistent;
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
        public string name { get; set; } = "";
        public int GetInstanceID() => id;
        public override string ToString() => name;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;

        /// <summary>As in Unity, a destroyed object is false and equal to null.</summary>
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a && b ? ReferenceEquals(a, b) : !a && !b;
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Takes effect at once, with OnDestroy run inside the call, unlike Unity, which destroys
        /// the object after the current Update loop.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject g) { foreach (var c in g.components.ToArray()) Destroy(c); Engine.objects.Remove(g); }
            else if (o is Component c) { c.gameObject.components.Remove(c); Engine.Call(c, "OnDestroy"); }
            o.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object o) => (o is Component c ? c.gameObject : o).persistent = true;

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public GameObject(string name)
        {
            this.name = name;
            Engine.objects.Add(this);
            transform = AddComponent<Transform>();
        }
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && !destroyed;

        /// <summary>Activating an object wakes the components that were added while it was inactive.</summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            // Only Awake is run here. Unity also calls OnEnable on activation, and Start before
            // the first Update; this engine never calls either.
            if (value) foreach (var c in components.ToArray()) Engine.Wake(c);
        }

        public T AddComponent<T>() where T : Component
        {
            var ctor = typeof(T).GetConstructor([typeof(IntPtr)]);
            var c = ctor != null ? (T)ctor.Invoke([Il2CppObjectBase.NewPointer()]) : Activator.CreateInstance<T>();
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }

        public T GetComponent<T>() where T : Object => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        internal bool awake;
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Object => gameObject.GetComponent<T>();
        /// <summary>Objects here have no children, so this is the object's own components.</summary>
        public T[] GetComponentsInChildren<T>() where T : Object => gameObject.components.OfType<T>().ToArray();
    }

    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 forward => rotation * new Vector3(0, 0, 1);
        public Vector3 right => rotation * new Vector3(1, 0, 0);
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public sealed class Light : Behaviour
    {
        public float intensity { get; set; }
        public float range { get; set; }
    }

    public sealed class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
    }

    public class Texture : Object { }
    public sealed class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new();
    }

    public static class Shader
    {
        static readonly Dictionary<string, int> ids = new();
        public static int PropertyToID(string name) => ids.TryGetValue(name, out int id) ? id : ids[name] = ids.Count + 1;
    }

    public sealed class Material : Object
    {
        readonly Dictionary<int, float> floats = new();
        /// <summary>A material made from a shader that declares the given float properties.</summary>
        public Material(params (string Name, float Value)[] properties)
        {
            // Takes property names and values directly instead of a Shader or Material as in
            // Unity; a property not listed here is absent, so HasProperty is false for it.
            foreach (var (name, value) in properties) floats[Shader.PropertyToID(name)] = value;
        }
        public bool HasProperty(int id) => floats.ContainsKey(id);
        public float GetFloat(int id) => floats.TryGetValue(id, out float value) ? value : 0f;
        public void SetFloat(int id, float value) => floats[id] = value;
    }

    public struct Vector2 { public float x, y; }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;
        public static Vector3 up => new(0, 1, 0);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : default;
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 normal)
        {
            float square = normal.x * normal.x + normal.y * normal.y + normal.z * normal.z;
            return square < 1e-9f ? v : v - normal * ((v.x * normal.x + v.y * normal.y + v.z * normal.z) / square);
        }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion(float x, float y, float z, float w)
    {
        public float x = x, y = y, z = z, w = w;
        public static Quaternion identity => new(0, 0, 0, 1);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v + 2w(q×v) + 2q×(q×v)
            var u = new Vector3(q.x, q.y, q.z);
            var t = Cross(u, v) * 2f;
            return v + t * q.w + Cross(u, t);
        }
        static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    public struct Color(float r, float g, float b, float a)
    {
        public float r = r, g = g, b = b, a = a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white => new(1, 1, 1, 1);
        public override string ToString() => $"RGBA({r:0.00}, {g:0.00}, {b:0.00}, {a:0.00})";
    }

    public struct Rect(float x, float y, float width, float height)
    {
        public float x = x, y = y, width = width, height = height;
    }

    public struct Matrix4x4
    {
        public Vector3 translation, scale;
        /// <summary>
        /// Keeps only translation and scale and ignores the rotation, unlike Unity, which builds
        /// the full transform matrix.
        /// </summary>
        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) => new() { translation = position, scale = scale };
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        /// <summary>
        /// Set only by Engine.Frame, to a fixed 1/30 s by default, where Unity measures the real
        /// time between frames.
        /// </summary>
        public static float deltaTime { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Period = 46,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        LeftShift = 304, LeftControl = 306, LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Engine.pressed.Contains(key);
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        /// <summary>
        /// Starts locked here, while Unity starts with CursorLockMode.None.
        /// </summary>
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1920×1080, unlike Unity, which reports the real window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Application
    {
        /// <summary>
        /// Only prints the address and opens nothing.
        /// </summary>
        public static void OpenURL(string url) => Engine.Print("[Unity] OpenURL " + url);
    }

    public enum EventType { MouseDown = 0, KeyDown = 4, Repaint = 7, Used = 12 }

    public sealed class Event
    {
        public static Event current { get; internal set; } = new() { type = EventType.Repaint };
        public EventType type { get; internal set; }
        public KeyCode keyCode { get; internal set; }
        public char character { get; internal set; }
        public bool control { get; internal set; }
        public bool command { get; internal set; }
        public void Use() => type = EventType.Used;
    }

    public sealed class GUIStyle { public int fontSize { get; set; } }
    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new();
        public GUIStyle button { get; } = new();
        public GUIStyle toggle { get; } = new();
    }

    public static class GUI
    {
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; }
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new();
        /// <summary>
        /// True on the MouseDown aimed at this text, whereas Unity's button reports a click when
        /// the mouse is released over it.
        /// </summary>
        public static bool Button(Rect position, string text) => Engine.Control("button", text);
        public static bool Toggle(Rect position, bool value, string text) => Engine.Control(value ? "toggle [x]" : "toggle [ ]", text) ? !value : value;
        public static void Label(Rect position, string text) => Engine.Control("label", text);
        public static void Box(Rect position, string text) => Engine.Control("box", text);
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            // The value never moves here, unlike Unity, where dragging the slider changes it.
            Engine.Control("slider", $"{value} ({leftValue}–{rightValue})");
            return value;
        }
        public static void DrawTexture(Rect position, Texture image) { }
        /// <summary>
        /// Neither clips nor scrolls, and the scroll position comes back unchanged.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;
        public static void EndScrollView() { }
    }

    /// <summary>
    /// The host's side of the stand-in engine: it runs frames, presses keys, types text, aims clicks at controls
    /// by their text, loads scenes, and keeps what the engine printed and what the menu drew.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new();
        internal static readonly HashSet<KeyCode> pressed = new();
        static readonly Queue<Event> events = new();
        static string clickText;
        static int clickIndex, clickSeen;

        public static readonly List<string> Output = new();
        public static readonly List<(string Kind, string Text, bool Enabled)> Controls = new();
        /// <summary>What the last aimed click did: "clicked", "disabled", or null when no control had that text.</summary>
        public static string ClickResult { get; private set; }
        public static int SceneHandle { get; private set; } = 1;

        public static void Print(string line) { Output.Add(line); Console.WriteLine(line); }

        /// <summary>Destroys everything, the persistent objects too, and starts the clock and the scene count anew.</summary>
        public static void Reset()
        {
            foreach (var g in objects.ToArray()) Object.Destroy(g);
            objects.Clear(); pressed.Clear(); events.Clear(); Output.Clear(); Controls.Clear();
            Time.unscaledTime = 0f; SceneHandle = 1; clickText = null;
        }

        /// <summary>Unloads the scene: every object not marked to survive is destroyed, and a new scene is active.</summary>
        public static void LoadScene()
        {
            foreach (var g in objects.Where(g => !g.persistent).ToArray()) Object.Destroy(g);
            SceneHandle++;
        }

        public static void Press(KeyCode key)
        {
            pressed.Add(key);
            events.Enqueue(new Event { type = EventType.KeyDown, keyCode = key });
        }

        public static void Type(string text)
        {
            foreach (char c in text) events.Enqueue(new Event { type = EventType.KeyDown, character = c });
        }

        public static void Click(string text, int index = 0)
        {
            clickText = text; clickIndex = index; clickSeen = 0; ClickResult = null;
            events.Enqueue(new Event { type = EventType.MouseDown });
        }

        /// <summary>One frame: every live behaviour's Update, then LateUpdate, then OnGUI once per queued event and once to repaint.</summary>
        public static void Frame(float seconds = 1f / 30f)
        {
            Time.deltaTime = seconds;
            Time.unscaledTime += seconds;
            var live = objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<Behaviour>().ToArray();
            foreach (string method in new[] { "Update", "LateUpdate" })
                foreach (var b in live) if (b && b.enabled && b.gameObject.activeInHierarchy) Call(b, method);
            while (events.TryDequeue(out var e)) Gui(live, e);
            Controls.Clear();
            Gui(live, new Event { type = EventType.Repaint });
            pressed.Clear();
            clickText = null;
        }

        static void Gui(Behaviour[] live, Event e)
        {
            Event.current = e;
            GUI.enabled = true;
            foreach (var b in live) if (b && b.enabled) Call(b, "OnGUI");
        }

        internal static bool Control(string kind, string text)
        {
            var e = Event.current;
            if (e.type == EventType.Repaint) Controls.Add((kind, text, GUI.enabled));
            if (e.type != EventType.MouseDown || !(kind == "button" || kind.StartsWith("toggle")) ||
                (text != clickText && text != "● " + clickText) || clickSeen++ != clickIndex) return false;
            e.Use();
            ClickResult = GUI.enabled ? "clicked" : "disabled";
            return GUI.enabled;
        }

        internal static void Wake(Component c)
        {
            if (c.awake) return;
            c.awake = true;
            Call(c, "Awake");
        }

        static readonly Dictionary<(System.Type, string), MethodInfo> methods = new();

        internal static void Call(Object target, string name)
        {
            var type = target.GetType();
            if (!methods.TryGetValue((type, name), out var method))
                methods[(type, name)] = method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);
            // An exception in one behaviour is logged and the frame goes on, as in Unity.
            try { method?.Invoke(target, null); }
            catch (TargetInvocationException error) { Print($"[Unity] Exception in {type.Name}.{name}: {error.InnerException}"); }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public int handle; }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new() { handle = Engine.SceneHandle };
    }
}
