// Stand-in for the Unity engine, which can't be had here: only the members the plug-in and the example
// call. Objects live in one list, a frame runs Update on the live behaviours, and nothing is rendered:
// renderers, materials and textures only keep what is set on them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => Dot(this, this);
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : default;

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Reflect(Vector3 direction, Vector3 normal) => direction - normal * (2f * Dot(direction, normal));

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public string ToString(string format) => "(" + x.ToString(format) + ", " + y.ToString(format) + ", " + z.ToString(format) + ")";
        public override string ToString() => ToString("F2");
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            float half = angle * Mathf.Deg2Rad * 0.5f;
            var u = axis.normalized * (float)Math.Sin(half);
            return new Quaternion(u.x, u.y, u.z, (float)Math.Cos(half));
        }

        /// <summary>The reverse rotation of a unit quaternion.</summary>
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);

        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Tan(float f) => (float)Math.Tan(f);
        public static bool Approximately(float a, float b) =>
            Math.Abs(a - b) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), 1e-30f);
    }

    public static class Time
    {
        public static float fixedDeltaTime = 0.02f;
    }

    public struct LayerMask
    {
        public int value;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
    }

    [Flags]
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum LineTextureMode { Stretch, Tile }
    public enum LineAlignment { View, TransformZ }

    public class Object
    {
        private bool _destroyed;

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        /// <summary>Immediate here, where the engine waits for the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            if (obj != null)
                obj.OnDestroyed();
        }

        public static T[] FindObjectsOfType<T>() where T : Component =>
            GameObject.Live.SelectMany(g => g.Components).OfType<T>().ToArray();

        internal virtual void OnDestroyed() => _destroyed = true;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;

        // A destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || IsNull(a) && IsNull(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Live.Add(this);
        }

        public int layer { get; set; }
        public Transform transform { get; }

        /// <summary>Adds the component and, for a MonoBehaviour, runs its Awake as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Components.Add(component);
            if (component is MonoBehaviour)
                component.Send("Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

        public static GameObject Find(string name) => Live.FirstOrDefault(g => g.name == name);

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            Live.Remove(this);
            foreach (var child in transform.Children.ToArray())
                child.gameObject.OnDestroyed();
            foreach (var component in Components.ToArray())
                component.OnDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        /// <summary>Calls the named message method, public or not, as the engine does.</summary>
        internal void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                ?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            gameObject.Components.Remove(this);
        }
    }

    /// <summary>Position and rotation are kept in world space.</summary>
    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void GetPositionAndRotation(out Vector3 position, out Quaternion rotation)
        {
            position = this.position;
            rotation = this.rotation;
        }

        /// <summary>
        /// In this stub worldPositionStays is ignored and positions stay in world space, so a child
        /// never moves with its parent. In Unity, moving a parent carries its children with it.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        /// <summary>
        /// This stub keeps a fixed 16:9 ratio, while Unity works the aspect out from the screen or
        /// the target texture.
        /// </summary>
        public float aspect { get; set; } = 16f / 9f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;

        /// <summary>x and y run 0 to 1 across the view; z is the depth in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float height = orthographic ? orthographicSize * 2f : 2f * local.z * Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            return new Vector3(0.5f + local.x / (height * aspect), 0.5f + local.y / height, local.z);
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, value);
        }

        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public Vector2 textureScale { get; set; }
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }
        public bool useWorldSpace { get; set; }
        public int numCapVertices { get; set; }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];
    }

    public sealed class Shader : Object
    {
        /// <summary>There is no shader database here: every name is found.</summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    /// <summary>Keeps the properties set on it; with nothing to render, every shader has every property.</summary>
    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        /// <summary>
        /// This stub drops the shader, unlike Unity, where the material keeps the shader and
        /// renders with it.
        /// </summary>
        public Material(Shader shader) { }

        public int renderQueue { get; set; }

        public bool HasProperty(string name) => true;
        public void SetTexture(string name, Texture value) => _properties[name] = value;
        public void SetFloat(string name, float value) => _properties[name] = value;
        public void SetColor(string name, Color value) => _properties[name] = value;
        public Texture GetTexture(string name) => _properties.TryGetValue(name, out var value) ? value as Texture : null;
        /// <summary>
        /// This does nothing in this stub, unlike Unity, which turns the shader keyword on for the
        /// material.
        /// </summary>
        public void EnableKeyword(string keyword) { }
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D _white;
        private readonly Color[] _pixels;

        /// <summary>
        /// This stub keeps neither the format, the mip chain nor the height, while a Unity texture
        /// stores all three.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            _pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                    _white.SetPixel(0, 0, Color.white);
                }
                return _white;
            }
        }

        public int width { get; }

        /// <summary>
        /// In this stub, coordinates outside the texture throw or fall on another row. Unity clamps
        /// or repeats them according to the wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
        public Color GetPixel(int x, int y) => _pixels[y * width + x];

        /// <summary>Uploads to the graphics card in the engine; the pixels here are already in place.</summary>
        public void Apply() { }
    }

    /// <summary>The engine's part of a frame, which the host drives here.</summary>
    public static class Engine
    {
        /// <summary>Runs Update once on every live, enabled behaviour.</summary>
        public static void Frame()
        {
            foreach (var behaviour in Object.FindObjectsOfType<Behaviour>())
                if (behaviour != null && behaviour.enabled)
                    behaviour.Send("Update");
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        /// <summary>
        /// Here the listeners run inside LoadScene itself and no objects are destroyed. Unity loads
        /// on a later frame and, in Single mode, unloads the old scene's objects.
        /// </summary>
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>There are no scene files here: loading one only tells the listeners.</summary>
        public static void LoadScene(string sceneName) =>
            sceneLoaded?.Invoke(new Scene(), LoadSceneMode.Single);
    }
}
