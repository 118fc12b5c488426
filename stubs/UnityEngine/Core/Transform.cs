// Stand-in for Unity's UnityEngine.Transform: hierarchy and positions, no rendering.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Keeps the parent, child order and local position, rotation and scale. World values are built
    /// on each read by walking up the parents.
    /// </summary>
    public class Transform : Component
    {
        [SerializeField] Vector3 m_LocalPosition;
        [SerializeField] Quaternion m_LocalRotation = Quaternion.identity;
        [SerializeField] Vector3 m_LocalScale = Vector3.one;
        [NonSerialized] internal Transform parentT;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();

        internal virtual Vector3 LocalPos
        {
            get { return m_LocalPosition; }
            set { m_LocalPosition = value; }
        }

        internal void CopyFrom(Transform other)
        {
            parentT = other.parentT;
            LocalPos = other.LocalPos;
            m_LocalRotation = other.m_LocalRotation;
            m_LocalScale = other.m_LocalScale;
            if (parentT != null)
            {
                parentT.children[parentT.children.IndexOf(other)] = this;
            }
            children.AddRange(other.children);
            foreach (Transform c in children)
            {
                c.parentT = this;
            }
        }

        public Vector3 localPosition { get => LocalPos; set => LocalPos = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }

        public Vector3 position
        {
            get { return parentT == null ? LocalPos : parentT.localToWorldMatrix.MultiplyPoint3x4(LocalPos); }
            set { LocalPos = parentT == null ? value : parentT.worldToLocalMatrix.MultiplyPoint3x4(value); }
        }

        public Quaternion rotation
        {
            get { return parentT == null ? m_LocalRotation : parentT.rotation * m_LocalRotation; }
            set { m_LocalRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value; }
        }

        public Vector3 lossyScale => parentT == null ? m_LocalScale : Vector3.Scale(parentT.lossyScale, m_LocalScale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(LocalPos, m_LocalRotation, m_LocalScale);
                return parentT == null ? local : parentT.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position, Vector3.up);

        public void Rotate(Vector3 eulers) => m_LocalRotation = m_LocalRotation * Quaternion.Euler(eulers);

        /// <summary>
        /// Unlike Unity, parent has no setter, so reparenting goes only through SetParent.
        /// </summary>
        public Transform parent => parentT;

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentT != null)
                {
                    t = t.parentT;
                }
                return t;
            }
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentT)
            {
                return;
            }
            Vector3 wp = position;
            Quaternion wr = rotation;
            Vector3 ws = lossyScale;
            bool wasActive = go.activeInHierarchy;
            if (parentT != null)
            {
                go.sceneHandle = root.go.sceneHandle;
                parentT.children.Remove(this);
            }
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                m_LocalScale = new Vector3(ws.x / ps.x, ws.y / ps.y, ws.z / ps.z);
            }
            Loop.HierarchyActiveChanged(go, wasActive);
        }


        /// <summary>
        /// For a root transform, SetSiblingIndex does nothing and GetSiblingIndex gives 0; Unity
        /// orders roots within their scene.
        /// </summary>
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void SetSiblingIndex(int index)
        {
            if (parentT != null)
            {
                parentT.children.Remove(this);
                parentT.children.Insert(Math.Clamp(index, 0, parentT.children.Count), this);
            }
        }

        public int GetSiblingIndex() => parentT == null ? 0 : parentT.children.IndexOf(this);

    }
}
