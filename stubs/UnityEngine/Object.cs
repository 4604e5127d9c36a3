// Stand-in of the Unity engine, not the real thing: the scene object model (Object with its
// "fake null", GameObject, Component, Behaviour, MonoBehaviour, Transform), the scene registry,
// message dispatch by reflection and the coroutine scheduler. Written from the callers in src.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Base of every engine object. A destroyed object keeps existing as a C# reference but
    /// compares equal to null and converts to false, so game code can hold stale references safely.
    /// </summary>
    public class Object
    {
        internal bool m_Destroyed;
        string m_Name = "";

        public virtual string name
        {
            get => m_Name;
            set => m_Name = value ?? "";
        }

        static bool IsDead(Object o) => o is null || o.m_Destroyed;

        /// <summary>Destroyed objects equal null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsDead(a), bn = IsDead(b);
            if (an || bn)
            {
                return an && bn;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsDead(o);

        public override bool Equals(object other)
        {
            if (other is Object o)
            {
                return this == o;
            }
            // A destroyed object also equals a plain null, like the == operator.
            return other is null && m_Destroyed;
        }

        // Equals only adds the destroyed-equals-null case, so identity hashing still fits it.
        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => IsDead(this) ? "null" : name + " (" + GetType().FullName + ")";

        /// <summary>Destroys the object at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            if (IsDead(obj))
            {
                return;
            }
            Scene.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsDead(obj))
            {
                return;
            }
            obj.DestroyNow();
        }

        /// <summary>Releases the object; scene objects override this to tear down their parts.</summary>
        internal virtual void DestroyNow()
        {
            m_Destroyed = true;
        }

        /// <summary>The first live object of type T on an active GameObject, in creation order; null if none.</summary>
        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (Object o in Scene.EnumerateFindable(typeof(T)))
            {
                return (T)o;
            }
            return null;
        }

        /// <summary>All live objects of type T on active GameObjects, in creation order, whatever the sort mode.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>();
            foreach (Object o in Scene.EnumerateFindable(typeof(T)))
            {
                list.Add((T)o);
            }
            return list.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        readonly Transform m_Transform;

        public GameObject(string name)
        {
            this.name = name;
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            Scene.Register(this);
            Scene.Register(m_Transform);
        }

        public Transform transform => m_Transform;

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed)
                {
                    return false;
                }
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                {
                    if (!t.m_GameObject.m_ActiveSelf)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Activates or deactivates the object. Behaviours in the subtree whose effective state
        /// changes get Awake (first activation), OnEnable or OnDisable; deactivation stops their
        /// coroutines.
        /// </summary>
        public void SetActive(bool value)
        {
            if (m_Destroyed || m_ActiveSelf == value)
            {
                return;
            }
            m_ActiveSelf = value;
            var subtree = new List<Component>();
            m_Transform.CollectComponents(subtree);
            foreach (Component c in subtree)
            {
                if (c is Behaviour b && !b.m_Destroyed)
                {
                    b.RefreshLive();
                    if (!value && b is MonoBehaviour mb && !mb.gameObject.activeInHierarchy)
                    {
                        Coroutines.StopAll(mb);
                    }
                }
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds a component of the given type (after any [RequireComponent] types it lacks).</summary>
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (!m_Components.Exists(c => !c.m_Destroyed && req.m_Type0.IsInstanceOfType(c)))
                {
                    AddComponent(req.m_Type0);
                }
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            Scene.Register(c);
            c.OnAttached();
            if (c is Behaviour b)
            {
                b.RefreshLive();
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && c is T t)
                {
                    return t;
                }
            }
            return default;
        }

        /// <summary>
        /// Creates a primitive: a MeshFilter, a MeshRenderer and the matching collider (Cube → box,
        /// Sphere → sphere, Capsule and Cylinder → capsule).
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
            }
            return go;
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed)
            {
                return;
            }
            // Behaviours in the subtree see OnDisable (if they were live) before anything is
            // marked dead, so they can still reach their siblings.
            var subtree = new List<Component>();
            m_Transform.CollectComponents(subtree);
            foreach (Component c in subtree)
            {
                if (c is Behaviour b)
                {
                    b.Teardown();
                }
            }
            m_Transform.DetachFromParent();
            MarkDestroyed(m_Transform);
            Scene.MarkDirty();
        }

        static void MarkDestroyed(Transform t)
        {
            foreach (Transform child in t.m_Children)
            {
                MarkDestroyed(child);
            }
            GameObject g = t.m_GameObject;
            foreach (Component c in g.m_Components)
            {
                c.m_Destroyed = true;
                c.OnDetached();
            }
            g.m_Destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject?.transform;

        /// <summary>The owner's name.</summary>
        public override string name
        {
            get => m_GameObject.name;
            set => m_GameObject.name = value;
        }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.m_Parent)
            {
                T found = t.m_GameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        /// <summary>Called right after the component joins its GameObject (engine bookkeeping).</summary>
        internal virtual void OnAttached()
        {
        }

        /// <summary>Called when the component is destroyed (engine bookkeeping).</summary>
        internal virtual void OnDetached()
        {
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed)
            {
                return;
            }
            if (this is Behaviour b)
            {
                b.Teardown();
            }
            m_Destroyed = true;
            m_GameObject?.m_Components.Remove(this);
            OnDetached();
            Scene.MarkDirty();
        }
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;
        internal bool m_Awoken;
        internal bool m_Live;

        /// <summary>Switching it fires OnDisable/OnEnable while the GameObject is active.</summary>
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value)
                {
                    return;
                }
                m_Enabled = value;
                RefreshLive();
            }
        }

        public bool isActiveAndEnabled => !m_Destroyed && m_Live;

        /// <summary>
        /// Brings the live state (OnEnable delivered) in line with enabled and activeInHierarchy,
        /// running Awake first the first time the object is active. The flag is set before the
        /// message runs so a handler that changes enabled again (OnEnable → enabled = false) nests
        /// correctly.
        /// </summary>
        internal void RefreshLive()
        {
            if (m_Destroyed || m_GameObject == null)
            {
                return;
            }
            bool active = m_GameObject.activeInHierarchy;
            if (!m_Awoken && active)
            {
                m_Awoken = true;
                OnEngineAwake();
                if (m_Destroyed)
                {
                    return;
                }
            }
            bool shouldLive = m_Awoken && m_Enabled && m_GameObject.activeInHierarchy;
            if (shouldLive && !m_Live)
            {
                m_Live = true;
                OnEngineEnable();
            }
            else if (!shouldLive && m_Live)
            {
                m_Live = false;
                OnEngineDisable();
            }
        }

        /// <summary>
        /// OnDisable (if live) and stops coroutines; the caller marks the component dead. The game
        /// has no OnDestroy, so none is sent.
        /// </summary>
        internal void Teardown()
        {
            if (m_Destroyed)
            {
                return;
            }
            if (m_Live)
            {
                m_Live = false;
                OnEngineDisable();
            }
            if (this is MonoBehaviour mb)
            {
                Coroutines.StopAll(mb);
            }
        }

        internal virtual void OnEngineAwake()
        {
        }

        internal virtual void OnEngineEnable()
        {
        }

        internal virtual void OnEngineDisable()
        {
        }
    }

    /// <summary>Base of game scripts: receives Awake/OnEnable/Start/Update/OnGUI/OnDisable messages and runs coroutines.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool m_Started;

        internal override void OnAttached() => Scene.RegisterBehaviour(this);

        internal override void OnEngineAwake() => Messages.Send(this, Messages.Awake);

        internal override void OnEngineEnable() => Messages.Send(this, Messages.OnEnable);

        internal override void OnEngineDisable() => Messages.Send(this, Messages.OnDisable);

        /// <summary>Starts a coroutine; it runs at once up to its first yield.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (m_Destroyed || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive or destroyed.");
                return null;
            }
            return Coroutines.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.m_Done = true;
            }
        }
    }

    public class Transform : Component
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        Vector3 m_LocalPosition = Vector3.zero;
        Quaternion m_LocalRotation = Quaternion.identity;
        Vector3 m_LocalScale = Vector3.one;
        Matrix4x4 m_World;
        Matrix4x4 m_Inverse;
        bool m_WorldValid;
        bool m_InverseValid;

        /// <summary>Transforms are created by their GameObject.</summary>
        internal Transform()
        {
        }

        public Vector3 localPosition
        {
            get => m_LocalPosition;
            set
            {
                m_LocalPosition = value;
                Changed();
            }
        }

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set
            {
                m_LocalRotation = value.Normalized();
                Changed();
            }
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set
            {
                m_LocalScale = value;
                Changed();
            }
        }

        /// <summary>Parent-from-local matrix (T·R·S).</summary>
        internal Matrix4x4 LocalMatrix => Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                if (!m_WorldValid)
                {
                    m_World = m_Parent == null ? LocalMatrix : m_Parent.localToWorldMatrix * LocalMatrix;
                    m_WorldValid = true;
                    m_InverseValid = false;
                }
                return m_World;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Matrix4x4 l2w = localToWorldMatrix;
                if (!m_InverseValid)
                {
                    m_Inverse = l2w.inverse;
                    m_InverseValid = true;
                }
                return m_Inverse;
            }
        }

        /// <summary>
        /// Drops the cached world matrices of this transform and its subtree. Most of the town
        /// never moves, so ray queries reuse the cache; a cached node always has a cached parent,
        /// so a node that is already stale has a stale subtree and the walk can stop there.
        /// </summary>
        void Changed()
        {
            if (!m_WorldValid)
            {
                return;
            }
            m_WorldValid = false;
            m_InverseValid = false;
            foreach (Transform child in m_Children)
            {
                child.Changed();
            }
        }

        /// <summary>Like Changed, but always walks the subtree (after a re-parent).</summary>
        void ChangedForce()
        {
            m_WorldValid = false;
            m_InverseValid = false;
            foreach (Transform child in m_Children)
            {
                child.ChangedForce();
            }
        }

        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition);
            set => localPosition = m_Parent == null ? value : m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        /// <summary>World rotation (the parents' rotations composed; their scale is ignored).</summary>
        public Quaternion rotation
        {
            get
            {
                Quaternion q = m_LocalRotation;
                for (Transform p = m_Parent; p != null; p = p.m_Parent)
                {
                    q = p.m_LocalRotation * q;
                }
                return q;
            }
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;

        /// <summary>Approximate world scale: the lengths of the world matrix axes.</summary>
        public Vector3 lossyScale
        {
            get
            {
                if (m_Parent == null)
                {
                    return m_LocalScale;
                }
                Matrix4x4 m = localToWorldMatrix;
                Quaternion r = rotation;
                // Measured along this object's own rotated axes, so signs of a flipped scale survive.
                Vector3 ax = m.MultiplyVector(Vector3.right), ay = m.MultiplyVector(Vector3.up), az = m.MultiplyVector(Vector3.forward);
                return new Vector3(
                    Vector3.Dot(ax, r * Vector3.right),
                    Vector3.Dot(ay, r * Vector3.up),
                    Vector3.Dot(az, r * Vector3.forward));
            }
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 right => rotation * Vector3.right;

        /// <summary>
        /// Re-parents. With worldPositionStays the world position, rotation and (approximately)
        /// scale are kept; otherwise the local values are kept and the world pose moves with the new parent.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, m_Parent))
            {
                return;
            }
            bool wasActive = m_GameObject.activeInHierarchy;
            Vector3 wp = position;
            Quaternion wr = rotation;
            Vector3 ws = lossyScale;
            DetachFromParent();
            m_Parent = p;
            if (p != null)
            {
                p.m_Children.Add(this);
            }
            ChangedForce();
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                if (p == null)
                {
                    localScale = ws;
                }
                else
                {
                    Vector3 ps = p.lossyScale;
                    localScale = new Vector3(SafeDiv(ws.x, ps.x), SafeDiv(ws.y, ps.y), SafeDiv(ws.z, ps.z));
                }
            }
            // Moving under an inactive parent (or out of one) changes what is live.
            if (wasActive != m_GameObject.activeInHierarchy)
            {
                var subtree = new List<Component>();
                CollectComponents(subtree);
                foreach (Component c in subtree)
                {
                    if (c is Behaviour b)
                    {
                        b.RefreshLive();
                        if (wasActive && b is MonoBehaviour mb && !mb.gameObject.activeInHierarchy)
                        {
                            Coroutines.StopAll(mb);
                        }
                    }
                }
            }
        }

        static float SafeDiv(float a, float b) => Mathf.Abs(b) < 1e-12f ? a : a / b;

        internal void DetachFromParent()
        {
            if (m_Parent != null)
            {
                m_Parent.m_Children.Remove(this);
                m_Parent = null;
                ChangedForce();
            }
        }

        /// <summary>Components of this object and every descendant, parents before children.</summary>
        internal void CollectComponents(List<Component> into)
        {
            into.AddRange(m_GameObject.m_Components);
            foreach (Transform child in m_Children)
            {
                child.CollectComponents(into);
            }
        }
    }

    /// <summary>Handle of a running coroutine, for StopCoroutine; the game never waits on one.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        internal int m_LastStepFrame;
        internal float m_ResumeAt;
        internal object m_Wait;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Stack.Push(routine);
        }
    }
}

