// Stand-in for Unity's Transform (UnityEngine): the scene hierarchy with local and world position, rotation and scale.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Vector3 localPositionValue;
        internal Quaternion localRotationValue = Quaternion.identity;
        internal Vector3 localScaleValue = Vector3.one;
        internal Transform parentTransform;
        internal List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get => localPositionValue; set => localPositionValue = value; }
        public Quaternion localRotation { get => localRotationValue; set => localRotationValue = Quaternion.Normalize(value); }
        public Vector3 localScale { get => localScaleValue; set => localScaleValue = value; }

        public Vector3 localEulerAngles
        {
            get => localRotationValue.eulerAngles;
            set => localRotationValue = Quaternion.Euler(value);
        }

        public Vector3 position
        {
            get => (object)parentTransform == null ? localPositionValue : parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPositionValue);
            set => localPositionValue = (object)parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => (object)parentTransform == null ? localRotationValue : parentTransform.rotation * localRotationValue;
            set => localRotationValue = Quaternion.Normalize((object)parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value);
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        // World scale as the product of local scales (exact without skew).
        public Vector3 lossyScale => (object)parentTransform == null ? localScaleValue : Vector3.Scale(parentTransform.lossyScale, localScaleValue);

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
                return (object)parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                // inverse(T*R*S) = S^-1 * R^-1 * T^-1
                Matrix4x4 m = Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(localRotationValue), Vector3.one);
                float ix = Inv(localScaleValue.x), iy = Inv(localScaleValue.y), iz = Inv(localScaleValue.z);
                m.m00 *= ix; m.m01 *= ix; m.m02 *= ix;
                m.m10 *= iy; m.m11 *= iy; m.m12 *= iy;
                m.m20 *= iz; m.m21 *= iz; m.m22 *= iz;
                Vector3 t = m.MultiplyVector(localPositionValue);
                m.m03 = -t.x; m.m13 = -t.y; m.m23 = -t.z;
                return (object)parentTransform == null ? m : m * parentTransform.worldToLocalMatrix;
            }
        }

        static float Inv(float s) => s == 0f ? 0f : 1f / s;

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = localRotationValue * q;
            else rotation = q * rotation;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self) =>
            Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);

        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            if (relativeTo == Space.Self) localRotation = localRotationValue * q;
            else rotation = q * rotation;
        }

        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }

        public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position);
        public void LookAt(Transform target) => LookAt(target.position);

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value);
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if ((object)parent != null && !parent.engineAlive) parent = null;
            if (ReferenceEquals(parent, parentTransform)) return;
            if ((object)parent != null && parent.IsChildOf(this))
            {
                Debug.LogError("SetParent: '" + parent.name + "' is a child of '" + name + "'");
                return;
            }
            bool wasActive = engineGameObject.activeInHierarchy;
            Reparent(parent, worldPositionStays);
            bool isActive = engineGameObject.activeInHierarchy;
            if (wasActive != isActive)
            {
                if (isActive) engineGameObject.ActivateTree();
                else engineGameObject.DeactivateTree();
            }
        }

        // Changes the parent, keeping the world pose (or the local values); no activation messages.
        internal void Reparent(Transform parent, bool keepWorld)
        {
            Vector3 worldPosition = position, scale = lossyScale;
            Quaternion worldRotation = rotation;
            Link(parent);
            if (!keepWorld) return;
            position = worldPosition;
            rotation = worldRotation;
            Vector3 ps = (object)parent == null ? Vector3.one : parent.lossyScale;
            localScaleValue = new Vector3(scale.x * Inv(ps.x), scale.y * Inv(ps.y), scale.z * Inv(ps.z));
        }

        // Moves this transform under `parent` (last child) without touching values or activation.
        internal void Link(Transform parent)
        {
            if ((object)parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = parent;
            engineChanges++;
            if ((object)parent != null) parent.children.Add(this);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while ((object)t.parentTransform != null) t = t.parentTransform;
                return t;
            }
        }

        public int childCount => children.Count;

        /// <summary>
        /// An index out of range throws the List's ArgumentOutOfRangeException here, while Unity
        /// throws a UnityException saying the child is out of bounds.
        /// </summary>
        public Transform GetChild(int index) => children[index];

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; (object)t != null; t = t.parentTransform)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        // Path of child names separated by '/'.
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform child in current.children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if ((object)next == null) return null;
                current = next;
            }
            return current;
        }

        // Walks children by index, as Unity does.
        public IEnumerator GetEnumerator() => new ChildEnumerator(this);

        sealed class ChildEnumerator : IEnumerator
        {
            readonly Transform outer;
            int index = -1;

            public ChildEnumerator(Transform outer) { this.outer = outer; }
            public object Current => outer.GetChild(index);
            public bool MoveNext() => ++index < outer.childCount;
            public void Reset() { index = -1; }
        }
    }
}
