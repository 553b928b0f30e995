// Stand-in for the Unity engine: objects, components, lifecycle messages and coroutines, only as the lobby uses them.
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
        private string objectName;
        public virtual string name { get => objectName; set => objectName = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o == null);

        public static void Destroy(Object o)
        {
            if (o != null)
                PlayerLoop.pendingDestroy.Add(o);
        }

        public static void DestroyImmediate(Object o)
        {
            if (o is GameObject go)
                go.DestroyTree();
            else if (o is Component c)
                c.gameObject.RemoveComponent(c);
            else if (o != null)
                o.destroyed = true;
        }

        /// <summary>
        /// Does nothing in this stub, which has no scene loading; Unity marks the root object so it
        /// survives loading a new scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Only a GameObject or a Component can be cloned here, and any other Object fails this
            // cast; Unity's Instantiate also copies assets such as a ScriptableObject.
            GameObject source = original is Component c ? c.gameObject : (GameObject)(Object)original;
            var map = new Dictionary<Object, Object>();
            GameObject copy = source.CloneTree(map);
            copy.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component from)
                    CopyFields(from, (Component)pair.Value, map);
            copy.transform.SetParent(parent);
            if (copy.activeInHierarchy)
                copy.Propagate(true);
            return (T)map[original];
        }

        // Public and [SerializeField] fields of the lobby's scripts, every field of the stand-in's own components;
        // events hold listeners added at run time and are not copied.
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            bool own = from.GetType().Namespace?.StartsWith("UnityEngine") == true;
            for (Type t = from.GetType(); t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute)) || typeof(Events.UnityEventBase).IsAssignableFrom(f.FieldType) || !(own || f.IsPublic || f.IsDefined(typeof(SerializeField))))
                        continue;
                    object value = f.GetValue(from);
                    if (value is Object o && map.TryGetValue(o, out Object mapped))
                        value = mapped;
                    f.SetValue(to, value);
                }
            }
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        /// <summary>
        /// Any string is accepted as a tag here, and CompareTag only compares strings; Unity throws
        /// when a tag that is not defined is set.
        /// </summary>
        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            // Every object gets a RectTransform here, where Unity gives a new GameObject a plain
            // Transform, so a cast to RectTransform that fails in Unity succeeds in this stub.
            transform = new RectTransform();
            transform.gameObject = this;
            components.Add(transform);
            PlayerLoop.objects.Add(this);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value)
                return;
            bool before = activeInHierarchy;
            active = value;
            if (before != activeInHierarchy)
                Propagate(value);
        }

        // Awake and OnEnable (or OnDisable) down the part of the tree whose activity changed.
        internal void Propagate(bool on)
        {
            foreach (var b in components.OfType<Behaviour>().ToList())
            {
                if (on && activeInHierarchy)
                    b.Activate();
                else if (!on)
                    b.Deactivate();
            }
            foreach (Transform child in transform.children.ToList())
                if (child.gameObject.active)
                    child.gameObject.Propagate(on);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is Behaviour b && activeInHierarchy)
                b.Activate();
            return c;
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponentInChildren<T>()
        {
            if (!activeInHierarchy)
                return default;
            T found = GetComponent<T>();
            if (found != null)
                return found;
            foreach (Transform child in transform.children)
            {
                found = child.gameObject.GetComponentInChildren<T>();
                if (found != null)
                    return found;
            }
            return default;
        }

        public bool CompareTag(string value) => tag == value;

        /// <summary>
        /// A message that no behaviour defines passes silently here; Unity's SendMessage with the
        /// default options logs an error when there is no receiver.
        /// </summary>
        public void SendMessage(string method)
        {
            foreach (var b in components.OfType<Behaviour>().ToList())
                b.Call(method);
        }

        /// <summary>
        /// Matches the object's name only; Unity's GameObject.Find also takes a path with slashes,
        /// which here finds nothing unless one object has that whole string as its name.
        /// </summary>
        public static GameObject Find(string name) => PlayerLoop.objects.FirstOrDefault(o => o.name == name && o.activeInHierarchy);

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { active = active, tag = tag };
            map[this] = copy;
            map[transform] = copy.transform;
            foreach (Component c in components.Skip(1))
            {
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(cc);
                map[c] = cc;
            }
            foreach (Transform child in transform.children)
                child.gameObject.CloneTree(map).transform.SetParent(copy.transform);
            return copy;
        }

        internal void DestroyTree()
        {
            if (destroyed)
                return;
            foreach (Transform child in transform.children.ToList())
                child.gameObject.DestroyTree();
            foreach (Component c in components.ToList())
                RemoveComponent(c);
            transform.SetParent(null);
            destroyed = true;
            PlayerLoop.objects.Remove(this);
        }

        internal void RemoveComponent(Component c)
        {
            if (c is Behaviour b)
            {
                b.Deactivate();
                if (b.awoken)
                    b.Call("OnDestroy");
                b.StopAllCoroutines();
            }
            c.destroyed = true;
            if (c != transform)
                components.Remove(c);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public bool CompareTag(string value) => gameObject.CompareTag(value);
    }

    public class Behaviour : Component
    {
        internal bool awoken, live, startCalled;
        private bool enabledField = true;

        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value)
                    return;
                enabledField = value;
                if (value && gameObject.activeInHierarchy)
                    Activate();
                else if (!value)
                    Deactivate();
            }
        }

        public bool isActiveAndEnabled => live;

        internal void Activate()
        {
            if (!awoken)
            {
                awoken = true;
                PlayerLoop.behaviours.Add(this);
                Call("Awake");
            }
            if (enabledField && !live && !destroyed && gameObject.activeInHierarchy)
            {
                live = true;
                Call("OnEnable");
            }
        }

        internal void Deactivate()
        {
            if (!live)
                return;
            live = false;
            Call("OnDisable");
            StopAllCoroutines();
        }

        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        // A message is the first parameterless method of that name from the class up, private ones too.
        internal object Call(string method)
        {
            var key = (GetType(), method);
            if (!messages.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            if (m == null)
                return null;
            try
            {
                object result = m.Invoke(this, null);
                if (result is IEnumerator routine && this is MonoBehaviour mb)
                    mb.StartCoroutine(routine);
                return result;
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
        }

        internal void StopAllCoroutines()
        {
            foreach (Coroutine c in PlayerLoop.coroutines)
                if (c.owner == this)
                    c.done = true;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Starts even when the behaviour is disabled or its object inactive; Unity refuses to
            // start a coroutine on an inactive object and logs an error.
            var c = new Coroutine { owner = this, routine = routine };
            PlayerLoop.coroutines.Add(c);
            c.Step();
            return c;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
                routine.done = true;
        }
    }

    public class YieldInstruction { }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public class AsyncOperation : YieldInstruction
    {
        internal volatile bool finished = true;
        public bool isDone => finished;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool done;
        private object waitFor;
        private float resumeTime;
        private int resumeFrame;

        internal bool Ready => waitFor switch
        {
            Coroutine c => c.done,
            AsyncOperation op => op.isDone,
            _ => Time.frameCount >= resumeFrame && Time.time >= resumeTime,
        };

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
            waitFor = routine.Current;
            resumeFrame = Time.frameCount + 1;
            resumeTime = waitFor is WaitForSeconds w ? Time.time + w.seconds : 0;
        }
    }
}
