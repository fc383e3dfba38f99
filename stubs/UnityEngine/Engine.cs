// A plain stand-in for the Unity engine: the frame loop that runs the scripts (Start, Update,
// coroutines, Invoke) and the scene that holds their objects. It draws nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(float time, MonoBehaviour target, string method)> invokes = new List<(float, MonoBehaviour, string)>();
        static readonly List<Action> nextFrame = new List<Action>();
        internal static string pendingScene;
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        internal static float time;
        internal static int requestsInFlight;

        /// <summary>Called at the end of the frame in which SceneManager.LoadScene was called.</summary>
        public static Action<string> onSceneLoad;

        public static IReadOnlyList<GameObject> Objects => objects;

        public static bool Busy => coroutines.Count > 0 || invokes.Count > 0 || nextFrame.Count > 0
            || pendingScene != null || behaviours.Exists(b => !started.Contains(b));

        /// <summary>The key is down during the next frame only.</summary>
        public static void Press(KeyCode key) => keysDown.Add(key);

        /// <summary>Destroys the scene: its objects, coroutines and pending Invokes.</summary>
        public static void Clear()
        {
            // No OnDisable or OnDestroy is called on the cleared behaviours, unlike a scene unload
            // in Unity.
            objects.Clear(); behaviours.Clear(); started.Clear(); coroutines.Clear(); invokes.Clear(); nextFrame.Clear();
        }

        internal static void Register(Component component)
        {
            if (component is MonoBehaviour behaviour) behaviours.Add(behaviour);
        }

        internal static void Later(Action action) => nextFrame.Add(action);

        internal static Coroutine Start(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            Guard(coroutine.Step);
            if (!coroutine.done) coroutines.Add(coroutine);
            return coroutine;
        }

        internal static void Invoke(MonoBehaviour target, string method, float delay) => invokes.Add((time + delay, target, method));

        internal static void Call(object target, string method, params object[] args)
        {
            MethodInfo info = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // A missing method is skipped without a message, also for Invoke, where Unity logs an
            // error.
            if (info == null) return;
            Guard(() => info.Invoke(target, args));
        }

        public static object Guard(Func<object> action)
        {
            try { return action(); }
            catch (Exception e)
            {
                if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                Console.WriteLine(e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace);
                return null;
            }
        }

        static void Guard(Action action) => Guard(() => { action(); return null; });

        /// <summary>One frame: Start of new behaviours, Update, coroutines, due Invokes, then a scene load.</summary>
        public static void Frame()
        {
            if (requestsInFlight > 0) Thread.Sleep(5);
            // Start and Update reach every registered behaviour whether or not its object is
            // active or the component enabled, and Awake and OnEnable are never called; Unity
            // skips inactive objects and calls both.
            foreach (var b in behaviours.ToArray())
                if (started.Add(b)) Call(b, "Start");
            foreach (var b in behaviours.ToArray())
                Call(b, "Update");
            foreach (var c in coroutines.ToArray())
                Guard(c.Step);
            coroutines.RemoveAll(c => c.done);
            foreach (var due in invokes.FindAll(i => i.time <= time))
            {
                invokes.Remove(due);
                Call(due.target, due.method);
            }
            var actions = nextFrame.ToArray();
            nextFrame.Clear();
            foreach (var action in actions) Guard(action);
            keysDown.Clear();
            time += Time.deltaTime;
            if (pendingScene != null)
            {
                string scene = pendingScene;
                pendingScene = null;
                onSceneLoad?.Invoke(scene);
            }
        }
    }

    public class YieldInstruction { }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone => true;
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly IEnumerator routine;
        object waitingFor;
        float resumeAt;
        internal bool done;

        internal Coroutine(IEnumerator routine) { this.routine = routine; }

        internal void Step()
        {
            if (done || Engine.time < resumeAt) return;
            if (waitingFor is Coroutine inner && !inner.done) return;
            if (waitingFor is AsyncOperation operation && !operation.isDone) return;
            try
            {
                if (!routine.MoveNext()) { done = true; return; }
            }
            catch
            {
                done = true;
                throw;
            }
            waitingFor = routine.Current;
            if (waitingFor is WaitForSeconds wait) resumeAt = Engine.time + wait.seconds;
        }
    }
}
