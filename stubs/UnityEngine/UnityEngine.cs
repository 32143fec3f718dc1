// Stand-in for the Unity engine (UnityEngine.dll). Unity itself is not here: this file holds only
// the engine API that the SDK calls, and an engine loop (EngineLoop) that a host program or a test
// drives by hand to do what Unity does: run frames (Update on every live behaviour) and send
// OnApplicationPause.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor,
        WindowsPlayer,
        WindowsEditor,
        IPhonePlayer,
        Android,
        WSAPlayerX86,
        WSAPlayerX64,
        WSAPlayerARM,
        WP8Player
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b) : this(r, g, b, 1.0f)
        {
        }

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public class Object
    {
        public string name { get; set; }

        /// <summary>
        /// Does nothing in this stub; Unity keeps the target alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>
        /// Takes effect at once here and leaves the component in its GameObject's list; Unity
        /// defers destruction until after the current frame's updates.
        /// </summary>
        public static void Destroy(Object target)
        {
            var behaviour = target as MonoBehaviour;
            if (behaviour != null)
            {
                EngineLoop.Remove(behaviour);
            }
            var gameObject = target as GameObject;
            if (gameObject != null)
            {
                foreach (var component in gameObject.Components)
                {
                    Destroy(component);
                }
            }
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return EngineLoop.Find<T>();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Only Awake is sent here; Unity also calls OnEnable, and Start before the first Update.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            component.name = name;
            Components.Add(component);
            var behaviour = component as MonoBehaviour;
            if (behaviour != null)
            {
                EngineLoop.Add(behaviour);
                behaviour.SendMessage("Awake");
            }
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        internal void SendMessage(string methodName, params object[] args)
        {
            var method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null)
            {
                method.Invoke(this, args);
            }
        }
    }

    public static class Application
    {
        static string _persistentDataPath;

        public static RuntimePlatform platform
        {
            // Always WindowsEditor in this stub, whatever the host; Unity reports the actual
            // platform.
            get { return RuntimePlatform.WindowsEditor; }
        }

        public static bool isEditor
        {
            get { return true; }
        }

        public static string persistentDataPath
        {
            get
            {
                if (_persistentDataPath == null)
                {
                    // Creates a new temporary folder per process, so data does not survive
                    // restarts; Unity returns a fixed folder for each application.
                    _persistentDataPath = Path.Combine(Path.GetTempPath(), "RennoVex", Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(_persistentDataPath);
                }
                return _persistentDataPath;
            }
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine("Error: " + message);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    /// <summary>
    /// The engine's loop, driven by hand: RunFrame is one frame, SendApplicationPause is the app going to
    /// or coming back from the background.
    /// </summary>
    public static class EngineLoop
    {
        static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();

        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            foreach (var behaviour in _behaviours.ToArray())
            {
                behaviour.SendMessage("Update");
            }
        }

        public static void SendApplicationPause(bool pause)
        {
            foreach (var behaviour in _behaviours.ToArray())
            {
                behaviour.SendMessage("OnApplicationPause", pause);
            }
        }

        internal static void Add(MonoBehaviour behaviour)
        {
            _behaviours.Add(behaviour);
        }

        internal static void Remove(MonoBehaviour behaviour)
        {
            _behaviours.Remove(behaviour);
        }

        internal static T Find<T>() where T : Object
        {
            foreach (var behaviour in _behaviours)
            {
                var found = behaviour as T;
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
