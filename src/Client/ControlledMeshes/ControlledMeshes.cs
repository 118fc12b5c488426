/*
 * Receives the server's table of vehicle meshes and its stream of object commands, moves each
 * object smoothly toward its latest goal every frame, and keeps track of which object the local
 * player sits on. ReceiveTable replaces the types list, ReceiveUpdate creates, moves and deletes
 * entries of the objects dictionary and sets playerVehicle, and UpdateRendering advances each
 * object's Position and Rotation before drawing it. VehicleDescription reads those interpolated
 * values, so a seat follows its vehicle as UpdateRendering moves it. An object may name a type
 * beyond the table; it is then neither drawn nor checked for block editing.
 */
using System.Collections.Generic;
using Shared;
using UnityEngine;
using Welremex;
using static ModLoader;

namespace Client.ControlledMeshes
{
    /// <summary>
    /// Meshes the server moves through the world (vehicles), which players can be attached to.
    /// MeshedObjectTable: [VarInt n]{[String mesh path in the file table][Bool allows block
    /// editing]}, the types numbered from 0. MeshedObjectUpdate: commands, each a U8
    /// EMeshedUpdateType, until Done: MoveToInterpolated [VarInt object][VarInt type][Vector3 real
    /// position][F32 x, y, z, w rotation][F32 seconds to get there], Delete [VarInt object],
    /// AttachPlayer [VarInt object][Vector3 seat offset] (the local player), DetachPlayer.
    /// </summary>
    [ModManager]
    public static class ControlledMeshes
    {
        public enum EPlayerAttachResult
        {
            NotAttached,
            Attached,
            /// <summary>
            /// The vehicle is not known here (yet).
            /// </summary>
            AttachedUnloaded
        }

        /// <summary>
        /// A seat on a vehicle; the default value is attached to nothing.
        /// </summary>
        public struct VehicleDescription
        {
            /// <summary>
            /// False in the default value, so default(VehicleDescription) reads as detached; only
            /// the constructor sets it.
            /// </summary>
            bool isAttached;
            internal int objectID;
            Vector3 offset;

            public VehicleDescription(int objectID, Vector3 offset)
            {
                isAttached = true;
                this.objectID = objectID;
                this.offset = offset;
            }

            /// <summary>
            /// [VarInt object][Vector3 seat offset]
            /// </summary>
            public static VehicleDescription Parse(ByteReader reader)
            {
                // C# evaluates arguments left to right, so the object ID is read before the
                // offset, matching the order on the wire.
                return new VehicleDescription(reader.ReadVariableInt(), reader.ReadVector3Single());
            }

            public EPlayerAttachResult TryResolve()
            {
                if (!isAttached)
                    return EPlayerAttachResult.NotAttached;
                // AttachedUnloaded covers an ID that no MoveToInterpolated has created yet, or one
                // a Delete has removed.
                return objects.ContainsKey(objectID) ? EPlayerAttachResult.Attached : EPlayerAttachResult.AttachedUnloaded;
            }

            /// <summary>
            /// The getters index the dictionary directly and throw KeyNotFoundException for an
            /// unknown object; call them only after TryResolve returned Attached.
            /// </summary>
            public Quaternion GetRotation()
            {
                return objects[objectID].Rotation;
            }

            public Vector3 GetRealPosition()
            {
                MeshObject meshObject = objects[objectID];
                // The seat offset turns with the vehicle: with a rotation of 90 degrees about y,
                // an offset of (1, 0, 0) lands at Position + (0, 0, -1).
                return meshObject.Position + meshObject.Rotation * offset;
            }

            public Vector3 GetFakePosition()
            {
                return FloatingOrigin.RealToFake(GetRealPosition());
            }

            /// <summary>
            /// The offset is in the vehicle's frame, added to the seat.
            /// </summary>
            public Vector3 GetFakePosition(Vector3 extraOffset)
            {
                MeshObject meshObject = objects[objectID];
                // The extra offset is added before rotating, so it turns with the vehicle just as
                // the seat does.
                return FloatingOrigin.RealToFake(meshObject.Position + meshObject.Rotation * (offset + extraOffset));
            }
        }

        struct MeshType
        {
            public Mesh Mesh;
            public bool AllowsBlockEditing;
        }

        /// <summary>
        /// Position and Rotation are the current interpolated pose; the Start values are that pose
        /// when the last command arrived, and the Goal values are where the command sends it.
        /// </summary>
        class MeshObject
        {
            public int Type;
            public Vector3 Position, StartPosition, GoalPosition;
            public Quaternion Rotation, StartRotation, GoalRotation;
            public double StartTime;
            public float Duration;
        }

        static readonly List<MeshType> types = new List<MeshType>();
        static readonly Dictionary<int, MeshObject> objects = new Dictionary<int, MeshObject>();
        static VehicleDescription playerVehicle;

