// Stand-in for the Unity engine: only the members the mod and the example host call. It renders
// nothing; the host drives frames, input and time, and GUI calls are recorded for it to print.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode { None = 0, Space = 32, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, Mouse0 = 323, Mouse1 }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new(), Pressed = new(), Released = new();
        public static Vector2 mouseScrollDelta;
        public static bool GetKey(KeyCode k) => Held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => Pressed.Contains(k);
        public static bool GetKeyUp(KeyCode k) => Released.Contains(k);
        public static void Press(KeyCode k) { if (Held.Add(k)) Pressed.Add(k); }
        public static void Release(KeyCode k) { if (Held.Remove(k)) Released.Add(k); }
        /// <summary>Called by the host after each frame: down/up edges and the wheel last one frame.</summary>
        public static void EndFrame() { Pressed.Clear(); Released.Clear(); mouseScrollDelta = default; }
    }

    public static class Time { public static float time, unscaledTime, deltaTime; }

    public static class Random
    {
        /// <summary>
        /// The fixed seed 1 makes every run draw the same sequence, whereas Unity's generator is
        /// not seeded the same way on each run.
        /// </summary>
        private static readonly System.Random Rng = new(1);
        public static int Range(int min, int max) => max <= min ? min : Rng.Next(min, max);
    }

    public static class Mathf
    {
        public static float Clamp(float v, float a, float b) => v < a ? a : v > b ? b : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Abs(float v) => Math.Abs(v);
        public static int RoundToInt(float v) => (int)Math.Round(v);
        public static float Floor(float v) => (float)Math.Floor(v);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    public struct Vector2 { public float x, y; public Vector2(float x, float y) { this.x = x; this.y = y; } }
    public struct Vector2Int { public int x, y; public Vector2Int(int x, int y) { this.x = x; this.y = y; } }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 down => new(0, -1, 0);
        public static Vector3 forward => new(0, 0, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        /// <summary>
        /// A zero vector normalizes to zero here, so its angle to anything comes out as 90 degrees,
        /// where Unity returns 0.
        /// </summary>
        public static float Angle(Vector3 a, Vector3 b) =>
            (float)(Math.Acos(Mathf.Clamp(Dot(a.normalized, b.normalized), -1f, 1f)) * 180.0 / Math.PI);
        public static Vector3 Min(Vector3 a, Vector3 b) => new(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);
        private static Quaternion Axis(Vector3 a, float deg)
        {
            var h = deg * Math.PI / 360.0;
            var s = (float)Math.Sin(h);
            return new(a.x * s, a.y * s, a.z * s, (float)Math.Cos(h));
        }
        /// <summary>Unity's order: z, then x, then y.</summary>
        public static Quaternion Euler(float x, float y, float z) => Axis(Vector3.up, y) * Axis(new Vector3(1, 0, 0), x) * Axis(Vector3.forward, z);
        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
            return new(r.x, r.y, r.z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public static Color black => new(0, 0, 0);
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
        public override string ToString() => $"rgba({r:0.##},{g:0.##},{b:0.##},{a:0.##})";
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float w, float h) { this.x = x; this.y = y; width = w; height = h; }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 min => center - size / 2f;
        public Vector3 max => center + size / 2f;
        public void Encapsulate(Bounds b)
        {
            Vector3 lo = Vector3.Min(min, b.min), hi = Vector3.Max(max, b.max);
            center = (lo + hi) / 2f;
            size = hi - lo;
        }
        /// <summary>Squared distance from a point to the box (0 inside).</summary>
        public float SqrDistance(Vector3 p) => (Vector3.Max(min, Vector3.Min(p, max)) - p).sqrMagnitude;
    }

    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public static bool operator ==(Object a, Object b) =>
            a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>Runs OnDestroy on the components and makes them compare equal to null.</summary>
        public static void Destroy(Object o)
        {
            // Destruction happens at once and, given a component, takes the whole GameObject.
            // Unity defers it to the end of the frame and removes just that component.
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go == null) return;
            go.SendMessage("OnDestroy");
            foreach (var c in go.Components) c.destroyed = true;
            go.destroyed = true;
            GameObject.All.Remove(go);
        }
    }

    public class GameObject : Object
    {
        /// <summary>Live objects in creation order; the host sends Update to them each frame.</summary>
        public static readonly List<GameObject> All = new();
        internal readonly List<Component> Components = new();
        private readonly List<Component> _asleep = new();
        public int layer;
        public bool activeSelf { get; private set; }
        public Transform transform { get; }
        public GameObject(string name, bool active = true)
        {
            this.name = name;
            activeSelf = active;
            transform = AddComponent<Transform>();
            All.Add(this);
        }
        /// <summary>Awake runs at once on an active object, otherwise when it is first activated.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            // Only Awake is ever called; Unity would also call OnEnable and, before the first
            // Update, Start.
            var c = new T { gameObject = this };
            Components.Add(c);
            if (activeSelf) Call(c, "Awake"); else _asleep.Add(c);
            return c;
        }
        public void SetActive(bool on)
        {
            activeSelf = on;
            if (!on) return;
            foreach (var c in _asleep) Call(c, "Awake");
            _asleep.Clear();
        }
        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T c) => (c = GetComponent<T>()) != null;
        /// <summary>
        /// A message that no component handles is ignored silently, while Unity's default requires
        /// a receiver and logs an error.
        /// </summary>
        public void SendMessage(string method)
        {
            foreach (var c in Components.ToArray()) Call(c, method);
        }
        private static void Call(Component c, string method)
        {
            var m = c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            // An exception from the called method is rethrown and stops the host's frame, where
            // Unity logs it and goes on with the other scripts.
            try { m?.Invoke(c, null); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T c) => gameObject.TryGetComponent(out c);
        /// <summary>The stand-in has no hierarchy, so this is the object's own components.</summary>
        public T[] GetComponentsInChildren<T>() => gameObject.Components.OfType<T>().ToArray();
    }

    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 lossyScale = new(1, 1, 1);
        public Vector3 forward => rotation * Vector3.forward;
    }

    public class Sprite : Object { }
    public class Texture : Object { }
    public class Texture2D : Texture { public static Texture2D whiteTexture { get; } = new(); }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public abstract class Collider : Component
    {
        public bool isTrigger;
        public bool enabled = true;
        public abstract Bounds bounds { get; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = new(1, 1, 1);
        /// <summary>
        /// The box ignores the object's rotation and scale, while Unity's bounds enclose the
        /// rotated, scaled box.
        /// </summary>
        public override Bounds bounds => new(transform.position + center, size);
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f, height = 2f;
        /// <summary>
        /// There is no center field, so the box always has its base at the position. Unity's
        /// capsule is centred on the position plus a center that defaults to zero.
        /// </summary>
        public override Bounds bounds => new(transform.position + Vector3.up * (height / 2f), new Vector3(radius * 2, height, radius * 2));
    }

    public struct RaycastHit { public Vector3 point; public float distance; public Collider collider; }

    public static class LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "character", "Water", "UI",
            "Default_small", "piece", "terrain", "vehicle", "static_solid", "character_trigger" };
        public static int NameToLayer(string n) => Array.IndexOf(Names, n);
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (m, i) => m | 1 << i);
    }

    /// <summary>Every collider is treated as its axis-aligned box. Triggers are hit only when Collide is asked for.</summary>
    public static class Physics
    {
        /// <summary>
        /// UseGlobal is treated like Ignore, while in Unity it follows Physics.queriesHitTriggers,
        /// which by default hits triggers.
        /// </summary>
        private static IEnumerable<Collider> Query(int mask, QueryTriggerInteraction q) =>
            GameObject.All.Where(g => g.activeSelf && (mask & 1 << g.layer) != 0).SelectMany(g => g.Components.OfType<Collider>())
                .Where(c => c.enabled && (!c.isTrigger || q == QueryTriggerInteraction.Collide));

        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float maxDistance, int mask,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hit = default;
            var best = maxDistance;
            dir = dir.normalized;
            foreach (var c in Query(mask, q))
            {
                Bounds b = c.bounds;
                // Because lo starts at 0, a ray that starts inside a box hits it at distance 0.
                // Unity's raycasts do not detect colliders that contain the origin.
                float lo = 0f, hi = best;
                float[] o = { origin.x, origin.y, origin.z }, d = { dir.x, dir.y, dir.z }, mn = { b.min.x, b.min.y, b.min.z }, mx = { b.max.x, b.max.y, b.max.z };
                var ok = true;
                for (var i = 0; i < 3 && ok; i++)
                {
                    if (Math.Abs(d[i]) < 1e-6f) { ok = o[i] >= mn[i] && o[i] <= mx[i]; continue; }
                    float t1 = (mn[i] - o[i]) / d[i], t2 = (mx[i] - o[i]) / d[i];
                    lo = Math.Max(lo, Math.Min(t1, t2));
                    hi = Math.Min(hi, Math.Max(t1, t2));
                    ok = lo <= hi;
                }
                if (!ok || lo > best) continue;
                best = lo;
                hit = new RaycastHit { point = origin + dir * lo, distance = lo, collider = c };
            }
            return hit.collider != null;
        }

        public static bool CheckCapsule(Vector3 a, Vector3 b, float radius, int mask, QueryTriggerInteraction q) =>
            OverlapCapsuleNonAlloc(a, b, radius, new Collider[1], mask, q) > 0;

        public static int OverlapSphereNonAlloc(Vector3 p, float radius, Collider[] results, int mask, QueryTriggerInteraction q) =>
            Fill(Query(mask, q).Where(c => c.bounds.SqrDistance(p) <= radius * radius), results);

        public static int OverlapCapsuleNonAlloc(Vector3 a, Vector3 b, float radius, Collider[] results, int mask, QueryTriggerInteraction q)
        {
            // The capsule becomes the box around both end spheres, so near its rounded ends it
            // reports overlaps that Unity would not.
            var capsule = new Bounds((a + b) / 2f, Vector3.zero);
            capsule.Encapsulate(new Bounds(a, new Vector3(2, 2, 2) * radius));
            capsule.Encapsulate(new Bounds(b, new Vector3(2, 2, 2) * radius));
            return Fill(Query(mask, q).Where(c => Overlaps(c.bounds, capsule)), results);
        }

        private static bool Overlaps(Bounds x, Bounds y) => x.min.x < y.max.x && y.min.x < x.max.x
            && x.min.y < y.max.y && y.min.y < x.max.y && x.min.z < y.max.z && y.min.z < x.max.z;

        private static int Fill(IEnumerable<Collider> found, Collider[] results)
        {
            var n = 0;
            foreach (var c in found.Take(results.Length)) results[n++] = c;
            return n;
        }
    }

    public class Camera : Behaviour
    {
        public static Camera main { get; set; }
        public float fieldOfView = 65f;
        /// <summary>Perspective projection; z is the depth in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            var f = Screen.height / 2f / (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            return new Vector3(Screen.width / 2f + v.x / v.z * f, Screen.height / 2f + v.y / v.z * f, v.z);
        }
    }

    public static class Screen { public static int width = 1920, height = 1080; }

    public enum TextAnchor { MiddleLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }
    public enum EventType { Layout, Repaint }
    public class Event { public EventType type; public static Event current { get; set; } = new(); }
    public class GUIContent { public string text; public GUIContent(string text) { this.text = text; } }
    public class GUIStyleState { public Color textColor; }
    public class GUISkin { public GUIStyle label = new(); }

    public class GUIStyle
    {
        public int fontSize = 12;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public bool richText, wordWrap;
        public GUIStyleState normal = new();
        public GUIStyle() { }
        public GUIStyle(GUIStyle o)
        {
            fontSize = o.fontSize; alignment = o.alignment; fontStyle = o.fontStyle; richText = o.richText; wordWrap = o.wordWrap;
            normal = new GUIStyleState { textColor = o.normal.textColor };
        }
        public float lineHeight => fontSize * 1.2f;
        /// <summary>
        /// Width is estimated at half the font size per character rather than measured from glyphs
        /// as in Unity; for example, 10 characters at size 12 give 60 by 14.4.
        /// </summary>
        public Vector2 CalcSize(GUIContent c) => new(c.text.Length * fontSize * 0.5f, lineHeight);
    }

    /// <summary>Draws nothing: each call is recorded in Drawn for the host to print.</summary>
    public static class GUI
    {
        public static readonly List<string> Drawn = new();
        public static Color color = Color.white;
        public static GUISkin skin { get; } = new();
        public static void DrawTexture(Rect r, Texture t) => Drawn.Add($"box {r.width:0.#}x{r.height:0.#} {color}");
        public static void Label(Rect r, string text, GUIStyle style) => Drawn.Add($"label {text}");
    }
}
