// A stand-in for the Unity engine: the one scene's objects, their scripts' lifecycle and the
// end-of-frame destruction.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class World
    {
        private static readonly List<GameObject> _roots = new List<GameObject>();
        private static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        private static readonly List<Object> _destroyQueue = new List<Object>();

        internal static IReadOnlyList<GameObject> Roots => _roots;

        internal static void AddRoot(GameObject gameObject)
        {
            if (!_roots.Contains(gameObject))
            {
                _roots.Add(gameObject);
            }
        }

        internal static void RemoveRoot(GameObject gameObject) => _roots.Remove(gameObject);

        internal static void MoveRootToEnd(GameObject gameObject)
        {
            if (_roots.Remove(gameObject))
            {
                _roots.Add(gameObject);
            }
        }

        internal static void Register(MonoBehaviour behaviour)
        {
            // Only the DefaultExecutionOrder attribute sets a script's order in this stub. Unity
            // also takes the order from the project's Script Execution Order settings, which have
            // no effect here.
            DefaultExecutionOrder order = behaviour.GetType().GetCustomAttribute<DefaultExecutionOrder>();
            behaviour.ExecutionOrder = order != null ? order.Order : 0;
            _behaviours.Add(behaviour);
        }

        /// <summary>The live scripts in the order the engine calls them: execution order, then creation.</summary>
        internal static List<MonoBehaviour> BehavioursInOrder()
        {
            return _behaviours.Where(behaviour => !behaviour.IsDestroyed).OrderBy(behaviour => behaviour.ExecutionOrder).ToList();
        }

        /// <summary>Awake the first time the script's object is active, then OnEnable when it is enabled.</summary>
        internal static void Wake(MonoBehaviour behaviour)
        {
            if (behaviour.IsDestroyed || !behaviour.gameObject.activeInHierarchy)
            {
                return;
            }
            if (!behaviour.Awoken)
            {
                behaviour.Awoken = true;
                Messages.Send(behaviour, "Awake");
            }
            if (behaviour.enabled && !behaviour.EnabledState && !behaviour.IsDestroyed && behaviour.gameObject.activeInHierarchy)
            {
                behaviour.EnabledState = true;
                Messages.Send(behaviour, "OnEnable");
            }
        }

        /// <summary>The script's object left the hierarchy's active part: its coroutines stop and OnDisable runs.</summary>
        internal static void Sleep(MonoBehaviour behaviour)
        {
            Scheduler.StopAll(behaviour);
            if (behaviour.EnabledState)
            {
                behaviour.EnabledState = false;
                Messages.Send(behaviour, "OnDisable");
            }
        }

        internal static void EnabledChanged(MonoBehaviour behaviour)
        {
            if (behaviour.IsDestroyed || !behaviour.gameObject.activeInHierarchy)
            {
                return;
            }
            if (behaviour.enabled)
            {
                Wake(behaviour);
            }
            else if (behaviour.EnabledState)
            {
                behaviour.EnabledState = false;
                Messages.Send(behaviour, "OnDisable");
            }
        }

        /// <summary>The object and the descendants that follow it changed their active state in the hierarchy.</summary>
        internal static void ActiveChanged(GameObject gameObject, bool nowActive)
        {
            foreach (GameObject affected in Subtree(gameObject, true))
            {
                foreach (MonoBehaviour behaviour in affected.Components.OfType<MonoBehaviour>().ToList())
                {
                    if (nowActive && affected.activeInHierarchy)
                    {
                        Wake(behaviour);
                    }
                    else if (!nowActive && !affected.activeInHierarchy)
                    {
                        Sleep(behaviour);
                    }
                }
            }
        }

        /// <summary>The object and its descendants, pre-order; with onlyFollowing, subtrees switched off on their own are left out.</summary>
        private static List<GameObject> Subtree(GameObject gameObject, bool onlyFollowing)
        {
            List<GameObject> found = new List<GameObject>();
            Collect(gameObject, found, onlyFollowing, true);
            return found;
        }

        private static void Collect(GameObject gameObject, List<GameObject> found, bool onlyFollowing, bool isTop)
        {
            if (onlyFollowing && !isTop && !gameObject.activeSelf)
            {
                return;
            }
            found.Add(gameObject);
            foreach (Transform child in gameObject.transform.Children.ToList())
            {
                Collect(child.gameObject, found, onlyFollowing, false);
            }
        }

        internal static IEnumerable<T> FindAll<T>(bool includeInactive) where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject root in _roots.ToList())
            {
                foreach (GameObject gameObject in Subtree(root, false))
                {
                    if (gameObject.IsDestroyed || (!includeInactive && !gameObject.activeInHierarchy))
                    {
                        continue;
                    }
                    if (gameObject is T match)
                    {
                        found.Add(match);
                    }
                    found.AddRange(gameObject.GetComponents<T>());
                }
            }
            return found;
        }

        internal static void QueueDestroy(Object obj)
        {
            if (!_destroyQueue.Contains(obj))
            {
                _destroyQueue.Add(obj);
            }
        }

        internal static void ProcessDestroyQueue()
        {
            while (_destroyQueue.Count > 0)
            {
                List<Object> due = _destroyQueue.ToList();
                _destroyQueue.Clear();
                foreach (Object obj in due)
                {
                    DestroyNow(obj);
                }
            }
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.IsDestroyed)
            {
                return;
            }
            switch (obj)
            {
                case GameObject gameObject:
                    DestroyGameObject(gameObject);
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not allowed.");
                    break;
                case Component component:
                    DestroyComponent(component);
                    break;
                default:
                    obj.IsDestroyed = true;
                    break;
            }
        }

        /// <summary>OnDisable and OnDestroy for the object's scripts and its descendants', then it leaves the hierarchy.</summary>
        private static void DestroyGameObject(GameObject gameObject)
        {
            List<GameObject> all = Subtree(gameObject, false);
            List<MonoBehaviour> behaviours = all.SelectMany(item => item.Components.OfType<MonoBehaviour>()).ToList();
            foreach (MonoBehaviour behaviour in behaviours)
            {
                Sleep(behaviour);
            }
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour.Awoken && !behaviour.IsDestroyed)
                {
                    Messages.Send(behaviour, "OnDestroy");
                }
            }
            Transform parent = gameObject.transform.parent;
            if (parent != null)
            {
                parent.RemoveChild(gameObject.transform);
            }
            else
            {
                _roots.Remove(gameObject);
            }
            foreach (GameObject item in all)
            {
                foreach (Component component in item.Components)
                {
                    component.IsDestroyed = true;
                }
                item.IsDestroyed = true;
            }
            _behaviours.RemoveAll(behaviour => behaviour.IsDestroyed);
        }

        private static void DestroyComponent(Component component)
        {
            if (component is MonoBehaviour behaviour)
            {
                Sleep(behaviour);
                if (behaviour.Awoken)
                {
                    Messages.Send(behaviour, "OnDestroy");
                }
                _behaviours.Remove(behaviour);
            }
            component.gameObject.RemoveComponent(component);
            component.IsDestroyed = true;
        }

        /// <summary>Destroys every object at once (their OnDisable and OnDestroy run) and forgets pending destruction.</summary>
        internal static void Reset()
        {
            foreach (GameObject root in _roots.ToList())
            {
                if (!root.IsDestroyed)
                {
                    DestroyGameObject(root);
                }
            }
            _roots.Clear();
            _behaviours.Clear();
            _destroyQueue.Clear();
        }
    }

    public class YieldInstruction
    {
    }

    /// <summary>A running coroutine: its enumerators (nested ones on top) and what it waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<System.Collections.IEnumerator> Stack = new Stack<System.Collections.IEnumerator>();
        internal bool Done;
        internal Func<bool> Ready = () => true;
        internal int YieldFrame;

        internal Coroutine(MonoBehaviour owner, System.Collections.IEnumerator routine)
        {
            Owner = owner;
            Stack.Push(routine);
        }

        internal void Stop() => Done = true;
    }

    internal static class Scheduler
    {
        private static readonly List<Coroutine> _running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, System.Collections.IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(owner, routine);
            _running.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine coroutine in _running)
            {
                if (ReferenceEquals(coroutine.Owner, owner))
                {
                    coroutine.Stop();
                }
            }
        }

        /// <summary>Resumes the coroutines whose wait is over; a wait begun this frame lasts at least until the next.</summary>
        internal static void ResumeDue()
        {
            foreach (Coroutine coroutine in _running.ToList())
            {
                if (!coroutine.Done && Time.frameCount > coroutine.YieldFrame && coroutine.Ready())
                {
                    Step(coroutine);
                }
            }
            _running.RemoveAll(item => item.Done);
        }

        internal static void Reset() => _running.Clear();

        /// <summary>
        /// Runs the coroutine to its next wait. A yielded IEnumerator runs nested, at once; so does a
        /// CustomYieldInstruction, which yields a frame while it keeps waiting.
        /// </summary>
        private static void Step(Coroutine coroutine)
        {
            while (!coroutine.Done)
            {
                System.Collections.IEnumerator top = coroutine.Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                    coroutine.Stop();
                    return;
                }
                if (coroutine.Done)
                {
                    return;
                }
                if (!moved)
                {
                    coroutine.Stack.Pop();
                    if (coroutine.Stack.Count == 0)
                    {
                        coroutine.Stop();
                    }
                    continue;
                }
                object yielded = top.Current;
                if (yielded is System.Collections.IEnumerator nested)
                {
                    coroutine.Stack.Push(nested);
                    continue;
                }
                coroutine.YieldFrame = Time.frameCount;
                coroutine.Ready = WaitFor(yielded);
                return;
            }
        }

        private static Func<bool> WaitFor(object yielded)
        {
            switch (yielded)
            {
                case WaitForSeconds wait:
                    float due = Time.time + wait.Seconds;
                    return () => Time.time >= due;
                case Coroutine other:
                    return () => other.Done;
                case AsyncOperation operation:
                    return () => operation.isDone;
                default:
                    return () => true;
            }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    public abstract class CustomYieldInstruction : System.Collections.IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset()
        {
        }
    }

    /// <summary>Waits in unscaled real time; one instance may be yielded again and again.</summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float _due = -1f;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (_due < 0f)
                {
                    _due = Time.realtimeSinceStartup + waitTime;
                }
                if (Time.realtimeSinceStartup < _due)
                {
                    return true;
                }
                _due = -1f;
                return false;
            }
        }
    }

    /// <summary>An operation the engine finishes in the background; a coroutine that yields it waits for isDone.</summary>
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// This stub offers only isDone, which Complete sets. Unity's AsyncOperation also reports
        /// progress, raises a completed event, and has allowSceneActivation and priority.
        /// </summary>
        private volatile bool _isDone;

        public bool isDone => _isDone;

        internal void Complete() => _isDone = true;
    }
}
