// Stand-in for the engine (Unity): objects, their registry, game objects, components and assets.
// Only what the plug-in and the game stand-in call; no rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; } = "";

        public Object() { Engine.Objects.Add(this); }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object other ? this == other : o == null && destroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        public static void Destroy(Object o)
        {
            // Destruction happens at once here, so the object compares equal to null right after
            // this call; Unity destroys it only after the current Update loop.
            if (o == null) return;
            if (o is Component c && !(o is Transform)) c.gameObject.components.Remove(c);
            if (o is MonoBehaviour) Engine.Call(o, "OnDestroy");
            o.OnDestroyed();
        }

        internal virtual void OnDestroyed() { destroyed = true; Engine.Objects.Remove(this); }

        public static void DontDestroyOnLoad(Object o)
        {
            // Here a child object makes its whole root persist; Unity only accepts root game
            // objects, or components on them, and warns for any other object.
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.sceneName = Engine.DontDestroyScene;
        }

        /// <summary>Active objects only (a component on an inactive game object is not found).</summary>
        public static Object[] FindObjectsOfType(Type type) =>
            Engine.Objects.Where(o => type.IsInstanceOfType(o) && (!(o is Component c) || c.gameObject.activeInHierarchy)).ToArray();
        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();
        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, active or not.</summary>
        public static Object[] FindObjectsOfTypeAll(Type type) => Engine.Objects.Where(type.IsInstanceOfType).ToArray();
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal string sceneName = Engine.ActiveScene;
        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            transform.gameObject = this;
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        /// <summary>
        /// Only the flag changes here, and no callbacks run; Unity also calls OnEnable or OnDisable
        /// on the object's behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            // Awake is called here even on an inactive game object; Unity holds Awake back until
            // the object first becomes active.
            if (c is MonoBehaviour) Engine.Call(c, "Awake");
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component GetComponent(Type type) => type.IsInstanceOfType(transform) ? transform : components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() where T : Component => (T)GetComponent(typeof(T));
        public Component[] GetComponents(Type type) => new Component[] { transform }.Concat(components).Where(type.IsInstanceOfType).ToArray();

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.OnDestroyed();
            foreach (Component c in components.ToArray()) { if (c is MonoBehaviour) Engine.Call(c, "OnDestroy"); c.OnDestroyed(); }
            transform.parent?.children.Remove(transform);
            transform.OnDestroyed();
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public Transform transform => gameObject.transform;
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Transform root => parent == null ? this : parent.root;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];

        public void SetParent(Transform p, bool worldPositionStays)
        {
            // worldPositionStays is ignored: only the parent link changes, and no position is kept
            // or adjusted.
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        /// <summary>
        /// anchorMin and anchorMax start at (0, 0) here; a RectTransform made in Unity starts with
        /// both at (0.5, 0.5).
        /// </summary>
        public Vector2 anchorMin, anchorMax, pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100, 100);

        /// <summary>Corners in screen pixels (y up): bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect p = parent is RectTransform pr ? WorldRect(pr) : new Rect(0, 0, Screen.width, Screen.height);
            Rect r = WorldRect(this, p);
            corners[0] = new Vector3(r.x, r.y, 0); corners[1] = new Vector3(r.x, r.yMax, 0);
            corners[2] = new Vector3(r.xMax, r.yMax, 0); corners[3] = new Vector3(r.xMax, r.y, 0);
        }

        static Rect WorldRect(RectTransform t)
        {
            var c = new Vector3[4];
            t.GetWorldCorners(c);
            return Rect.MinMaxRect(c[0].x, c[0].y, c[2].x, c[2].y);
        }

        // A canvas fills the screen; other rects sit on their anchors with their pivot, y going up.
        static Rect WorldRect(RectTransform t, Rect p)
        {
            if (t.GetComponent<Canvas>() != null) return p;
            float w = (t.anchorMax.x - t.anchorMin.x) * p.width + t.sizeDelta.x;
            float h = (t.anchorMax.y - t.anchorMin.y) * p.height + t.sizeDelta.y;
            float ax = p.x + p.width * (t.anchorMin.x + t.anchorMax.x) / 2f + t.anchoredPosition.x;
            float ay = p.y + p.height * (t.anchorMin.y + t.anchorMax.y) / 2f + t.anchoredPosition.y;
            return new Rect(ax - t.pivot.x * w, ay - t.pivot.y * h, w, h);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            Engine.Coroutines.Add(co);
            co.Step();
            return co;
        }
    }

    /// <summary>A running coroutine; nested enumerators run to their end before the outer one goes on.</summary>
    public sealed class Coroutine
    {
        readonly MonoBehaviour _owner;
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { _owner = owner; _stack.Push(routine); }

        internal void Step()
        {
            if (_owner == null || !_owner.gameObject.activeInHierarchy) { done = true; return; }
            while (_stack.Count > 0)
            {
                if (_waiting != null && _waiting.keepWaiting) return;
                _waiting = null;
                IEnumerator top = _stack.Peek();
                if (!top.MoveNext()) { _stack.Pop(); continue; }
                if (top.Current is IEnumerator inner) { _stack.Push(inner); continue; }
                _waiting = top.Current as CustomYieldInstruction;
                return;
            }
            done = true;
        }
        CustomYieldInstruction _waiting;
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float _until;
        public WaitForSecondsRealtime(float time) { _until = Time.unscaledTime + time; }
        public override bool keepWaiting => Time.unscaledTime < _until;
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _props;
        readonly HashSet<string> _keywords;

        public Material(Material source)
        {
            name = source.name;
            _props = new Dictionary<string, object>(source._props);
            _keywords = new HashSet<string>(source._keywords);
        }

        /// <summary>Stand-in for a material made from a shader: the shader's properties with their defaults.</summary>
        public Material(string name, params string[] properties)
        {
            this.name = name;
            _props = properties.ToDictionary(p => p, p => (object)0f);
            _keywords = new HashSet<string>();
        }

        public bool HasProperty(string property) => _props.ContainsKey(property);
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
        public void SetFloat(string property, float value) => _props[property] = value;
        public void SetColor(string property, Color value) => _props[property] = value;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        readonly Color[] _pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; _pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        /// <summary>
        /// Does nothing here; in Unity it uploads the pixels set so far to the graphics card.
        /// </summary>
        public void Apply() { }
    }

    public enum SpriteMeshType { FullRect, Tight }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Vector4 border { get; private set; }

        /// <summary>
        /// Only the texture and border are kept; rect, pivot, pixelsPerUnit, extrude and meshType
        /// are ignored, while Unity builds the sprite from them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new Sprite { texture = texture, border = border };
    }
}
