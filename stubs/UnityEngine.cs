/*
 * Stand-in for UnityEngine, the game engine that hosts the module. Not the engine: objects and
 * components with Unity's null rules, the frame loop with its coroutines (Engine, which the host
 * drives), and the few asset types the module reads, over plain files.
 */
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        bool _destroyed;

        public string name { get; set; }

        public static implicit operator bool(Object obj) => !ReferenceEquals(obj, null) && !obj._destroyed;
        public static bool operator ==(Object a, Object b) => a || b ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object obj) => base.Equals(obj);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destroy takes effect at once here, while Unity defers destruction until after the
        /// current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj)
                return;
            obj._destroyed = true;
            if (obj is GameObject go)
            {
                foreach (var component in go.components.ToArray())
                    Destroy(component);
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                component.SendMessage("OnDestroy");
            }
        }

        /// <summary>
        /// This does nothing here, whereas Unity keeps the target alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
    }

    public sealed class GameObject : Object
    {
        /// <summary>
        /// A new GameObject here starts with no components, unlike Unity, which always gives it a
        /// Transform.
        /// </summary>
        internal readonly List<Component> components = new List<Component>();

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            // The name is copied once here; in Unity a component's name is its GameObject's name,
            // so later renames show through.
            var component = new T { gameObject = this, name = name };
            components.Add(component);
            if (component is MonoBehaviour behaviour)
                Engine.Add(behaviour);
            component.SendMessage("Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        internal void SendMessage(string method)
        {
            try
            {
                GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled here only flips the flag, while Unity calls OnEnable or OnDisable on a
        /// MonoBehaviour.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.Start(new Coroutine(routine));
    }

    public class Collider : Component { }

    public class BoxCollider : Collider { }

    public class SphereCollider : Collider { }

    public class YieldInstruction { }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; protected set; } = true;
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly IEnumerator _routine;
        object _waitFor;
        internal int frame = -1;
        internal bool done;

        internal Coroutine(IEnumerator routine)
        {
            _routine = routine;
        }

        internal bool Ready => _waitFor switch
        {
            Coroutine coroutine => coroutine.done,
            AsyncOperation operation => operation.isDone,
            CustomYieldInstruction instruction => !instruction.keepWaiting,
            _ => true
        };

        internal void Step()
        {
            frame = Engine.frameCount;
            try
            {
                if (_routine.MoveNext())
                    _waitFor = _routine.Current is IEnumerator nested ? Engine.Start(new Coroutine(nested)) : _routine.Current;
                else
                    done = true;
            }
            catch (Exception e)
            {
                done = true;
                Debug.LogError(e);
            }
        }
    }

    /// <summary>
    /// The host's frame loop. Frame runs each live, enabled behaviour's Update, then every coroutine
    /// whose wait is over; RunUntil runs frames until a condition holds or the time-out passes.
    /// The thread that runs frames is the main thread: a coroutine started there runs to its first
    /// yield at once, one started on another thread waits for the next frame.
    /// </summary>
    public static class Engine
    {
        static readonly object _locker = new object();
        static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        static int _mainThread = Environment.CurrentManagedThreadId;
        internal static int frameCount;

        internal static void Add(MonoBehaviour behaviour)
        {
            lock (_locker)
                _behaviours.Add(behaviour);
        }

        internal static Coroutine Start(Coroutine coroutine)
        {
            lock (_locker)
                _coroutines.Add(coroutine);
            if (Environment.CurrentManagedThreadId == _mainThread)
                coroutine.Step();
            return coroutine;
        }

        public static void Frame()
        {
            _mainThread = Environment.CurrentManagedThreadId;
            frameCount++;
            MonoBehaviour[] behaviours;
            lock (_locker)
            {
                _behaviours.RemoveAll(b => !b);
                behaviours = _behaviours.ToArray();
            }
            foreach (var behaviour in behaviours)
            {
                if (behaviour && behaviour.enabled)
                    behaviour.SendMessage("Update");
            }
            Coroutine[] coroutines;
            lock (_locker)
            {
                _coroutines.RemoveAll(c => c.done);
                coroutines = _coroutines.ToArray();
            }
            foreach (var coroutine in coroutines)
            {
                if (!coroutine.done && coroutine.frame < frameCount && coroutine.Ready)
                    coroutine.Step();
            }
        }

        public static bool RunUntil(Func<bool> condition, double timeoutSeconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    return false;
                Frame();
                Thread.Sleep(1);
            }
            return true;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public enum RuntimePlatform { WindowsPlayer, IPhonePlayer, Android }

    public static class Application
    {
        /// <summary>
        /// These are settable here; in Unity they are read-only.
        /// </summary>
        public static RuntimePlatform platform { get; set; }
        public static string dataPath { get; set; }
        public static string streamingAssetsPath { get; set; }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public float magnitude => MathF.Sqrt(Dot(this, this));
        /// <summary>
        /// A zero vector gives NaN components here, whereas Unity's normalized returns the zero
        /// vector for very small magnitudes.
        /// </summary>
        public Vector3 normalized => this * (1 / magnitude);
    }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }
    }

    public class Texture2D : Object
    {
        internal Texture2D() { }

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; private set; }
        public int height { get; private set; }

        /// <summary>Reads the size from a PNG header; false for other bytes.</summary>
        public bool LoadImage(byte[] data)
        {
            // Unity decodes PNG and JPG data into pixels; this only reads a PNG's size and fails
            // on JPG.
            if (data == null || data.Length < 24 || BinaryPrimitives.ReadUInt32BigEndian(data) != 0x89504E47)
                return false;
            width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public class Shader : Object { }

    public class AudioClip : Object { }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        public Object[] allAssets { get; internal set; }
    }

    /// <summary>A bundle here is UTF-8 text, one asset a line: "TypeName name".</summary>
    public class AssetBundle : Object
    {
        string[][] _assets;

        /// <summary>
        /// The request is already done when returned, where Unity completes it on a later frame.
        /// </summary>
        public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary)
        {
            var request = new AssetBundleCreateRequest();
            try
            {
                var lines = new UTF8Encoding(false, true).GetString(binary)
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (lines.Length > 0 && lines.All(line => Regex.IsMatch(line, @"^\w+ \S")))
                    request.assetBundle = new AssetBundle { _assets = lines.Select(line => line.Split(' ', 2)).ToArray() };
            }
            catch (DecoderFallbackException) { }
            return request;
        }

        public AssetBundleRequest LoadAllAssetsAsync<T>() => new AssetBundleRequest
        {
            allAssets = _assets.Where(asset => asset[0] == typeof(T).Name).Select(asset =>
            {
                var obj = (Object)Activator.CreateInstance(typeof(T), true);
                obj.name = asset[1];
                return obj;
            }).ToArray()
        };

        /// <summary>
        /// Unload does nothing and ignores its argument here, while Unity releases the bundle and,
        /// when asked, its loaded objects.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { }
    }

    /// <summary>Reads file:// URLs and plain paths at once.</summary>
    public class WWW : CustomYieldInstruction, IDisposable
    {
        /// <summary>
        /// The file is read during construction, so isDone and progress are final at once, unlike
        /// Unity's WWW, which downloads over later frames.
        /// </summary>
        public WWW(string url)
        {
            this.url = url;
            try
            {
                bytes = File.ReadAllBytes(Regex.Replace(url, "^file://(/(?=[A-Za-z]:|/))?", ""));
            }
            catch (Exception e)
            {
                error = e.Message;
            }
        }

        public string url { get; }
        public byte[] bytes { get; }
        public string error { get; }
        public string text => bytes == null ? "" : Encoding.UTF8.GetString(bytes);
        public float progress => 1;
        public bool isDone => true;
        public override bool keepWaiting => !isDone;

        public AudioClip GetAudioClip() => new AudioClip { name = Path.GetFileNameWithoutExtension(url) };

        public void Dispose() { }
    }
}
