// Stand-in for Unity's UnityEngine: a plain scene of GameObjects and components, with only the
// members SturdyFloors and the example host call. There is no engine, physics or rendering.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

    public class Object
    {
        // Every live component in the scene.
        internal static readonly List<Component> Scene = new List<Component>();
        private static int lastId;
        private readonly int id = ++lastId;

        public string name;

        public int GetInstanceID() => id;

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Scene.OfType<T>().ToArray();

        // Takes the GameObject and everything under it out of the scene.
        public static void Destroy(GameObject gameObject) =>
            Scene.RemoveAll(c => c.transform.Under(gameObject.transform));
    }

    public class GameObject : Object
    {
        public readonly Transform transform;
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        // As the engine does, the component's Awake runs when it is added.
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            Scene.Add(component);
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        // Looks at its own GameObject, then up through the parents.
        public T GetComponentInParent<T>() where T : Component
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.components.OfType<T>().FirstOrDefault();
                if (found != null) return found;
            }
            return null;
        }
    }

    public class Transform : Component
    {
        public Transform parent;
        public Transform root => parent == null ? this : parent.root;

        internal bool Under(Transform ancestor) => this == ancestor || (parent != null && parent.Under(ancestor));
    }

    public class MonoBehaviour : Component { }

    public class ScriptableObject : Object { }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }
}
