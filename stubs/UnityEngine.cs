// Stand-in for the Unity engine: objects, components, a transform hierarchy and a frame loop,
// with no rendering, physics or rotation.
using System;
using System.Collections.Generic;
using System.Reflection;

#pragma warning disable CS0660, CS0661 // Equality stays by reference, as dictionaries of objects need.

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aliveA = !ReferenceEquals(a, null) && !a.destroyed;
            bool aliveB = !ReferenceEquals(b, null) && !b.destroyed;
            return aliveA || aliveB ? ReferenceEquals(a, b) : true;
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            // The copy keeps the original's name, unlike Unity, which appends (Clone).
            GameObject copy = new GameObject(original.name);
            copy.active = original.active;
            Transform from = original.transform;
            copy.transform.localPosition = from.localPosition;
            copy.transform.localRotation = from.localRotation;
            copy.transform.localScale = from.localScale;
            foreach (Component component in original.components) {
                if (!(component is Transform)) copy.Attach(component.Copy());
            }
            for (int i = 0; i < from.childCount; i++)
                Instantiate(from.GetChild(i).gameObject, copy.transform);
            copy.transform.SetParent(parent, false);
            return copy;
        }

        // Destruction takes effect at once rather than at the end of the frame.
        public static void Destroy(Object obj)
        {
            if (obj != null) obj.Kill();
        }

        internal virtual void Kill()
        {
            destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
        }

        public Transform transform { get; }

        public T GetComponent<T>()
        {
            foreach (Component component in components) {
                if (component is T found) return found;
            }
            return default(T);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            return Attach(new T());
        }

        public void SetActive(bool value)
        {
            // Only records the flag, so RunFrame still updates behaviours of an inactive object,
            // which Unity would not.
            active = value;
        }

        internal T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            MonoBehaviour behaviour = component as MonoBehaviour;
            // Awake runs at once, as in Unity, but no Start message is ever sent, where Unity
            // sends one before the first Update.
            if (behaviour != null) behaviour.Start();
            return component;
        }

        internal override void Kill()
        {
            base.Kill();
            transform.SetParent(null, true);
            while (transform.children.Count > 0) transform.children[0].gameObject.Kill();
            foreach (Component component in components.ToArray()) component.Kill();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform { get { return gameObject.transform; } }

        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        internal Component Copy()
        {
            return (Component)MemberwiseClone();
        }

        internal override void Kill()
        {
            base.Kill();
            gameObject.components.Remove(this);
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        private Transform parent;

        public int childCount { get { return children.Count; } }

        // Rotation is not modelled, so every transform faces along z.
        public Vector3 forward { get { return Vector3.forward; } }

        public Vector3 position
        {
            // World position adds local positions up the chain and ignores the parents' scale,
            // which Unity applies.
            get { return parent == null ? localPosition : parent.position + localPosition; }
            set { localPosition = parent == null ? value : value - parent.position; }
        }

        public Transform GetChild(int index)
        {
            return children[index];
        }

        public Transform Find(string name)
        {
            foreach (Transform child in children) {
                if (child.name == name) return child;
            }
            return null;
        }

        public void SetParent(Transform value, bool worldPositionStays)
        {
            Vector3 world = position;
            if (parent != null) parent.children.Remove(this);
            parent = value;
            if (value != null) value.children.Add(this);
            if (worldPositionStays) position = world;
        }
    }

    public class MonoBehaviour : Component
    {
        private static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();

        // Runs one frame: Update on every live behaviour, in the order they were added.
        public static void RunFrame()
        {
            foreach (MonoBehaviour behaviour in Live.ToArray()) {
                if (!behaviour.destroyed) behaviour.Call("Update");
            }
        }

        internal void Start()
        {
            Live.Add(this);
            Call("Awake");
        }

        internal override void Kill()
        {
            base.Kill();
            Live.Remove(this);
            Call("OnDestroy");
        }

        private void Call(string message)
        {
            MethodInfo method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null) method.Invoke(this, null);
        }
    }

    public struct Vector3
    {
        public static readonly Vector3 zero = new Vector3(0f, 0f, 0f);
        public static readonly Vector3 one = new Vector3(1f, 1f, 1f);
        public static readonly Vector3 up = new Vector3(0f, 1f, 0f);
        public static readonly Vector3 right = new Vector3(1f, 0f, 0f);
        public static readonly Vector3 forward = new Vector3(0f, 0f, 1f);
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator *(Vector3 a, float d)
        {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }

        public static float SqrMagnitude(Vector3 vector)
        {
            return vector.x * vector.x + vector.y * vector.y + vector.z * vector.z;
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (float)Math.Sqrt(SqrMagnitude(a - b));
        }
    }

    // Rotation is not modelled, so a quaternion holds nothing.
    public struct Quaternion
    {
        public static readonly Quaternion identity = new Quaternion();
    }
}

namespace UnityEngine.AI
{
    public sealed class NavMeshAgent : Component
    {
        /// <summary>
        /// Setting the destination moves nothing here, whereas Unity's agent would start a path
        /// toward it.
        /// </summary>
        public Vector3 destination;
    }
}
