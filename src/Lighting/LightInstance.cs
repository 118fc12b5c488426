using UnityEngine;
using Vector3Int = Welremex.Vector3Int;

namespace Lighting
{
    /// <summary>
    /// One light: placed at a block, or movable (players). Its volume is computed by the
    /// LightProcessingThread and uploaded into a layer of its list's texture array, volume index
    /// x + 32y + 1024z giving pixel (x + 32y, z) of the 1024x32 layer.
    /// </summary>
    public class LightInstance
    {
        public Vector4 prop_LightColor;
        /// <summary>
        /// Shifted position of the light and its radius.
        /// </summary>
        public Vector4 prop_LightPositionRange;
        /// <summary>
        /// Shifted lowest corner of the uploaded volume and its size.
        /// </summary>
        public Vector4 prop_LightVoxelPosition;

        readonly IBlockTypeLightSettings settings;
        readonly bool isMovable;
        Vector3Int voxel;
        Vector3Int queuedVoxel;
        bool enabled = true;
        bool needsUpdate = true;
        bool isQueued;
        bool isDestroyed;

        Color32[] volume;
        Vector3Int volumeVoxel;
        bool volumeChanged;
        Texture2DArray uploadedArray;
        int uploadedLayer;

        public LightInstance(Vector3Int position, IBlockTypeLightSettings settings, bool isMovable)
        {
            this.settings = settings;
            this.isMovable = isMovable;
            voxel = queuedVoxel = position;
            prop_LightColor = settings.Color;
        }

        public IBlockTypeLightSettings Settings => settings;

        /// <summary>
        /// Real position: the block plus the settings' offset.
        /// </summary>
        public Vector3 Position => voxel.Vector + settings.GetOffset(voxel);

        public float Volume => settings.Volume;

        public void SetEnabled(bool enabled)
        {
            this.enabled = enabled;
        }

        /// <summary>
        /// A movable light follows at its next CheckUpdate.
        /// </summary>
        public void QueueMoveLight(Vector3Int position)
        {
            queuedVoxel = position;
        }

        /// <summary>
        /// Queues a new volume when the light moved or was asked to; one at a time.
        /// </summary>
        public void CheckUpdate(LightProcessingThread thread)
        {
            if (isDestroyed || !enabled)
                return;
            if (isMovable && queuedVoxel != voxel)
            {
                voxel = queuedVoxel;
                needsUpdate = true;
            }
            if (needsUpdate && !isQueued)
            {
                needsUpdate = false;
                isQueued = true;
                thread.QueueLight(this, voxel);
            }
        }

        public void Recalculate()
        {
            needsUpdate = true;
        }

        /// <summary>
        /// Bounds are real coordinates here.
        /// </summary>
        public void QueueUpdateIfOverlap(Bounds bounds)
        {
            if (new Bounds(voxel.Vector, Vector3.one * (2 * settings.Radius + 1)).Intersects(bounds))
                needsUpdate = true;
        }

        public void OnDestroy()
        {
            isDestroyed = true;
            volume = null;
        }

        /// <summary>
        /// Main thread, from LightProcessingThread.OnLateUpdate.
        /// </summary>
        public void ApplyVolume(Color32[] newVolume, Vector3Int at)
        {
            isQueued = false;
            if (isDestroyed)
                return;
            volume = newVolume;
            volumeVoxel = at;
            volumeChanged = true;
        }

        /// <summary>
        /// Uploads the volume into the layer when it is new or the light changed slot, as long as
        /// uploads are allowed this frame, and sets the shader values. False when there is nothing
        /// to show.
        /// </summary>
        public bool Render(Texture2DArray texArray, int layer, ref bool hasCopy, ref int allowTextureUpdates)
        {
            if (!enabled || volume == null)
                return false;

            if (volumeChanged || uploadedArray != texArray || uploadedLayer != layer)
            {
                if (allowTextureUpdates <= 0)
                    return false;
                texArray.SetPixels32(volume, layer);
                uploadedArray = texArray;
                uploadedLayer = layer;
                volumeChanged = false;
                hasCopy = true;
            }

            Vector3 position = FloatingOrigin.RealToFake(Position);
            prop_LightPositionRange = new Vector4(position.x, position.y, position.z, settings.Radius);
            int half = LightProcessingThread.VOLUME_SIZE / 2;
            Vector3 corner = FloatingOrigin.RealToFake((volumeVoxel - new Vector3Int(half, half, half)).Vector);
            prop_LightVoxelPosition = new Vector4(corner.x, corner.y, corner.z, LightProcessingThread.VOLUME_SIZE);
            return true;
        }

        /// <summary>
        /// The shifted box the uploaded volume lights.
        /// </summary>
        public Bounds GetBounds()
        {
            return new Bounds(FloatingOrigin.RealToFake(volumeVoxel.Vector), Vector3.one * (2 * settings.Radius + 1));
        }

        public void GetMatrix(ref Matrix4x4 matrix)
        {
            Bounds bounds = GetBounds();
            matrix = Matrix4x4.TRS(bounds.center, Quaternion.identity, bounds.size);
        }
    }
}
