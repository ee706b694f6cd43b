// Stand-in for Unity's object model: Object, GameObject, components, the Transform hierarchy,
// MonoBehaviour messages, coroutines, Instantiate and the Find calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every GameObject in a static registry from construction and routes each MonoBehaviour
    /// through message delegates bound by reflection, so Awake and OnEnable fire as its object
    /// becomes active (or at WakePending while loading) and Start runs in the next StartPass. Each
    /// update-style pass takes a snapshot of the behaviours sorted by execution order, then by
    /// serial, and afterwards resumes the coroutines waiting on that phase. Destroy only queues
    /// objects until FlushDestroyed, while DestroyImmediate sends OnDisable and OnDestroy at once
    /// and marks the whole tree destroyed. Instantiate clones a hierarchy, points references inside
    /// it at the copies, then registers the copied behaviours.
    /// </summary>
    public enum FindObjectsSortMode { None }
    public enum Space { Self = 1 }

    public class Object
    {
        string objectName = "";
        internal bool destroyed;

        /// <summary>
        /// On a destroyed object this still returns the stored name, whereas Unity throws
        /// MissingReferenceException when name is read from a destroyed object.
        /// </summary>
        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => objectName;
        internal virtual void SetName(string value) => objectName = value;

        // A destroyed object compares equal to null, as in Unity.
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aLive = a, bLive = b;
            if (!aLive || !bLive) return !aLive && !bLive;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => $"{name} ({GetType().FullName})";

        internal Object ShallowClone() => (Object)MemberwiseClone();

        public static void Destroy(Object obj) => World.DestroyLater(obj);
        public static void DestroyImmediate(Object obj) => World.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target) => World.KeepOnLoad(target);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)World.Instantiate(original, parent, worldPositionStays, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)World.Instantiate(original, null, false, true, position, rotation);

        // Active objects only, as Unity's defaults.
        public static T FindFirstObjectByType<T>() where T : Object => World.FindFirst<T>();
        /// <summary>
        /// sortMode is ignored, so results come in the registry's creation order, while Unity's
        /// None promises no particular order.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => World.FindAll<T>();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>(2);
        internal bool active = true;
        internal bool asset;
        internal bool keep;
        internal Scene home;

        /// <summary>
        /// A plain field with no range check, unlike Unity, whose layer setter rejects values
        /// outside 0 to 31 with an error.
        /// </summary>
        public int layer;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { owner = this };
            components.Add(transform);
            World.Register(this);
        }

        public bool activeSelf => active;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parentT)
                    if (!t.owner.active || t.owner.destroyed) return false;
                return true;
            }
        }

        // The scene of the root object: DontDestroyOnLoad moves a whole hierarchy.
        public Scene scene => transform.root.owner.home;

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            World.RefreshTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.owner = this;
            components.Add(c);
            c.OnAttached();
            if (c is MonoBehaviour mb) World.AddBehaviour(mb);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t) return t;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            return World.InTree<T>(this, includeInactive, null);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy) World.InTree(this, includeInactive, found);
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parentT)
            {
                if (!t.owner.activeInHierarchy) continue;
                var c = t.owner.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>
        /// Compares whole names only, while Unity also reads a name containing '/' as a path
        /// through the hierarchy.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (var go in World.objects)
                if (go.name == name && World.Findable(go)) return go;
            return null;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;

        internal override string GetName() => owner.name;
        internal override void SetName(string value) => owner.name = value;

        // Hook for stand-in components: runs after AddComponent creates one and after Instantiate clones one.
        internal virtual void OnAttached() { }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (this is MonoBehaviour mb) World.Refresh(mb);
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        // Engine bookkeeping; reset on a clone.
        internal int serial, order;
        internal bool awake, live, started, pending;
        internal Messages messages;
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Creates the instance without sending Awake or OnEnable to it, while Unity sends both
        /// when a ScriptableObject is created.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 localPos;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;

        internal Transform() { }

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get => localScl; set => localScl = value; }

        public Vector3 position
        {
            get => parentT == null ? localPos : parentT.TransformPoint(localPos);
            set => localPos = parentT == null ? value : parentT.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentT == null ? localRot : parentT.rotation * localRot;
            set => localRot = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        /// <summary>
        /// Read-only in this stub, while Unity's eulerAngles also has a setter that sets the world
        /// rotation.
        /// </summary>
        public Vector3 eulerAngles { get => rotation.eulerAngles; }

        // The scale along each of the object's own axes, with every parent's scale folded in.
        public Vector3 lossyScale
        {
            get
            {
                Quaternion r = rotation;
                return new Vector3(
                    Vector3.Dot(r * Vector3.right, TransformVector(Vector3.right)),
                    Vector3.Dot(r * Vector3.up, TransformVector(Vector3.up)),
                    Vector3.Dot(r * Vector3.forward, TransformVector(Vector3.forward)));
            }
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        /// <summary>
        /// Read-only in this stub, while assigning parent in Unity reparents the transform as
        /// SetParent(value, true) does.
        /// </summary>
        public Transform parent { get => parentT; }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentT != null) t = t.parentT;
                return t;
            }
        }

        public Transform GetChild(int index) => children[index];

        // foreach over a Transform walks its children.
        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < children.Count; i++) yield return children[i];
        }
        /// <summary>
        /// A root object gives 0 in this stub, whereas Unity gives its position among the scene's
        /// root objects.
        /// </summary>
        public int GetSiblingIndex() => parentT == null ? 0 : World.IndexOf(parentT.children, this);

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.parentT) if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            bool wasActive = owner.activeInHierarchy;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            Detach();
            parentT = parent;
            if (parent != null) parent.children.Add(this);
            if (worldPositionStays)
            {
                rotation = rot;
                position = pos;
                localScl = parent == null ? scale : Divide(scale, parent.lossyScale);
            }
            if (owner.activeInHierarchy != wasActive) World.RefreshTree(owner);
        }

        // Out of its parent's children, by reference (a destroyed sibling equals null).
        internal void Detach()
        {
            if (parentT != null) parentT.children.RemoveAt(World.IndexOf(parentT.children, this));
            parentT = null;
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            localPos = localPosition;
            localRot = localRotation;
        }

        /// <summary>
        /// relativeTo is ignored and the turn is always applied after the local rotation, as Unity
        /// does for Space.Self; Unity turns about world axes for Space.World, which this enum
        /// lacks.
        /// </summary>
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self)
        {
            Quaternion turn = Quaternion.Euler(xAngle, yAngle, zAngle);
            localRot = localRot * turn;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPos + localRot * Vector3.Scale(localScl, p);
            return parentT == null ? local : parentT.TransformPoint(local);
        }

        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentT != null) p = parentT.InverseTransformPoint(p);
            return Divide(Quaternion.Inverse(localRot) * (p - localPos), localScl);
        }

        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 local = localRot * Vector3.Scale(localScl, v);
            return parentT == null ? local : parentT.TransformVector(local);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(localPos, localRot, localScl);
                return parentT == null ? m : parentT.localToWorldMatrix * m;
            }
        }

        static Vector3 Divide(Vector3 a, Vector3 b) =>
            new Vector3(b.x != 0f ? a.x / b.x : 0f, b.y != 0f ? a.y / b.y : 0f, b.z != 0f ? a.z / b.z : 0f);
    }

    public class YieldInstruction { }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal World.Wait wait;
        internal long mark;
        internal Coroutine awaited;
        internal bool done;
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class TooltipAttribute : Attribute
    {
        /// <summary>
        /// The text is discarded, while Unity's TooltipAttribute keeps it in a public tooltip
        /// field, as HeaderAttribute keeps header and RangeAttribute keeps min and max.
        /// </summary>
        public TooltipAttribute(string tooltip) { }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order) { this.order = order; }
        public int order { get; }
    }

    // A behaviour's messages, bound to the instance once it joins the world.
    internal sealed class Messages
    {
        public Action awake, onEnable, onDisable, onDestroy, fixedUpdate, update, lateUpdate, onGUI, start;
        public Func<IEnumerator> startRoutine;
    }

    // The engine's registries and object life: creation, activation, destruction, cloning, finding
    // and coroutines. EngineHost drives the per-frame passes.
    internal static class World
    {
        internal enum Wait { None, Frame, Fixed, Routine }

        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> pass = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> pendingWake = new List<MonoBehaviour>();
        static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Coroutine> running = new List<Coroutine>();
        static bool objectsDirty, behavioursDirty, behavioursUnsorted;
        static int nextSerial;
        internal static bool loading;
        internal static long fixedSteps;

        static readonly Comparison<MonoBehaviour> byOrder = (a, b) => a.order != b.order ? a.order.CompareTo(b.order) : a.serial.CompareTo(b.serial);
        static readonly Predicate<GameObject> deadObject = go => go.destroyed;
        static readonly Predicate<MonoBehaviour> deadBehaviour = mb => mb.destroyed;
        static readonly Predicate<Coroutine> finished = co => co.done;

        static readonly Dictionary<Type, MethodInfo[]> methodCache = new Dictionary<Type, MethodInfo[]>();
        static readonly Dictionary<Type, int> orderCache = new Dictionary<Type, int>();
        static readonly string[] messageNames = { "Awake", "OnEnable", "OnDisable", "OnDestroy", "FixedUpdate", "Update", "LateUpdate", "OnGUI", "Start" };

        internal static int IndexOf(List<Transform> list, Transform item)
        {
            for (int i = 0; i < list.Count; i++) if (ReferenceEquals(list[i], item)) return i;
            return -1;
        }

        internal static void Register(GameObject go)
        {
            go.home = EngineHost.activeScene;
            objects.Add(go);
        }

        internal static bool IsAsset(GameObject go) => go.transform.root.owner.asset;

        // ---- Messages ----

        internal static void AddBehaviour(MonoBehaviour mb)
        {
            Type type = mb.GetType();
            mb.serial = nextSerial++;
            if (!orderCache.TryGetValue(type, out mb.order))
            {
                mb.order = type.GetCustomAttribute<DefaultExecutionOrderAttribute>(true)?.order ?? 0;
                orderCache[type] = mb.order;
            }
            mb.messages = Bind(mb);
            behaviours.Add(mb);
            behavioursUnsorted = true;
            if (loading)
            {
                mb.pending = true;
                pendingWake.Add(mb);
            }
            else Refresh(mb);
        }

        static Messages Bind(MonoBehaviour mb)
        {
            Type type = mb.GetType();
            if (!methodCache.TryGetValue(type, out var methods))
            {
                methods = new MethodInfo[messageNames.Length];
                for (int i = 0; i < messageNames.Length; i++)
                    for (Type t = type; t != typeof(MonoBehaviour) && methods[i] == null; t = t.BaseType)
                    {
                        var m = t.GetMethod(messageNames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                        if (m != null && (m.ReturnType == typeof(void) || (i == 8 && m.ReturnType == typeof(IEnumerator)))) methods[i] = m;
                    }
                methodCache[type] = methods;
            }
            Action Make(int i) => methods[i] == null ? null : (Action)methods[i].CreateDelegate(typeof(Action), mb);
            var bound = new Messages
            {
                awake = Make(0), onEnable = Make(1), onDisable = Make(2), onDestroy = Make(3),
                fixedUpdate = Make(4), update = Make(5), lateUpdate = Make(6), onGUI = Make(7)
            };
            if (methods[8] != null)
            {
                if (methods[8].ReturnType == typeof(void)) bound.start = Make(8);
                else bound.startRoutine = (Func<IEnumerator>)methods[8].CreateDelegate(typeof(Func<IEnumerator>), mb);
            }
            return bound;
        }

        static void Send(Action message)
        {
            if (message == null) return;
            try { message(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // Brings a behaviour's state in line with its object: Awake the first time it is
        // active, then OnEnable / OnDisable as it becomes live or stops being live.
        internal static void Refresh(MonoBehaviour mb)
        {
            if (mb.messages == null || mb.pending || mb.destroyed) return;
            bool active = mb.owner.activeInHierarchy && !IsAsset(mb.owner);
            if (active && !mb.awake)
            {
                mb.awake = true;
                Send(mb.messages.awake);
                if (mb.destroyed) return;
                active = mb.owner.activeInHierarchy;
            }
            bool live = active && mb.enabled;
            if (live && !mb.live)
            {
                mb.live = true;
                Send(mb.messages.onEnable);
            }
            else if (!live && mb.live)
            {
                mb.live = false;
                Send(mb.messages.onDisable);
            }
            if (!active) StopCoroutines(mb);
        }

        internal static void RefreshTree(GameObject go)
        {
            for (int i = 0; i < go.components.Count; i++)
                if (go.components[i] is MonoBehaviour mb) Refresh(mb);
            var children = go.transform.children;
            for (int i = 0; i < children.Count; i++) RefreshTree(children[i].owner);
        }

        // After a scene is built: Awake and OnEnable on every behaviour that waited, in execution order.
        internal static void WakePending()
        {
            var waiting = pendingWake.ToArray();
            pendingWake.Clear();
            Array.Sort(waiting, byOrder);
            foreach (var mb in waiting)
            {
                mb.pending = false;
                Refresh(mb);
            }
        }

        static void Snapshot()
        {
            if (behavioursDirty) { behaviours.RemoveAll(deadBehaviour); behavioursDirty = false; }
            if (behavioursUnsorted) { behaviours.Sort(byOrder); behavioursUnsorted = false; }
            pass.Clear();
            pass.AddRange(behaviours);
        }

        internal static void StartPass()
        {
            Snapshot();
            foreach (var mb in pass)
            {
                if (!mb.live || mb.started) continue;
                mb.started = true;
                if (mb.messages.startRoutine != null)
                {
                    IEnumerator routine = null;
                    try { routine = mb.messages.startRoutine(); }
                    catch (Exception e) { Debug.LogException(e); }
                    if (routine != null) StartCoroutine(mb, routine);
                }
                else Send(mb.messages.start);
            }
        }

        // One message to every live, started behaviour, in execution order.
        static void Each(Func<Messages, Action> message)
        {
            Snapshot();
            foreach (var mb in pass) if (mb.live && mb.started) Send(message(mb.messages));
        }

        internal static void FixedUpdatePass()
        {
            Each(m => m.fixedUpdate);
            Resume(Wait.Fixed);
        }

        internal static void UpdatePass()
        {
            Each(m => m.update);
            Resume(Wait.Frame);
        }

        internal static void LateUpdatePass() => Each(m => m.lateUpdate);
        internal static void GuiPass() => Each(m => m.onGUI);

        // ---- Coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour mb, IEnumerator routine)
        {
            if (!mb.owner.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{mb.name}' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = mb };
            co.stack.Push(routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        // Runs a coroutine to its next yield; nested IEnumerators run inside it.
        static void Step(Coroutine co)
        {
            co.wait = Wait.None;
            while (true)
            {
                if (co.stack.Count == 0) { co.done = true; return; }
                IEnumerator top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.done = true;
                    return;
                }
                if (co.done) return;
                if (!more) { co.stack.Pop(); continue; }
                object yielded = top.Current;
                if (yielded is IEnumerator nested) { co.stack.Push(nested); continue; }
                if (yielded is WaitForFixedUpdate) { co.wait = Wait.Fixed; co.mark = fixedSteps; }
                else if (yielded is Coroutine other) { co.wait = Wait.Routine; co.awaited = other; }
                else { co.wait = Wait.Frame; co.mark = Time.frameCount; }
                return;
            }
        }

        static void Resume(Wait phase)
        {
            running.Clear();
            running.AddRange(coroutines);
            foreach (var co in running)
            {
                if (co.done) continue;
                bool due = phase == Wait.Fixed
                    ? co.wait == Wait.Fixed && co.mark < fixedSteps
                    : co.wait == Wait.Frame && co.mark < Time.frameCount || co.wait == Wait.Routine && (co.awaited == null || co.awaited.done);
                if (due) Step(co);
            }
            coroutines.RemoveAll(finished);
        }

        static void StopCoroutines(MonoBehaviour mb)
        {
            foreach (var co in coroutines) if (ReferenceEquals(co.owner, mb)) co.done = true;
        }

        // ---- Destruction ----

        internal static void DestroyLater(Object obj)
        {
            if (obj) pendingDestroy.Add(obj);
        }

        internal static void FlushDestroyed()
        {
            for (int i = 0; i < pendingDestroy.Count; i++) DestroyNow(pendingDestroy[i]);
            pendingDestroy.Clear();
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                var parts = new List<MonoBehaviour>();
                Collect(go, parts);
                foreach (var mb in parts)
                    if (mb.live) { mb.live = false; Send(mb.messages.onDisable); }
                foreach (var mb in parts)
                    if (mb.awake && !mb.destroyed) Send(mb.messages.onDestroy);
                if (go.destroyed) return;
                go.transform.Detach();
                MarkDestroyed(go);
            }
            else if (obj is Component c)
            {
                // Destroying a Transform silently does nothing in this stub; Unity also refuses it
                // but logs an error telling the caller to destroy the GameObject instead.
                if (c is Transform) return;
                if (c is MonoBehaviour mb && mb.messages != null)
                {
                    if (mb.live) { mb.live = false; Send(mb.messages.onDisable); }
                    if (mb.awake) Send(mb.messages.onDestroy);
                    StopCoroutines(mb);
                    behavioursDirty = true;
                }
                c.owner.components.Remove(c);
                c.destroyed = true;
            }
            else obj.destroyed = true;
        }

        static void Collect(GameObject go, List<MonoBehaviour> into)
        {
            foreach (var c in go.components) if (c is MonoBehaviour mb && mb.messages != null) into.Add(mb);
            foreach (var child in go.transform.children) Collect(child.owner, into);
        }

        static void MarkDestroyed(GameObject go)
        {
            go.destroyed = true;
            objectsDirty = true;
            foreach (var c in go.components)
            {
                c.destroyed = true;
                if (c is MonoBehaviour mb) { StopCoroutines(mb); behavioursDirty = true; }
            }
            foreach (var child in go.transform.children) MarkDestroyed(child.owner);
        }

        internal static void KeepOnLoad(Object target)
        {
            GameObject go = target is Component c ? c.gameObject : target as GameObject;
            if (!go) return;
            go = go.transform.root.owner;
            go.keep = true;
            go.home = EngineHost.keptScene;
        }

        // Everything but DontDestroyOnLoad objects and prefab assets goes before a scene load.
        internal static void Unload()
        {
            FlushDestroyed();
            foreach (var go in objects.ToArray())
                if (go && go.transform.parentT == null && !go.keep && !go.asset) DestroyNow(go);
            Prune();
        }

        static void Prune()
        {
            if (objectsDirty) { objects.RemoveAll(deadObject); objectsDirty = false; }
        }

        // ---- Instantiate ----

        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, bool place, Vector3 position, Quaternion rotation)
        {
            // Only a GameObject or a Component can be cloned in this stub; any other Object, such
            // as a ScriptableObject, fails this cast, whereas Unity's Instantiate copies it.
            GameObject source = original is Component c ? c.gameObject : (GameObject)original;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var created = new List<Component>();
            GameObject copy = CloneTree(source, map, created);
            copy.name = source.name + "(Clone)";

            // The copy takes the original's local placement under the parent, or keeps its world placement.
            if (parent != null && worldPositionStays)
            {
                copy.transform.localScale = source.transform.lossyScale;
                copy.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            }
            if (parent != null) copy.transform.SetParent(parent, worldPositionStays);
            if (place) copy.transform.SetPositionAndRotation(position, rotation);

            foreach (var part in created) RemapFields(part, part.GetType(), map, 0);
            foreach (var part in created) part.OnAttached();
            foreach (var part in created) if (part is MonoBehaviour mb) AddBehaviour(mb);
            return map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map, List<Component> created)
        {
            var go = new GameObject(source.name) { layer = source.layer, active = source.active };
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.SetLocalPositionAndRotation(source.transform.localPosition, source.transform.localRotation);
            go.transform.localScale = source.transform.localScale;
            foreach (var c in source.components)
            {
                if (c is Transform) continue;
                // MemberwiseClone copies every field, private and non-serialized ones included,
                // whereas Unity's Instantiate copies only serialized fields and leaves the rest as
                // a fresh instance has them.
                var copy = (Component)c.ShallowClone();
                copy.owner = go;
                if (copy is MonoBehaviour mb)
                {
                    mb.awake = mb.live = mb.started = mb.pending = false;
                    mb.messages = null;
                }
                go.components.Add(copy);
                map[c] = copy;
                created.Add(copy);
            }
            foreach (var child in source.transform.children)
            {
                GameObject childCopy = CloneTree(child.owner, map, created);
                childCopy.transform.parentT = go.transform;
                go.transform.children.Add(childCopy.transform);
            }
            return go;
        }

        static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        // Points references into the original hierarchy at their clones; serialized arrays,
        // lists and [Serializable] values get their own copies, as Unity's serializer gives them.
        static void RemapFields(object target, Type type, Dictionary<Object, Object> map, int depth)
        {
            for (Type t = type; t != null && t != typeof(object) && t != typeof(MonoBehaviour) && t != typeof(Behaviour)
                     && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!Carries(field.FieldType)) continue;
                    object value = field.GetValue(target);
                    object remapped = Remap(value, map, depth);
                    if (!ReferenceEquals(value, remapped) || field.FieldType.IsValueType) field.SetValue(target, remapped);
                }
        }

        static object Remap(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value == null || depth > 10) return value;
            if (value is Object o) return map.TryGetValue(o, out var clone) ? clone : o;
            Type type = value.GetType();
            if (value is Array array)
            {
                if (!Carries(type.GetElementType())) return value;
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                if (!Carries(type.GetGenericArguments()[0])) return value;
                var copy = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)value) copy.Add(Remap(item, map, depth + 1));
                return copy;
            }
            if (!Serial(type)) return value;
            object own = type.IsValueType ? value : memberwiseClone.Invoke(value, null);
            RemapFields(own, type, map, depth + 1);
            return own;
        }

        static bool Serial(Type t) => !t.IsPrimitive && !t.IsEnum && t.Assembly != typeof(object).Assembly
                                      && t.IsDefined(typeof(SerializableAttribute), false);

        static bool Carries(Type t) => typeof(Object).IsAssignableFrom(t) || Serial(t) || t == typeof(object) || t.IsInterface
                                       || t.IsArray || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        // ---- Finding ----

        // Live, active and in a scene (not part of a prefab asset): what the Find calls see.
        internal static bool Findable(GameObject go) => !go.destroyed && go.activeInHierarchy && !IsAsset(go);

        internal static T FindFirst<T>() where T : Object => Scan<T>(null);

        internal static T[] FindAll<T>() where T : Object
        {
            var found = new List<T>();
            Scan(found);
            return found.ToArray();
        }

        // The T components on findable objects, in creation order: all of them into the list,
        // or with no list the first one.
        static T Scan<T>(List<T> into) where T : Object
        {
            Prune();
            for (int i = 0; i < objects.Count; i++)
            {
                GameObject go = objects[i];
                if (!Findable(go)) continue;
                foreach (var c in go.components)
                    if (c is T t)
                    {
                        if (into == null) return t;
                        into.Add(t);
                    }
            }
            return null;
        }

        // The T components in go's tree, depth first (inactive objects only when asked): all of
        // them into the list, or with no list the first one.
        internal static T InTree<T>(GameObject go, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !go.active) return default;
            foreach (var c in go.components)
                if (c is T t)
                {
                    if (into == null) return t;
                    into.Add(t);
                }
            foreach (var child in go.transform.children)
            {
                T found = InTree(child.owner, includeInactive, into);
                if (found != null) return found;
            }
            return default;
        }
    }
}
