// Stand-in for Unity's core types: plain values and a scene tree of objects, no engine behind it.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {
    public struct Vector2 {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        /// <summary>
        /// Prints the full float values, where Unity's Vector2 and Vector3 ToString round each one
        /// to a fixed number of decimals.
        /// </summary>
        public override string ToString() { return "(" + x + ", " + y + ")"; }
    }

    public struct Vector3 {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public override string ToString() { return "(" + x + ", " + y + ", " + z + ")"; }
    }

    public struct Color {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect {
        public float xMin, yMin, width, height;
        public float xMax => xMin + width;
        public float yMax => yMin + height;
    }

    public static class Mathf {
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static int Min(int a, int b) { return a < b ? a : b; }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float Clamp(float v, float min, float max) { return v < min ? min : v > max ? max : v; }
    }

    public class Object {
        public string name;
        bool destroyed;
        // Like Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) {
            bool an = (object)a == null || a.destroyed, bn = (object)b == null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object o) { return o is Object u && this == u; }
        public override int GetHashCode() { return base.GetHashCode(); }
        // Destroys a game object with its children and components, calling OnDestroy on behaviours.
        public static void Destroy(Object o) {
            // This stub destroys the object at once, children first and then components. Unity's
            // Destroy waits until after the current frame's updates, so there the object still
            // compares unequal to null right after the call.
            if (o == null) return;
            if (o is GameObject go) {
                foreach (Transform c in new List<Transform>(go.transform.children)) Destroy(c.gameObject);
                foreach (Component c in go.components) Destroy(c);
                go.transform.SetParent(null);
            }
            else if (o is MonoBehaviour mb)
                mb.GetType().GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(mb, null);
            o.destroyed = true;
        }
    }

    public class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; private set; }
        public bool activeSelf = true;
        public GameObject(string name, params Type[] components) {
            this.name = name;
            Type t = Array.Find(components, c => typeof(Transform).IsAssignableFrom(c)) ?? typeof(Transform);
            transform = (Transform)AddComponent(t);
            foreach (Type c in components) if (c != t) AddComponent(c);
        }
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// This stub only sets the flag. Unity also runs OnEnable or OnDisable on the object's
        /// behaviours, and this stub never calls either.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }
        // Adding a behaviour calls its Awake, as Unity does.
        public Component AddComponent(Type t) {
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            // This stub calls Awake even when the object or a parent is inactive, and it never
            // calls OnEnable. Unity calls both only once the object is active.
            t.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
            return c;
        }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component GetComponent(Type t) { return components.Find(c => t.IsInstanceOfType(c)); }
        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public Component GetComponent(Type t) { return gameObject.GetComponent(t); }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
    }

    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { }

    public class Sprite : Object {
        public Sprite(string name) { this.name = name; }
    }

    public class Transform : Component {
        Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 position;
        public Vector3 localScale = new Vector3(1, 1, 1);
        public Transform parent { get { return parentT; } set { SetParent(value); } }
        public virtual Vector3 localPosition { get { return position; } set { position = value; } }
        public int childCount => children.Count;
        public Transform GetChild(int i) { return children[i]; }
        // Local values are kept in both cases; this stand-in does not recompute them.
        public void SetParent(Transform p, bool worldPositionStays = true) {
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
        }
        public Vector3 lossyScale {
            get {
                Vector3 s = parentT == null ? new Vector3(1, 1, 1) : parentT.lossyScale;
                return new Vector3(s.x * localScale.x, s.y * localScale.y, s.z * localScale.z);
            }
        }
        public Vector3 TransformPoint(Vector3 p) {
            Vector3 inParent = localPosition + new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z);
            return parentT == null ? inParent : parentT.TransformPoint(inParent);
        }
        public Vector3 InverseTransformPoint(Vector3 world) {
            Vector3 d = (parentT == null ? world : parentT.InverseTransformPoint(world)) - localPosition;
            return new Vector3(d.x / localScale.x, d.y / localScale.y, d.z / localScale.z);
        }
        // Finds a descendant by a slash-separated path of names.
        public Transform Find(string path) {
            Transform at = this;
            foreach (string part in path.Split('/')) {
                at = at.children.Find(c => c.gameObject.name == part);
                if (at == null) return null;
            }
            return at;
        }
    }

    // Position is the pivot's place relative to the parent rect, from anchors, anchoredPosition
    // and sizeDelta as in Unity's layout.
    public class RectTransform : Transform {
        public enum Edge { Left, Right, Top, Bottom }
        public enum Axis { Horizontal, Vertical }
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100, 100), pivot = new Vector2(0.5f, 0.5f);
        float z;
        Rect ParentRect => parent is RectTransform p ? p.rect : default;
        public Rect rect {
            get {
                Rect pr = ParentRect;
                float w = pr.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float h = pr.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect { xMin = -pivot.x * w, yMin = -pivot.y * h, width = w, height = h };
            }
        }
        Vector2 AnchorPoint {
            get {
                Rect pr = ParentRect, r = rect;
                return new Vector2(pr.xMin + pr.width * anchorMin.x + (pr.width * (anchorMax.x - anchorMin.x)) * pivot.x,
                    pr.yMin + pr.height * anchorMin.y + (pr.height * (anchorMax.y - anchorMin.y)) * pivot.y);
            }
        }
        public override Vector3 localPosition {
            get { Vector2 a = AnchorPoint; return new Vector3(a.x + anchoredPosition.x, a.y + anchoredPosition.y, z); }
            set { Vector2 a = AnchorPoint; anchoredPosition = new Vector2(value.x - a.x, value.y - a.y); z = value.z; }
        }
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size) {
            bool horizontal = edge == Edge.Left || edge == Edge.Right;
            float anchor = edge == Edge.Right || edge == Edge.Top ? 1 : 0;
            float sign = anchor == 1 ? -1 : 1;
            if (horizontal) {
                anchorMin.x = anchorMax.x = anchor;
                sizeDelta.x = size;
                anchoredPosition.x = sign * (inset + size * (anchor == 1 ? 1 - pivot.x : pivot.x));
            } else {
                anchorMin.y = anchorMax.y = anchor;
                sizeDelta.y = size;
                anchoredPosition.y = sign * (inset + size * (anchor == 1 ? 1 - pivot.y : pivot.y));
            }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size) {
            Rect pr = ParentRect;
            if (axis == Axis.Horizontal) sizeDelta.x = size - pr.width * (anchorMax.x - anchorMin.x);
            else sizeDelta.y = size - pr.height * (anchorMax.y - anchorMin.y);
        }
        // Lower left, upper left, upper right, lower right, in world space.
        public void GetWorldCorners(Vector3[] corners) {
            // In this stub, an array shorter than four throws. Unity logs an error instead and
            // leaves the array unfilled.
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
        }
    }

    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
}
