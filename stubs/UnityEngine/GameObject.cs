// A stand-in for the Unity engine: game objects and their components. An object is active in the
// hierarchy when it and all its parents are; becoming so wakes its scripts (Awake, OnEnable), leaving
// it disables them (OnDisable) and stops their coroutines.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }

        /// <summary>
        /// Only the one-type and two-type forms exist here; Unity's RequireComponent also has a
        /// three-type constructor and an m_Type2 field.
        /// </summary>
        public RequireComponent(Type requiredComponent, Type requiredComponent2)
        {
            m_Type0 = requiredComponent;
            m_Type1 = requiredComponent2;
        }

        public Type m_Type0;
        public Type m_Type1;
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Transform transform = new Transform();
            transform.Attach(this);
            _components.Add(transform);
            World.AddRoot(this);
            foreach (Type type in components ?? Type.EmptyTypes)
            {
                AddComponent(type);
            }
        }

        public Transform transform => (Transform)_components[0];
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal List<Component> Components => _components;

        public void SetActive(bool value)
        {
            if (_activeSelf == value || IsDestroyed)
            {
                return;
            }
            bool wasActive = activeInHierarchy;
            _activeSelf = value;
            if (activeInHierarchy != wasActive)
            {
                World.ActiveChanged(this, !wasActive);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform))
            {
                return transform;
            }
            if (componentType == typeof(RectTransform))
            {
                return transform as RectTransform ?? ReplaceTransform();
            }
            foreach (RequireComponent require in componentType.GetCustomAttributes<RequireComponent>(true))
            {
                foreach (Type required in new[] { require.m_Type0, require.m_Type1 })
                {
                    if (required != null && GetComponent(required) == null)
                    {
                        AddComponent(required);
                    }
                }
            }
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.Attach(this);
            _components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                World.Register(behaviour);
                if (activeInHierarchy)
                {
                    World.Wake(behaviour);
                }
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in _components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in _components)
            {
                if (type.IsInstanceOfType(component))
                {
                    return component;
                }
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component component in _components)
            {
                if (component is T match)
                {
                    found.Add(match);
                }
            }
            return found.ToArray();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.FindAllInChildren<T>(includeInactive);

        internal void RemoveComponent(Component component)
        {
            _components.Remove(component);
        }

        /// <summary>A RectTransform takes the place of the plain Transform, keeping its parent, children and sibling index.</summary>
        private RectTransform ReplaceTransform()
        {
            Transform old = transform;
            RectTransform rect = new RectTransform();
            rect.Attach(this);
            rect.TakeOver(old);
            _components[0] = rect;
            old.IsDestroyed = true;
            return rect;
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;

        public override string name
        {
            get { return _gameObject != null ? _gameObject.name : base.name; }
            set { if (_gameObject != null) _gameObject.name = value; else base.name = value; }
        }

        internal void Attach(GameObject owner)
        {
            _gameObject = owner;
        }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.FindInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => transform.FindInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value)
                {
                    return;
                }
                _enabled = value;
                if (this is MonoBehaviour behaviour)
                {
                    World.EnabledChanged(behaviour);
                }
            }
        }

        /// <summary>For a script, true from just before its OnEnable until just before its OnDisable.</summary>
        public bool isActiveAndEnabled => this is MonoBehaviour script ? script.EnabledState : _enabled && gameObject.activeInHierarchy;
    }

    /// <summary>
    /// A game script. The engine calls its Awake, OnEnable, Start, Update, OnDisable and OnDestroy
    /// (any access level) in the engine's order, and runs its coroutines.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken;
        internal bool Started;
        internal bool EnabledState;
        internal int ExecutionOrder;

        public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (!gameObject.activeInHierarchy || IsDestroyed)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Scheduler.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.Owner == this)
            {
                routine.Stop();
            }
        }

        public void StopAllCoroutines()
        {
            Scheduler.StopAll(this);
        }
    }

    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls the parameterless method of that name the script declares, logging what it throws.</summary>
        public static object Send(MonoBehaviour target, string message)
        {
            MethodInfo method = Find(target.GetType(), message);
            if (method == null)
            {
                return null;
            }
            try
            {
                return method.Invoke(target, null);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException ?? exception);
                return null;
            }
        }

        private static MethodInfo Find(Type type, string message)
        {
            if (Cache.TryGetValue((type, message), out MethodInfo cached))
            {
                return cached;
            }
            MethodInfo found = null;
            for (Type current = type; current != null && current != typeof(MonoBehaviour) && found == null; current = current.BaseType)
            {
                found = current.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            }
            Cache[(type, message)] = found;
            return found;
        }
    }
}
