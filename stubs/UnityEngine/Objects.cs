// A stand-in for Unity, not the engine: the object model, its messages and the settings the
// scripts read, written from what they call.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class RangeAttribute : Attribute
    {
        /// <summary>
        /// min and max are dropped here; Unity keeps them as fields of the attribute.
        /// </summary>
        public RangeAttribute(float min, float max) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public readonly Type[] types;

        public RequireComponent(params Type[] types) { this.types = types; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ExecuteAlways : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public class SelectionBase : Attribute { }

    public enum HideFlags { None = 0, DontSave = 52 }

    public enum ColorSpace { Gamma, Linear }

    public static class Time
    {
        public static float fixedDeltaTime = 0.02f;
        /// <summary>
        /// A plain field, fixed unless the host sets it, unlike Unity, where deltaTime is read-only
        /// and measured each frame.
        /// </summary>
        public static float deltaTime = 0.02f;
        public static float time;
    }

    public static class Application
    {
        // The host may set it false to run the scripts as in edit mode.
        public static bool isPlaying = true;
    }

    public static class QualitySettings
    {
        /// <summary>
        /// Settable here; in Unity it is read-only and comes from the project's settings.
        /// </summary>
        public static ColorSpace activeColorSpace = ColorSpace.Gamma;
    }

#pragma warning disable CS0660, CS0661 // equality is Unity's: a destroyed object equals null
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool noA = a is null || a.destroyed;
            bool noB = b is null || b.destroyed;
            if (noA || noB) return noA && noB;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        // Gone at the end of the frame.
        public static void Destroy(Object obj)
        {
            if (obj != null && !World.doomed.Contains(obj)) World.doomed.Add(obj);
        }

        public static void DestroyImmediate(Object obj) => World.DestroyNow(obj);
    }
#pragma warning restore CS0660, CS0661

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the object here; Unity's CreateInstance also sends Awake and OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject =>
            (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(typeof(Transform));
            World.objects.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf => active;

        public bool activeInHierarchy =>
            active && !destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == active) return;
            active = value;
            World.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            foreach (RequireComponent needs in type.GetCustomAttributes<RequireComponent>(true))
            {
                foreach (Type needed in needs.types)
                {
                    if (Find(needed) == null) AddComponent(needed);
                }
            }
            Component added = Attach(type);
            if (added is MonoBehaviour script) World.Refresh(script);
            return added;
        }

        private Component Attach(Type type)
        {
            Component added = (Component)Activator.CreateInstance(type, true);
            added.gameObject = this;
            components.Add(added);
            World.components.Add(added);
            return added;
        }

        public T GetComponent<T>() => (T)(object)Find(typeof(T));

        internal Component Find(Type type) => components.Find(c => type.IsInstanceOfType(c));
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponents<T>() => gameObject.components.FindAll(c => c is T).ConvertAll(c => (T)(object)c).ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        /// <summary>
        /// Inactive objects are searched too in this stub, unlike Unity's default, which skips
        /// them.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform at = transform; at is not null; at = at.parent)
            {
                T found = at.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>()
        {
            T[] all = GetComponentsInChildren<T>();
            return all.Length > 0 ? all[0] : default;
        }

        // Inactive objects, and all under them, are skipped.
        public T[] GetComponentsInChildren<T>()
        {
            List<T> found = new List<T>();
            Gather(transform, found);
            return found.ToArray();
        }

        private static void Gather<T>(Transform at, List<T> found)
        {
            if (!at.gameObject.activeInHierarchy) return;
            foreach (Component part in at.gameObject.components)
            {
                if (part is T wanted) found.Add(wanted);
            }
            foreach (Transform child in at.children) Gather(child, found);
        }

        /// <summary>
        /// A name that no script has is silently ignored here, unlike Unity's default, which
        /// requires a receiver and logs an error.
        /// </summary>
        public void SendMessage(string methodName)
        {
            foreach (Component part in gameObject.components.ToArray())
            {
                if (part is MonoBehaviour script) World.Send(script, methodName);
            }
        }
    }

    public class Behaviour : Component
    {
        private bool on = true;

        public bool enabled
        {
            get => on;
            set
            {
                if (value == on) return;
                on = value;
                if (this is MonoBehaviour script) World.Refresh(script);
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, onEnabled, started;
    }

    // 2D: a place, and a turn about z in degrees. No scale.
    public sealed class Transform : Component
    {
        private Vector3 local;
        private float localAngle;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public Vector3 position
        {
            get
            {
                if (parent is null) return local;
                Vector3 at = parent.TransformPoint(new Vector3(local.x, local.y, 0f));
                return new Vector3(at.x, at.y, parent.position.z + local.z);
            }
            set
            {
                if (parent is null)
                {
                    local = value;
                    return;
                }
                Vector2 at = parent.InverseTransformPoint(value);
                local = new Vector3(at.x, at.y, value.z - parent.position.z);
            }
        }

        internal float angle
        {
            get => parent is null ? localAngle : parent.angle + localAngle;
            set => localAngle = parent is null ? value : value - parent.angle;
        }

        public Quaternion rotation
        {
            get => Quaternion.Euler(0f, 0f, angle);
            set => angle = value.angle;
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 at = position;
            float turn = angle;
            parent?.children.Remove(this);
            parent = newParent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = at;
                angle = turn;
            }
            else
            {
                local = new Vector3(0f, 0f, 0f);
                localAngle = 0f;
            }
            World.Refresh(gameObject);
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector2 turned = Turn(point, angle);
            Vector3 at = position;
            return new Vector3(at.x + turned.x, at.y + turned.y, at.z + point.z);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 at = position;
            Vector2 back = Turn(new Vector2(point.x - at.x, point.y - at.y), -angle);
            return new Vector3(back.x, back.y, point.z - at.z);
        }

        internal static Vector2 Turn(Vector2 v, float degrees)
        {
            float cos = MathF.Cos(degrees * Mathf.Deg2Rad), sin = MathF.Sin(degrees * Mathf.Deg2Rad);
            return new Vector2(v.x * cos - v.y * sin, v.x * sin + v.y * cos);
        }
    }

    // The scene: every object and component, what is to be destroyed, and the messages.
    internal static class World
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Component> components = new List<Component>();
        internal static readonly List<Object> doomed = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        // The live components of a type: not destroyed, on active objects.
        internal static List<T> All<T>() where T : Component
        {
            List<T> found = new List<T>();
            foreach (Component part in components)
            {
                if (part is T wanted && part.gameObject.activeInHierarchy) found.Add(wanted);
            }
            return found;
        }

        // Awake once the script's object is active, then OnEnable or OnDisable as the script
        // comes on or goes off.
        internal static void Refresh(MonoBehaviour script)
        {
            bool active = !script.destroyed && script.gameObject.activeInHierarchy;
            if (active && !script.awoken)
            {
                script.awoken = true;
                Send(script, "Awake");
            }
            bool on = !script.destroyed && script.enabled && script.gameObject.activeInHierarchy;
            if (on == script.onEnabled) return;
            script.onEnabled = on;
            Send(script, on ? "OnEnable" : "OnDisable");
        }

        internal static void Refresh(GameObject owner)
        {
            foreach (Component part in owner.components.ToArray())
            {
                if (part is MonoBehaviour script) Refresh(script);
            }
            foreach (Transform child in owner.transform.children.ToArray()) Refresh(child.gameObject);
        }

        internal static void Send(MonoBehaviour script, string message)
        {
            if (!methods.TryGetValue((script.GetType(), message), out MethodInfo method))
            {
                for (Type type = script.GetType(); method == null && type != null; type = type.BaseType)
                {
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                methods[(script.GetType(), message)] = method;
            }
            // With DoNotWrapExceptions, an exception thrown in a message reaches whatever call
            // triggered it, such as SetActive or AddComponent, and the remaining scripts get no
            // message; Unity logs the exception and goes on.
            method?.Invoke(script, BindingFlags.DoNotWrapExceptions, null, null, null);
        }

        internal static void DestroyNow(Object obj)
        {
            // No OnDestroy is ever sent in this stub, only OnDisable through Refresh, unlike
            // Unity, which calls OnDestroy on each destroyed script.
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject owner)
            {
                foreach (Transform child in owner.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component part in owner.components.ToArray()) DestroyNow(part);
                owner.transform.parent?.children.Remove(owner.transform);
                objects.Remove(owner);
            }
            else if (obj is Component part)
            {
                part.destroyed = true;
                if (part is MonoBehaviour script) Refresh(script);
                part.gameObject.components.Remove(part);
                components.Remove(part);
            }
            obj.destroyed = true;
        }
    }
}
