// Stand-in for the parts of the Unity engine that the plug-in and the host program use: the object
// model (GameObject, Component, Transform), vector maths with Unity's conventions (left-handed, Y up,
// yaw turns +Z toward +X), box-collider ray casts, bounds, a small animator that plays clips in
// controller states, IMGUI calls that are recorded instead of drawn, and PlayerLoop, which runs
// frames the way the engine does. No rendering.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    // ---------- maths ----------

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0f, 0f);
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public Vector2 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : zero;

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : zero;

        public void Normalize() => this = normalized;

        /// <summary>
        /// Any index other than 0 or 1 gives z in this stub, while Unity's Vector3 indexer throws
        /// IndexOutOfRangeException for indexes outside 0 to 2.
        /// </summary>
        public float this[int i] => i == 0 ? x : i == 1 ? y : z;

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        // Unity calls two vectors equal when they differ by less than 1e-5.
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        private static Quaternion AngleAxis(float deg, Vector3 axis)
        {
            float h = deg * Mathf.Deg2Rad * 0.5f, s = MathF.Sin(h);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(h));
        }

        // Unity applies z, then x, then y.
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, new Vector3(1f, 0f, 0f)) * AngleAxis(z, Vector3.forward);

        public Vector3 eulerAngles
        {
            get
            {
                float m12 = 2f * (y * z - w * x);
                float ex, ey, ez;
                ex = MathF.Asin(Mathf.Clamp(-m12, -1f, 1f));
                if (MathF.Abs(m12) < 0.9999f)
                {
                    ey = MathF.Atan2(2f * (x * z + w * y), 1f - 2f * (x * x + y * y));
                    ez = MathF.Atan2(2f * (x * y + w * z), 1f - 2f * (x * x + z * z));
                }
                else
                {
                    ey = MathF.Atan2(-2f * (x * z - w * y), 1f - 2f * (y * y + z * z));
                    ez = 0f;
                }
                static float Deg(float r) { float d = r * Mathf.Rad2Deg % 360f; return d < 0f ? d + 360f : d; }
                return new Vector3(Deg(ex), Deg(ey), Deg(ez));
            }
        }

        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            Vector3 f = forward.normalized;
            if (f.sqrMagnitude < 1e-10f) return identity;
            Vector3 r = Vector3.Cross(up, f).normalized;
            if (r.sqrMagnitude < 1e-10f) r = new Vector3(1f, 0f, 0f);
            Vector3 u = Vector3.Cross(f, r);
            // Columns r, u, f of the rotation matrix.
            float m00 = r.x, m01 = u.x, m02 = f.x, m10 = r.y, m11 = u.y, m12 = f.y, m20 = r.z, m21 = u.z, m22 = f.z;
            float tr = m00 + m11 + m22, s;
            if (tr > 0f) { s = MathF.Sqrt(tr + 1f) * 2f; return new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s); }
            if (m00 > m11 && m00 > m22) { s = MathF.Sqrt(1f + m00 - m11 - m22) * 2f; return new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s); }
            if (m11 > m22) { s = MathF.Sqrt(1f + m11 - m00 - m22) * 2f; return new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s); }
            s = MathF.Sqrt(1f + m22 - m00 - m11) * 2f;
            return new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            float dot = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            if (dot < 0f) { b = new Quaternion(-b.x, -b.y, -b.z, -b.w); dot = -dot; }
            float wa = 1f - t, wb = t;
            if (dot < 0.9995f)
            {
                float th = MathF.Acos(dot), sn = MathF.Sin(th);
                wa = MathF.Sin((1f - t) * th) / sn; wb = MathF.Sin(t * th) / sn;
            }
            var q = new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb);
            float n = MathF.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public const float Rad2Deg = 180f / MathF.PI;
        public const float Deg2Rad = MathF.PI / 180f;

        public static float Abs(float f) => MathF.Abs(f);
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static float Min(float a, float b) => MathF.Min(a, b);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
    }

    public static class Random
    {
        private static readonly System.Random Rng = new System.Random();

        public static int Range(int min, int max) => Rng.Next(min, max);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Ray
    {
        public Vector3 origin, direction;

        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct Bounds
    {
        public Vector3 center, extents;

        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public bool Contains(Vector3 p) =>
            p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;

        public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));

        public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }

        public void SetMinMax(Vector3 mn, Vector3 mx) { extents = (mx - mn) * 0.5f; center = mn + extents; }
    }

    // ---------- objects ----------

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object : Il2CppSystem.Object
    {
        // Every object made, so that the Find calls and the frame loop can see them.
        internal static readonly List<Object> All = new List<Object>();

        public Object() { All.Add(this); }

        private string _name = "";
        public virtual string name { get => _name; set => _name = value; }

        public IntPtr GetCachedPtr() => Pointer;

        /// <summary>
        /// This stub gives the bare name, while Unity's Object.ToString adds the type in
        /// parentheses after the name.
        /// </summary>
        public override string ToString() => name;

        private static bool InScene(Object o) =>
            o is GameObject g ? g.activeInHierarchy : o is Component c && c.gameObject.activeInHierarchy;

        /// <summary>
        /// The sort mode is ignored in this stub and results come in creation order; Unity sorts by
        /// instance ID when InstanceID is asked for.
        /// </summary>
        public static Il2CppReferenceArray<Object> FindObjectsByType(Il2CppSystem.Type type, FindObjectsSortMode mode) =>
            new Il2CppReferenceArray<Object>(All.Where(o => type.Managed.IsInstanceOfType(o) && InScene(o)).ToArray());

        internal static IEnumerable<T> Live<T>() where T : Component => All.OfType<T>().Where(c => c.gameObject.activeInHierarchy);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name) { this.name = name; AddComponent<Transform>(); }

        public Transform transform => (Transform)Components[0];
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type t)
        {
            // As in the real loader, a managed type unknown to IL2CPP can't be created.
            if (!ClassInjector.IsKnown(t)) throw new InvalidOperationException($"Type {t.FullName} is not registered in IL2CPP");
            var withPtr = t.GetConstructor(new[] { typeof(IntPtr) });
            var c = (Component)(withPtr != null ? withPtr.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(t));
            c.gameObject = this;
            Components.Add(c);
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : Component => gameObject.Components.OfType<T>().FirstOrDefault();

        public Il2CppArrayBase<T> GetComponents<T>() where T : Component => new Il2CppArrayBase<T>(gameObject.Components.OfType<T>().ToArray());

        public T GetComponentInParent<T>() where T : Component
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.activeInHierarchy ? t.GetComponent<T>() : null;
                if (c != null) return c;
            }
            return null;
        }

        public T GetComponentInChildren<T>() where T : Component => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) where T : Component => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.Components.OfType<T>());
                foreach (var c in t.Children) Walk(c);
            }
            Walk(transform);
            return new Il2CppArrayBase<T>(found.ToArray());
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }

        public MonoBehaviour(IntPtr ptr) { }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => _parent;
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => Children.Count;

        // Keeps the local position, rotation and scale.
        public void SetParent(Transform p)
        {
            // The local values are kept, so the world position changes with the new parent, unlike
            // Unity's one-argument SetParent, which keeps the world position and recomputes the
            // local values.
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p)
        {
            var v = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? v : _parent.TransformPoint(v);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (_parent != null) p = _parent.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        public Vector3 TransformVector(Vector3 v)
        {
            v = localRotation * Vector3.Scale(localScale, v);
            return _parent == null ? v : _parent.TransformVector(v);
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public void SetPositionAndRotation(Vector3 p, Quaternion q) { position = p; rotation = q; }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t._parent) if (t == p) return true;
            return false;
        }
    }

    // ---------- time, screen, input state, resources ----------

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Unity's Screen.width and Screen.height can only be read (the resolution changes through
        /// Screen.SetResolution); here the host program sets them directly.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        /// <summary>
        /// Starts locked in this stub, whereas Unity starts with CursorLockMode.None.
        /// </summary>
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
    }

    public static class Resources
    {
        // Every object of the type, inactive ones and assets included.
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) =>
            new Il2CppReferenceArray<Object>(Object.All.Where(type.Managed.IsInstanceOfType).ToArray());
    }

    // ---------- physics and meshes ----------

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }

        internal virtual bool Cast(Vector3 origin, Vector3 dir, out float dist) { dist = 0f; return false; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // The ray against the box in the collider's own space; the scale and rotation of the
        // transform carry over, and a ray that starts inside the box hits nothing.
        internal override bool Cast(Vector3 origin, Vector3 dir, out float dist)
        {
            dist = 0f;
            Vector3 o = transform.InverseTransformPoint(origin), d = transform.InverseTransformPoint(origin + dir) - o;
            Vector3 mn = center - size * 0.5f, mx = center + size * 0.5f;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int a = 0; a < 3; a++)
            {
                if (MathF.Abs(d[a]) < 1e-9f)
                {
                    if (o[a] < mn[a] || o[a] > mx[a]) return false;
                    continue;
                }
                float t1 = (mn[a] - o[a]) / d[a], t2 = (mx[a] - o[a]) / d[a];
                near = MathF.Max(near, MathF.Min(t1, t2));
                far = MathF.Min(far, MathF.Max(t1, t2));
            }
            if (far < near || near < 0f) return false;
            dist = near;
            return true;
        }
    }

    public static class Physics
    {
        /// <summary>
        /// The layerMask of the public calls never reaches this method, so every layer is hit here,
        /// while Unity skips colliders whose layer is not in the mask; UseGlobal acts as Collide
        /// here, which matches Unity's default for Physics.queriesHitTriggers.
        /// </summary>
        private static RaycastHit[] Cast(Vector3 origin, Vector3 dir, float max, QueryTriggerInteraction q)
        {
            dir = dir.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Object.Live<Collider>().ToList())
            {
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                if (c.Cast(origin, dir, out float d) && d <= max)
                    hits.Add(new RaycastHit { collider = c, distance = d, point = origin + dir * d });
            }
            return hits.ToArray();
        }

        public static Il2CppStructArray<RaycastHit> RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            new Il2CppStructArray<RaycastHit>(Cast(ray.origin, ray.direction, maxDistance, q));

        public static Il2CppStructArray<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            new Il2CppStructArray<RaycastHit>(Cast(origin, direction, maxDistance, q));

        public static int RaycastNonAlloc(Ray ray, Il2CppStructArray<RaycastHit> results, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = Cast(ray.origin, ray.direction, maxDistance, q);
            int n = Math.Min(hits.Length, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        // The world box around the corners of the mesh on the same object.
        public Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds m = mf.sharedMesh.bounds, w = default;
                for (int c = 0; c < 8; c++)
                {
                    var p = transform.TransformPoint(new Vector3((c & 1) == 0 ? m.min.x : m.max.x, (c & 2) == 0 ? m.min.y : m.max.y, (c & 4) == 0 ? m.min.z : m.max.z));
                    if (c == 0) w = new Bounds(p, Vector3.zero); else w.Encapsulate(p);
                }
                return w;
            }
        }
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        /// <summary>
        /// Takes the first enabled camera on an active object with no tag test, unlike Unity, which
        /// looks for an enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => Object.Live<Camera>().FirstOrDefault(c => c.enabled);

        public Ray ViewportPointToRay(Vector3 p)
        {
            float tan = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var local = new Vector3((p.x - 0.5f) * 2f * tan * Screen.width / Screen.height, (p.y - 0.5f) * 2f * tan, 1f);
            // The ray starts at the camera's position in this stub, while Unity starts its
            // viewport and screen rays on the camera's near plane.
            return new Ray(transform.position, transform.rotation * local);
        }
    }

    // ---------- animation ----------

    public sealed class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
        public bool isLooping { get; set; }
    }

    public sealed class Avatar : Object
    {
        public bool isHuman { get; set; } = true;
        public bool isValid { get; set; } = true;
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public sealed class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    /// <summary>A state of a controller layer, playing one clip (stand-in only).</summary>
    public sealed class AnimatorState
    {
        public string name;
        public AnimationClip clip;
        public int fullPathHash;
        public int nameHash => Animator.StringToHash(name);
    }

    /// <summary>A controller layer; its first state is the default (stand-in only).</summary>
    public sealed class AnimatorControllerLayer
    {
        public string name;
        public float defaultWeight = 1f;
        public readonly List<AnimatorState> states = new List<AnimatorState>();
    }

    public class RuntimeAnimatorController : Object
    {
        public readonly List<AnimatorControllerLayer> layers = new List<AnimatorControllerLayer>();
        public readonly List<AnimatorControllerParameter> parameterList = new List<AnimatorControllerParameter>();

        // The controller whose layers and states play: itself, or an override's base.
        internal virtual RuntimeAnimatorController Source => this;

        internal virtual AnimationClip Resolve(AnimationClip clip) => clip;

        public Il2CppReferenceArray<AnimationClip> animationClips =>
            new Il2CppReferenceArray<AnimationClip>((Source?.layers ?? layers).SelectMany(l => l.states).Select(s => Resolve(s.clip)).Distinct().ToArray());

        /// <summary>Adds a layer with one state per clip, named as the clip (stand-in only).</summary>
        public AnimatorControllerLayer AddLayer(string layerName, float weight, params AnimationClip[] clips)
        {
            var l = new AnimatorControllerLayer { name = layerName, defaultWeight = weight };
            foreach (var c in clips) l.states.Add(new AnimatorState { name = c.name, clip = c, fullPathHash = Animator.StringToHash(layerName + "." + c.name) });
            layers.Add(l);
            return l;
        }
    }

    public sealed class AnimatorOverrideController : RuntimeAnimatorController
    {
        private readonly Dictionary<AnimationClip, AnimationClip> _overrides = new Dictionary<AnimationClip, AnimationClip>();

        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public int overridesCount => _overrides.Count;

        // The clip that plays in the original's place: its override, or the original itself.
        public AnimationClip this[AnimationClip original]
        {
            get => original != null && _overrides.TryGetValue(original, out var c) ? c : original;
            set
            {
                if (original == null) return;
                if (value == null || value == original) _overrides.Remove(original);
                else _overrides[original] = value;
            }
        }

        internal override RuntimeAnimatorController Source => runtimeAnimatorController?.Source;

        internal override AnimationClip Resolve(AnimationClip clip) => this[clip];
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public int shortNameHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
        public bool loop { get; internal set; }
        public float speed { get; internal set; }
        public float speedMultiplier { get; internal set; }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }
    }

    public sealed class Animator : Behaviour
    {
        private sealed class Layer
        {
            public AnimatorControllerLayer Def;
            public AnimatorState State;
            public float Time;
            public float Weight;
        }

        private RuntimeAnimatorController _ctrl;
        private Layer[] _layers = Array.Empty<Layer>();
        private readonly Dictionary<int, float> _values = new Dictionary<int, float>();

        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public Avatar avatar { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;
        public bool isInitialized => _ctrl != null;
        public AnimatorCullingMode cullingMode { get; set; }
        public int layerCount => _layers.Length;
        // The body is where the animator's object is.
        public Vector3 bodyPosition => transform.position;
        /// <summary>
        /// Both body values follow the transform here; in Unity they are the humanoid body's
        /// mass-centre position and rotation, which move with the pose.
        /// </summary>
        public Quaternion bodyRotation => transform.rotation;

        // A new controller starts every layer in its default state at its own weight.
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _ctrl;
            set
            {
                _ctrl = value;
                var src = value?.Source;
                _layers = src == null ? Array.Empty<Layer>() : src.layers.Select((l, i) => new Layer { Def = l, State = l.states.FirstOrDefault(), Weight = i == 0 ? 1f : l.defaultWeight }).ToArray();
                _values.Clear();
            }
        }

        public Il2CppReferenceArray<AnimatorControllerParameter> parameters =>
            new Il2CppReferenceArray<AnimatorControllerParameter>(_ctrl?.Source?.parameterList.ToArray() ?? Array.Empty<AnimatorControllerParameter>());

        private AnimationClip ClipOf(Layer l) => l.State == null ? null : _ctrl.Resolve(l.State.clip);

        internal void Advance(float dt)
        {
            foreach (var l in _layers)
            {
                var c = ClipOf(l);
                if (c != null) l.Time += dt * speed / MathF.Max(c.length, 1e-4f);
            }
        }

        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            // A layer of -1, which Unity takes to mean the first layer that has the state, indexes
            // the array directly here and throws; the state also switches at once.
            var s = _layers[layer].Def.states.FirstOrDefault(st => st.fullPathHash == stateNameHash || st.nameHash == stateNameHash);
            if (s == null) { Console.WriteLine($"[Warning:  Unity] Animator.Play: state {stateNameHash} not found"); return; }
            _layers[layer].State = s;
            _layers[layer].Time = normalizedTime;
        }

        public bool HasState(int layerIndex, int stateID) =>
            layerIndex < _layers.Length && _layers[layerIndex].Def.states.Any(s => s.fullPathHash == stateID || s.nameHash == stateID);

        /// <summary>
        /// This stub has no transitions, so it never reports one, while Unity returns true during a
        /// cross-fade.
        /// </summary>
        public bool IsInTransition(int layerIndex) => false;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            var l = _layers[layerIndex];
            var c = ClipOf(l);
            return new AnimatorStateInfo
            {
                fullPathHash = l.State?.fullPathHash ?? 0, shortNameHash = l.State?.nameHash ?? 0, normalizedTime = l.Time,
                length = c?.length ?? 0f, loop = c != null && c.isLooping, speed = 1f, speedMultiplier = 1f,
            };
        }

        public Il2CppStructArray<AnimatorClipInfo> GetCurrentAnimatorClipInfo(int layerIndex)
        {
            var c = ClipOf(_layers[layerIndex]);
            return new Il2CppStructArray<AnimatorClipInfo>(c == null ? Array.Empty<AnimatorClipInfo>() : new[] { new AnimatorClipInfo { clip = c, weight = 1f } });
        }

        public string GetLayerName(int i) => _layers[i].Def.name;
        public float GetLayerWeight(int i) => _layers[i].Weight;
        public void SetLayerWeight(int i, float w) => _layers[i].Weight = w;

        /// <summary>
        /// Parameters here are untyped and untested: any hash can be set or read, and a missing one
        /// reads 0 with no message, while Unity logs a warning for a parameter the controller does
        /// not have.
        /// </summary>
        public float GetFloat(int id) => _values.TryGetValue(id, out var v) ? v : 0f;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public void SetFloat(int id, float v) => _values[id] = v;
        public bool GetBool(int id) => GetFloat(id) != 0f;
        public void SetBool(int id, bool v) => _values[id] = v ? 1f : 0f;
        public int GetInteger(int id) => (int)GetFloat(id);

        private static uint[] _crc;

        // CRC-32 of the text, as Unity hashes state and parameter names.
        public static int StringToHash(string name)
        {
            if (_crc == null)
            {
                var t = new uint[256];
                for (uint i = 0; i < 256; i++)
                {
                    uint c = i;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[i] = c;
                }
                _crc = t;
            }
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name)) crc = _crc[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return unchecked((int)~crc);
        }
    }

    // ---------- IMGUI ----------

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class Font : Object { }

    public sealed class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment; wordWrap = other.wordWrap; fontStyle = other.fontStyle; font = other.font; fontSize = other.fontSize;
        }

        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public FontStyle fontStyle { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
    }

    public sealed class GUISkin
    {
        public GUIStyle box { get; } = new GUIStyle();
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;

        /// <summary>What OnGUI drew in the last frame, one line a call (stand-in only).</summary>
        public static readonly List<string> Drawn = new List<string>();

        public static void Box(Rect r, string text, GUIStyle style) => Record("box", r, text, style);

        public static void Label(Rect r, string text, GUIStyle style) => Record("label", r, text, style);

        private static void Record(string what, Rect r, string text, GUIStyle style) =>
            Drawn.Add(string.Format(CultureInfo.InvariantCulture, "{0} '{1}' at {2:0},{3:0} size {4:0}x{5:0} {6} font {7} {8}",
                what, text, r.x, r.y, r.width, r.height, color, style.font?.name ?? "default", style.fontSize));
    }

    // ---------- the frame loop ----------

    /// <summary>
    /// Runs frames as the engine does (stand-in only): time, input and animators advance, then
    /// Update, LateUpdate and OnGUI are called on every active, enabled MonoBehaviour that declares
    /// them. An exception in one of them is logged and the frame goes on.
    /// </summary>
    public static class PlayerLoop
    {
        public const float FrameTime = 1f / 60f;
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        public static void Step()
        {
            Time.time += FrameTime;
            Time.unscaledTime += FrameTime;
            InputSystem.Keyboard.current?.Advance();
            InputSystem.Mouse.current?.Advance();
            // Animators advance before Update in this stub; Unity evaluates animation after Update
            // and before LateUpdate, so Update here sees the pose of the current frame.
            foreach (var a in Object.Live<Animator>().Where(a => a.enabled).ToList()) a.Advance(FrameTime);
            var behaviours = Object.Live<MonoBehaviour>().ToList();
            Send(behaviours, "Update");
            Send(behaviours, "LateUpdate");
            GUI.Drawn.Clear();
            // OnGUI runs once a frame here; Unity calls it once for each GUI event, with at least
            // a layout and a repaint pass a frame.
            Send(behaviours, "OnGUI");
        }

        private static void Send(List<MonoBehaviour> behaviours, string message)
        {
            foreach (var b in behaviours)
            {
                var key = (b.GetType(), message);
                if (!Messages.TryGetValue(key, out var m))
                    Messages[key] = m = key.Item1.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (m == null || !b.isActiveAndEnabled) continue;
                try { m.Invoke(b, null); }
                catch (TargetInvocationException e) { Console.WriteLine($"[Error  :  Unity] {message} of {b.GetType().Name}: {e.InnerException}"); }
            }
        }
    }
}
