// Stand-in for the game engine's object model (UnityEngine.Object), written from this project's calls.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Base of every engine object. A destroyed object compares equal to null through the
    /// overloaded operators, as in the engine; `?.` and `is null` see only real nulls.
    /// </summary>
    public class Object
    {
        internal string objectName;
        internal bool destroyed;

        public string name
        {
            get { return this is Component component && !(component.gameObject is null) ? component.gameObject.objectName : objectName; }
            set
            {
                if (this is Component component && !(component.gameObject is null)) component.gameObject.objectName = value;
                else objectName = value;
            }
        }

        /// <summary>
        /// Prefab rule of this stand-in: a prefab is a GameObject built in code and kept inactive
        /// (SetActive(false) before its components are added, so none of them gets Awake or
        /// Update). Instantiate always returns an ACTIVE clone, whatever the original's active
        /// flag: the clone gets new components of the same types (constructors and field
        /// initializers run), then the original's serializable fields are copied (public, not
        /// readonly, not [NonSerialized], not delegates; arrays are copied, references to the
        /// original object or its components point at the clone's), then it is activated, which
        /// runs Awake and OnEnable of each component in order.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            if (original is null || original.destroyed)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject clone = new GameObject(original.objectName + "(Clone)");
            clone.SetActive(false);
            clone.transform.position = position;
            clone.transform.rotation = rotation;

            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance)
            {
                [original] = clone,
                [original.transform] = clone.transform
            };
            List<KeyValuePair<Component, Component>> pairs = new List<KeyValuePair<Component, Component>>();
            foreach (Component source in original.components.ToArray())
            {
                if (source is Transform || source.destroyed)
                {
                    continue;
                }
                Component copy = clone.AttachNew(source.GetType());
                map[source] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(source, copy));
            }
            foreach (KeyValuePair<Component, Component> pair in pairs)
            {
                CopySerializedFields(pair.Key, pair.Value, map);
            }
            clone.SetActive(true);
            return clone;
        }

        /// <summary>
        /// The object is destroyed at the end of the current frame (OnDisable, then OnDestroy);
        /// from then on it compares equal to null.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed)
            {
                return;
            }
            EngineLoop.QueueDestroy(obj);
        }

        /// <summary>Destroys the object at once (OnDisable, OnDestroy), not at the end of the frame.</summary>
        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.destroyed)
            {
                return;
            }
            EngineLoop.DestroyNow(obj);
        }

        /// <summary>The first live component of type T on an object active in the hierarchy, in creation order.</summary>
        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (GameObject gameObject in EngineLoop.Objects)
            {
                if (!gameObject.destroyed && gameObject.activeInHierarchy)
                {
                    T found = gameObject.GetComponent<T>();
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return null;
        }

        /// <summary>Every live component of type T on objects active in the hierarchy, in creation order.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject gameObject in EngineLoop.Objects)
            {
                if (!gameObject.destroyed && gameObject.activeInHierarchy)
                {
                    found.AddRange(gameObject.GetComponents<T>());
                }
            }
            return found.ToArray();
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object obj ? this == obj : other is null && destroyed;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        private static void CopySerializedFields(Component source, Component target, Dictionary<object, object> map)
        {
            // Engine base classes hold no serialized state of their own.
            for (Type type = source.GetType(); type != null && type.Assembly != typeof(Object).Assembly; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute), false) || typeof(Delegate).IsAssignableFrom(field.FieldType))
                    {
                        continue;
                    }
                    field.SetValue(target, CopyValue(field.GetValue(source), map));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value is Object engineObject && map.TryGetValue(engineObject, out object mapped))
            {
                return mapped;
            }
            if (value is Array array)
            {
                Array copy = (Array)array.Clone();
                if (array.Rank == 1 && !array.GetType().GetElementType().IsValueType)
                {
                    for (int i = 0; i < copy.Length; i++)
                    {
                        copy.SetValue(CopyValue(copy.GetValue(i), map), i);
                    }
                }
                return copy;
            }
            return value;
        }
    }
}
