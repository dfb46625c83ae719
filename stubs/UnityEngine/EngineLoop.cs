// Stand-in for the game engine's player loop, which the host examples and tests drive by hand.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Runs frames over every live GameObject. One frame: clock advance, EarlyUpdate hooks,
    /// pending Start calls, Update in [DefaultExecutionOrder] order (then creation order),
    /// coroutines, LateUpdate, PostLateUpdate hooks, then the destroys requested during the frame.
    /// Everything runs on the calling thread.
    /// </summary>
    public static class EngineLoop
    {
        /// <summary>Engine cap on one frame's delta time in Run, as the engine's maximumDeltaTime.</summary>
        private const float MaximumDeltaTime = 1f / 3f;
        private const string DefaultSceneName = "SampleScene";

        /// <summary>Scene name that GameObjects created from now on report in gameObject.scene.</summary>
        public static string SceneName = DefaultSceneName;

        /// <summary>Raised each frame before Start and Update (the networking stand-in receives here). Kept by Reset.</summary>
        public static event Action EarlyUpdate;
        /// <summary>Raised each frame after LateUpdate, before the destroys. Kept by Reset.</summary>
        public static event Action PostLateUpdate;
        /// <summary>Raised by Reset after every object is destroyed, to clear other static state. Kept by Reset.</summary>
        public static event Action Resetting;

        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<Object> destroyQueue = new List<Object>();
        private static readonly Dictionary<Type, MethodInfo>[] messageCache = CreateMessageCache();
        private static volatile bool quitRequested;

        private enum Message { Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit }

        /// <summary>Runs one frame that lasts deltaTime seconds.</summary>
        public static void RunFrame(float deltaTime)
        {
            if (deltaTime < 0f || float.IsNaN(deltaTime))
            {
                deltaTime = 0f;
            }
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.timeValue += Time.deltaTime;
            Time.unscaledValue += deltaTime;

            Raise(EarlyUpdate);
            RunStarts();
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                if (behaviour.started && IsRunning(behaviour))
                {
                    Send(behaviour, Message.Update);
                }
            }
            RunCoroutines();
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                if (behaviour.started && IsRunning(behaviour))
                {
                    Send(behaviour, Message.LateUpdate);
                }
            }
            Raise(PostLateUpdate);
            ProcessDestroys();
        }

        /// <summary>
        /// Runs frames at the given rate (delta time measured, capped at 1/3 s) until
        /// Application.Quit() or Ctrl+C (or SIGTERM); then sends OnApplicationQuit to every live
        /// behaviour and destroys every object. A second Ctrl+C ends the process at once.
        /// </summary>
        public static void Run(float framesPerSecond)
        {
            if (framesPerSecond <= 0f)
            {
                framesPerSecond = 60f;
            }
            ConsoleCancelEventHandler onCancel = (sender, e) =>
            {
                e.Cancel = !quitRequested;
                quitRequested = true;
            };
            Console.CancelKeyPress += onCancel;
            PosixSignalRegistration onTerminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = !quitRequested;
                quitRequested = true;
            });
            try
            {
                double interval = 1.0 / framesPerSecond;
                Stopwatch clock = Stopwatch.StartNew();
                double lastFrame = -interval;
                double nextFrame = 0.0;
                while (!quitRequested)
                {
                    double now = clock.Elapsed.TotalSeconds;
                    RunFrame((float)Math.Min(now - lastFrame, MaximumDeltaTime));
                    lastFrame = now;
                    nextFrame += interval;
                    double wait = nextFrame - clock.Elapsed.TotalSeconds;
                    if (wait > 0.0)
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(wait));
                    }
                    else if (wait < -interval)
                    {
                        // Behind by more than a frame: the schedule restarts instead of bursting.
                        nextFrame = clock.Elapsed.TotalSeconds;
                    }
                }
                foreach (MonoBehaviour behaviour in behaviours.ToArray())
                {
                    if (IsRunning(behaviour))
                    {
                        Send(behaviour, Message.OnApplicationQuit);
                    }
                }
                foreach (GameObject gameObject in objects.ToArray())
                {
                    DestroyNow(gameObject);
                }
            }
            finally
            {
                Console.CancelKeyPress -= onCancel;
                onTerminate.Dispose();
            }
        }

        /// <summary>
        /// Destroys every object at once (OnDisable, OnDestroy), raises Resetting, and puts the
        /// clock, the quit request and SceneName back to their start values, so a test can build a
        /// fresh world in the same process.
        /// </summary>
        public static void Reset()
        {
            foreach (GameObject gameObject in objects.ToArray())
            {
                DestroyNow(gameObject);
            }
            objects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            destroyQueue.Clear();
            Raise(Resetting);
            Time.frameCount = 0;
            Time.deltaTime = 0f;
            Time.unscaledDeltaTime = 0f;
            Time.timeScale = 1f;
            Time.timeValue = 0.0;
            Time.unscaledValue = 0.0;
            quitRequested = false;
            SceneName = DefaultSceneName;
        }

        internal static void RequestQuit()
        {
            quitRequested = true;
        }

        internal static void Register(GameObject gameObject)
        {
            objects.Add(gameObject);
        }

        /// <summary>Inserts the behaviour after every one of lower or equal order.</summary>
        internal static void RegisterBehaviour(MonoBehaviour behaviour)
        {
            DefaultExecutionOrder order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(behaviour.GetType(), typeof(DefaultExecutionOrder), true);
            behaviour.executionOrder = order != null ? order.order : 0;
            int index = behaviours.Count;
            while (index > 0 && behaviours[index - 1].executionOrder > behaviour.executionOrder)
            {
                index--;
            }
            behaviours.Insert(index, behaviour);
        }

        internal static void Activate(MonoBehaviour behaviour)
        {
            if (!behaviour.awoken)
            {
                behaviour.awoken = true;
                Send(behaviour, Message.Awake);
            }
            if (!behaviour.destroyed && !behaviour.enabledSent && behaviour.gameObject.activeInHierarchy)
            {
                behaviour.enabledSent = true;
                Send(behaviour, Message.OnEnable);
            }
        }

        internal static void Deactivate(MonoBehaviour behaviour)
        {
            StopCoroutines(behaviour);
            if (behaviour.enabledSent)
            {
                behaviour.enabledSent = false;
                Send(behaviour, Message.OnDisable);
            }
        }

        internal static void QueueDestroy(Object obj)
        {
            if (!destroyQueue.Contains(obj))
            {
                destroyQueue.Add(obj);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(owner, routine);
            coroutine.Step();
            if (!coroutine.done)
            {
                coroutines.Add(coroutine);
            }
            return coroutine;
        }

        private static bool IsRunning(MonoBehaviour behaviour)
        {
            return !behaviour.destroyed && behaviour.awoken && behaviour.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Start goes to every running behaviour that has not had it; behaviours added during
        /// Start get theirs in the same pass.
        /// </summary>
        private static void RunStarts()
        {
            bool any = true;
            while (any)
            {
                any = false;
                foreach (MonoBehaviour behaviour in behaviours.ToArray())
                {
                    if (!behaviour.started && IsRunning(behaviour))
                    {
                        behaviour.started = true;
                        any = true;
                        Send(behaviour, Message.Start);
                    }
                }
            }
        }

        private static void RunCoroutines()
        {
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (!coroutine.done && IsRunning(coroutine.owner) && coroutine.IsReady)
                {
                    coroutine.Step();
                }
            }
            coroutines.RemoveAll(c => c.done || c.owner.destroyed);
        }

        internal static void StopCoroutines(MonoBehaviour behaviour)
        {
            foreach (Coroutine coroutine in coroutines)
            {
                if (ReferenceEquals(coroutine.owner, behaviour))
                {
                    coroutine.done = true;
                }
            }
        }

        private static void ProcessDestroys()
        {
            while (destroyQueue.Count > 0)
            {
                Object[] batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (Object obj in batch)
                {
                    DestroyNow(obj);
                }
            }
        }

        /// <summary>Live behaviours in update order, for the object queries.</summary>
        internal static IEnumerable<MonoBehaviour> Behaviours => behaviours;

        /// <summary>Live GameObjects in creation order, for the object queries.</summary>
        internal static IEnumerable<GameObject> Objects => objects;

        /// <summary>
        /// A GameObject goes with its children (deepest first) and leaves its parent; other
        /// objects (meshes, materials) are only marked destroyed.
        /// </summary>
        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed)
            {
                return;
            }
            if (obj is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToArray())
                {
                    DestroyNow(child.gameObject);
                }
                foreach (Component component in gameObject.components.ToArray())
                {
                    DestroyComponent(component);
                }
                gameObject.transform.parentTransform?.children.Remove(gameObject.transform);
                gameObject.components.Clear();
                gameObject.destroyed = true;
                objects.Remove(gameObject);
            }
            else if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted.");
            }
            else if (obj is Component component)
            {
                DestroyComponent(component);
                component.gameObject.components.Remove(component);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        private static void DestroyComponent(Component component)
        {
            if (component.destroyed)
            {
                return;
            }
            if (component is MonoBehaviour behaviour)
            {
                Deactivate(behaviour);
                if (behaviour.awoken)
                {
                    Send(behaviour, Message.OnDestroy);
                }
                behaviours.Remove(behaviour);
            }
            component.destroyed = true;
        }

        /// <summary>
        /// Calls the message if the behaviour's class (or a base class below MonoBehaviour)
        /// declares it; an exception is logged and the loop goes on, as in the engine.
        /// </summary>
        private static void Send(MonoBehaviour behaviour, Message message)
        {
            MethodInfo method = FindMessage(behaviour.GetType(), message);
            if (method == null)
            {
                return;
            }
            try
            {
                method.Invoke(behaviour, null);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogError(exception.InnerException?.ToString() ?? exception.ToString());
            }
        }

        private static MethodInfo FindMessage(Type type, Message message)
        {
            Dictionary<Type, MethodInfo> cache = messageCache[(int)message];
            if (cache.TryGetValue(type, out MethodInfo method))
            {
                return method;
            }
            string name = message.ToString();
            for (Type current = type; current != null && current != typeof(MonoBehaviour); current = current.BaseType)
            {
                method = current.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    break;
                }
            }
            cache[type] = method;
            return method;
        }

        private static Dictionary<Type, MethodInfo>[] CreateMessageCache()
        {
            Dictionary<Type, MethodInfo>[] cache = new Dictionary<Type, MethodInfo>[Enum.GetValues(typeof(Message)).Length];
            for (int i = 0; i < cache.Length; i++)
            {
                cache[i] = new Dictionary<Type, MethodInfo>();
            }
            return cache;
        }

        private static void Raise(Action hook)
        {
            if (hook == null)
            {
                return;
            }
            foreach (Action handler in hook.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception exception)
                {
                    Debug.LogError(exception.ToString());
                }
            }
        }
    }
}
