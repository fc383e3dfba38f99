// A plain stand-in for the Unity engine (namespace UnityEngine): only the types and members that
// src/ calls. Objects and components keep their state; nothing is drawn or played.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class GameObject
    {
        readonly List<Component> components = new List<Component>();
        public string name;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform(this);
            Engine.objects.Add(this);
        }

        /// <summary>
        /// Only the flag changes in this stub. Unity's SetActive also runs OnEnable or OnDisable
        /// and changes the children's activeInHierarchy.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            Engine.Register(component);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() where T : class
        {
            foreach (var c in components)
                if (c is T found) return found;
            return null;
        }

        public IEnumerable<Component> GetComponents() => components;
    }

    public class Component
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public sealed class Transform
    {
        readonly List<Transform> children = new List<Transform>();
        public GameObject gameObject { get; }
        public Transform parent { get; private set; }

        internal Transform(GameObject gameObject) { this.gameObject = gameObject; }

        /// <summary>
        /// Here the old parent keeps this transform in its list, and a null parent throws. Unity
        /// removes the transform from the old parent and treats null as the scene root.
        /// </summary>
        public void SetParent(Transform parent)
        {
            this.parent = parent;
            parent.children.Add(this);
        }

        /// <summary>
        /// Matches only direct children by exact name, while Unity's Find also takes a '/' path.
        /// </summary>
        public Transform Find(string name) => children.Find(c => c.gameObject.name == name);

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.Start(routine);

        public Coroutine StartCoroutine(string methodName)
            => Engine.Guard(() => GetType().GetMethod(methodName, System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).Invoke(this, null)) is IEnumerator routine
                ? StartCoroutine(routine) : null;

        public void Invoke(string methodName, float time) => Engine.Invoke(this, methodName, time);
    }

    public class Animator : Component
    {
        /// <summary>The parameters that the scripts set, for the player to show.</summary>
        public readonly SortedDictionary<string, object> parameters = new SortedDictionary<string, object>();
        public void SetBool(string name, bool value) => parameters[name] = value;
        public void SetInteger(string name, int value) => parameters[name] = value;
    }

    public class SpriteRenderer : Component
    {
        public Color color = new Color(1, 1, 1, 1);
    }

    public class CanvasGroup : Component
    {
        public float alpha = 1f;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
    }

    public struct Vector3 { }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class Texture2D
    {
        public int width { get; }
        public int height { get; }
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        /// <summary>Nothing is decoded: the texture keeps its size.</summary>
        public bool LoadImage(byte[] data) => data != null && data.Length > 0;
    }

    public class Sprite
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// The pivot argument is ignored here, while Unity stores it on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    public enum AudioType { MPEG }

    public class AudioClip
    {
        /// <summary>The bytes that were loaded; nothing is decoded or played.</summary>
        public byte[] data { get; internal set; }
    }

    public enum KeyCode { Return, Escape, UpArrow, DownArrow, RightArrow, LeftArrow }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Engine.keysDown.Contains(key);
    }

    public static class Time
    {
        /// <summary>
        /// Fixed at 0.02 seconds here, while Unity gives the real duration of the last frame.
        /// </summary>
        public static float deltaTime => 0.02f;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public static class Application
    {
        public static string dataPath => Path.GetFullPath("Assets");

        /// <summary>GAME_PORTAL_URL points the game's portal at this machine; without it there is no network.</summary>
        public static NetworkReachability internetReachability
            => string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GAME_PORTAL_URL"))
                ? NetworkReachability.NotReachable : NetworkReachability.ReachableViaLocalAreaNetwork;

        public static void OpenURL(string url) => Console.WriteLine("OpenURL: " + url);
    }
}
