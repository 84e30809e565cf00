// Stand-in for the Unity engine (UnityEngine), not the engine itself: only the members that src/ and the
// host's part (example/, tests/) call, behaving as Unity's do where a job depends on it. Host is the host's side.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        private static bool Dead(Object o) => o is null || o.destroyed;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var clone = Clone(source, map);
            foreach (var (from, to) in map)
                if (from is Component)
                    for (var type = from.GetType(); type != typeof(Component); type = type.BaseType)
                        foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (field.IsPublic || field.IsDefined(typeof(SerializeField)))
                            {
                                var value = field.GetValue(from);
                                // A value that is not an object of the copied tree is copied as it
                                // stands, so a list or array field is shared with the original,
                                // whereas Unity's serialization gives the clone its own copy.
                                field.SetValue(to, value is Object o && map.TryGetValue(o, out var inTree) ? inTree : value);
                            }
            clone.name = source.name + "(Clone)";
            clone.transform.SetParent(parent);
            Host.Wake(clone);
            return (T)map[original];
        }

        private static GameObject Clone(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name) { active = source.activeSelf };
            map[source] = clone;
            map[source.transform] = clone.transform;
            foreach (var component in source.components.Skip(1))
                map[component] = clone.Add(component.GetType());
            foreach (Transform child in source.transform)
                Clone(child.gameObject, map).transform.SetParent(clone.transform);
            return clone;
        }

        /// <summary>
        /// Casts to GameObject, so passing a component throws here, while Unity's Destroy also
        /// accepts components.
        /// </summary>
        public static void Destroy(Object obj) => Host.destroyQueue.Add((GameObject)obj);

        /// <summary>
        /// Does nothing, unlike Unity, which keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Add(typeof(Transform));
            Host.objects.Add(this);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Activation only wakes behaviours not yet awoken; unlike Unity, no OnEnable or
            // OnDisable is ever called.
            active = value;
            Host.Wake(this);
        }

        internal Component Add(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public Component AddComponent(Type type)
        {
            var component = Add(type);
            if (component is MonoBehaviour behaviour && activeInHierarchy)
                Host.Awake(behaviour);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        internal IEnumerable<Component> Tree() =>
            components.Concat(transform.children.SelectMany(child => child.gameObject.Tree()));

        public static GameObject Find(string name) =>
            Host.objects.FirstOrDefault(o => o.name == name && o.activeInHierarchy);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        /// <summary>
        /// Searches inactive children too; Unity's GetComponentInChildren without includeInactive
        /// skips components on inactive objects.
        /// </summary>
        public T GetComponentInChildren<T>() => gameObject.Tree().OfType<T>().FirstOrDefault();
    }

    public sealed class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        internal Transform parent;

        public Vector3 localScale = Vector3.one;

        public int childCount => children.Count;

        public void SetParent(Transform value)
        {
            parent?.children.Remove(this);
            parent = value;
            parent?.children.Add(this);
        }

        public void DetachChildren() => children.ToList().ForEach(child => child.SetParent(null));

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class MonoBehaviour : Component
    {
        internal bool awoken;

        public bool enabled = true;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            if (coroutine.Step())
                Host.coroutines.Add(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => Host.coroutines.Remove(routine);
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            _stack.Push(routine);
        }

        // Runs to the next yield; false once the routine has ended.
        internal bool Step()
        {
            // A yielded IEnumerator runs inline within the same step. Any other yielded value,
            // null or an AsyncOperation alike, waits exactly one frame, whereas Unity waits until
            // an AsyncOperation is done.
            while (_stack.Count > 0)
            {
                if (!_stack.Peek().MoveNext())
                    _stack.Pop();
                else if (_stack.Peek().Current is IEnumerator nested)
                    _stack.Push(nested);
                else
                    return true;
            }
            return false;
        }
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

        public static Vector3 one => new Vector3(1, 1, 1);

        public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt(SqrDistance(a, b));

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            t = Math.Clamp(t, 0f, 1f);
            return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        }

        public static bool operator ==(Vector3 a, Vector3 b) => SqrDistance(a, b) < 9.99999944E-11f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        private static float SqrDistance(Vector3 a, Vector3 b) =>
            (a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z);

        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public record struct Color(float r, float g, float b, float a = 1f);

    public static class Time
    {
        /// <summary>
        /// Moves only when Host.Frame runs, by 0.02 per frame, not with real time as in Unity.
        /// </summary>
        public static float time { get; internal set; }
    }

    public static class Input
    {
        internal static bool key;
        internal static int mouseButton = -1;

        public static bool anyKeyDown => key || mouseButton >= 0;
        public static bool GetMouseButtonDown(int button) => mouseButton == button;
    }

    public static class Application
    {
        public static string streamingAssetsPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static string persistentDataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "PersistentData");
        public static string temporaryCachePath { get; set; } = Path.Combine(AppContext.BaseDirectory, "TemporaryCache");

        public static void OpenURL(string url) => Console.WriteLine($"OpenURL: {url}");

        /// <summary>
        /// Only sets Host.quit; the process goes on until its host loop stops.
        /// </summary>
        public static void Quit() => Host.quit = true;
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine($"Error: {message}");
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
        public event Action<AsyncOperation> completed;

        internal void Complete()
        {
            isDone = true;
            completed?.Invoke(this);
        }
    }

    public sealed class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public static class Resources
    {
        public static ResourceRequest LoadAsync<T>(string path) where T : Object
        {
            var request = new ResourceRequest();
            Host.loads.Add(() =>
            {
                // Returns the prefab's component of type T, so LoadAsync<GameObject> gives null
                // here, where Unity would return the GameObject.
                request.asset = Host.prefabs.TryGetValue(path, out var prefab) ? prefab.GetComponent<T>() : null;
                request.Complete();
            });
            return request;
        }
    }

    public static class JsonUtility
    {
        // Like Unity, fields: those of [Serializable] classes.
        private static readonly JsonSerializerSettings s_settings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { IgnoreSerializableAttribute = false },
        };

        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, s_settings);
    }

    public class Texture : Object
    {
    }

    public sealed class Texture2D : Texture
    {
        // No renderer: the texture holds the bytes it was made from.
        public readonly byte[] data;

        internal Texture2D(byte[] data) => this.data = data;
    }

    public sealed class SerializeField : Attribute
    {
    }

    public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// Ignores its types: unlike Unity, AddComponent adds no required components.
        /// </summary>
        public RequireComponent(params Type[] types)
        {
        }
    }

    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
    }

    /// <summary>
    /// The host's side of the engine: start, frames, prefab assets and the end of the application.
    /// </summary>
    public static class Host
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<GameObject> destroyQueue = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Action> loads = new List<Action>();
        internal static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        public static bool quit { get; internal set; }

        public static void RegisterPrefab(string path, GameObject prefab) => prefabs[path] = prefab;

        public static void Start(Assembly assembly)
        {
            foreach (var method in assembly.GetTypes().SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
                if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute)))
                    method.Invoke(null, null);
        }

        /// <summary>
        /// One frame: this frame's key or mouse button, finished loads, Update, coroutines, then the destroys.
        /// </summary>
        public static void Frame(bool key = false, int mouseButton = -1)
        {
            Time.time += 0.02f;
            Input.key = key;
            Input.mouseButton = mouseButton;
            var waiting = coroutines.ToArray();
            var finished = loads.ToArray();
            loads.Clear();
            foreach (var load in finished)
                load();
            // Only Update is sent each frame; unlike Unity, Start, LateUpdate and OnEnable are
            // never called.
            foreach (var behaviour in objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components).OfType<MonoBehaviour>().ToArray())
                if (behaviour.enabled && behaviour.awoken)
                    Call(behaviour, "Update");
            foreach (var coroutine in waiting)
                if (coroutines.Contains(coroutine) && (coroutine.owner == null || !coroutine.owner.gameObject.activeInHierarchy || !coroutine.Step()))
                    coroutines.Remove(coroutine);
            Input.key = false;
            Input.mouseButton = -1;
            while (destroyQueue.Count > 0)
            {
                var gameObject = destroyQueue[0];
                destroyQueue.RemoveAt(0);
                if (gameObject != null)
                    DestroyNow(gameObject);
            }
        }

        /// <summary>
        /// Destroys every object and forgets the prefabs, loads and quit, so that a test starts anew.
        /// </summary>
        public static void Reset()
        {
            foreach (var gameObject in objects.Where(o => o.transform.parent == null).ToArray())
                DestroyNow(gameObject);
            destroyQueue.Clear();
            coroutines.Clear();
            loads.Clear();
            prefabs.Clear();
            quit = false;
        }

        private static void DestroyNow(GameObject gameObject)
        {
            foreach (Transform child in gameObject.transform)
                DestroyNow(child.gameObject);
            gameObject.transform.SetParent(null);
            objects.Remove(gameObject);
            foreach (var component in gameObject.components)
            {
                component.destroyed = true;
                if (component is MonoBehaviour { awoken: true } behaviour)
                    Call(behaviour, "OnDestroy");
            }
            gameObject.destroyed = true;
        }

        internal static void Wake(GameObject gameObject)
        {
            foreach (var behaviour in gameObject.components.OfType<MonoBehaviour>().ToArray())
                if (!behaviour.awoken && gameObject.activeInHierarchy)
                    Awake(behaviour);
            foreach (Transform child in gameObject.transform)
                if (gameObject.activeInHierarchy)
                    Wake(child.gameObject);
        }

        internal static void Awake(MonoBehaviour behaviour)
        {
            behaviour.awoken = true;
            Call(behaviour, "Awake");
        }

        private static void Call(MonoBehaviour behaviour, string method) =>
            behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(behaviour, null);
    }
}
