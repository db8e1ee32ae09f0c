// Stand-in for the Unity engine: not the engine, only the members this plugin and the game stand-in
// call, and a frame loop (EngineLoop) that the example and the tests drive in place of the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_lastInstanceId;
        private readonly int m_instanceId = ++s_lastInstanceId;

        public string name { get; set; }

        public int GetInstanceID()
        {
            return m_instanceId;
        }

        /// <summary>
        /// Removes a component from its game object, stops its coroutines and sends it OnDestroy.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            Component component = (Component)obj;
            component.gameObject.RemoveComponent(component);
            EngineLoop.StopCoroutines(component);
            SendMessage(component, "OnDestroy");
        }

        /// <summary>
        /// Calls a message method such as Awake by name, as the engine does, whatever its access.
        /// </summary>
        internal static void SendMessage(Component component, string methodName)
        {
            MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null) method.Invoke(component, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Collider : Component
    {
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return EngineLoop.StartCoroutine(this, routine);
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Sends the new component Awake before returning it, as the engine does.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { name = name, gameObject = this };
            m_components.Add(component);
            SendMessage(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return m_components.OfType<T>().FirstOrDefault();
        }

        internal void RemoveComponent(Component component)
        {
            m_components.Remove(component);
        }
    }

    public sealed class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; }
    }

    public sealed class Coroutine
    {
        private readonly IEnumerator m_routine;
        private float m_resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            m_routine = routine;
        }

        internal MonoBehaviour Owner { get; }

        /// <summary>
        /// Runs the routine to its next yield unless it is still waiting; false once it has ended.
        /// </summary>
        internal bool Step()
        {
            if (Time.realtimeSinceStartup < m_resumeAt) return true;
            if (!m_routine.MoveNext()) return false;
            WaitForSecondsRealtime wait = m_routine.Current as WaitForSecondsRealtime;
            m_resumeAt = wait != null ? Time.realtimeSinceStartup + wait.waitTime : 0f;
            return true;
        }
    }

    public static class Time
    {
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup
        {
            get { return (float)s_clock.Elapsed.TotalSeconds; }
        }
    }

    /// <summary>
    /// The stand-in keeps no saved preferences, so every key gives its default.
    /// </summary>
    public static class PlayerPrefs
    {
        public static string GetString(string key, string defaultValue)
        {
            return defaultValue;
        }
    }

    /// <summary>
    /// The engine's frame loop, which the real engine runs by itself: each frame steps every running
    /// coroutine once, honouring WaitForSecondsRealtime in real time.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly List<Coroutine> s_running = new List<Coroutine>();

        /// <summary>
        /// Runs frames about 60 times a second for the given real time.
        /// </summary>
        public static void Run(float seconds)
        {
            float end = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < end)
            {
                foreach (Coroutine coroutine in s_running.ToArray())
                {
                    if (!coroutine.Step()) s_running.Remove(coroutine);
                }
                System.Threading.Thread.Sleep(16);
            }
        }

        /// <summary>
        /// Runs the routine up to its first yield at once, as the engine does, then each frame.
        /// </summary>
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(owner, routine);
            if (coroutine.Step()) s_running.Add(coroutine);
            return coroutine;
        }

        internal static void StopCoroutines(Component owner)
        {
            s_running.RemoveAll(coroutine => coroutine.Owner == owner);
        }
    }
}
