// Stand-in for the UnityEngine engine: the maths types, GameObjects with components, Time,
// Random, Application, the immediate GUI (drawn as text) and Input (keys the host presses).
// Only the members the mod and the stand-in game call; the host (example/) drives the frames.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 one => new(1f, 1f);
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public static Vector2 Min(Vector2 a, Vector2 b) => new(Math.Min(a.x, b.x), Math.Min(a.y, b.y));
        public static Vector2 Max(Vector2 a, Vector2 b) => new(Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }

    public struct Vector3Int
    {
        public int x, y, z;
        public Vector3Int(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1E-05f ? this / magnitude : zero;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    /// <summary>Rotations; Euler angles in Unity's order (Z, then X, then Y).</summary>
    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0f, 0f, 0f, 1f);

        public static Quaternion Euler(float ex, float ey, float ez)
        {
            Quaternion Axis(float deg, float ax, float ay, float az)
            {
                var h = deg * Mathf.Deg2Rad / 2f;
                var s = MathF.Sin(h);
                return new Quaternion(ax * s, ay * s, az * s, MathF.Cos(h));
            }
            return Axis(ey, 0, 1, 0) * Axis(ex, 1, 0, 0) * Axis(ez, 0, 0, 1);
        }

        public static Quaternion LookRotation(Vector3 forward)
        {
            var f = forward.normalized;
            return Euler(-MathF.Asin(Math.Clamp(f.y, -1f, 1f)) * Mathf.Rad2Deg, MathF.Atan2(f.x, f.z) * Mathf.Rad2Deg, 0f);
        }

        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        public Vector3 eulerAngles
        {
            get
            {
                static float Deg(float rad) => (rad * Mathf.Rad2Deg % 360f + 360f) % 360f;
                var ex = MathF.Asin(Math.Clamp(2f * (w * x - y * z), -1f, 1f));
                var ey = MathF.Atan2(2f * (w * y + x * z), 1f - 2f * (x * x + y * y));
                var ez = MathF.Atan2(2f * (w * z + x * y), 1f - 2f * (x * x + z * z));
                return new Vector3(Deg(ex), Deg(ey), Deg(ez));
            }
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var r = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f;
        public const float Rad2Deg = 180f / MathF.PI;
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        /// <summary>
        /// An empty array throws InvalidOperationException here, whereas Unity's Mathf.Max returns
        /// 0 for no values.
        /// </summary>
        public static float Max(params float[] values) => values.Max();
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Abs(int v) => Math.Abs(v);
        public static float Abs(float v) => Math.Abs(v);
        public static int Clamp(int v, int min, int max) => Math.Clamp(v, min, max);
        public static int CeilToInt(float v) => (int)MathF.Ceiling(v);
        public static int RoundToInt(float v) => (int)MathF.Round(v);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), 1E-45f * 8f);
    }

    public static class Random
    {
        private static readonly System.Random Rng = new();
        /// <summary>
        /// The result lies in [min, max), so max itself never comes back, whereas Unity's float
        /// Range includes max; the draws come from System.Random, not from Unity's seedable
        /// generator.
        /// </summary>
        public static float Range(float min, float max) => min + (float)Rng.NextDouble() * (max - min);

        public static Vector2 insideUnitCircle
        {
            get
            {
                var angle = Range(0f, 2f * MathF.PI);
                var r = MathF.Sqrt(Range(0f, 1f));
                return new Vector2(MathF.Cos(angle) * r, MathF.Sin(angle) * r);
            }
        }
    }

    /// <summary>Frame time, advanced by the host's frame loop.</summary>
    public static class Time
    {
        public static float time { get; private set; }
        /// <summary>
        /// This equals the frame time here, whereas Unity gives wall-clock seconds since startup,
        /// whatever the frames did.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static void Advance(float seconds) => time += seconds;
    }

    public static class Application
    {
        /// <summary>Set by the host: a dedicated server runs in batch mode.</summary>
        public static bool isBatchMode { get; set; }
    }

    public class Component
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string name => gameObject.name;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        /// <summary>
        /// includeInactive is ignored because no object here has an active state; as in Unity, the
        /// object's own components come first.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
            => transform.Walk().SelectMany(t => t.gameObject.Components.OfType<T>()).ToArray();
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public sealed class Transform : Component
    {
        /// <summary>World position and rotation; a prefab's root stands at the origin.</summary>
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public readonly List<Transform> Children = new();

        /// <summary>
        /// Only the name of a direct child matches here; Unity's Find also follows paths such as
        /// a/b.
        /// </summary>
        public Transform Find(string childName) => Children.FirstOrDefault(c => c.name == childName);

        internal IEnumerable<Transform> Walk() => new[] { this }.Concat(Children.SelectMany(c => c.Walk()));
    }

    public sealed class GameObject
    {
        public string name;
        public readonly Transform transform;
        internal readonly List<Component> Components = new();

        /// <summary>
        /// This takes component instances, whereas Unity's constructor takes component types and
        /// creates the components.
        /// </summary>
        public GameObject(string name, params Component[] components)
        {
            this.name = name;
            transform = AddComponent(new Transform());
            foreach (var c in components) AddComponent(c);
        }

        /// <summary>
        /// This attaches the given instance, whereas Unity's AddComponent&lt;T&gt;() takes no
        /// argument and creates the component itself.
        /// </summary>
        public T AddComponent<T>(T component) where T : Component
        {
            component.gameObject = this;
            Components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();

        /// <summary>A child of a prefab, placed relative to the prefab's root (which stands at the origin).</summary>
        public GameObject Add(GameObject child, Vector3 position, float yaw = 0f)
        {
            child.transform.position = position;
            child.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            transform.Children.Add(child.transform);
            return child;
        }

        /// <summary>Calls a message (Awake, Update, OnGUI) on each behaviour, as the engine does.</summary>
        public void SendMessage(string message)
        {
            // A behaviour without the method is skipped silently, whereas Unity by default logs an
            // error when no component receives the message.
            foreach (var c in Components.OfType<MonoBehaviour>().ToList())
                c.GetType().GetMethod(message, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic)?.Invoke(c, null);
        }
    }

    public enum KeyCode { None, Escape }

    /// <summary>Keys pressed by the host for the next frame.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Down = new();
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static void Press(KeyCode key) => Down.Add(key);
        public static void EndFrame() => Down.Clear();
    }

    /// <summary>
    /// Immediate GUI drawn as text: each call adds a line to the frame's drawing; a button is
    /// clicked when the host named its text for this frame.
    /// </summary>
    public static class GUI
    {
        private static List<string> _drawing = new();
        private static string _click;
        public static IReadOnlyList<string> LastFrame { get; private set; } = new List<string>();

        /// <summary>
        /// The rect is ignored here, as in Label and Button: each call only appends a line in call
        /// order.
        /// </summary>
        public static void Box(Rect rect, string text) => _drawing.Add($"[{text}]");
        public static void Label(Rect rect, string text) => _drawing.Add("  " + text);

        public static bool Button(Rect rect, string text)
        {
            _drawing.Add($"  <{text}>");
            if (_click != text) return false;
            _click = null;
            return true;
        }

        public static void Click(string text) => _click = text;

        public static void EndFrame()
        {
            LastFrame = _drawing;
            _drawing = new List<string>();
            _click = null;
        }
    }
}
