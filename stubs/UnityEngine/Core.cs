// Stand-in of the Unity engine, not the real thing: time, application, logging, random numbers,
// resources, JsonUtility, the attributes and coroutine yield types the game uses, and small enums
// and structs shared by the rest of the stand-in. Written from the callers in src.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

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

        /// <summary>Frames begun so far.</summary>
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

        /// <summary>The company folder name used under the data folder.</summary>
        public static string companyName { get; internal set; } = "DefaultCompany";

        /// <summary>
        /// A writable per-user folder for saves: LocalApplicationData/unity3d/company/product,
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
                        path = Path.Combine(root, "unity3d", companyName, productName);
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

        /// <summary>Logs a message.</summary>
        public static void Log(object message) => Write("", message);

        /// <summary>Logs a warning.</summary>
        public static void LogWarning(object message) => Write("Warning: ", message);

        /// <summary>Logs an error.</summary>
        public static void LogError(object message) => Write("Error: ", message);

        /// <summary>Logs an exception with its stack trace.</summary>
        public static void LogException(Exception exception) => Write("Exception: ", exception);
    }

    /// <summary>The engine's random numbers (unseeded: different every run).</summary>
    public static class Random
    {
        static System.Random s_Rng = new System.Random();

        /// <summary>A float in [0, 1], both ends included.</summary>
        public static float value => (float)(s_Rng.Next(0, 16777217) / 16777216.0);

        /// <summary>A float in [min, max], both ends included.</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        /// <summary>An int in [min, max); min when max &lt;= min.</summary>
        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive > minInclusive ? s_Rng.Next(minInclusive, maxExclusive) : minInclusive;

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
        /// <summary>AppContext.BaseDirectory/Resources.</summary>
        internal static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        /// <summary>
        /// Loads the asset at path (relative to Resources, no extension). Shaders are found as
        /// path + ".shader"; a missing asset, or a type the stand-in cannot load, gives null.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            string full = Path.Combine(Root, path.Replace('/', Path.DirectorySeparatorChar));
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
    /// JSON of public fields, the engine's way: public instance fields that are not static,
    /// const, readonly or [NonSerialized]; nested [Serializable] classes and structs; List&lt;T&gt;
    /// and arrays of those; enums as numbers. No dictionaries, properties or polymorphism.
    /// </summary>
    public static class JsonUtility
    {
        const int MaxDepth = 10;
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        /// <summary>
        /// JSON of the object's fields. Null strings are written as "", null lists/arrays as [] and
        /// null nested objects as default instances, so a reload never meets nulls the writer had.
        /// </summary>
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
            {
                return "";
            }
            var stream = new MemoryStream();
            var options = new JsonWriterOptions
            {
                Indented = prettyPrint,
                IndentSize = 4,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            };
            using (var w = new Utf8JsonWriter(stream, options))
            {
                WriteObject(w, obj, 0);
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>
        /// Reads JSON into a new T made by its parameterless constructor, so field initialisers
        /// stay for keys the JSON lacks. Unknown keys are ignored; malformed JSON throws.
        /// </summary>
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        /// <summary>Reads JSON into a new object of the given type.</summary>
        public static object FromJson(string json, Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }
            JsonElement root = ParseRoot(json);
            object target = Activator.CreateInstance(type, true);
            Populate(target, root, 0);
            return target;
        }

        static JsonElement ParseRoot(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                throw new ArgumentException("JSON parse error: the document is empty.");
            }
            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            }
            catch (JsonException ex)
            {
                throw new ArgumentException("JSON parse error: " + ex.Message, ex);
            }
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new ArgumentException("JSON must represent an object type.");
            }
            return doc.RootElement;
        }

        /// <summary>The serialised fields of a type, base class fields first.</summary>
        static FieldInfo[] FieldsOf(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out FieldInfo[] cached))
                {
                    return cached;
                }
                var chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                {
                    chain.Insert(0, t);
                }
                var list = new List<FieldInfo>();
                foreach (Type t in chain)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false))
                        {
                            continue;
                        }
                        if (!IsSerialisable(f.FieldType))
                        {
                            continue;
                        }
                        list.Add(f);
                    }
                }
                // Rect keeps its numbers in private fields, so it is handled as a special case.
                FieldInfo[] arr = list.ToArray();
                s_Fields[type] = arr;
                return arr;
            }
        }

        static bool IsPrimitive(Type t) =>
            t == typeof(int) || t == typeof(float) || t == typeof(double) || t == typeof(bool) || t == typeof(string)
            || t == typeof(long) || t == typeof(short) || t == typeof(byte) || t == typeof(sbyte)
            || t == typeof(uint) || t == typeof(ulong) || t == typeof(ushort) || t == typeof(char);

        static bool IsComposite(Type t) =>
            !t.IsPrimitive && !t.IsEnum && t != typeof(string) && !t.IsAbstract && !t.IsInterface
            && !typeof(Object).IsAssignableFrom(t) && !typeof(Delegate).IsAssignableFrom(t)
            // Framework types (Dictionary, HashSet, …) are marked serialisable for other
            // serialisers, but the engine's one only knows List<T> and arrays among them.
            && !(t.Namespace != null && t.Namespace.StartsWith("System", StringComparison.Ordinal))
            && t.IsDefined(typeof(SerializableAttribute), false)
            && (t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null);

        static Type ElementType(Type t)
        {
            if (t.IsArray && t.GetArrayRank() == 1)
            {
                return t.GetElementType();
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                return t.GetGenericArguments()[0];
            }
            return null;
        }

        static bool IsSerialisable(Type t)
        {
            Type e = ElementType(t);
            if (e != null)
            {
                // Containers of containers are not supported by the engine's serializer.
                return ElementType(e) == null && (IsPrimitive(e) || e.IsEnum || IsComposite(e));
            }
            return IsPrimitive(t) || t.IsEnum || IsComposite(t);
        }

        static void WriteObject(Utf8JsonWriter w, object obj, int depth)
        {
            w.WriteStartObject();
            if (obj is Rect r)
            {
                w.WriteNumber("x", r.x);
                w.WriteNumber("y", r.y);
                w.WriteNumber("width", r.width);
                w.WriteNumber("height", r.height);
            }
            else if (depth <= MaxDepth)
            {
                foreach (FieldInfo f in FieldsOf(obj.GetType()))
                {
                    w.WritePropertyName(f.Name);
                    WriteValue(w, f.FieldType, f.GetValue(obj), depth);
                }
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, Type t, object value, int depth)
        {
            Type e = ElementType(t);
            if (e != null)
            {
                w.WriteStartArray();
                if (value is IEnumerable items)
                {
                    foreach (object item in items)
                    {
                        WriteValue(w, e, item, depth + 1);
                    }
                }
                w.WriteEndArray();
                return;
            }
            if (t == typeof(string))
            {
                w.WriteStringValue((string)value ?? "");
            }
            else if (t == typeof(bool))
            {
                w.WriteBooleanValue((bool)value);
            }
            else if (t == typeof(float))
            {
                float f = (float)value;
                // JSON has no NaN or infinity; 0 keeps the document valid.
                w.WriteNumberValue(float.IsFinite(f) ? f : 0f);
            }
            else if (t == typeof(double))
            {
                double d = (double)value;
                w.WriteNumberValue(double.IsFinite(d) ? d : 0d);
            }
            else if (t == typeof(char))
            {
                w.WriteNumberValue((int)(char)value);
            }
            else if (t == typeof(ulong))
            {
                w.WriteNumberValue((ulong)value);
            }
            else if (t.IsEnum)
            {
                w.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
            else if (t.IsPrimitive)
            {
                w.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
            else
            {
                WriteObject(w, value ?? Activator.CreateInstance(t, true), depth + 1);
            }
        }

        static void Populate(object target, JsonElement obj, int depth)
        {
            if (target is Rect)
            {
                // Boxed Rect: rebuilt from its four numbers by the caller (ReadValue).
                return;
            }
            foreach (FieldInfo f in FieldsOf(target.GetType()))
            {
                if (!obj.TryGetProperty(f.Name, out JsonElement v))
                {
                    continue;
                }
                object current = f.GetValue(target);
                if (TryRead(f.FieldType, v, current, depth, out object result))
                {
                    f.SetValue(target, result);
                }
            }
        }

        /// <summary>Converts one JSON value to type t; false leaves the field as constructed (nulls, mismatches).</summary>
        static bool TryRead(Type t, JsonElement v, object current, int depth, out object result)
        {
            result = null;
            if (v.ValueKind == JsonValueKind.Null || v.ValueKind == JsonValueKind.Undefined)
            {
                return false;
            }
            Type e = ElementType(t);
            if (e != null)
            {
                if (v.ValueKind != JsonValueKind.Array)
                {
                    return false;
                }
                var list = new List<object>();
                foreach (JsonElement item in v.EnumerateArray())
                {
                    if (TryRead(e, item, null, depth + 1, out object x))
                    {
                        list.Add(x);
                    }
                    else
                    {
                        // A null or odd element still takes a slot, as the default of its type.
                        list.Add(e == typeof(string) ? "" : e.IsValueType || IsComposite(e) ? Activator.CreateInstance(e, true) : null);
                    }
                }
                if (t.IsArray)
                {
                    Array arr = Array.CreateInstance(e, list.Count);
                    for (int i = 0; i < list.Count; i++)
                    {
                        arr.SetValue(list[i], i);
                    }
                    result = arr;
                }
                else
                {
                    var typed = (IList)Activator.CreateInstance(t);
                    foreach (object x in list)
                    {
                        typed.Add(x);
                    }
                    result = typed;
                }
                return true;
            }
            if (t == typeof(string))
            {
                result = v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
                return true;
            }
            if (t == typeof(bool))
            {
                if (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False)
                {
                    result = v.GetBoolean();
                    return true;
                }
                if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out double nb))
                {
                    result = nb != 0d;
                    return true;
                }
                return false;
            }
            if (t.IsEnum || t.IsPrimitive)
            {
                if (!TryNumber(v, out double d, out long l, out bool integral))
                {
                    return false;
                }
                Type nt = t.IsEnum ? Enum.GetUnderlyingType(t) : t;
                object n;
                if (nt == typeof(float))
                {
                    n = (float)d;
                }
                else if (nt == typeof(double))
                {
                    n = d;
                }
                else if (nt == typeof(char))
                {
                    n = (char)(integral ? l : (long)d);
                }
                else
                {
                    try
                    {
                        n = Convert.ChangeType(integral ? l : (long)Math.Truncate(d), nt, CultureInfo.InvariantCulture);
                    }
                    catch (OverflowException)
                    {
                        return false;
                    }
                }
                result = t.IsEnum ? Enum.ToObject(t, n) : n;
                return true;
            }
            if (v.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            if (t == typeof(Rect))
            {
                result = new Rect(Num(v, "x"), Num(v, "y"), Num(v, "width"), Num(v, "height"));
                return true;
            }
            object target = current ?? Activator.CreateInstance(t, true);
            if (depth <= MaxDepth)
            {
                Populate(target, v, depth + 1);
            }
            result = target;
            return true;
        }

        static float Num(JsonElement obj, string key) =>
            obj.TryGetProperty(key, out JsonElement v) && TryNumber(v, out double d, out _, out _) ? (float)d : 0f;

        static bool TryNumber(JsonElement v, out double d, out long l, out bool integral)
        {
            d = 0;
            l = 0;
            integral = false;
            if (v.ValueKind == JsonValueKind.Number)
            {
                if (v.TryGetInt64(out l))
                {
                    integral = true;
                    d = l;
                    return true;
                }
                return v.TryGetDouble(out d);
            }
            if (v.ValueKind == JsonValueKind.String)
            {
                string s = v.GetString();
                if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out l))
                {
                    integral = true;
                    d = l;
                    return true;
                }
                return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
            }
            if (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False)
            {
                l = v.GetBoolean() ? 1 : 0;
                d = l;
                integral = true;
                return true;
            }
            return false;
        }
    }

    /// <summary>When a [RuntimeInitializeOnLoadMethod] runs relative to loading the first scene.</summary>
    public enum RuntimeInitializeLoadType
    {
        /// <summary>After the first scene is set up (the default).</summary>
        AfterSceneLoad = 0,
        /// <summary>Before the first scene is set up.</summary>
        BeforeSceneLoad = 1,
        /// <summary>Once the assemblies are loaded.</summary>
        AfterAssembliesLoaded = 2,
        /// <summary>Before the splash screen.</summary>
        BeforeSplashScreen = 3,
        /// <summary>First of all.</summary>
        SubsystemRegistration = 4,
    }

    /// <summary>Marks a static parameterless method the host runs at start-up.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        /// <summary>Runs after the first scene is set up.</summary>
        public RuntimeInitializeOnLoadMethodAttribute()
        {
            loadType = RuntimeInitializeLoadType.AfterSceneLoad;
        }

        /// <summary>Runs at the given point of start-up.</summary>
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType)
        {
            this.loadType = loadType;
        }

        /// <summary>When it runs.</summary>
        public RuntimeInitializeLoadType loadType { get; private set; }
    }

    /// <summary>Components of these types are added first whenever the marked component is added.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public class RequireComponent : Attribute
    {
        /// <summary>First required type.</summary>
        public Type m_Type0;
        /// <summary>Second required type, or null.</summary>
        public Type m_Type1;
        /// <summary>Third required type, or null.</summary>
        public Type m_Type2;

        /// <summary>One required type.</summary>
        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }

        /// <summary>Two required types.</summary>
        public RequireComponent(Type requiredComponent, Type requiredComponent2)
        {
            m_Type0 = requiredComponent;
            m_Type1 = requiredComponent2;
        }

        /// <summary>Three required types.</summary>
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3)
        {
            m_Type0 = requiredComponent;
            m_Type1 = requiredComponent2;
            m_Type2 = requiredComponent3;
        }
    }

    /// <summary>Base of attributes that describe how a field is edited in the inspector.</summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public abstract class PropertyAttribute : Attribute
    {
    }

    /// <summary>Limits a numeric field to [min, max] in the inspector (no effect at run time).</summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public sealed class RangeAttribute : PropertyAttribute
    {
        /// <summary>Lower bound.</summary>
        public readonly float min;
        /// <summary>Upper bound.</summary>
        public readonly float max;

        /// <summary>Sets the bounds.</summary>
        public RangeAttribute(float min, float max)
        {
            this.min = min;
            this.max = max;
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

        /// <summary>Waits this many game seconds.</summary>
        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    /// <summary>Resumes a coroutine on the first frame (after Update) on which the predicate is true.</summary>
    public sealed class WaitUntil
    {
        internal readonly Func<bool> m_Predicate;

        /// <summary>Waits for the predicate.</summary>
        public WaitUntil(Func<bool> predicate)
        {
            m_Predicate = predicate ?? throw new ArgumentNullException(nameof(predicate));
        }
    }

    /// <summary>A background operation a coroutine can wait on; it resumes once isDone is true.</summary>
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>True when the operation has finished.</summary>
        public virtual bool isDone { get; }
    }

    /// <summary>Order of FindObjectsByType results.</summary>
    public enum FindObjectsSortMode
    {
        /// <summary>No particular order (here: creation order).</summary>
        None = 0,
        /// <summary>By instance id (also creation order here).</summary>
        InstanceID = 1,
    }

    /// <summary>Shapes GameObject.CreatePrimitive can make.</summary>
    public enum PrimitiveType
    {
        /// <summary>Sphere of diameter 1.</summary>
        Sphere = 0,
        /// <summary>Capsule 2 tall, diameter 1.</summary>
        Capsule = 1,
        /// <summary>Cylinder 2 tall, diameter 1.</summary>
        Cylinder = 2,
        /// <summary>Unit cube.</summary>
        Cube = 3,
    }

    /// <summary>Whether a physics query sees trigger colliders.</summary>
    public enum QueryTriggerInteraction
    {
        /// <summary>The global default, which is to hit triggers.</summary>
        UseGlobal = 0,
        /// <summary>Triggers are ignored.</summary>
        Ignore = 1,
        /// <summary>Triggers are hit.</summary>
        Collide = 2,
    }

    /// <summary>A half-line from an origin along a unit direction.</summary>
    public struct Ray
    {
        Vector3 m_Origin;
        Vector3 m_Direction;

        /// <summary>Creates a ray; the direction is normalised.</summary>
        public Ray(Vector3 origin, Vector3 direction)
        {
            m_Origin = origin;
            m_Direction = direction.normalized;
        }

        /// <summary>Start point.</summary>
        public Vector3 origin { get => m_Origin; set => m_Origin = value; }

        /// <summary>Unit direction.</summary>
        public Vector3 direction { get => m_Direction; set => m_Direction = value.normalized; }

        /// <inheritdoc/>
        public override string ToString() => "Origin: " + m_Origin + ", Dir: " + m_Direction;
    }

    /// <summary>What a raycast hit.</summary>
    public struct RaycastHit
    {
        internal Collider m_Collider;
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Distance;

        /// <summary>The collider hit.</summary>
        public Collider collider => m_Collider;

        /// <summary>The hit collider's Transform.</summary>
        public Transform transform => m_Collider != null ? m_Collider.transform : null;

        /// <summary>World point of impact.</summary>
        public Vector3 point { get => m_Point; set => m_Point = value; }

        /// <summary>World surface normal at the point.</summary>
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }

        /// <summary>Distance from the ray origin.</summary>
        public float distance { get => m_Distance; set => m_Distance = value; }
    }
}
