// Stand-in for the game engine's Transform (UnityEngine.Transform), written from this project's calls.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Position, rotation and scale of a GameObject, local to its parent. World values are
    /// composed through the parent chain (scale, then rotation, then position at each level).
    /// </summary>
    public class Transform : Component
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 localPositionValue;
        private Quaternion localRotationValue = Quaternion.identity;
        private Vector3 localScaleValue = Vector3.one;

        internal Transform()
        {
        }

        public Transform parent => parentTransform;

        /// <summary>The topmost transform of the hierarchy (itself when it has no parent).</summary>
        public Transform root
        {
            get
            {
                Transform current = this;
                while (!(current.parentTransform is null))
                {
                    current = current.parentTransform;
                }
                return current;
            }
        }

        public Vector3 localPosition
        {
            get { return localPositionValue; }
            set { localPositionValue = value; }
        }

        public Quaternion localRotation
        {
            get { return localRotationValue; }
            set { localRotationValue = value.normalized; }
        }

        public Vector3 localScale
        {
            get { return localScaleValue; }
            set { localScaleValue = value; }
        }

        public Vector3 position
        {
            get { return parentTransform is null ? localPositionValue : parentTransform.TransformPoint(localPositionValue); }
            set { localPositionValue = parentTransform is null ? value : parentTransform.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parentTransform is null ? localRotationValue : (parentTransform.rotation * localRotationValue).normalized; }
            set { localRotationValue = (parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value).normalized; }
        }

        /// <summary>Rotation as Euler angles in degrees, each in [0, 360).</summary>
        public Vector3 eulerAngles => rotation.eulerAngles;

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 right => rotation * Vector3.right;

        public Vector3 up => rotation * Vector3.up;

        /// <summary>Product of the local scales up the chain (rotation ignored).</summary>
        internal Vector3 lossyScale
        {
            get
            {
                Vector3 scale = localScaleValue;
                for (Transform p = parentTransform; !(p is null); p = p.parentTransform)
                {
                    scale = new Vector3(scale.x * p.localScaleValue.x, scale.y * p.localScaleValue.y, scale.z * p.localScaleValue.z);
                }
                return scale;
            }
        }

        /// <summary>Local point to world: scale, rotate, offset, then the same for each parent.</summary>
        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 scaled = new Vector3(point.x * localScaleValue.x, point.y * localScaleValue.y, point.z * localScaleValue.z);
            Vector3 inParent = localPositionValue + localRotationValue * scaled;
            return parentTransform is null ? inParent : parentTransform.TransformPoint(inParent);
        }

        public Vector3 TransformPoint(float x, float y, float z)
        {
            return TransformPoint(new Vector3(x, y, z));
        }

        /// <summary>World point to local; the inverse of TransformPoint.</summary>
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parentTransform is null ? point : parentTransform.InverseTransformPoint(point);
            Vector3 unrotated = Quaternion.Inverse(localRotationValue) * (inParent - localPositionValue);
            return new Vector3(Divide(unrotated.x, localScaleValue.x), Divide(unrotated.y, localScaleValue.y), Divide(unrotated.z, localScaleValue.z));
        }

        /// <summary>Local direction to world; rotation only, scale ignored.</summary>
        public Vector3 TransformDirection(Vector3 direction)
        {
            return rotation * direction;
        }

        /// <summary>Turns by Euler angles in degrees about the local axes (Space.Self) or the world axes.</summary>
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo)
        {
            Quaternion turn = Quaternion.Euler(xAngle, yAngle, zAngle);
            if (relativeTo == Space.Self)
            {
                localRotation = localRotationValue * turn;
            }
            else
            {
                rotation = turn * rotation;
            }
        }

        public void SetParent(Transform newParent)
        {
            SetParent(newParent, true);
        }

        /// <summary>
        /// Moves this transform under newParent (null: to the top level), appended as the last
        /// child. With worldPositionStays the world position, rotation and (axis-wise) scale are
        /// kept; otherwise the local values are. A parent below this transform is refused.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            for (Transform p = newParent; !(p is null); p = p.parentTransform)
            {
                if (ReferenceEquals(p, this))
                {
                    Debug.LogError("Cannot set the parent of a transform to itself or one of its children.");
                    return;
                }
            }
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                Vector3 parentScale = newParent is null ? Vector3.one : newParent.lossyScale;
                localScaleValue = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
                rotation = worldRotation;
                position = worldPosition;
            }
            gameObject.HierarchyActiveChanged(wasActive);
        }

        /// <summary>
        /// The descendant at a path of child names separated by '/' ("Hips/TorsoPivot"), or null.
        /// </summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string name in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.children)
                {
                    if (!child.destroyed && child.gameObject.objectName == name)
                    {
                        next = child;
                        break;
                    }
                }
                if (next is null)
                {
                    return null;
                }
                current = next;
            }
            return current;
        }

        /// <summary>Moves the hierarchy links and local values of another transform onto this one.</summary>
        internal void TakeOver(Transform old)
        {
            localPositionValue = old.localPositionValue;
            localRotationValue = old.localRotationValue;
            localScaleValue = old.localScaleValue;
            parentTransform = old.parentTransform;
            if (!(parentTransform is null))
            {
                int index = parentTransform.children.IndexOf(old);
                parentTransform.children[index] = this;
            }
            children.AddRange(old.children);
            foreach (Transform child in children)
            {
                child.parentTransform = this;
            }
            old.parentTransform = null;
            old.children.Clear();
        }

        private static float Divide(float value, float by)
        {
            return by != 0f ? value / by : 0f;
        }
    }
}