namespace UnityEngine
{
    /// <summary>The scene registry: every GameObject and component in creation order, plus deferred destroys.</summary>
    internal static class Scene
    {
        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        internal static readonly List<Component> Components = new List<Component>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly List<Object> s_PendingDestroy = new List<Object>();
        static bool s_Dirty;

        internal static void Register(GameObject go) => GameObjects.Add(go);

        internal static void Register(Component c) => Components.Add(c);

        internal static void RegisterBehaviour(MonoBehaviour mb) => Behaviours.Add(mb);

        internal static void MarkDirty() => s_Dirty = true;

        internal static void QueueDestroy(Object o) => s_PendingDestroy.Add(o);

        /// <summary>
        /// Live components assignable to type t on active GameObjects, in creation order. The game
        /// only looks for components.
        /// </summary>
        internal static IEnumerable<Object> EnumerateFindable(Type t)
        {
            foreach (Component c in Components.ToArray())
            {
                if (!c.m_Destroyed && t.IsInstanceOfType(c) && c.m_GameObject.activeInHierarchy)
                {
                    yield return c;
                }
            }
        }

        /// <summary>
        /// Runs the destroys queued during the frame (those queued while running them wait for the
        /// next frame) and drops dead entries from the registries.
        /// </summary>
        internal static void FlushDestroys()
        {
            if (s_PendingDestroy.Count > 0)
            {
                Object[] due = s_PendingDestroy.ToArray();
                s_PendingDestroy.Clear();
                foreach (Object o in due)
                {
                    if (!o.m_Destroyed)
                    {
                        try
                        {
                            o.DestroyNow();
                        }
                        catch (Exception ex)
                        {
                            Debug.LogException(ex);
                        }
                    }
                }
            }
            Compact();
        }

