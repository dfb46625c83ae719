// Stand-in for the game engine's scene object (UnityEngine.GameObject), written from this project's calls.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// A scene object holding components. It belongs to the scene named by EngineLoop.SceneName
    /// when it is created.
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

        public Transform transform { get; }

        public Scene scene => new Scene(sceneName);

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
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (FindComponent(required.requiredType) == null)
                {
                    AddComponent(required.requiredType);
                }
            }
            Component component = AttachNew(type);
            if (active && component is MonoBehaviour behaviour)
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
        /// Activating runs Awake (first time only) and OnEnable on each component; deactivating
        /// runs OnDisable and stops the components' coroutines. An inactive object gets no Start
        /// or Update.
        /// </summary>
        public void SetActive(bool value)
        {
            if (active == value || destroyed)
            {
                return;
            }
            active = value;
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
