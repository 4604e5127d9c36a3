// Stand-in of the Unity engine, not the real thing: time, application, logging, random numbers,
// resources, JsonUtility, the attributes and coroutine yield types the game uses, and small enums
// and structs shared by the rest of the stand-in. Written from the callers in src.

using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    /// <summary>Game time, advanced once per frame by the host.</summary>
    public static class Time
    {
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();

        /// <summary>Seconds the last frame took (the step the host was given).</summary>
        public static float deltaTime { get; private set; } = 1f / 30f;

        /// <summary>Game seconds since start: the sum of all frame steps.</summary>
        public static float time { get; private set; }

        public static int frameCount { get; private set; }

        /// <summary>Wall-clock seconds since the engine started, whatever the frame pacing.</summary>
        public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;

        /// <summary>deltaTime smoothed over recent frames (for frame-rate read-outs).</summary>
        public static float smoothDeltaTime { get; private set; } = 1f / 30f;

        /// <summary>Starts a frame: one more frame, time moves on by dt.</summary>
        internal static void BeginFrame(float dt)
        {
            if (dt < 0f || float.IsNaN(dt))
            {
                dt = 0f;
            }
            frameCount++;
            deltaTime = dt;
            time += dt;
            // An exponential moving average: steady enough to print, quick enough to follow changes.
            smoothDeltaTime = frameCount <= 1 ? dt : smoothDeltaTime + (dt - smoothDeltaTime) * 0.2f;
        }
    }

    /// <summary>The running program: command line flags, data folder, quitting.</summary>
    public static class Application
    {
        static string s_PersistentDataPath;

        /// <summary>True when the command line has -batchmode (headless runs).</summary>
        public static bool isBatchMode => HasArg("-batchmode");

        /// <summary>The game's name: the name of the first assembly booted, until set.</summary>
        public static string productName { get; internal set; } = "Game";

        /// <summary>
        /// A writable per-user folder for saves: LocalApplicationData/unity3d/DefaultCompany/product,
        /// created on first use. The environment variable UNITY_PERSISTENT_DATA_PATH overrides it so
        /// tests can keep their saves apart.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                if (s_PersistentDataPath == null)
                {
                    string path = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                    if (string.IsNullOrEmpty(path))
                    {
                        string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                            Environment.SpecialFolderOption.Create);
                        if (string.IsNullOrEmpty(root))
                        {
                            root = Path.GetTempPath();
                        }
                        path = Path.Combine(root, "unity3d", "DefaultCompany", productName);
                    }
                    Directory.CreateDirectory(path);
                    s_PersistentDataPath = path;
                }
                return s_PersistentDataPath;
            }
        }

        /// <summary>Asks the player to stop after the current frame with the given exit code.</summary>
        public static void Quit(int exitCode) => StandIn.Host.RequestQuit(exitCode);

        internal static bool HasArg(string flag)
        {
            foreach (string a in Environment.GetCommandLineArgs())
            {
                if (string.Equals(a, flag, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        internal static void ResetDataPath() => s_PersistentDataPath = null;
    }

    /// <summary>Logging to standard output, flushed at once so logs interleave correctly with other output.</summary>
    public static class Debug
    {
        static readonly object s_Lock = new object();

        static void Write(string prefix, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            lock (s_Lock)
            {
                Console.Out.WriteLine(prefix + text);
                Console.Out.Flush();
            }
        }

        public static void Log(object message) => Write("", message);

        public static void LogWarning(object message) => Write("Warning: ", message);

        public static void LogError(object message) => Write("Error: ", message);

        public static void LogException(Exception exception) => Write("Exception: ", exception);
    }

    /// <summary>The engine's random numbers (unseeded: different every run).</summary>
    public static class Random
    {
        static System.Random s_Rng = new System.Random();

        /// <summary>A float in [min, max], both ends included.</summary>
        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (maxInclusive - minInclusive) * (float)(s_Rng.Next(0, 16777217) / 16777216.0);

        /// <summary>A uniform point inside the unit sphere.</summary>
        public static Vector3 insideUnitSphere
        {
            get
            {
                // Rejection sampling from the enclosing cube keeps the distribution uniform.
                while (true)
                {
                    var p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (p.sqrMagnitude <= 1f)
                    {
                        return p;
                    }
                }
            }
        }
    }

    /// <summary>Assets shipped in a Resources folder beside the program.</summary>
    public static class Resources
    {
        /// <summary>
        /// Loads the asset at path (relative to AppContext.BaseDirectory/Resources, no extension).
        /// Shaders are found as path + ".shader"; a missing asset, or a type the stand-in cannot
        /// load, gives null.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            string full = Path.Combine(AppContext.BaseDirectory, "Resources", path.Replace('/', Path.DirectorySeparatorChar));
            if (typeof(T) == typeof(Shader) || typeof(T) == typeof(Object))
            {
                if (File.Exists(full + ".shader"))
                {
                    var shader = new Shader();
                    shader.name = ShaderName(full + ".shader") ?? Path.GetFileName(path);
                    return shader as T;
                }
            }
            return null;
        }

        // The name a shader declares on its first line (Shader "Ancient/InkToon"), if any.
        static string ShaderName(string file)
        {
            try
            {
                foreach (string line in File.ReadLines(file))
                {
                    string t = line.Trim();
                    if (t.StartsWith("Shader", StringComparison.Ordinal))
                    {
                        int a = t.IndexOf('"');
                        int b = a >= 0 ? t.IndexOf('"', a + 1) : -1;
                        return b > a ? t.Substring(a + 1, b - a - 1) : null;
                    }
                }
            }
            catch (IOException)
            {
            }
            return null;
        }
    }

    /// <summary>
    /// JSON of fields, the engine's way, handed on to System.Text.Json: public fields that are not
    /// readonly or [NonSerialized], nested classes, lists and arrays; no properties.
    /// </summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions s_Compact = Options(false), s_Pretty = Options(true);

        static JsonSerializerOptions Options(bool indented) => new JsonSerializerOptions
        {
            IncludeFields = true,
            WriteIndented = indented,
            IndentSize = 4,
            AllowTrailingCommas = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            // Keeps the game's Chinese text readable in the save files.
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { FieldsOnly } },
        };

        static void FieldsOnly(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object)
            {
                return;
            }
            for (int i = info.Properties.Count - 1; i >= 0; i--)
            {
                if (info.Properties[i].AttributeProvider is not FieldInfo f || f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)))
                {
                    info.Properties.RemoveAt(i);
                }
            }
        }

        /// <summary>JSON of the object's fields.</summary>
        public static string ToJson(object obj, bool prettyPrint) =>
            obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? s_Pretty : s_Compact);

        /// <summary>Reads JSON into a new T; fields the JSON lacks keep their initialisers, unknown keys are ignored.</summary>
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, s_Compact);
    }

    /// <summary>When a [RuntimeInitializeOnLoadMethod] runs relative to loading the first scene.</summary>
    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad = 0,
        BeforeSceneLoad = 1,
    }

    /// <summary>Marks a static parameterless method the host runs at start-up.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType)
        {
            this.loadType = loadType;
        }

        public RuntimeInitializeLoadType loadType { get; }
    }

    /// <summary>Components of these types are added first whenever the marked component is added.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public class RequireComponent : Attribute
    {
        public Type m_Type0;

        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }
    }

    /// <summary>Limits a numeric field to [min, max] in the inspector; nothing reads it at run time.</summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public sealed class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max)
        {
        }
    }

    /// <summary>Base of the objects a coroutine can yield to wait.</summary>
    public class YieldInstruction
    {
    }

    /// <summary>Resumes a coroutine once game time (Time.time) has moved on by the given seconds.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    /// <summary>Resumes a coroutine on the first frame (after Update) on which the predicate is true.</summary>
    public sealed class WaitUntil
    {
        internal readonly Func<bool> m_Predicate;

        public WaitUntil(Func<bool> predicate)
        {
            m_Predicate = predicate ?? throw new ArgumentNullException(nameof(predicate));
        }
    }

    /// <summary>A background operation a coroutine can wait on; it resumes once isDone is true.</summary>
    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; }
    }

    /// <summary>Order of FindObjectsByType results.</summary>
    public enum FindObjectsSortMode
    {
        None = 0,
    }

    /// <summary>Shapes GameObject.CreatePrimitive can make.</summary>
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
    }

    /// <summary>Whether a physics query sees trigger colliders.</summary>
    public enum QueryTriggerInteraction
    {
        Ignore = 1,
        Collide = 2,
    }

    /// <summary>A half-line from an origin along a direction (Physics.Raycast normalises it).</summary>
    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction;
        }

        public Vector3 origin { get; }
        public Vector3 direction { get; }
    }

    /// <summary>What a raycast hit.</summary>
    public struct RaycastHit
    {
        internal Collider m_Collider;
        internal float m_Distance;

        public Collider collider => m_Collider;
    }
}
