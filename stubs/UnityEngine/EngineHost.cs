// A stand-in for the Unity engine: the part a host program (the Player, the tests) drives. It boots
// the game as the engine would, runs its frames, feeds its input and resets everything.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class EngineHost
    {
        /// <summary>The length of a frame when frames run in real time (about 30 a second).</summary>
        public const float FrameSeconds = 1f / 30f;

        private static readonly RuntimeInitializeLoadType[] BootOrder =
        {
            RuntimeInitializeLoadType.SubsystemRegistration,
            RuntimeInitializeLoadType.AfterAssembliesLoaded,
            RuntimeInitializeLoadType.BeforeSplashScreen,
            RuntimeInitializeLoadType.BeforeSceneLoad,
            RuntimeInitializeLoadType.AfterSceneLoad
        };

        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        private static double _lastFrameAt;
        private static bool _inFrame;

        /// <summary>True once the game has called Application.Quit.</summary>
        public static bool QuitRequested => Application.QuitRequested;

        /// <summary>
        /// Starts the game: calls the [RuntimeInitializeOnLoadMethod] methods of the given assemblies
        /// (all loaded assemblies that use the engine when none are given) in the engine's order,
        /// BeforeSceneLoad ones before AfterSceneLoad ones. The scene itself is empty.
        /// </summary>
        public static void Boot(params Assembly[] gameAssemblies)
        {
            if (gameAssemblies == null || gameAssemblies.Length == 0)
            {
                string engine = typeof(EngineHost).Assembly.GetName().Name;
                gameAssemblies = AppDomain.CurrentDomain.GetAssemblies()
                    .Where(assembly => assembly.GetReferencedAssemblies().Any(reference => reference.Name == engine))
                    .ToArray();
            }
            List<(MethodInfo Method, RuntimeInitializeLoadType LoadType)> methods = gameAssemblies
                .SelectMany(assembly => assembly.GetTypes())
                .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(method => (Method: method, Attribute: method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(entry => entry.Attribute != null)
                .Select(entry => (entry.Method, entry.Attribute.loadType))
                .ToList();
            _lastFrameAt = _clock.Elapsed.TotalSeconds;
            foreach (RuntimeInitializeLoadType loadType in BootOrder)
            {
                foreach (var entry in methods.Where(entry => entry.LoadType == loadType))
                {
                    try
                    {
                        entry.Method.Invoke(null, null);
                    }
                    catch (TargetInvocationException exception)
                    {
                        Debug.LogException(exception.InnerException ?? exception);
                    }
                }
            }
            World.ProcessDestroyQueue();
        }

        /// <summary>Runs one frame as long as the real time since the previous frame.</summary>
        public static void RunFrame()
        {
            double now = _clock.Elapsed.TotalSeconds;
            float delta = (float)Math.Max(0.0, now - _lastFrameAt);
            RunFrame(delta);
        }

        /// <summary>
        /// Runs one frame of the given length: Start for scripts that have not started, Update, the
        /// coroutines whose wait is over, then the objects destroyed during the frame go (those
        /// destroyed between frames go before it starts).
        /// </summary>
        public static void RunFrame(float deltaSeconds)
        {
            if (_inFrame)
            {
                throw new InvalidOperationException("A frame is already running.");
            }
            _inFrame = true;
            _lastFrameAt = _clock.Elapsed.TotalSeconds;
            try
            {
                World.ProcessDestroyQueue();
                Time.BeginFrame(deltaSeconds);
                Input.BeginFrame();
                foreach (MonoBehaviour behaviour in World.BehavioursInOrder())
                {
                    if (!behaviour.Started && behaviour.EnabledState && !behaviour.IsDestroyed)
                    {
                        behaviour.Started = true;
                        if (Messages.Send(behaviour, "Start") is System.Collections.IEnumerator routine)
                        {
                            behaviour.StartCoroutine(routine);
                        }
                    }
                }
                foreach (MonoBehaviour behaviour in World.BehavioursInOrder())
                {
                    if (behaviour.Started && behaviour.EnabledState && !behaviour.IsDestroyed)
                    {
                        Messages.Send(behaviour, "Update");
                    }
                }
                Scheduler.ResumeDue();
                World.ProcessDestroyQueue();
                Input.EndFrame();
            }
            finally
            {
                _inFrame = false;
            }
        }

        /// <summary>Runs frames in real time (about 30 a second, sleeping between them) for that many seconds.</summary>
        public static void RunFor(float seconds)
        {
            double end = _clock.Elapsed.TotalSeconds + seconds;
            while (!QuitRequested)
            {
                RunFrame();
                double now = _clock.Elapsed.TotalSeconds;
                if (now >= end)
                {
                    return;
                }
                double sleep = Math.Min(FrameSeconds - (now - _lastFrameAt), end - now);
                if (sleep > 0)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(sleep));
                }
            }
        }

        /// <summary>The key is down for one frame, which this runs (GetKeyDown and GetKey are true in it).</summary>
        public static void PressKey(KeyCode key)
        {
            Input.Press(key);
            RunFrame();
        }

        public static void SetMousePosition(Vector2 position)
        {
            Input.mousePosition = position;
        }

        /// <summary>The objects without a parent, in creation order (a root's sibling index moves it).</summary>
        public static IReadOnlyList<GameObject> RootObjects => World.Roots.ToList();

        /// <summary>
        /// Destroys every object (their OnDisable and OnDestroy run), stops all coroutines and puts the
        /// clocks, input, screen, clipboard, loaded resources and unsaved PlayerPrefs back to their
        /// start, so a fresh game can boot in the same process.
        /// </summary>
        public static void Reset()
        {
            World.Reset();
            Scheduler.Reset();
            Time.Reset();
            Input.Reset();
            Screen.Reset();
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
            GUIUtility.systemCopyBuffer = string.Empty;
            Resources.Reset();
            PlayerPrefs.Reset();
            Application.QuitRequested = false;
            _lastFrameAt = _clock.Elapsed.TotalSeconds;
        }
    }
}
