// Stand-in for the Unity engine: not Unity, only a plain replacement with the members that the plug-in,
// the framework stand-in and the example call, so that the plug-in's code runs outside the engine.
// The host sets Application's platform, data folder and identifier, and the device's installed
// packages (AndroidJavaObject.installed_packages); EngineLoop runs the frames.
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor, WindowsPlayer, WindowsEditor, IPhonePlayer, Android }
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear, Trilinear }

    //============================================================================
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    //============================================================================
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    //============================================================================
    public class Object
    {
        public string name;

        // As in Unity, an object tests true while it exists.
        public static implicit operator bool(Object obj) { return !ReferenceEquals(obj, null); }
    }

    //============================================================================
    public class Transform
    {
        public readonly GameObject gameObject;
        public readonly List<Transform> children = new List<Transform>();
        public Transform parent;

        public Transform(GameObject game_object) { gameObject = game_object; }

        public void SetParent(Transform new_parent)
        {
            if (parent != null) parent.children.Remove(this);
            parent = new_parent;
            // A null new_parent throws here, whereas Unity's SetParent(null) moves the transform
            // to the scene root.
            new_parent.children.Add(this);
        }
    }

    //============================================================================
    public class GameObject : Object
    {
        public readonly Transform transform;
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name) { this.name = name; transform = new Transform(this); }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            // Awake runs when the component is added, as on an active object.
            MethodInfo awake = typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Only Awake is ever called by this stub; Unity would also call OnEnable and Start,
            // which never run here.
            if (awake != null) awake.Invoke(component, null);
            return component;
        }

        /// <summary>
        /// The transform is a field, not an entry in components, so GetComponent&lt;Transform&gt;()
        /// gives null here, unlike Unity, which returns the object's Transform.
        /// </summary>
        public T GetComponent<T>() where T : class
        {
            foreach (Component component in components)
            {
                if (component is T found) return found;
            }
            return null;
        }

        public T GetComponentInChildren<T>() where T : class
        {
            T found = GetComponent<T>();
            for (int i = 0; found == null && i < transform.children.Count; ++i)
            {
                found = transform.children[i].gameObject.GetComponentInChildren<T>();
            }
            return found;
        }
    }

    //============================================================================
    public class Component : Object
    {
        public GameObject gameObject;

        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>() where T : class { return gameObject.GetComponentInChildren<T>(); }
    }

    //============================================================================
    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine) { return EngineLoop.Start(routine); }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RequireComponent : Attribute
    {
        /// <summary>
        /// The type is ignored, and AddComponent never adds the required component, which Unity
        /// adds automatically.
        /// </summary>
        public RequireComponent(Type type) { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ContextMenu : Attribute
    {
        public ContextMenu(string item_name) { }
    }

    //============================================================================
    public class WaitForSeconds
    {
        public readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    //============================================================================
    // A running coroutine: a stack of IEnumerators, the nested one on top, and what its last yield
    // waits for.
    public class Coroutine
    {
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private Func<bool> ready = () => true;

        internal Coroutine(IEnumerator routine) { stack.Push(routine); }

        // Runs on to the next yield that waits, once what the last one waits for is there; false
        // when the coroutine has ended or failed.
        internal bool Step()
        {
            if (!ready()) return true;
            try
            {
                while (stack.Count > 0)
                {
                    if (!stack.Peek().MoveNext())
                    {
                        stack.Pop();
                        continue;
                    }
                    object current = stack.Peek().Current;
                    if (current is IEnumerator nested)
                    {
                        stack.Push(nested);
                        continue;
                    }
                    ready = WaitFor(current);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError(ex);
            }
            return false;
        }

        // null and anything else wait for the next frame.
        private static Func<bool> WaitFor(object current)
        {
            if (current is WWW www) return () => www.isDone;
            if (current is WaitForSeconds wait)
            {
                // The wait is measured in wall-clock time from the stopwatch, whereas Unity's
                // WaitForSeconds counts scaled game time.
                double until = EngineLoop.Seconds() + wait.seconds;
                return () => EngineLoop.Seconds() >= until;
            }
            // A yielded Coroutine waits only one frame here, whereas Unity waits until that
            // coroutine has finished.
            return () => true;
        }
    }

    //============================================================================
    // The frame loop: the host calls Frame, or RunUntilIdle, where the engine would run its frames.
    public static class EngineLoop
    {
        private static readonly List<Coroutine> running = new List<Coroutine>();
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        public static bool idle { get { return running.Count == 0; } }

        internal static double Seconds() { return clock.Elapsed.TotalSeconds; }

        // A started coroutine runs to its first yield at once.
        internal static Coroutine Start(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            if (coroutine.Step()) running.Add(coroutine);
            return coroutine;
        }

        // Coroutines started during a frame take their next step in the frame after.
        public static void Frame()
        {
            foreach (Coroutine coroutine in running.ToArray())
            {
                if (!coroutine.Step()) running.Remove(coroutine);
            }
        }

        // Runs frames until no coroutine is left or max_seconds have passed; true when none is left.
        public static bool RunUntilIdle(double max_seconds = 60)
        {
            double until = Seconds() + max_seconds;
            while (!idle && Seconds() < until)
            {
                Frame();
                Thread.Sleep(1);
            }
            return idle;
        }
    }

    //============================================================================
    // An HTTP GET, begun when it is made; yield it to wait until it is done.
    public class WWW : IDisposable
    {
        private static readonly HttpClient client = new HttpClient();
        private readonly Task request;
        private byte[] body;
        private string failure;

        public WWW(string url) { request = Get(url); }

        private async Task Get(string url)
        {
            try
            {
                using (HttpResponseMessage reply = await client.GetAsync(url))
                {
                    if (reply.IsSuccessStatusCode) body = await reply.Content.ReadAsByteArrayAsync();
                    else failure = (int)reply.StatusCode + " " + reply.ReasonPhrase;
                }
            }
            catch (Exception ex)
            {
                failure = ex.Message;
            }
        }

        public bool isDone { get { return request.IsCompleted; } }
        public string error { get { return failure; } }
        public string text { get { return body == null ? "" : Encoding.UTF8.GetString(body); } }

        public void LoadImageIntoTexture(Texture2D texture)
        {
            if (body != null) texture.LoadImage(body);
        }

        public static string EscapeURL(string s) { return Uri.EscapeDataString(s); }

        public void Dispose() { }
    }

    //============================================================================
    // Keeps the PNG it is given; its size is read from the PNG's header.
    public class Texture2D : Object
    {
        public int width, height;
        public FilterMode filterMode;
        private byte[] png;

        public Texture2D(int width, int height, TextureFormat format, bool mip_chain) { this.width = width; this.height = height; }

        public bool LoadImage(byte[] data)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // Only PNG data is accepted, so JPEG bytes give false here, although Unity's LoadImage
            // also loads JPEG; the format and mip_chain passed to the constructor are ignored.
            if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(signature)) return false;
            width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            png = data;
            return true;
        }

        /// <summary>
        /// The loaded bytes are handed back unchanged, and null if nothing was loaded, whereas
        /// Unity encodes the texture's pixels.
        /// </summary>
        public byte[] EncodeToPNG() { return png; }
    }

    //============================================================================
    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot };
        }
    }

    //============================================================================
    public static class Application
    {
        // Set by the host; the defaults are those of Play in the Windows editor.
        public static RuntimePlatform platform = RuntimePlatform.WindowsEditor;
        public static string persistentDataPath = Path.Combine(Path.GetTempPath(), "unity-player");
        public static string identifier = "com.example.game";

        /// <summary>
        /// The link is only printed and never opened, unlike Unity, which opens it on the device.
        /// </summary>
        public static void OpenURL(string url) { Console.WriteLine("OpenURL: " + url); }
    }

    //============================================================================
    // Kept in PlayerPrefs.json in the data folder; read again when the data folder changes.
    public static class PlayerPrefs
    {
        private static Dictionary<string, string> prefs;
        private static string loaded_from;

        private static string FilePath() { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); }

        private static Dictionary<string, string> Prefs()
        {
            string file = FilePath();
            if (loaded_from != file)
            {
                loaded_from = file;
                prefs = File.Exists(loaded_from) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(loaded_from)) : new Dictionary<string, string>();
            }
            return prefs;
        }

        public static int GetInt(string key, int default_value)
        {
            return Prefs().TryGetValue(key, out string value) && int.TryParse(value, out int number) ? number : default_value;
        }

        public static string GetString(string key, string default_value)
        {
            return Prefs().TryGetValue(key, out string value) ? value : default_value;
        }

        public static void SetInt(string key, int value) { Prefs()[key] = value.ToString(); }
        public static void SetString(string key, string value) { Prefs()[key] = value; }

        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(FilePath(), JsonConvert.SerializeObject(Prefs()));
        }
    }

    //============================================================================
    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
    }

    //============================================================================
    public static class JsonUtility
    {
        /// <summary>
        /// Newtonsoft.Json also reads public properties and top-level arrays, which Unity's
        /// JsonUtility does not handle.
        /// </summary>
        public static T FromJson<T>(string json) { return JsonConvert.DeserializeObject<T>(json); }
        public static string ToJson(object obj) { return JsonConvert.SerializeObject(obj); }
    }

    //============================================================================
    public static class Random
    {
        private static readonly System.Random generator = new System.Random();

        // max is left out for ints and taken in for floats, as in Unity.
        public static int Range(int min, int max) { return generator.Next(min, max); }
        public static float Range(float min, float max) { return min + (float)generator.NextDouble() * (max - min); }
    }

    //============================================================================
    // The device behind Unity's Java bridge: UnityPlayer.currentActivity, its getPackageManager, and
    // getLaunchIntentForPackage, which gives an intent for an installed package and null for another.
    public class AndroidJavaObject : IDisposable
    {
        // The packages installed on the device, set by the host.
        public static List<string> installed_packages = new List<string>();
        private readonly string class_name;

        public AndroidJavaObject(string class_name) { this.class_name = class_name; }

        public T GetStatic<T>(string field_name) { return (T)Answer(field_name, null); }
        public T Call<T>(string method_name, params object[] args) { return (T)Answer(method_name, args); }
        /// <summary>
        /// This is a fixed non-zero pointer, not a reference to a real Java object as in Unity.
        /// </summary>
        public IntPtr GetRawObject() { return new IntPtr(1); }
        public void Dispose() { }

        private object Answer(string member, object[] args)
        {
            switch (class_name + "." + member)
            {
                case "com.unity3d.player.UnityPlayer.currentActivity": return new AndroidJavaObject("android.app.Activity");
                case "android.app.Activity.getPackageManager": return new AndroidJavaObject("android.content.pm.PackageManager");
                case "android.content.pm.PackageManager.getLaunchIntentForPackage":
                    return installed_packages.Contains((string)args[0]) ? new AndroidJavaObject("android.content.Intent") : null;
            }
            throw new InvalidOperationException("No Java member " + class_name + "." + member);
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string class_name) : base(class_name) { }
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite sprite;
    }

    public class Text : MonoBehaviour
    {
        public string text;
    }
}
