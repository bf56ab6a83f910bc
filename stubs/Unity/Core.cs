// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// MonoBehaviour, Transform, RectTransform), its coroutines and its frame loop. Plain: no rendering
// and no physics; it keeps the object tree, calls the MonoBehaviour messages and runs coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string objectName = "";

        public virtual string name
        {
            get => objectName;
            set => objectName = value;
        }

        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name;

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            GameObject copy = GameObject.CloneTree(source, parent, source.name + "(Clone)");
            if (original is GameObject) return copy as T;
            return copy.GetComponent(original.GetType()) as T;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        /// <summary>Destroyed at the end of the frame, or after t seconds.</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj == null) return;
            PlayerLoop.QueueDestroy(obj, Time.time + t);
        }

        public static void DontDestroyOnLoad(Object obj)
        {
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            // Unlike Unity, which leaves out every object that is inactive in the hierarchy, this
            // checks only each root's activeSelf, so components on inactive children of an active
            // root are returned too.
            foreach (GameObject root in GameObject.Roots.ToArray())
                if (root.activeSelf) found.AddRange(root.GetComponentsInChildren<T>());
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Roots = new List<GameObject>();

        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        /// <summary>Assets (prefabs from a bundle) live outside the scene and get no messages.</summary>
        internal bool isAsset;

        public Transform transform { get; internal set; }

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            components.Add(transform);
            Roots.Add(this);
        }

        internal static GameObject CreateAsset(string name)
        {
            GameObject go = new GameObject(name) { isAsset = true };
            Roots.Remove(go);
            return go;
        }

        public GameObject gameObject => this;

        public bool activeSelf => active;

        public bool activeInHierarchy => !destroyed && active && !isAsset && (transform.parent == null ? Roots.Contains(this) : transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only sets the flag: unlike Unity, no OnEnable or OnDisable is sent, and a first
        /// activation sends no Awake.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            if (c is Transform t)
            {
                // Like Unity, a RectTransform takes the place of the plain Transform.
                transform.MoveTo(t);
                components.Remove(transform);
                transform.destroyed = true;
                t.Attach(this);
                components.Insert(0, t);
                transform = t;
                return t;
            }
            c.Attach(this);
            components.Add(c);
            // Awake comes at once even when the object is inactive; Unity holds Awake back until
            // the object is first active.
            if (c is MonoBehaviour mb && !isAsset) mb.Send("Awake");
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        /// <summary>
        /// Unlike Unity's default, which skips inactive objects, this also collects from inactive
        /// children; only destroyed components are left out.
        /// </summary>
        public T[] GetComponentsInChildren<T>()
        {
            List<T> found = new List<T>();
            Collect(this, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, List<T> found)
        {
            foreach (Component c in go.components)
                if (!c.destroyed && c is T t) found.Add(t);
            foreach (Transform child in go.transform)
                Collect(child.gameObject, found);
        }

        internal static GameObject CloneTree(GameObject source, Transform parent, string name)
        {
            GameObject copy = new GameObject(name);
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            copy.active = source.active;
            foreach (Component c in source.components.ToArray())
            {
                if (c is Transform || c.destroyed) continue;
                // MemberwiseClone is shallow, so a field of the copy that points at an object or
                // component inside the source tree still points at the source; Unity's Instantiate
                // points such references into the copy.
                Component clone = c.CloneFor(copy);
                copy.components.Add(clone);
                // Awake runs here before the children are cloned and even for an inactive copy;
                // Unity sends Awake only after the whole tree is copied and only to active
                // objects.
                if (clone is MonoBehaviour mb) mb.Send("Awake");
            }
            foreach (Transform child in source.transform.Children.ToArray())
                CloneTree(child.gameObject, copy.transform, child.name);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject != null ? gameObject.name : base.name;
            set
            {
                if (gameObject != null) gameObject.name = value;
            }
        }

        internal void Attach(GameObject go) => gameObject = go;

        internal virtual Component CloneFor(GameObject owner)
        {
            Component clone = (Component)MemberwiseClone();
            clone.destroyed = false;
            clone.Attach(owner);
            return clone;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal object waitingOn;
        internal float resumeAt;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        internal bool Ready()
        {
            switch (waitingOn)
            {
                case Coroutine nested: return nested.done;
                case AsyncOperation op: return op.isDone;
                case WaitForSeconds _: return Time.time >= resumeAt;
                default: return true;
            }
        }

        /// <summary>Runs the routine up to its next yield.</summary>
        internal void Step()
        {
            try
            {
                if (!routine.MoveNext())
                {
                    done = true;
                    return;
                }
            }
            catch (Exception e)
            {
                done = true;
                Debug.LogException(e);
                return;
            }
            waitingOn = routine.Current;
            if (waitingOn is IEnumerator inner) waitingOn = owner.StartCoroutine(inner);
            if (waitingOn is WaitForSeconds wait) resumeAt = Time.time + wait.seconds;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Unlike Unity, which refuses to start a coroutine on an inactive object, this starts
            // it regardless; as in Unity, it runs to its first yield at once.
            Coroutine c = new Coroutine(this, routine);
            PlayerLoop.coroutines.Add(c);
            c.Step();
            return c;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.done = true;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in PlayerLoop.coroutines)
                if (c.owner == this) c.done = true;
        }

        internal bool HasMessage(string message) => Message(GetType(), message) != null;

        /// <summary>Calls a message method (Awake, Update, OnGUI...) the way Unity does: by name, whatever its access.</summary>
        internal void Send(string message)
        {
            MethodInfo m = Message(GetType(), message);
            if (m == null) return;
            try
            {
                // A Start or other message that returns IEnumerator is only invoked here and its
                // result dropped, so its body never runs; Unity runs such a Start as a coroutine.
                m.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        private static MethodInfo Message(Type type, string message)
        {
            if (messages.TryGetValue((type, message), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            messages[(type, message)] = found;
            return found;
        }
    }

    public class Transform : Component, IEnumerable
    {
        private Transform parentTransform;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();

        /// <summary>
        /// Only a direct child with that exact name; unlike Unity, a path such as a/b is not
        /// followed.
        /// </summary>
        public Transform Find(string childName) => Children.FirstOrDefault(c => c.name == childName);

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            if (parentTransform != null) parentTransform.Children.Remove(this);
            else GameObject.Roots.Remove(gameObject);
            parentTransform = newParent;
            if (newParent != null) newParent.Children.Add(this);
            else if (!gameObject.isAsset) GameObject.Roots.Add(gameObject);
            // Only world position and rotation are kept; Unity also adjusts localScale so the
            // world scale stays.
            if (worldPositionStays)
            {
                position = worldPos;
                rotation = worldRot;
            }
        }

        /// <summary>Hands this transform's place in the tree to its replacement (a RectTransform).</summary>
        internal void MoveTo(Transform other)
        {
            other.parentTransform = parentTransform;
            if (parentTransform != null) parentTransform.Children[parentTransform.Children.IndexOf(this)] = other;
            foreach (Transform child in Children)
            {
                child.parentTransform = other;
                other.Children.Add(child);
            }
            Children.Clear();
            other.localPosition = localPosition;
            other.localRotation = localRotation;
            other.localScale = localScale;
        }

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 worldPosition, Quaternion worldRotation)
        {
            position = worldPosition;
            rotation = worldRotation;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 v = localRotation * Vector3.Scale(localScale, point) + localPosition;
            return parentTransform == null ? v : parentTransform.TransformPoint(v);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 v = parentTransform == null ? point : parentTransform.InverseTransformPoint(point);
            v = Quaternion.Inverse(localRotation) * (v - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        internal override Component CloneFor(GameObject owner) => throw new InvalidOperationException("Transforms are copied with their object.");
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }

        /// <summary>Plain: the local position in the plane of the parent.</summary>
        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }
    }

    /// <summary>
    /// The host's side of the engine: runs frames (Update, coroutines, LateUpdate, OnGUI, then the
    /// destroys that are due), the way Unity's player loop does.
    /// </summary>
    public static class PlayerLoop
    {
        /// <summary>
        /// Every frame advances game time by exactly this, unlike Unity's frames of varying length.
        /// </summary>
        public const float FrameTime = 1f / 30f;

        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();

        public static void RunFrame()
        {
            Time.Advance(FrameTime);
            Input.BeginFrame();
            List<MonoBehaviour> live = LiveBehaviours();
            foreach (MonoBehaviour mb in live)
            {
                if (!Alive(mb) || mb.started) continue;
                mb.started = true;
                mb.Send("Start");
            }
            foreach (MonoBehaviour mb in live)
                if (Alive(mb)) mb.Send("Update");
            StepCoroutines();
            foreach (MonoBehaviour mb in LiveBehaviours())
                mb.Send("LateUpdate");
            List<MonoBehaviour> gui = LiveBehaviours().Where(mb => mb.HasMessage("OnGUI")).ToList();
            GUIHost.RunPasses(() =>
            {
                foreach (MonoBehaviour mb in gui)
                    if (Alive(mb)) mb.Send("OnGUI");
            });
            DestroyDue();
        }

        /// <summary>Runs frames for that many seconds of game time.</summary>
        public static void Run(float seconds)
        {
            // The small subtraction keeps a quotient a hair over a whole number from adding a
            // frame: 1 second gives 30 frames, and 0.05 seconds gives ceil(1.499) = 2; zero or
            // less still runs one frame.
            int frames = Math.Max(1, (int)Math.Ceiling(seconds / FrameTime - 0.001f));
            for (int i = 0; i < frames; i++) RunFrame();
        }

        /// <summary>Ends the game: every scene object is destroyed and every coroutine stopped.</summary>
        public static void Shutdown()
        {
            foreach (GameObject root in GameObject.Roots.ToArray()) DestroyNow(root);
            pendingDestroy.Clear();
            coroutines.Clear();
        }

        private static bool Alive(MonoBehaviour mb) => mb.isActiveAndEnabled;

        private static List<MonoBehaviour> LiveBehaviours()
        {
            List<MonoBehaviour> live = new List<MonoBehaviour>();
            foreach (GameObject root in GameObject.Roots.ToArray())
                if (root.activeSelf)
                    foreach (MonoBehaviour mb in root.GetComponentsInChildren<MonoBehaviour>())
                        if (mb.isActiveAndEnabled) live.Add(mb);
            return live;
        }

        private static void StepCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                // Like Unity, a coroutine ends with its object's destruction or deactivation.
                if (c.owner == null || !c.owner.gameObject.activeInHierarchy) c.done = true;
                if (!c.done && c.Ready()) c.Step();
            }
            coroutines.RemoveAll(c => c.done);
        }

        internal static void QueueDestroy(Object obj, float at) => pendingDestroy.Add((obj, at));

        private static void DestroyDue()
        {
            List<(Object obj, float at)> due = pendingDestroy.Where(p => p.at <= Time.time + 0.0001f).ToList();
            pendingDestroy.RemoveAll(p => due.Contains(p));
            foreach ((Object obj, float _) in due) DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToArray()) DestroyComponent(c);
                if (go.transform.parent != null) go.transform.parent.Children.Remove(go.transform);
                GameObject.Roots.Remove(go);
                go.destroyed = true;
            }
            else if (obj is Transform t)
            {
                // Unity refuses to destroy a Transform and logs an error; here the whole object
                // goes.
                DestroyNow(t.gameObject);
            }
            else if (obj is Component c)
            {
                DestroyComponent(c);
                c.gameObject.components.Remove(c);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            // OnDestroy is sent even to behaviours whose object was never active, and no OnDisable
            // comes first; Unity sends OnDestroy only to objects that were once active.
            if (c is MonoBehaviour mb && !c.gameObject.isAsset) mb.Send("OnDestroy");
            c.destroyed = true;
        }
    }
}
