// Stand-in for the Unity engine (UnityEngine), which is not rebuilt here: only the members that the
// launcher's scripts call, and what the engine does for a script (adds required components, calls
// OnEnable, Update and OnDestroy, runs the main thread's posted work each frame).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using UnityEngine.UIElements;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public static implicit operator bool(Object value) => value != null && !value.destroyed;

        /// <summary>Calls OnDestroy on each component and makes it compare as false from then on.</summary>
        public static void Destroy(Object value)
        {
            if (!value) return;
            if (value is GameObject gameObject) { foreach (var component in gameObject.components.ToList()) Destroy(component); PlayerLoop.objects.Remove(gameObject); }
            else if (value is Component component) component.Call("OnDestroy");
            value.destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        internal void Call(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
    }

    public class MonoBehaviour : Component { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public string name;
        public GameObject(string name) { this.name = name; PlayerLoop.objects.Add(this); }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault(c => c);

        /// <summary>Adds the components that [RequireComponent] names first, then calls OnEnable.</summary>
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (!components.Any(c => required.requiredType.IsInstanceOfType(c))) AddComponent(required.requiredType);
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            component.Call("OnEnable");
            return component;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type requiredType;
        public RequireComponent(Type requiredComponent) { requiredType = requiredComponent; }
    }

    /// <summary>
    /// The engine's player loop: the main thread's SynchronizationContext, and one frame at a time.
    /// The first frame paints each element that has generateVisualContent.
    /// </summary>
    public static class PlayerLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly Context context = new Context();
        static bool painted;

        /// <summary>Makes the calling thread the main thread.</summary>
        public static void Start() => SynchronizationContext.SetSynchronizationContext(context);

        public static void Step()
        {
            while (context.work.TryDequeue(out var work)) work();
            foreach (var component in objects.SelectMany(o => o.components).Where(c => c).ToList()) component.Call("Update");
            if (painted) return;
            painted = true;
            foreach (var document in objects.SelectMany(o => o.components).OfType<UIDocument>())
                foreach (var element in document.rootVisualElement.Query<VisualElement>().ToList())
                    element.Paint();
        }

        /// <summary>Application.Quit: destroys every object, as the engine does when the player closes.</summary>
        internal static void Quit()
        {
            Application.quitting = true;
            foreach (var gameObject in objects.ToList()) Object.Destroy(gameObject);
        }

        sealed class Context : SynchronizationContext
        {
            internal readonly ConcurrentQueue<Action> work = new ConcurrentQueue<Action>();
            public override void Post(SendOrPostCallback callback, object state) => work.Enqueue(() => callback(state));
        }
    }

    public static class Application
    {
        public static bool isEditor => false;
        public static int targetFrameRate = -1;
        /// <summary>True once Quit has ended the frame loop.</summary>
        public static bool quitting { get; internal set; }
        public static void Quit() => PlayerLoop.Quit();
    }

    public enum FullScreenMode { Windowed }

    public static class Screen
    {
        public static int width { get; private set; } = 1024;
        public static int height { get; private set; } = 768;
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) { Screen.width = width; Screen.height = height; }
    }

    public enum CursorLockMode { None }

    public static class Cursor
    {
        public static CursorLockMode lockState;
        public static bool visible = true;
    }

    public enum KeyCode { None, Return }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public class TextAsset : Object
    {
        public string text { get; internal set; }
    }

    /// <summary>Loads from the Resources folder copied beside the build: a TextAsset is a file's text, a VisualTreeAsset a .uxml file.</summary>
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");
            var files = Directory.GetFiles(Path.Combine(folder, Path.GetDirectoryName(path)), Path.GetFileName(path) + ".*");
            if (typeof(T) == typeof(VisualTreeAsset))
                return files.Where(f => f.EndsWith(".uxml")).Select(f => new VisualTreeAsset(f) as T).FirstOrDefault();
            return files.Select(f => new TextAsset { text = File.ReadAllText(f) } as T).FirstOrDefault();
        }
    }

    public static class JsonUtility
    {
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);
        public static string ToJson(object value) => JsonConvert.SerializeObject(value);
    }

    /// <summary>Keeps its values in a small file under the local application data folder, so they last between starts.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, object> values;
        static string File => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "unity3d", "PlayerPrefs.json");
        static Dictionary<string, object> Values => values ??= System.IO.File.Exists(File)
            ? JsonConvert.DeserializeObject<Dictionary<string, object>>(System.IO.File.ReadAllText(File)) : new Dictionary<string, object>();

        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out var value) ? Convert.ToInt32(value) : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value;
        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out var value) ? (string)value : defaultValue;
        public static void SetString(string key, string value) => Values[key] = value;

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(File));
            System.IO.File.WriteAllText(File, JsonConvert.SerializeObject(Values));
        }
    }
}