        internal static void Compact()
        {
            if (!s_Dirty)
            {
                return;
            }
            s_Dirty = false;
            GameObjects.RemoveAll(g => g.m_Destroyed);
            Components.RemoveAll(c => c.m_Destroyed);
            Behaviours.RemoveAll(b => b.m_Destroyed);
        }

        /// <summary>Destroys everything at once (Host.Reset).</summary>
        internal static void Clear()
        {
            s_PendingDestroy.Clear();
            foreach (GameObject g in GameObjects.ToArray())
            {
                if (!g.m_Destroyed && g.transform.m_Parent == null)
                {
                    try
                    {
                        g.DestroyNow();
                    }
                    catch (Exception ex)
                    {
                        Debug.LogException(ex);
                    }
                }
            }
            foreach (GameObject g in GameObjects)
            {
                g.m_Destroyed = true;
            }
            foreach (Component c in Components)
            {
                c.m_Destroyed = true;
            }
            GameObjects.Clear();
            Components.Clear();
            Behaviours.Clear();
            s_Dirty = false;
        }
    }

    /// <summary>Finds and invokes engine messages (Awake, Update, …) by name, whatever their access level.</summary>
    internal static class Messages
    {
        internal const int Awake = 0, OnEnable = 1, Start = 2, Update = 3, OnGUI = 4, OnDisable = 5;
        static readonly string[] s_Names = { "Awake", "OnEnable", "Start", "Update", "OnGUI", "OnDisable" };
        static readonly Dictionary<Type, MethodInfo[]> s_Cache = new Dictionary<Type, MethodInfo[]>();

