// Stand-in for the Unity engine (UnityEngine): the plain object model, frame step, maths and
// colour types that PPR uses. Not the engine; Engine.Step does one frame of its main loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> s_live = new List<Object>();
        private bool m_destroyed;

        public virtual string name { get; set; }

        public Object() { s_live.Add(this); }

        // A destroyed object compares equal to null while the reference stays.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.m_destroyed;
            bool bNull = ReferenceEquals(b, null) || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction happens at once here: the object compares equal to null and leaves the live
        /// list straight away, whereas Unity's Destroy waits until after the current Update loop;
        /// DestroyImmediate is therefore the same call.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.m_destroyed = true;
            s_live.Remove(obj);
            obj.OnDestroyed();
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        protected virtual void OnDestroyed() { }

        /// <summary>
        /// Returns every live object of the type, inactive ones too; Unity's FindObjectsOfType
        /// leaves out inactive objects unless asked to include them.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => s_live.OfType<T>().ToArray();

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject clone = original.Copy(null);
            clone.name = original.name + "(Clone)";
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            return clone;
        }

        protected Object CloneObject()
        {
            Object copy = (Object)MemberwiseClone();
            s_live.Add(copy);
            return copy;
        }
    }

    public class GameObject : Object
    {
        private List<Component> m_components = new List<Component>();

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            activeSelf = true;
            Attach(new Transform());
        }

        public Transform transform => (Transform)m_components[0];
        public bool activeSelf { get; private set; }
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            Attach(component);
            // The loader relies on Awake running as the component is added.
            component.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
            return component;
        }

        private void Attach(Component component)
        {
            component.Bind(this);
            m_components.Add(component);
        }

        internal void Detach(Component component) => m_components.Remove(component);

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return m_components.OfType<T>()
                .Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }

        internal GameObject Copy(Transform parent)
        {
            GameObject copy = (GameObject)CloneObject();
            copy.m_components = new List<Component>();
            foreach (Component component in m_components)
                copy.Attach(component.Copy());
            copy.transform.Reset(parent);
            foreach (Transform child in transform.children)
                child.gameObject.Copy(copy.transform);
            return copy;
        }

        protected override void OnDestroyed()
        {
            foreach (Transform child in transform.children.ToArray()) Destroy(child.gameObject);
            foreach (Component component in m_components) Destroy(component);
        }
    }

    public class Component : Object
    {
        private GameObject m_gameObject;

        // Like Unity, a destroyed component no longer reaches its GameObject.
        public GameObject gameObject => this == null ? throw new NullReferenceException($"{GetType().Name} has been destroyed") : m_gameObject;
        public Transform transform => gameObject.transform;
        public override string name { get => m_gameObject?.name; set => m_gameObject.name = value; }

        internal void Bind(GameObject owner) => m_gameObject = owner;

        internal Component Copy()
        {
            Component copy = (Component)CloneObject();
            copy.OnCopied();
            return copy;
        }

        protected virtual void OnCopied() { }

        protected override void OnDestroyed()
        {
            // The components of a destroyed GameObject stay listed on it.
            if (m_gameObject != null) m_gameObject.Detach(this);
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        private Transform m_parent;
        internal List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Transform parent => m_parent;
        public int childCount => children.Count;
        public Vector3 forward => rotation.forward;

        public Vector3 position
        {
            // Only the parent's position is added; Unity also applies the parent's rotation and
            // scale, and here the rotation is not combined with the parent's.
            get => m_parent == null ? localPosition : m_parent.position + localPosition;
            set => localPosition = m_parent == null ? value : value - m_parent.position;
        }

        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            m_parent?.children.Remove(this);
            m_parent = parent;
            parent?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        internal void Reset(Transform parent)
        {
            children = new List<Transform>();
            m_parent = parent;
            parent?.children.Add(this);
        }

        protected override void OnDestroyed()
        {
            m_parent?.children.Remove(this);
            base.OnDestroyed();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Coroutine
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_routine;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_routine = routine;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<Coroutine> s_waiting = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            if (routine.MoveNext()) s_waiting.Add(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => s_waiting.Remove(routine);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    /// <summary>Stand-in only: one frame of the engine's main loop.</summary>
    public static class Engine
    {
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (behaviour == null || !behaviour.enabled || !behaviour.gameObject.activeInHierarchy) continue;
                // Only Update is called per frame, and Awake only on AddComponent; Unity also
                // calls Start before a script's first Update and LateUpdate after all Updates, and
                // neither runs here.
                behaviour.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                    ?.Invoke(behaviour, null);
            }
            foreach (Coroutine coroutine in MonoBehaviour.s_waiting.ToArray())
            {
                if (!MonoBehaviour.s_waiting.Contains(coroutine)) continue;
                // Each waiting coroutine resumes once per frame whatever it yielded, and stops
                // only when it ends or its owner is destroyed; Unity honours waits such as
                // WaitForSeconds and also stops a coroutine whose GameObject is deactivated.
                if (coroutine.m_owner == null || !coroutine.m_routine.MoveNext())
                    MonoBehaviour.s_waiting.Remove(coroutine);
            }
        }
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
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 0f ? this / magnitude : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    /// <summary>Plain stand-in: a rotation held as the direction it faces.</summary>
    public struct Quaternion
    {
        private Vector3 m_forward;
        private bool m_set;

        public Vector3 forward => m_set ? m_forward : Vector3.forward;
        public static Quaternion identity => default(Quaternion);
        public static Quaternion LookRotation(Vector3 forward) => new Quaternion { m_forward = forward.normalized, m_set = true };
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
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

        public static Color white => new Color(1f, 1f, 1f);
        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public static class ColorUtility
    {
        /// <summary>#RGB, #RRGGBB and #RRGGBBAA.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default(Color);
            // Unity also accepts the four-digit #RGBA form and colour names such as red, which
            // fail here.
            if (htmlString == null || !htmlString.StartsWith("#")) return false;
            string hex = htmlString.Substring(1);
            if (hex.Length == 3) hex = string.Concat(hex.Select(ch => new string(ch, 2)));
            if (hex.Length == 6) hex += "FF";
            if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
                return false;
            color = new Color((v >> 24) / 255f, (v >> 16 & 0xFF) / 255f, (v >> 8 & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public class ParticleSystem : Component
    {
        private MinMaxGradient m_startColor = new MinMaxGradient(Color.white);
        private bool m_colorOverLifetimeEnabled;
        private MinMaxGradient m_colorOverLifetime = new MinMaxGradient(new Gradient());

        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;

            public MinMaxGradient(Color color) : this() { this.color = color; }
            public MinMaxGradient(Gradient gradient) : this() { this.gradient = gradient; }
        }

        // The modules write through to their system, as Unity's do.
        public struct MainModule
        {
            private readonly ParticleSystem m_system;
            internal MainModule(ParticleSystem system) { m_system = system; }
            public MinMaxGradient startColor { get => m_system.m_startColor; set => m_system.m_startColor = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_system;
            internal ColorOverLifetimeModule(ParticleSystem system) { m_system = system; }
            public bool enabled { get => m_system.m_colorOverLifetimeEnabled; set => m_system.m_colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => m_system.m_colorOverLifetime; set => m_system.m_colorOverLifetime = value; }
        }
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();

        public Material(params string[] colorProperties)
        {
            foreach (string property in colorProperties) m_colors[property] = Color.white;
        }

        public Material(Material source)
        {
            name = source.name;
            m_colors = new Dictionary<string, Color>(source.m_colors);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(string name) => m_colors.ContainsKey(name);
        public Color GetColor(string name) => m_colors.TryGetValue(name, out Color c) ? c : default(Color);
        public void SetColor(string name, Color value) => m_colors[name] = value;
    }

    public class Renderer : Component
    {
        // The renderer's own copies: a copied renderer copies them again.
        public Material[] materials { get; set; } = new Material[0];

        /// <summary>
        /// Reading materials returns the stored array, so writing into it changes the renderer;
        /// Unity's getter returns a new copy of the array on each read.
        /// </summary>
        protected override void OnCopied() => materials = materials.Select(m => new Material(m)).ToArray();
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
    }

    public class Collider : Component
    {
    }
}