        public static void ReceiveTable(ByteReader reader)
        {
            // Each table replaces the previous one completely; objects and the attachment are
            // dropped as well, because their type indices refer to the old table.
            Clear();
            int count = reader.ReadVariableInt();
            for (int i = 0; i < count; i++)
            {
                string path = reader.ReadString();
                Mesh mesh = null;
                // A missing file still adds an entry with a null mesh, so later types keep their
                // indices, and the editing flag is still read to stay in step with the stream.
                if (GameManager.WorldContext.Files.TryGetByPath(path, out byte[] data))
                    mesh = MeshImporter.ImportFile(new MeshImporter.MeshSettings(path, null, Vector2.zero), data);
                else
                    Log.WriteWarning("Missing file " + path);
                types.Add(new MeshType { Mesh = mesh, AllowsBlockEditing = reader.ReadBool() });
            }
        }

        public static void ReceiveUpdate(ByteReader reader)
        {
            EMeshedUpdateType command;
            while ((command = (EMeshedUpdateType)reader.ReadU8()) != EMeshedUpdateType.Done)
            {
                switch (command)
                {
                    case EMeshedUpdateType.MoveToInterpolated:
                        {
                            int id = reader.ReadVariableInt();
                            int type = reader.ReadVariableInt();
                            Vector3 position = reader.ReadVector3Single();
                            Quaternion rotation = new Quaternion(reader.ReadF32(), reader.ReadF32(), reader.ReadF32(), reader.ReadF32());
                            float duration = reader.ReadF32();
                            // A new object starts where it is sent to.
                            if (!objects.TryGetValue(id, out MeshObject meshObject))
                            {
                                // A new object starts at its goal, so it appears in place instead
                                // of sliding in from the origin.
                                meshObject = new MeshObject { Position = position, Rotation = rotation };
                                objects[id] = meshObject;
                            }
                            meshObject.Type = type;
                            // Starting from the current interpolated pose lets a command that
                            // arrives mid-move continue smoothly from where the object is.
                            meshObject.StartPosition = meshObject.Position;
                            meshObject.StartRotation = meshObject.Rotation;
                            meshObject.GoalPosition = position;
                            meshObject.GoalRotation = rotation;
                            // The start time uses the same frame clock that UpdateRendering reads,
                            // so the elapsed time is measured consistently.
                            meshObject.StartTime = Welremex.Time.SecondsSinceStartDoubleThisFrame;
                            meshObject.Duration = duration;
                        }
                        break;
                    case EMeshedUpdateType.Delete:
                        // Removing an unknown ID does nothing; if the player's vehicle is removed,
                        // TryResolve reports AttachedUnloaded.
                        objects.Remove(reader.ReadVariableInt());
                        break;
                    case EMeshedUpdateType.AttachPlayer:
                        playerVehicle = VehicleDescription.Parse(reader);
                        break;
                    case EMeshedUpdateType.DetachPlayer:
                        playerVehicle = default(VehicleDescription);
                        break;
                }
            }
        }

        /// <summary>
        /// Moves each object along its interpolation and draws it.
        /// </summary>
        public static void UpdateRendering()
        {
            double now = Welremex.Time.SecondsSinceStartDoubleThisFrame;
            foreach (MeshObject meshObject in objects.Values)
            {
                // Example: StartTime 10, Duration 2 and now 11 give t = 0.5; at now 13 it clamps
                // to 1. A zero or negative duration jumps straight to the goal.
                float t = meshObject.Duration > 0f ? Mathf.Clamp01((float)((now - meshObject.StartTime) / meshObject.Duration)) : 1f;
                meshObject.Position = Vector3.Lerp(meshObject.StartPosition, meshObject.GoalPosition, t);
                meshObject.Rotation = Quaternion.Slerp(meshObject.StartRotation, meshObject.GoalRotation, t);

                // A type index beyond the table, or a type whose file was missing, gives no mesh,
                // and the object is still moved but not drawn.
                Mesh mesh = meshObject.Type < types.Count ? types[meshObject.Type].Mesh : null;
                if (mesh != null)
                    Graphics.DrawMesh(mesh, Matrix4x4.TRS(FloatingOrigin.RealToFake(meshObject.Position), meshObject.Rotation, Vector3.one), GameManager.Instance.PBSSimpleStandard, 0);
            }
        }

        public static EPlayerAttachResult TryGetPlayerAttachedMesh(out VehicleDescription vehicle)
        {
            vehicle = playerVehicle;
            return vehicle.TryResolve();
        }

        /// <summary>
        /// True unless the local player sits on a vehicle whose type forbids it.
        /// </summary>
        public static bool DoesVehicleAllowBlockEditing()
        {
            // Both NotAttached and AttachedUnloaded allow editing.
            if (playerVehicle.TryResolve() != EPlayerAttachResult.Attached)
                return true;
            int type = objects[playerVehicle.objectID].Type;
            // An object whose type lies beyond the table allows editing.
            return type >= types.Count || types[type].AllowsBlockEditing;
        }

        [ModCallback(EModCallbackType.OnMainMenuLoaded, "welremex.client.clearcontrolledmeshes")]
        static void Clear()
        {
            foreach (MeshType type in types)
                Object.Destroy(type.Mesh);
            types.Clear();
            objects.Clear();
            playerVehicle = default(VehicleDescription);
        }
    }
}
