/*
 * Stand-in for the Unity engine: objects, game objects with their components and hierarchy, the
 * messages Unity sends by name (Awake, OnEnable, Start, Update, OnDisable, OnDestroy), coroutines,
 * Resources and the frame clock. Nothing is drawn and there is no physics. Engine is the host's
 * part: it runs frames and loads levels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        private static int _lastId;
        private int _id = ++_lastId;
        internal bool destroyed;

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        public static implicit operator bool(Object target) => target is not null && !target.destroyed;

        /// <summary>
        /// Instantiating a component here copies only that component object, unlike Unity, which
        /// clones the component's whole game object and returns the matching component of the copy.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.Copy(null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)original.Copy(parent);

        internal virtual Object Copy(Transform parent)
        {
            var copy = (Object)MemberwiseClone();
            copy._id = ++_lastId;
            copy.name = name + "(Clone)";
            return copy;
        }

        /// <summary>
        /// This stub marks the target's root as kept, whereas Unity acts only on root objects and
        /// warns for a child.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) =>
            ((target as Component)?.gameObject ?? (GameObject)target).Root.keep = true;

        /// <summary>
        /// Destruction happens at once here, while Unity defers it to the end of the frame. A
        /// component passed here is only flagged: it is not removed from its object and gets no
        /// OnDestroy, unlike in Unity.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target is GameObject gameObject)
            {
                gameObject.SetActive(false);
                gameObject.transform.SetParent(null);
                gameObject.Kill();
            }
            target.destroyed = true;
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            GameObject.All.Where(gameObject => !gameObject.Root.asset && (includeInactive || gameObject.activeInHierarchy))
                .SelectMany(gameObject => gameObject.components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> components = new();
        internal bool asset, keep;

        public GameObject(string name)
        {
            this.name = name;
            // The transform is kept apart from the components list, so GetComponent<Transform>()
            // gives null in this stub, unlike Unity.
            transform = new Transform { gameObject = this };
            All.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy =>
            activeSelf && (transform.parent is null ? !asset : transform.parent.gameObject.activeInHierarchy);
        internal GameObject Root => transform.parent is null ? this : transform.parent.gameObject.Root;

        public void SetActive(bool value)
        {
            var was = activeInHierarchy;
            activeSelf = value;
            Refresh(was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (activeInHierarchy)
                component.Activate(true);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            includeInactive || activeInHierarchy
                ? components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray()
                : Array.Empty<T>();

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        internal void Refresh(bool was)
        {
            if (was != activeInHierarchy)
                Propagate(!was);
        }

        private void Propagate(bool active)
        {
            foreach (var component in components.ToArray())
                component.Activate(active);
            foreach (var child in transform.children.ToArray())
                if (child.gameObject.activeSelf)
                    child.gameObject.Propagate(active);
        }

        // A copy is built as an asset, so no message reaches it before the whole hierarchy exists.
        internal override Object Copy(Transform parent)
        {
            var copy = CopyTree();
            copy.name = name + "(Clone)";
            copy.transform.SetParent(parent);
            copy.asset = false;
            if (parent is null)
                copy.Refresh(false);
            return copy;
        }

        private GameObject CopyTree()
        {
            var copy = new GameObject(name) { asset = true, activeSelf = activeSelf };
            foreach (var component in components)
            {
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                // Only public instance fields are copied, and as they are: a reference to another
                // object in the same hierarchy still points at the original. Unity copies
                // serialized fields and remaps such references to the clone.
                foreach (var field in component.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                    field.SetValue(clone, field.GetValue(component));
                if (clone is Behaviour behaviour)
                    behaviour.enabledSelf = ((Behaviour)component).enabledSelf;
                copy.Attach(clone);
            }
            foreach (var child in transform.children)
            {
                var childCopy = child.gameObject.CopyTree();
                childCopy.transform.SetParent(copy.transform);
                childCopy.asset = false;
            }
            return copy;
        }

        internal void Kill()
        {
            foreach (var child in transform.children.ToArray())
                child.gameObject.Kill();
            foreach (var component in components)
            {
                if (component.awoken)
                    component.Send("OnDestroy");
                component.destroyed = true;
            }
            destroyed = true;
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();
        internal bool awoken, started;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);

        internal virtual bool Live => true;

        internal void Activate(bool active)
        {
            if (active && !awoken)
            {
                awoken = true;
                Send("Awake");
            }
            if (Live)
                Send(active ? "OnEnable" : "OnDisable");
        }

        // Messages are found by name on the component's own class and its bases, public or not.
        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                for (var type = GetType(); method is null && type is not null; type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                Messages[key] = method;
            }
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException error)
            {
                throw error.InnerException!;
            }
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();

        public Transform parent { get; private set; }

        public void SetParent(Transform newParent)
        {
            var was = gameObject.activeInHierarchy;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            gameObject.Refresh(was);
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledSelf = true;

        public bool enabled
        {
            get => enabledSelf;
            set
            {
                if (enabledSelf == value)
                    return;
                enabledSelf = value;
                if (awoken && gameObject.activeInHierarchy)
                    Send(value ? "OnEnable" : "OnDisable");
            }
        }

        internal override bool Live => enabledSelf;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Each yield waits exactly one frame here, whatever it yields, and nothing is returned.
        /// Unity returns a Coroutine and honours yield instructions such as WaitForSeconds.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext())
                Engine.Coroutines.Add((this, routine));
        }
    }

    public class ScriptableObject : Object
    {
    }

    public sealed class Texture2D : Object
    {
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture;
    }

    public sealed class Material : Object
    {
        public Color color;
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            a = 1f;
        }

        public override string ToString() => FormattableString.Invariant($"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})");
    }

    public struct Vector3
    {
        public float x, y, z;
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> Assets = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only objects given to Put are found, case-insensitively, whereas Unity reads assets
        /// built from Resources folders.
        /// </summary>
        public static T Load<T>(string path) where T : Object => Assets.GetValueOrDefault(path) as T;

        /// <summary>Host only: a game object put here is an asset, outside every level.</summary>
        public static void Put(string path, Object asset)
        {
            if (asset is GameObject gameObject)
            {
                var was = gameObject.activeInHierarchy;
                gameObject.asset = true;
                gameObject.Refresh(was);
            }
            Assets[path] = asset;
        }
    }

    /// <summary>Host only: runs frames and loads levels, as the Unity player does.</summary>
    public static class Engine
    {
        internal static readonly List<(MonoBehaviour Owner, IEnumerator Routine)> Coroutines = new();

        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>(false))
                if (behaviour && behaviour.enabled && !behaviour.started && behaviour.gameObject.activeInHierarchy)
                {
                    behaviour.started = true;
                    behaviour.Send("Start");
                }
            foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>(false))
                if (behaviour && behaviour.enabled && behaviour.started && behaviour.gameObject.activeInHierarchy)
                    behaviour.Send("Update");
            foreach (var coroutine in Coroutines.ToArray())
                if (!coroutine.Owner || !coroutine.Owner.gameObject.activeInHierarchy || !coroutine.Routine.MoveNext())
                    Coroutines.Remove(coroutine);
        }

        /// <summary>Destroys every game object but those kept by DontDestroyOnLoad.</summary>
        public static void LoadLevel()
        {
            foreach (var gameObject in GameObject.All.ToArray())
                if (gameObject.transform.parent is null && !gameObject.keep && !gameObject.asset)
                    Object.Destroy(gameObject);
        }
    }
}
