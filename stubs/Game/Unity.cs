// Stand-in for the Unity engine (UnityEngine, .SceneManagement, .Rendering, .Video): objects, components, the frame loop, math, input and box physics. Plain: no rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        public string name = "";
        internal bool destroyed, destroying;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public static void Destroy(Object target) { if (!(target is null)) Engine.Destroy(target); }
        public static void DontDestroyOnLoad(Object target) => ((target as GameObject) ?? ((Component)target).gameObject).transform.root.gameObject.persistent = true;
        /// <summary>
        /// Components on inactive objects and disabled components are returned too, while Unity's
        /// default for these finds skips inactive objects.
        /// </summary>
        public static T FindFirstObjectByType<T>() where T : Object => Engine.Live().SelectMany(g => g.components).OfType<T>().FirstOrDefault();
        public static T[] FindObjectsByType<T>() where T : Object => Engine.Live().SelectMany(g => g.components).OfType<T>().ToArray();
        /// <summary>
        /// worldPositionStays is ignored. Clone copies local position and scale but not rotation,
        /// so the copy keeps its local values under the new parent, where Unity keeps the world
        /// pose when the flag is true.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            var copy = Engine.Clone(((original as GameObject) ?? ((Component)(object)original).gameObject), parent, map);
            foreach (var component in map.Values.OfType<Component>()) Engine.Remap(component, map);
            return original is GameObject ? (T)(Object)copy : (T)map[original];
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true, persistent;
        internal Scene owningScene;
        public int layer;
        public Transform transform { get; private set; }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            owningScene = SceneManager.GetActiveScene();
            transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            components.Add(transform);
            Engine.objects.Add(this);
            foreach (var type in types.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => transform.root.gameObject.owningScene;
        public void SetActive(bool value)
        {
            if (active == value) return;
            var before = GetComponentsInChildren<MonoBehaviour>(true).Where(b => b.isActiveAndEnabled).ToList();
            active = value;
            if (value) foreach (var b in GetComponentsInChildren<MonoBehaviour>(true).Where(b => b.gameObject.activeInHierarchy && (b.enabled || !b.awoken))) b.Enable();
            else foreach (var b in before) Engine.Send(b, "OnDisable");
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>UI components need a RectTransform; the engine swaps the plain one.</summary>
        private void UseRectTransform()
        {
            var old = transform;
            var rect = new RectTransform { gameObject = this, localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale };
            rect.SetParent(old.parent);
            foreach (var child in old.children.ToList()) child.SetParent(rect);
            old.SetParent(null);
            components[0] = transform = rect;
        }
        public Component AddComponent(Type type)
        {
            if (typeof(UI.Graphic).IsAssignableFrom(type) && !(transform is RectTransform)) UseRectTransform();
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // As in the engine, Awake and OnEnable wait until the object is active.
            if (component is MonoBehaviour behaviour && behaviour.gameObject.activeInHierarchy) behaviour.Enable();
            return component;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.Walk(includeInactive).SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        /// <summary>
        /// No MeshFilter is added, unlike Unity. The cube's box is the unit size scaled by
        /// localScale.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var primitive = new GameObject(type.ToString());
            primitive.AddComponent<MeshRenderer>();
            primitive.AddComponent<BoxCollider>();
            return primitive;
        }
    }
    public enum PrimitiveType { Cube }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent) { var found = t.gameObject.GetComponent<T>(); if (found != null) return found; }
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        internal Component Copy() => (Component)MemberwiseClone();
    }
    public class Behaviour : Component
    {
        private bool isEnabled = true;
        public bool enabled { get => isEnabled; set { if (isEnabled == value) return; isEnabled = value; if (this is MonoBehaviour b && gameObject.activeInHierarchy) { if (value) b.Enable(); else Engine.Send(b, "OnDisable"); } } }
        public bool isActiveAndEnabled => isEnabled && gameObject.activeInHierarchy;
    }
    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal bool awoken;
        internal void Enable()
        {
            if (!awoken) { awoken = true; Engine.Send(this, "Awake"); }
            if (isActiveAndEnabled) Engine.Send(this, "OnEnable");
        }
        /// <summary>
        /// Unity runs the routine up to its first yield inside this call. Here the first step waits
        /// for the coroutine pass of the next Engine.Frame.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine();
            coroutine.stack.Push(routine);
            coroutines.Add(coroutine);
            return coroutine;
        }
        public void StopAllCoroutines() { foreach (var c in coroutines) c.done = true; coroutines.Clear(); }
    }
    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal float resumeAt;
        internal Coroutine waitFor;
        internal void Step()
        {
            if (done || Time.unscaledTime < resumeAt || waitFor != null && !waitFor.done) return;
            waitFor = null;
            while (!done && stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: stack.Push(nested); continue;
                    case WaitForSeconds wait: resumeAt = Time.unscaledTime + wait.seconds; return;
                    case Coroutine other: waitFor = other; return;
                    default: return;
                }
            }
            done = true;
        }
    }
    public sealed class WaitForSeconds { internal readonly float seconds; public WaitForSeconds(float seconds) => this.seconds = seconds; }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition, localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;
        public Transform root => parent == null ? this : parent.root;
        public Vector3 position
        {
            // Parent scale is left out in both directions, while Unity also applies the parents'
            // lossy scale.
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }
        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        /// <summary>
        /// worldPositionStays is ignored. Local values are kept, so the world pose shifts with the
        /// new parent, while Unity with true recomputes the local values to preserve it.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
        public bool IsChildOf(Transform other) { for (var t = this; t != null; t = t.parent) if (t == other) return true; return false; }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        internal IEnumerable<Transform> Walk(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            yield return this;
            foreach (var child in children.ToList()) foreach (var t in child.Walk(includeInactive)) yield return t;
        }
    }
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta, offsetMin, offsetMax;
        /// <summary>
        /// Only sizeDelta is used. Unity's rect comes from anchors and offsets and is shifted by
        /// the pivot, so its x and y are not always zero.
        /// </summary>
        public Rect rect => new Rect(0f, 0f, sizeDelta.x, sizeDelta.y);
    }
    public struct Rect { public float x, y, width, height; public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; } }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
    }
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        /// <summary>
        /// A zero normal divides by zero here, while Unity returns the vector unchanged in that
        /// case.
        /// </summary>
        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 normal) => vector - normal * (Dot(vector, normal) / normal.sqrMagnitude);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }
    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);
        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            var half = degrees * (float)Math.PI / 360f; var s = (float)Math.Sin(half); var n = axis.normalized;
            return new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(half));
        }
        // Only yaw is needed: the console faces along the station's horizontal forward.
        public static Quaternion LookRotation(Vector3 forward) => AngleAxis((float)(Math.Atan2(forward.x, forward.z) * 180.0 / Math.PI), Vector3.up);
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z); var t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }
    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void Encapsulate(Bounds other)
        {
            Vector3 lo = new Vector3(Math.Min(min.x, other.min.x), Math.Min(min.y, other.min.y), Math.Min(min.z, other.min.z));
            Vector3 hi = new Vector3(Math.Max(max.x, other.max.x), Math.Max(max.y, other.max.y), Math.Max(max.z, other.max.z));
            center = (lo + hi) * 0.5f; extents = (hi - lo) * 0.5f;
        }
        internal bool Intersects(Bounds o) => min.x <= o.max.x && max.x >= o.min.x && min.y <= o.max.y && max.y >= o.min.y && min.z <= o.max.z && max.z >= o.min.z;
    }
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
    }
    public static class Mathf
    {
        public static float Abs(float value) => Math.Abs(value);
        public static float Clamp01(float value) => Math.Max(0f, Math.Min(1f, value));
    }

    public static class Time
    {
        /// <summary>
        /// unscaledTime counts from the first use of Time rather than from startup, and frameCount
        /// advances only through Engine.Frame.
        /// </summary>
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float unscaledTime => (float)clock.Elapsed.TotalSeconds;
        public static int frameCount { get; internal set; }
    }
    public enum KeyCode { None, Tab, Escape, Space, Return, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt }
    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>(), held = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => held.Contains(key);
    }
    public enum CursorLockMode { None, Locked }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
    public static class Application
    {
        public static string unityVersion => "stand-in";
        /// <summary>The game's data folder; the host sets it to GAME_FOLDER/Content Warning_Data.</summary>
        public static string dataPath { get; set; } = "";
    }
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogException(Exception exception) => Console.WriteLine("[Unity] " + exception);
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Vector3 center, size = Vector3.one;
        /// <summary>
        /// An axis-aligned box built from position and local scale only: rotation and parent scale
        /// are ignored, whereas Unity's bounds enclose the rotated box in world space.
        /// </summary>
        internal Bounds bounds => new Bounds(transform.position + Vector3.Scale(center, transform.localScale), Vector3.Scale(size, transform.localScale));
    }
    public sealed class BoxCollider : Collider { }
    public sealed class Rigidbody : Component { }
    public class Renderer : Component
    {
        public Material sharedMaterial;
        public Bounds bounds => new Bounds(transform.position, transform.localScale);
    }
    public sealed class MeshRenderer : Renderer { }
    public struct RaycastHit { public Vector3 point, normal; public float distance; public Collider collider; }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        static IEnumerable<Collider> Colliders() => Engine.Live().Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<Collider>()).Where(c => c.enabled);
        /// <summary>
        /// layerMask and query are ignored, so no layer ever filters a hit. Direction is not
        /// normalized as in Unity, so distances are in multiples of its length: a direction of
        /// (0,0,2) toward a face 4 units away gives distance 2.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            foreach (var collider in Colliders())
            {
                // Slab test against the collider's box; a ray that starts inside the box misses it, as in the engine.
                Bounds box = collider.bounds; float enter = 0f, exit = maxDistance; int axis = -1; float sign = 0f;
                float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z }, lo = { box.min.x, box.min.y, box.min.z }, hi = { box.max.x, box.max.y, box.max.z };
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    if (Math.Abs(d[i]) < 1e-6f) { miss = o[i] < lo[i] || o[i] > hi[i]; continue; }
                    float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                    float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                    if (near > enter) { enter = near; axis = i; sign = -Math.Sign(d[i]); }
                    exit = Math.Min(exit, far); miss = enter > exit;
                }
                if (miss || axis < 0) continue;
                var normal = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
                hits.Add(new RaycastHit { point = origin + direction * enter, normal = normal, distance = enter, collider = collider });
            }
            return hits.ToArray();
        }
        /// <summary>
        /// orientation, layerMask and query are ignored. The box is axis-aligned, and every enabled
        /// collider on an active object counts.
        /// </summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction query)
        {
            var box = new Bounds(center, halfExtents * 2f);
            return Colliders().Where(c => c.bounds.Intersects(box)).ToArray();
        }
    }
    public sealed class Shader
    {
        public string name = "";
        /// <summary>
        /// This never returns null, unlike Unity, which gives null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }
    public sealed class Material : Object
    {
        public Color color;
        public Shader shader;
        /// <summary>
        /// HasProperty is true only for these two names or a name already set, not for what the
        /// shader defines as in Unity.
        /// </summary>
        private readonly Dictionary<string, object> properties = new Dictionary<string, object> { ["_Smoothness"] = 0.5f, ["_EmissionColor"] = Color.black };
        public Material(Shader shader) => this.shader = shader;
        public bool HasProperty(string property) => properties.ContainsKey(property);
        public void SetFloat(string property, float value) => properties[property] = value;
        public void SetColor(string property, Color value) => properties[property] = value;
        /// <summary>
        /// Does nothing; keywords are not tracked.
        /// </summary>
        public void EnableKeyword(string keyword) { }
    }
    public sealed class Sprite : Object { }
    /// <summary>
    /// Only these two layer names are known. Any other gives -1, which Unity returns only for a
    /// name that is not defined.
    /// </summary>
    public static class LayerMask { public static int NameToLayer(string layer) => layer == "Interactable" ? 9 : layer == "Default" ? 0 : -1; }
    public sealed class Canvas : Behaviour { public RenderMode renderMode; public int sortingOrder; }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public sealed class CanvasGroup : Behaviour { public float alpha = 1f; }
    public sealed class RectOffset { public int left, right, top, bottom; public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; } }

    /// <summary>
    /// The stand-in's frame loop, driven by the host: Update, coroutines and LateUpdate for every
    /// live component, then the frame's destroys.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static IEnumerable<GameObject> Live() => objects.Where(o => !o.destroyed).ToList();

        public static void Frame()
        {
            Time.frameCount++;
            foreach (var b in Active()) { if (!b.started) { b.started = true; Send(b, "Start"); } }
            foreach (var b in Active()) Send(b, "Update");
            foreach (var b in Active()) foreach (var c in b.coroutines.ToList()) { try { c.Step(); } catch (Exception ex) { c.done = true; Debug.LogException(ex); } }
            foreach (var b in objects.SelectMany(o => o.components.OfType<MonoBehaviour>())) b.coroutines.RemoveAll(c => c.done);
            foreach (var b in Active()) Send(b, "LateUpdate");
            EndOfFrame();
            Input.down.Clear();
        }
        /// <summary>Holds the modifiers and presses the main key for the next frame.</summary>
        public static void Press(KeyCode key, params KeyCode[] modifiers)
        {
            Input.down.Add(key); Input.held.Add(key); foreach (var m in modifiers) { Input.held.Add(m); }
            Frame();
            Input.held.Clear();
        }
        /// <summary>Quitting: OnApplicationQuit for every live component, then everything is destroyed.</summary>
        public static void Quit()
        {
            foreach (var b in Live().SelectMany(o => o.components.OfType<MonoBehaviour>().ToList()).ToList()) Send(b, "OnApplicationQuit");
            foreach (var o in Live().Where(o => o.transform.parent == null)) Destroy(o);
            EndOfFrame();
        }
        /// <summary>A scene load: objects not kept with DontDestroyOnLoad go with the old scene.</summary>
        public static void LoadScene(string name)
        {
            foreach (var o in Live().Where(o => o.transform.parent == null && !o.persistent)) Destroy(o);
            EndOfFrame();
            SceneManager.active = new Scene(name, SceneManager.active.handle + 1);
        }
        private static IEnumerable<MonoBehaviour> Active() => Live().Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<MonoBehaviour>().ToList()).Where(b => b.enabled && !b.destroyed).ToList();
        internal static void Send(MonoBehaviour target, string message)
        {
            var key = (target.GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var type = target.GetType(); method == null && type != null; type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            try { method?.Invoke(target, null); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }
        internal static void Destroy(Object target)
        {
            if (target.destroyed || target.destroying) return;
            target.destroying = true;
            pendingDestroy.Add(target);
        }
        private static void EndOfFrame()
        {
            while (pendingDestroy.Count > 0)
            {
                var batch = pendingDestroy.ToList(); pendingDestroy.Clear();
                foreach (var target in batch)
                {
                    if (target is GameObject g)
                    {
                        foreach (var t in g.transform.Walk(true).Reverse().ToList()) Remove(t.gameObject);
                        g.transform.SetParent(null);
                    }
                    else if (target is Component c)
                    {
                        if (c is MonoBehaviour b) { if (b.isActiveAndEnabled) Send(b, "OnDisable"); Send(b, "OnDestroy"); }
                        c.gameObject.components.Remove(c); c.destroyed = true;
                    }
                    else target.destroyed = true;
                }
            }
        }
        private static void Remove(GameObject g)
        {
            foreach (var b in g.components.OfType<MonoBehaviour>().ToList()) { if (b.isActiveAndEnabled) Send(b, "OnDisable"); }
            foreach (var b in g.components.OfType<MonoBehaviour>().ToList()) Send(b, "OnDestroy");
            foreach (var c in g.components) c.destroyed = true;
            g.destroyed = true; objects.Remove(g);
        }
        internal static GameObject Clone(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name, original.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes) { layer = original.layer, active = original.active };
            map[original] = copy; map[original.transform] = copy.transform;
            if (original.transform is RectTransform from)
                foreach (var field in typeof(RectTransform).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)) field.SetValue(copy.transform, field.GetValue(from));
            copy.transform.localPosition = original.transform.localPosition; copy.transform.localScale = original.transform.localScale;
            copy.transform.SetParent(parent, false);
            foreach (var component in original.components.Skip(1))
            {
                // MemberwiseClone copies every field, private and non-serialized ones included,
                // and shares reference-type values such as lists. Unity's Instantiate copies only
                // serialized data and gives lists their own copies.
                var clone = component.Copy(); clone.gameObject = copy; copy.components.Add(clone); map[component] = clone;
                if (clone is MonoBehaviour b) { b.started = false; b.awoken = false; typeof(MonoBehaviour).GetField("coroutines", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(b, new List<Coroutine>()); }
            }
            foreach (var child in original.transform.children.ToList()) Clone(child.gameObject, copy.transform, map);
            if (copy.activeInHierarchy) foreach (var b in copy.GetComponents<MonoBehaviour>()) b.Enable();
            return copy;
        }
        internal static void Remap(Component component, Dictionary<Object, Object> map)
        {
            for (var type = component.GetType(); type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(field.FieldType) && field.GetValue(component) is Object value && map.TryGetValue(value, out var mapped))
                        field.SetValue(component, mapped);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; }
        public int handle { get; }
        public Scene(string name, int handle) { this.name = name; this.handle = handle; }
    }
    public static class SceneManager
    {
        internal static Scene active = new Scene("Boot", 1);
        public static Scene GetActiveScene() => active;
        public static void MoveGameObjectToScene(GameObject gameObject, Scene scene) => gameObject.owningScene = scene;
    }
}

namespace UnityEngine.Rendering
{
    public static class GraphicsSettings { public static object currentRenderPipeline => null; }
}

namespace UnityEngine.Video
{
    /// <summary>Plays nothing: keeps the url and whether it is playing, as the TV code reads it.</summary>
    public sealed class VideoPlayer : Behaviour
    {
        public string url = "";
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Pause() => isPlaying = false;
        public void Stop() => isPlaying = false;
    }
}