        static MethodInfo[] For(Type type)
        {
            if (s_Cache.TryGetValue(type, out MethodInfo[] found))
            {
                return found;
            }
            var methods = new MethodInfo[s_Names.Length];
            for (int i = 0; i < s_Names.Length; i++)
            {
                // Private methods of a base class are only visible on that class, so the
                // hierarchy is walked by hand; the most derived declaration wins.
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    MethodInfo m = t.GetMethod(s_Names[i],
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                    if (m != null)
                    {
                        methods[i] = m;
                        break;
                    }
                }
            }
            s_Cache[type] = methods;
            return methods;
        }

        /// <summary>Invokes the message if the behaviour has it; an exception is logged and swallowed, as the engine does.</summary>
        internal static object Send(MonoBehaviour mb, int message)
        {
            MethodInfo m = For(mb.GetType())[message];
            if (m == null)
            {
                return null;
            }
            try
            {
                return m.Invoke(mb, BindingFlags.DoNotWrapExceptions, null, null, null);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                return null;
            }
        }
    }

    internal static class Coroutines
    {
        static readonly List<Coroutine> s_Running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            s_Running.Add(co);
            co.m_LastStepFrame = Time.frameCount;
            Step(co);
            return co;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine co in s_Running)
            {
                if (ReferenceEquals(co.m_Owner, owner))
                {
                    co.m_Done = true;
                }
            }
        }

        internal static void Clear()
        {
            foreach (Coroutine co in s_Running)
            {
                co.m_Done = true;
            }
            s_Running.Clear();
        }

        /// <summary>
        /// Advances the enumerator stack until something makes it wait. A yielded IEnumerator is
        /// pushed and run at once; when it ends its parent resumes in the same step.
        /// </summary>
        static void Step(Coroutine co)
        {
            co.m_Wait = null;
            while (!co.m_Done)
            {
                IEnumerator top = co.m_Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    co.m_Done = true;
                    return;
                }
                if (co.m_Done)
                {
                    // Stopped from inside its own step.
                    return;
                }
                if (!more)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0)
                    {
                        co.m_Done = true;
                        return;
                    }
                    continue;
                }
                object y = top.Current;
                switch (y)
                {
                    case null:
                        return;
                    case IEnumerator nested:
                        co.m_Stack.Push(nested);
                        continue;
                    case WaitForSeconds w:
                        co.m_ResumeAt = Time.time + w.m_Seconds;
                        co.m_Wait = w;
                        return;
                    default:
                        // WaitUntil, AsyncOperation, or any other value (one frame).
                        co.m_Wait = y;
                        return;
                }
            }
        }

        static bool Ready(Coroutine co)
        {
            switch (co.m_Wait)
            {
                case null:
                    return true;
                case WaitForSeconds _:
                    // A little slack so 15 steps of 1/30 s (float sums) count as half a second.
                    return Time.time + 1e-5f >= co.m_ResumeAt;
                case WaitUntil wu:
                    return wu.m_Predicate();
                case AsyncOperation op:
                    return op.isDone;
                default:
                    return true;
            }
        }

        /// <summary>One pass over all coroutines, after Update. Ones started this frame wait for the next.</summary>
        internal static void StepAll()
        {
            int frame = Time.frameCount;
            Coroutine[] snapshot = s_Running.ToArray();
            foreach (Coroutine co in snapshot)
            {
                if (co.m_Done || co.m_LastStepFrame == frame)
                {
                    continue;
                }
                if (!co.m_Owner || !co.m_Owner.gameObject.activeInHierarchy)
                {
                    co.m_Done = true;
                    continue;
                }
                bool ready;
                try
                {
                    ready = Ready(co);
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    co.m_Done = true;
                    continue;
                }
                if (ready)
                {
                    co.m_LastStepFrame = frame;
                    Step(co);
                }
            }
            s_Running.RemoveAll(c => c.m_Done);
        }
    }
}
