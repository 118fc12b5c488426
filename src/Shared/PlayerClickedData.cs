using UnityEngine;
using Vector3Int = Welremex.Vector3Int;
using ByteBuilder = Welremex.ByteBuilder;

namespace Shared
{
    /// <summary>
    /// One mouse click of the player, passed through the tool handlers in turn. A handler marks it
    /// consumed so the handlers after it leave it alone; the last one sends it to the server.
    /// </summary>
    public class PlayerClickedData
    {
        public enum EClickType : byte
        {
            Left,
            Right
        }

        public enum EHitType : byte
        {
            None,
            Block,
            NPC
        }

        /// <summary>
        /// Any value but None counts as consumed, Reserved included.
        /// </summary>
        public enum EConsumedType : byte
        {
            None,
            UsedAsTool,
            ChangedBlock,
            TriggeredUI,
            Reserved,
            InvalidBuild
        }

        public struct VoxelHit
        {
            public Vector3Int BlockHit;
            /// <summary>
            /// The empty voxel next to BlockHit on the side that was hit, where a block is built.
            /// </summary>
            public Vector3Int PositionBuild;
            public ushort TypeHit;
        }

        public EClickType ClickType;
        public EHitType HitType;
        public ushort TypeSelected;
        public bool OnBuildCooldown;
        public Vector3 PlayerEyePosition;
        public Vector3 PlayerAimDirection;

        public ushort TypeToBuild { get; set; }
        public bool IsHoldingButton { get; set; }
        public EConsumedType ConsumedType { get; set; }
        public bool IsConsumed => ConsumedType != EConsumedType.None;

        private VoxelHit voxelHit;
        private int npcID;
        private float distanceToHit;

        /// <summary>
        /// A click that hit nothing; TypeToBuild starts as the selected type.
        /// </summary>
        public PlayerClickedData(EClickType clickType, Vector3 eyePosition, Vector3 aimDirection, ushort typeSelected, bool onBuildCooldown)
        {
            ClickType = clickType;
            PlayerEyePosition = eyePosition;
            PlayerAimDirection = aimDirection;
            TypeSelected = typeSelected;
            TypeToBuild = typeSelected;
            OnBuildCooldown = onBuildCooldown;
        }

        public void SetVoxelHit(VoxelHit hit, float distance)
        {
            HitType = EHitType.Block;
            voxelHit = hit;
            distanceToHit = distance;
        }

        public void SetNPCHit(int npcID, float distance)
        {
            HitType = EHitType.NPC;
            this.npcID = npcID;
            distanceToHit = distance;
        }

        public VoxelHit GetVoxelHit()
        {
            return voxelHit;
        }

        public float GetDistanceToHit()
        {
            return distanceToHit;
        }

        /// <summary>
        /// Order: byte click, byte hit and byte consumed type, varushort selected and build type,
        /// eye position, aim direction, F32 distance; then for a block the hit and build positions
        /// and varushort hit type, for an NPC its varint id.
        /// </summary>
        public void WriteTo(ByteBuilder b)
        {
            b.Write((byte)ClickType);
            b.Write((byte)HitType);
            b.Write((byte)ConsumedType);
            b.WriteVariable(TypeSelected);
            b.WriteVariable(TypeToBuild);
            b.Write(PlayerEyePosition);
            b.Write(PlayerAimDirection);
            b.Write(distanceToHit);
            switch (HitType)
            {
                case EHitType.Block:
                    b.Write(voxelHit.BlockHit);
                    b.Write(voxelHit.PositionBuild);
                    b.WriteVariable(voxelHit.TypeHit);
                    break;
                case EHitType.NPC:
                    b.WriteVariable(npcID);
                    break;
            }
        }
    }
}
