// Stand-in for the Unity engine (UnityEngine.dll). It holds only the members that the plugin, the
// other stand-ins and the host's run call. Nothing is drawn and no animation advances; PlayerLoop
// is the host's side, which runs frames.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        HideAndDontSave = 61
    }

    public class Object
    {
        private string _name;
        private bool _destroyed;

        public virtual string name
        {
            get { return _name; }
            set { _name = value; }
        }

        public HideFlags hideFlags { get; set; }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed;
            bool bNull = b is null || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return base.GetHashCode(); }

        // Destroys at once rather than at the end of the frame.
        public static void Destroy(Object obj)
        {
            if (obj != null) obj.Teardown();
        }

        // There are no scene loads here, so every object already outlives them.
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void Teardown() { _destroyed = true; }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Live.Add(this);
            // Asking for a RectTransform makes it the object's transform.
            transform = (Transform)AddComponent(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in components)
            {
                if (type != typeof(RectTransform)) AddComponent(type);
            }
        }

        public Transform transform { get; private set; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            Components.Add(component);
            // Awake runs at once, as in the engine.
            if (component is MonoBehaviour behaviour) behaviour.Send("Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component { return (T)GetComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            return Components.Find(type.IsInstanceOfType);
        }

        internal override void Teardown()
        {
            for (int i = transform.childCount - 1; i >= 0; i--) Destroy(transform.GetChild(i).gameObject);
            transform.SetParent(null, false);
            foreach (Component component in Components.ToArray()) component.Teardown();
            Live.Remove(this);
            base.Teardown();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }

        internal override void Teardown()
        {
            gameObject.Components.Remove(this);
            base.Teardown();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled { get { return enabled && this != null; } }
    }

    public class MonoBehaviour : Behaviour
    {
        // Calls an engine message such as Awake or LateUpdate, when the class declares it.
        internal void Send(string message)
        {
            MethodInfo method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null) method.Invoke(this, null);
        }
    }

    // Positions and rotations are not modelled; the hierarchy and the scale are.
    public class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);
        public int childCount { get { return _children.Count; } }

        public Transform GetChild(int index) { return _children[index]; }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (!(parent is null)) parent._children.Remove(this);
            parent = newParent;
            if (!(newParent is null)) newParent._children.Add(this);
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t.parent)
            {
                if (t == ancestor) return true;
            }
            return false;
        }

        public void SetAsLastSibling()
        {
            if (parent is null) return;
            parent._children.Remove(this);
            parent._children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }

        // Size beyond the span of the anchors. With no positions, the rect sits on its pivot.
        public Vector2 sizeDelta
        {
            get { return new Vector2(offsetMax.x - offsetMin.x, offsetMax.y - offsetMin.y); }
            set
            {
                offsetMin = new Vector2(-value.x * pivot.x, -value.y * pivot.y);
                offsetMax = new Vector2(value.x * (1f - pivot.x), value.y * (1f - pivot.y));
            }
        }

        public Rect rect
        {
            get
            {
                RectTransform parentRect = parent as RectTransform;
                float parentHeight = parentRect != null ? parentRect.rect.height : 0f;
                return new Rect(parentHeight * (anchorMax.y - anchorMin.y) + sizeDelta.y);
            }
        }
    }

    // Only the height is read.
    public struct Rect
    {
        public Rect(float height) { this.height = height; }
        public float height { get; }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public static Vector2 one { get { return new Vector2(1f, 1f); } }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) { return a > b ? a : b; }
    }

    public static class Screen
    {
        // The stand-in's screen is 1080 pixels high.
        public static int height { get { return 1080; } }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    public struct AnimatorStateInfo
    {
        internal AnimatorStateInfo(int shortNameHash, float normalizedTime)
        {
            this.shortNameHash = shortNameHash;
            this.normalizedTime = normalizedTime;
        }

        public int shortNameHash { get; }
        public float normalizedTime { get; }
    }

    // Holds the state last played, on one layer; it does not advance.
    public sealed class Animator : Behaviour
    {
        private AnimatorStateInfo _state;

        // FNV-1a over the name's characters: the same name always gives the same hash.
        public static int StringToHash(string name)
        {
            uint hash = 2166136261;
            foreach (char c in name) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }

        public void Play(string stateName, int layer, float normalizedTime)
        {
            _state = new AnimatorStateInfo(StringToHash(stateName), normalizedTime);
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) { return _state; }
    }

    // The host's side of the engine: the player loop that runs frames, and quitting.
    public static class PlayerLoop
    {
        // Advances both clocks by deltaTime, then calls LateUpdate on each live, enabled MonoBehaviour.
        public static void RunFrame(float deltaTime)
        {
            Time.time += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            foreach (GameObject gameObject in GameObject.Live.ToArray())
            {
                foreach (Component component in gameObject.Components.ToArray())
                {
                    if (component is MonoBehaviour behaviour && behaviour.isActiveAndEnabled) behaviour.Send("LateUpdate");
                }
            }
        }

        // Quitting destroys every object, those kept across scene loads too.
        public static void Quit()
        {
            foreach (GameObject gameObject in GameObject.Live.ToArray()) Object.Destroy(gameObject);
        }
    }
}
