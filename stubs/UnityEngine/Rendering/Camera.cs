// Stand-in for Unity's UnityEngine.Camera: projection settings and matrices; Render draws nothing.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Kept only so RemoveCommandBuffer can find them; nothing runs them, whereas Unity
        /// executes each buffer at its event.
        /// </summary>
        readonly List<(CameraEvent, CommandBuffer)> buffers = new List<(CameraEvent, CommandBuffer)>();

        public float fieldOfView { get; set; } = 60f;
        /// <summary>
        /// Fixed at 0.3 with no setter; Unity's near plane is settable.
        /// </summary>
        public float nearClipPlane { get; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderTexture targetTexture { get; set; }
        public float aspect => (float)Screen.width / Screen.height;

        public static Camera main
        {
            get
            {
                foreach (Camera c in Object.FindObjectsOfType<Camera>())
                {
                    if (c.enabled && c.CompareTag("MainCamera"))
                    {
                        return c;
                    }
                }
                return null;
            }
        }

        public Matrix4x4 projectionMatrix
        {
            get
            {
                float f = 1f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
                float n = nearClipPlane, r = farClipPlane;
                Matrix4x4 m = default;
                m.m00 = f / aspect;
                m.m11 = f;
                m.m22 = -(r + n) / (r - n);
                m.m23 = -2f * r * n / (r - n);
                m.m32 = -1f;
                return m;
            }
        }

        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                Matrix4x4 flip = Matrix4x4.identity;
                flip.m22 = -1f;
                return flip * transform.worldToLocalMatrix;
            }
        }

        public void Render()
        {
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => buffers.Add((evt, buffer));
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => buffers.Remove((evt, buffer));
    }
}
