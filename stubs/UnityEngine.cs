// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement,
// UnityEngine.TextCore.LowLevel): the members that the plugin and the example host call, in plain C#.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // every live object, so that what the game has loaded can be found
        internal static readonly List<Object> live = new List<Object>();

        public Object() { live.Add(this); }

        public string name { get; set; }

        // nothing is unloaded between scenes here
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object
    {
        public readonly GameObject parent;
        internal readonly List<Component> components = new List<Component>();

        /// <summary>
        /// The second parameter sets a parent here, unlike Unity, whose constructor takes component
        /// types to add and parents through Transform.
        /// </summary>
        public GameObject(string name, GameObject parent = null)
        {
            this.name = name;
            this.parent = parent;
        }

        // creates the component and, as Unity does, calls its Awake
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            var awake = type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (awake != null) awake.Invoke(c, null);
            return c;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        // looks on its own object, then up the parents
        public T GetComponentInParent<T>() where T : Component
        {
            for (var go = gameObject; go != null; go = go.parent)
                foreach (var c in go.components)
                    if (c is T) return (T)c;
            return null;
        }
    }

    public class MonoBehaviour : Component { }

    public class Font : Object
    {
        readonly string characters;

        public Font(string name, string characters, bool dynamic)
        {
            this.name = name;
            this.characters = characters;
            this.dynamic = dynamic;
        }

        public bool dynamic { get; private set; }

        public bool HasCharacter(char c) { return characters.IndexOf(c) >= 0; }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.live.OfType<T>().ToArray(); }

        /// <summary>
        /// Returns any live object whose name equals the path, not an asset loaded from a Resources
        /// folder as Unity does.
        /// </summary>
        public static Object Load(string path) { return Object.live.FirstOrDefault(o => o.name == path); }
    }

    public static class Time
    {
        public static float realtimeSinceStartup
        {
            get { return (float)(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds; }
        }
    }

    // kept in a plain file beside the program, so saved values are there at its next start
    public static class PlayerPrefs
    {
        static readonly string file = Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.txt");
        static Dictionary<string, int> values;

        static Dictionary<string, int> Values
        {
            get
            {
                if (values == null)
                    values = File.Exists(file)
                        ? File.ReadAllLines(file).Select(l => l.Split('\t')).ToDictionary(p => p[0], p => int.Parse(p[1]))
                        : new Dictionary<string, int>();
                return values;
            }
        }

        public static int GetInt(string key, int defaultValue)
        {
            int v;
            return Values.TryGetValue(key, out v) ? v : defaultValue;
        }

        public static void SetInt(string key, int value) { Values[key] = value; }

        public static void Save() { File.WriteAllLines(file, Values.Select(p => p.Key + "\t" + p.Value)); }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static float Max(float a, float b) { return a > b ? a : b; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float width, height;
        public Vector2 size { get { return new Vector2(width, height); } }
    }

    public class RectTransform
    {
        public Rect rect;
    }

    // what the host draws on screen
    public class Mesh
    {
        public Vector3[] vertices;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public enum LoadSceneMode { Single }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        // the host loads a scene
        public static void LoadScene(string sceneName)
        {
            var h = sceneLoaded;
            // The handler runs at once inside LoadScene, whereas Unity completes the load on the
            // next frame and raises sceneLoaded then.
            if (h != null) h(new Scene { name = sceneName }, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SDFAA }
}
