// Stand-in for the game engine's scene object (UnityEngine.GameObject), written from this project's calls.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// A scene object holding components. It belongs to the scene named by EngineLoop.SceneName
    /// when it is created. It runs only while it and all its parents are active.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        private readonly string sceneName;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            objectName = name;
            sceneName = EngineLoop.SceneName;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
            EngineLoop.Register(this);
        }

        /// <summary>A new object with the given components added in order (RectTransform replaces the Transform).</summary>
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components)
            {
                AddComponent(type);
            }
        }

        public Transform transform { get; private set; }

        public Scene scene => new Scene(sceneName);

        /// <summary>"MainCamera" marks the camera that Camera.main returns.</summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => active;

        /// <summary>Active itself and every parent active.</summary>
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; !(t is null); t = t.parentTransform)
                {
                    if (!t.gameObject.active)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// A primitive named after its type with a MeshFilter (a mesh of that name), a
        /// MeshRenderer and a Collider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject primitive = new GameObject(type.ToString());
            primitive.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            primitive.AddComponent<MeshRenderer>();
            primitive.AddComponent<Collider>();
            return primitive;
        }

        /// <summary>
        /// Components named by [RequireComponent] are added first when missing. On an active
        /// object the new component gets Awake, then OnEnable, before this returns; on an inactive
        /// one they wait until the object is activated.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        internal Component AddComponent(Type type)
        {
            if (destroyed)
            {
                Debug.LogError("AddComponent on a destroyed GameObject.");
                return null;
            }
            if (type == typeof(RectTransform))
            {
                return UseRectTransform();
            }
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (FindComponent(required.requiredType) == null)
                {
                    AddComponent(required.requiredType);
                }
            }
            Component component = AttachNew(type);
            if (activeInHierarchy && component is MonoBehaviour behaviour)
            {
                EngineLoop.Activate(behaviour);
            }
            return component;
        }

        /// <summary>
        /// Creates and attaches a component without sending it any message.
        /// </summary>
        internal Component AttachNew(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                EngineLoop.RegisterBehaviour(behaviour);
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (!component.destroyed && component is T match)
                {
                    return match;
                }
            }
            return default;
        }

        /// <summary>First T on this object or below, depth first; inactive objects are skipped.</summary>
        public T GetComponentInChildren<T>()
        {
            List<T> found = new List<T>();
            Collect(transform, false, found, true);
            return found.Count > 0 ? found[0] : default;
        }

        /// <summary>Every T on this object and below, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(transform, includeInactive, found, false);
            return found.ToArray();
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component component in components)
            {
                if (!component.destroyed && component is T match)
                {
                    found.Add(match);
                }
            }
            return found.ToArray();
        }

        /// <summary>
        /// Activating runs Awake (first time only) and OnEnable on each component of this object
        /// and of the children that become active in the hierarchy; deactivating runs OnDisable
        /// and stops their coroutines. An object inactive in the hierarchy gets no Start or Update.
        /// </summary>
        public void SetActive(bool value)
        {
            if (active == value || destroyed)
            {
                return;
            }
            bool wasActive = activeInHierarchy;
            active = value;
            HierarchyActiveChanged(wasActive);
        }

        /// <summary>Sends the enable or disable messages when activeInHierarchy changed from wasActive.</summary>
        internal void HierarchyActiveChanged(bool wasActive)
        {
            bool isActive = activeInHierarchy;
            if (isActive != wasActive)
            {
                Propagate(isActive);
            }
        }

        private void Propagate(bool value)
        {
            foreach (Component component in components.ToArray())
            {
                if (!(component is MonoBehaviour behaviour) || behaviour.destroyed)
                {
                    continue;
                }
                if (value)
                {
                    EngineLoop.Activate(behaviour);
                }
                else
                {
                    EngineLoop.Deactivate(behaviour);
                }
            }
            foreach (Transform child in transform.children.ToArray())
            {
                if (child.gameObject.active && !child.gameObject.destroyed)
                {
                    child.gameObject.Propagate(value);
                }
            }
        }

        /// <summary>
        /// Replaces the Transform with a RectTransform that keeps its parent, children and local
        /// values, as adding a UI component does in the engine.
        /// </summary>
        private RectTransform UseRectTransform()
        {
            if (transform is RectTransform existing)
            {
                return existing;
            }
            RectTransform rect = new RectTransform();
            rect.gameObject = this;
            rect.TakeOver(transform);
            transform.destroyed = true;
            components[components.IndexOf(transform)] = rect;
            transform = rect;
            return rect;
        }

        private static void Collect<T>(Transform node, bool includeInactive, List<T> found, bool firstOnly)
        {
            if (node.destroyed || (!includeInactive && !node.gameObject.activeInHierarchy))
            {
                return;
            }
            foreach (Component component in node.gameObject.components)
            {
                if (!component.destroyed && component is T match)
                {
                    found.Add(match);
                    if (firstOnly)
                    {
                        return;
                    }
                }
            }
            foreach (Transform child in node.children)
            {
                Collect(child, includeInactive, found, firstOnly);
                if (firstOnly && found.Count > 0)
                {
                    return;
                }
            }
        }

        private Component FindComponent(Type type)
        {
            foreach (Component component in components)
            {
                if (!component.destroyed && type.IsInstanceOfType(component))
                {
                    return component;
                }
            }
            return null;
        }
    }
}
