/*
 * Stand-in for the engine's object model (UnityEngine): objects and their lifetime, game objects,
 * components and behaviours, the transform hierarchy, coroutines, time and the frame step. The
 * host drives everything through Application.Step, which advances one frame of exactly
 * fixedDeltaTime: Start, FixedUpdate, coroutines, Update, LateUpdate, then due destructions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        internal readonly int id = ++nextId;
        internal bool destroyed;

        string ownName = "";

        /// <summary>
        /// A component's name is its game object's.
        /// </summary>
        public string name
        {
            get => this is Component component && component.gameObject != null ? component.gameObject.name : ownName;
            set
            {
                if (this is Component component && component.gameObject != null) component.gameObject.name = value;
                else ownName = value;
            }
        }

        /// <summary>
        /// A destroyed object tests false and compares equal to null.
        /// </summary>
        public static implicit operator bool(Object value) => !ReferenceEquals(value, null) && !value.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aLive = a, bLive = b;
            if (!aLive || !bLive) return !aLive && !bLive;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static void Destroy(Object obj) => Destroy(obj, 0);

        /// <summary>
        /// The object goes at the end of the frame in which the delay has run out, never in the
        /// frame that asked for it.
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            Loop.pending.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloning.Copy(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloning.Copy(original, parent);

        /// <summary>
        /// The first live object of the type on a game object active in the scene.
        /// </summary>
        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Component component in Loop.Components())
                if (component is T found && component.gameObject.activeInHierarchy) return found;
            return null;
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            Loop.objects.Add(this);
            components.Add(new Transform { gameObject = this });
        }

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            if (activeInHierarchy) Loop.Wake(this);
        }

        /// <summary>
        /// Awake runs at once where the object is active in the scene, else when it becomes so.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            Loop.Register(component);
            component.OnAdded();
            if (activeInHierarchy) Loop.Wake(this);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.Gather<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        internal override void DestroyNow()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component component in components.ToArray()) component.DestroyNow();
            if (transform.parent != null) transform.parent.children.Remove(transform);
            Loop.objects.Remove(this);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.Gather<T>(includeInactive);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        public T GetComponentInParent<T>()
        {
            for (Transform at = transform; at != null; at = at.parent)
            {
                T found = at.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        /// <summary>
        /// Called once when AddComponent adds this component, before any Awake.
        /// </summary>
        internal virtual void OnAdded()
        {
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Behaviour behaviour && behaviour.awoken) Loop.Send(this, "OnDestroy");
            gameObject.components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        internal bool awoken, started;
        public bool enabled { get; set; } = true;
        internal bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy && !destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>
        /// Runs the routine up to its first yield at once; the frame step resumes it.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            coroutines.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1, 1, 1);

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent == null ? local : parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public Transform root
        {
            get
            {
                Transform at = this;
                while (at.parent != null) at = at.parent;
                return at;
            }
        }

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint(point);
        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint(point);
        public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);
        public Vector3 InverseTransformVector(Vector3 vector) => worldToLocalMatrix.MultiplyVector(vector);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        /// <summary>
        /// With worldPositionStays false the local values are kept, so the child moves with its
        /// new parent; with true its world position and rotation are kept.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = position;
            Quaternion turn = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            if (this.parent != null) this.parent.children.Remove(this);
            this.parent = parent;
            if (parent != null) parent.children.Add(this);
            if (worldPositionStays)
            {
                position = world;
                rotation = turn;
            }
            if (!wasActive && gameObject.activeInHierarchy) Loop.Wake(gameObject);
        }

        /// <summary>
        /// A direct child by name.
        /// </summary>
        public Transform Find(string name) => children.FirstOrDefault(child => child.name == name);

        public bool IsChildOf(Transform parent)
        {
            for (Transform at = this; at != null; at = at.parent)
                if (at == parent) return true;
            return false;
        }

        /// <summary>
        /// Depth first from this transform; inactive objects and their children are skipped unless
        /// asked for.
        /// </summary>
        internal T[] Gather<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform at, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !at.gameObject.activeInHierarchy) return;
            found.AddRange(at.gameObject.components.OfType<T>());
            foreach (Transform child in at.children) Collect(child, includeInactive, found);
        }

        internal override void DestroyNow()
        {
            // A transform goes only with its game object.
            if (gameObject.destroyed) base.DestroyNow();
        }
    }

    public sealed class Coroutine
    {
        readonly Stack<IEnumerator> routines = new Stack<IEnumerator>();
        object waiting;
        float resumeAt;
        internal bool finished;

        internal Coroutine(IEnumerator routine)
        {
            routines.Push(routine);
        }

        /// <summary>
        /// Resumes the routine where its last yield allows: null waits one frame, a real-time wait
        /// until its time, a nested routine runs in place, a coroutine until it has finished, and a
        /// done asset handle not at all.
        /// </summary>
        internal void Advance()
        {
            if (waiting is WaitForSecondsRealtime && Time.realtimeSinceStartup < resumeAt) return;
            if (waiting is Coroutine other && !other.finished) return;
            waiting = null;
            while (routines.Count > 0)
            {
                IEnumerator top = routines.Peek();
                if (!top.MoveNext())
                {
                    routines.Pop();
                    continue;
                }
                object yielded = top.Current;
                if (yielded is WaitForSecondsRealtime wait)
                {
                    waiting = wait;
                    resumeAt = Time.realtimeSinceStartup + wait.seconds;
                    return;
                }
                if (yielded is Coroutine coroutine)
                {
                    if (coroutine.finished) continue;
                    waiting = coroutine;
                    return;
                }
                if (yielded is IEnumerator nested)
                {
                    routines.Push(nested);
                    continue;
                }
                return;
            }
            finished = true;
        }

        /// <summary>
        /// Runs a loading routine to its end at once, as the content system does with its steps.
        /// </summary>
        internal static void RunToEnd(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            while (!coroutine.finished)
            {
                coroutine.waiting = null;
                coroutine.Advance();
            }
        }
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float seconds;

        public WaitForSecondsRealtime(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float fixedTime => time;
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime => 0.02f;
        public static int frameCount { get; internal set; }
        /// <summary>
        /// Time runs at scale 1, so real time is game time.
        /// </summary>
        internal static float realtimeSinceStartup => time;
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
    }

    public static class Application
    {
        /// <summary>
        /// A desktop game, so never batch mode.
        /// </summary>
        public static bool isBatchMode => false;

        /// <summary>
        /// The host's frame: advances time by exactly fixedDeltaTime, then runs Start for new
        /// behaviours, FixedUpdate, coroutines, Update and LateUpdate on enabled behaviours of
        /// active objects, and finally the destructions that have come due.
        /// </summary>
        public static void Step()
        {
            Time.frameCount++;
            Time.deltaTime = Time.fixedDeltaTime;
            Time.time += Time.fixedDeltaTime;
            List<Behaviour> live = Loop.Components().OfType<Behaviour>().ToList();
            foreach (Behaviour behaviour in live)
            {
                if (behaviour.started || !behaviour.isActiveAndEnabled) continue;
                behaviour.started = true;
                Loop.Send(behaviour, "Start");
            }
            Loop.SendAll(live, "FixedUpdate");
            foreach (MonoBehaviour owner in live.OfType<MonoBehaviour>())
            {
                if (!owner.isActiveAndEnabled) continue;
                foreach (Coroutine coroutine in owner.coroutines.ToArray()) coroutine.Advance();
                owner.coroutines.RemoveAll(coroutine => coroutine.finished);
            }
            Loop.SendAll(live, "Update");
            Loop.SendAll(live, "LateUpdate");
            Loop.DestroyDue();
        }
    }

    /// <summary>
    /// The scene's bookkeeping: every live game object and component in creation order, the
    /// message methods of each type, and the destructions waiting for their time.
    /// </summary>
    static class Loop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<KeyValuePair<Object, float>> pending = new List<KeyValuePair<Object, float>>();
        static readonly List<Component> components = new List<Component>();
        static readonly Dictionary<string, MethodInfo> messages = new Dictionary<string, MethodInfo>();

        internal static void Register(Component component) => components.Add(component);

        internal static IEnumerable<Component> Components()
        {
            components.RemoveAll(component => component.destroyed);
            return components.ToArray();
        }

        /// <summary>
        /// Calls Awake on every behaviour of the object and its children that is active in the
        /// scene and has not had it yet.
        /// </summary>
        internal static void Wake(GameObject root)
        {
            foreach (Behaviour behaviour in root.GetComponentsInChildren<Behaviour>(false))
            {
                if (behaviour.awoken || behaviour.destroyed) continue;
                behaviour.awoken = true;
                Send(behaviour, "Awake");
            }
        }

        internal static void SendAll(List<Behaviour> live, string message)
        {
            foreach (Behaviour behaviour in live)
                if (behaviour.started && behaviour.isActiveAndEnabled) Send(behaviour, message);
        }

        /// <summary>
        /// Finds the message method on the type or its bases, whatever its access, and calls it.
        /// </summary>
        internal static void Send(Component target, string message)
        {
            Type type = target.GetType();
            string key = type.FullName + "." + message;
            if (!messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type at = type; at != null && method == null; at = at.BaseType)
                    method = at.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            if (method == null) return;
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException error)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error.InnerException).Throw();
            }
        }

        internal static void DestroyDue()
        {
            Predicate<KeyValuePair<Object, float>> isDue = entry => entry.Value <= Time.time + 1e-4f;
            List<KeyValuePair<Object, float>> due = pending.FindAll(isDue);
            pending.RemoveAll(isDue);
            foreach (KeyValuePair<Object, float> entry in due)
                if (entry.Key) entry.Key.DestroyNow();
        }
    }

    /// <summary>
    /// Instantiate's copying: a whole game object hierarchy with its components, where references
    /// between objects inside the copied hierarchy point at their copies; any other object is
    /// copied field by field on its own.
    /// </summary>
    static class Cloning
    {
        internal static Object Copy(Object original, Transform parent)
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object single = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, single, new Dictionary<Object, Object>());
                single.name = original.name + "(Clone)";
                return single;
            }
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceComparer.Instance);
            // Nothing wakes while the copy is assembled: its parts stay unparented and nothing calls
            // Awake until the whole hierarchy is in place.
            GameObject copy = CopyObjects(source.transform, map);
            if (original is GameObject) copy.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (!(pair.Key is Component) || pair.Key is Transform) continue;
                CopyFields(pair.Key, pair.Value, map);
                if (pair.Key is Behaviour behaviour) ((Behaviour)pair.Value).enabled = behaviour.enabled;
            }
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (!(pair.Key is Transform from)) continue;
                Transform to = (Transform)pair.Value;
                to.localPosition = from.localPosition;
                to.localRotation = from.localRotation;
                to.localScale = from.localScale;
                if (from != source.transform) to.SetParent((Transform)map[from.parent], false);
            }
            copy.transform.SetParent(parent, false);
            if (copy.activeInHierarchy) Loop.Wake(copy);
            return map[original];
        }

        static GameObject CopyObjects(Transform from, Dictionary<Object, Object> map)
        {
            GameObject source = from.gameObject;
            GameObject copy = new GameObject(source.name) { layer = source.layer, active = source.activeSelf };
            map[source] = copy;
            map[from] = copy.transform;
            foreach (Component component in source.components)
            {
                if (component is Transform) continue;
                Component twin = (Component)Activator.CreateInstance(component.GetType(), true);
                twin.gameObject = copy;
                twin.name = component.name;
                copy.components.Add(twin);
                Loop.Register(twin);
                map[component] = twin;
            }
            foreach (Transform child in from.children) CopyObjects(child, map);
            return copy;
        }

        /// <summary>
        /// Copies what the engine would serialize: values, strings, objects (mapped into the copy
        /// where they belong to it), and arrays and lists of these. Other references, such as a
        /// dictionary or a running state, keep what the new instance's constructor gave them.
        /// </summary>
        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            // The engine's own bookkeeping in Component, Behaviour and MonoBehaviour is not copied.
            for (Type type = from.GetType(); type != typeof(Object) && type != typeof(Component) && type != typeof(Behaviour) && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    Type kind = field.FieldType;
                    object value = field.GetValue(from);
                    if (kind.IsValueType || kind == typeof(string) || kind == typeof(Type)) field.SetValue(to, value);
                    else if (typeof(Object).IsAssignableFrom(kind)) field.SetValue(to, Map(value, map));
                    else if (value is Array array)
                    {
                        Array twin = (Array)array.Clone();
                        for (int i = 0; i < twin.Length; i++) twin.SetValue(Map(twin.GetValue(i), map), i);
                        field.SetValue(to, twin);
                    }
                    else if (value is IList list && kind.IsGenericType && kind.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        IList twin = (IList)Activator.CreateInstance(kind);
                        foreach (object item in list) twin.Add(Map(item, map));
                        field.SetValue(to, twin);
                    }
                }
            }
        }

        static object Map(object value, Dictionary<Object, Object> map)
        {
            return value is Object known && map.TryGetValue(known, out Object copy) ? copy : value;
        }

        sealed class ReferenceComparer : IEqualityComparer<Object>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(Object a, Object b) => ReferenceEquals(a, b);
            public int GetHashCode(Object value) => value.id;
        }
    }

    public static class JsonUtility
    {
        /// <summary>
        /// Fills the public fields of a serializable class, with nested classes, arrays and
        /// vectors written as {"x":…,"y":…,"z":…}.
        /// </summary>
        public static T FromJson<T>(string json) => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
    }
}
