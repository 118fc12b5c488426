/*
 * Keeps one animated body for each remote network entity and moves it from streamed updates.
 * UpdateBytes decodes each update message and either passes it to the existing body with the same
 * NetworkID through ReceiveUpdate or creates a new body. ReceiveUpdate feeds a per-body
 * interpolator, light state and animation state. The late-update callback AllInterpolate then
 * applies the smoothed pose, registers and moves each body's light, and drops bodies whose
 * interpolator reports more than 5 units of time since the last sample. Names come separately
 * through ProcessNames or AddName and are attached to a body the first time it receives an update
 * after its name is known.
 */
using System;
using System.Collections.Generic;
using Client.ControlledMeshes;
using Client.NPCs;
using Lighting;
using static ModLoader;
using Welremex;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;

[ModLoader.ModManager]
public class NetworkBody
{
    /// <summary>
    /// Multiplies the received light color to give the brightness of each body's light.
    /// </summary>
    private const float LIGHT_INTENSITY = 10f;
    /// <summary>
    /// Each body created by UpdateBytes, at most one per NetworkID because lookups search this list
    /// first; entries are removed only by AllInterpolate or Clear.
    /// </summary>
    private static List<NetworkBody> BodyCollection = new List<NetworkBody>();
    /// <summary>
    /// Outlives Clear, so a name received before its body exists is still attached once that body
    /// gets an update.
    /// </summary>
    private static Dictionary<NetworkID, string> Names = new Dictionary<NetworkID, string>();

    private readonly GameObject usedBody;
    private readonly MeshFilter usedFilter;
    private readonly NetworkID usedID;

    /// <summary>
    /// Shared by both update paths: ReceiveUpdate adds samples to it and UpdateInstance reads back
    /// the smoothed pose and the time passed since the last sample.
    /// </summary>
    private BodyInterpolator interpolator = new BodyInterpolator(0.16f);
    private AnimationManager.Animator animator;

    private ControlledMeshes.VehicleDescription vehicle;
    private bool hasName;

    private bool lastLightOn;
    private Color lastLightColor;
    private LightInstance lightInstance;
    private bool lightRegistered;

    /// <summary>
    /// Takes a pooled NPC body object. Its transform holds the floating-origin position, while the
    /// interpolator is seeded with the real position.
    /// </summary>
    private NetworkBody(NPCType npcType, Vector3 position, NetworkID id,
                        Quaternion rotation, ControlledMeshes.VehicleDescription vehicle, Color32? col) {
        this.vehicle = vehicle;

        NPC.NPCBody.Statics.Check();
        usedBody = NPC.NPCBody.Statics.GetNewBody();
        NPCMaterial.Get(npcType, usedBody.GetComponent<MeshRenderer>());

        usedID = id;
        usedFilter = usedBody.GetComponent<MeshFilter>();

        usedBody.transform.position = FloatingOrigin.RealToFake(position);
        usedBody.transform.rotation = rotation;
        animator.IsZombie = false;

        interpolator.AddUpdate(position, rotation);

        // The color is stored only when one was sent; otherwise lastLightColor keeps its default
        // value.
        lastLightOn = col.HasValue;
        if (lastLightOn) {
            lastLightColor = col.Value;
        }

        // One injection point at offset zero, so the light starts in the cell the body occupies.
        PlayerBody.BlockTypeLightSettingMovable setting = new PlayerBody.BlockTypeLightSettingMovable(this, Color.white, LIGHT_INTENSITY,
            new BlockTypeLightSettingsMerged.InjectionPoint[] {
                new BlockTypeLightSettingsMerged.InjectionPoint {InjectEvenIfOpaque = false, OffsetX = 0, OffsetY = 0, OffsetZ = 0, StartValue = 18}
            });
        // Created at the origin cell and not yet registered; UpdateInstance registers it once a
        // LightingManager exists and then moves it to the body each frame.
        lightInstance = new LightInstance(new Vector3Int(0, 0, 0), setting, true);
        lightInstance.prop_LightColor = lastLightColor.gamma * LIGHT_INTENSITY;
    }

    public Vector3 GetFakePosition() {
        return usedBody.transform.position;
    }

    /// <summary>
    /// Returns true as soon as any tracked body's box intersects the given bounds, and false when
    /// there are no bodies.
    /// </summary>
    public static bool StandsIn(Bounds bounds) {
        for (int i = 0; i < BodyCollection.Count; i++) {
            if (BodyCollection[i].StandsInInstance(bounds)) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reads NetworkID and string pairs until the reader is exhausted; a repeated id keeps the last
    /// name read.
    /// </summary>
    public static void ProcessNames(ByteReader b) {
        while (!b.AtEnd) {
            AddName(new NetworkID(b), b.ReadString());
        }
    }

    public static void AddName(NetworkID id, string name) {
        Names[id] = name;
    }

    /// <summary>
    /// Destroys the body GameObjects and empties the list, but keeps Names.
    /// </summary>
    public static void Clear() {
        foreach (NetworkBody body in BodyCollection) {
            UnityEngine.Object.Destroy(body.usedBody);
        }

        BodyCollection.Clear();
    }

    /// <summary>
    /// Message order: id, u16 NPC type, position, three variable-length angles, an optional vehicle
    /// behind a bool, and an optional RGB light color behind a bool.
    /// </summary>
    public static void UpdateBytes(ByteReader data) {
        NetworkID id = new NetworkID(data);
        NPCType type = new NPCType(data.ReadU16());
        // When the type is unknown, the types are requested and the update is dropped unread; the
        // body appears with a later message once the types have arrived.
        if (!NPCType.IsReceived(type)) {
            NPCType.RequestTypes();
            return;
        }

        Vector3 pos = data.ReadVector3Single();
        // Every received position is raised by 0.2 before it is stored or interpolated.
        pos.y += 0.2f;

        // Only the y angle is used, as yaw: angles (10, 90, 0) give a rotation of 90 degrees about
        // the up axis with no pitch or roll.
        Vector3 ang = new Vector3(data.ReadVariableUInt(), data.ReadVariableUInt(), data.ReadVariableUInt());
        Quaternion rot = Quaternion.Euler(0, ang.y, 0);

        ControlledMeshes.VehicleDescription vehicle = default;
        if (data.ReadBool()) {
            vehicle = ControlledMeshes.VehicleDescription.Parse(data);
        }

        Color32? lightCol = null;
        if (data.ReadBool()) {
            lightCol = new Color32(data.ReadU8(), data.ReadU8(), data.ReadU8(), 255);
        }

        // A linear search by id; a match updates that body and stops, so duplicate bodies are
        // never created.
        for (int i = 0; i < BodyCollection.Count; i++) {
            NetworkBody body = BodyCollection[i];
            if (body.usedID.Equals(id)) {
                body.ReceiveUpdate(pos, rot, vehicle, lightCol);
                return;
            }
        }
        NetworkBody nb = new NetworkBody(type, pos, id, rot, vehicle, lightCol);
        BodyCollection.Add(nb);
    }

    [ModLoader.ModCallback(EModCallbackType.OnLateUpdate, "update_networkbody")]
    private static void AllInterpolate() {
        // Iterates backwards so that RemoveAt does not shift bodies that have not been visited
        // yet.
        for (int i = BodyCollection.Count - 1; i >= 0; i--) {
            if (!BodyCollection[i].UpdateInstance()) {
                BodyCollection.RemoveAt(i);
            }
        }
    }

    private bool StandsInInstance(Bounds bounds) {
        // The box is 0.35 by 1.85 by 0.35 and centred on the body, so it reaches 0.925 above and
        // below the real position.
        Vector3 realPos = FloatingOrigin.FakeToReal(usedBody.transform.position);
        Bounds localBounds = new Bounds(realPos, new Vector3(0.35f, 1.85f, 0.35f));
        return bounds.Intersects(localBounds);
    }

    private bool UpdateInstance() {
        if (usedBody == null) {
            return false;
        }

        float timePassed;
        // While attached to a vehicle, the body is placed 0.78 below the vehicle's anchor, and
        // only the interpolated rotation is used.
        if (vehicle.TryResolve() == ControlledMeshes.EPlayerAttachResult.Attached) {
            usedBody.transform.position = vehicle.GetFakePosition(new Vector3(0, -0.78f, 0));
            timePassed = interpolator.GetVehicleLerp(Welremex.Time.SecondsSinceStartDoubleThisFrame, out Quaternion targetLerp);

            Vector3 vehicleUp = vehicle.GetRotation() * Vector3.up;

            // The body's facing is flattened onto the vehicle's plane and uses the vehicle's up
            // axis, so a tilting vehicle tilts the body with it.
            Vector3 projectedBodyForward = targetLerp * Vector3.forward;
            projectedBodyForward = Vector3.ProjectOnPlane(projectedBodyForward, vehicleUp);

            usedBody.transform.rotation = Quaternion.LookRotation(projectedBodyForward, vehicleUp);
        } else {
            // When not attached, the interpolator writes position and rotation directly to the
            // transform.
            timePassed = interpolator.ApplyInterpolation(Welremex.Time.SecondsSinceStartDoubleThisFrame, usedBody.transform);
        }

        animator.Update(UnityEngine.Time.deltaTime);

        usedFilter.sharedMesh = animator.GetMesh();
        // A body that has had no update for more than 5 is destroyed, its light is removed if it
        // was registered, and the body is dropped by AllInterpolate.
        if (timePassed > 5) {
            UnityEngine.Object.Destroy(usedBody);
            if (lightRegistered) {
                if (GameManager.WorldContext.World.LightingManager is LightingManager lightingManager) {
                    lightingManager.RemoveMovable(lightInstance);
                }
            }
            return false;
        }

        // Registration waits until the world has a LightingManager and then happens only once.
        if (!lightRegistered) {
            if (GameManager.WorldContext.World.LightingManager is LightingManager lightingManager) {
                lightingManager.RegisterMovable(lightInstance);
                lightRegistered = true;
            }
        }

        // The light is moved only while it is on; SetEnabled in ReceiveUpdate switches it on and
        // off.
        if (lastLightOn) {
            lightInstance.QueueMoveLight(new Vector3Int(FloatingOrigin.FakeToReal(usedBody.transform.position)));
        }

        return true;
    }

    private void ReceiveUpdate(Vector3 position, Quaternion rotation, ControlledMeshes.VehicleDescription vehicle,
                               Color32? lightCol) {
        lastLightOn = lightCol.HasValue;
        if (lastLightOn) {
            lastLightColor = lightCol.Value;
        }
        lightInstance.SetEnabled(lastLightOn);
        lightInstance.prop_LightColor = lastLightColor * LIGHT_INTENSITY;

        this.vehicle = vehicle;
        // While attached, the interpolator is fed the vehicle's real position instead of the
        // received one, so that the sampled movement matches the vehicle.
        bool attached = this.vehicle.TryResolve() == ControlledMeshes.EPlayerAttachResult.Attached;
        if (attached) {
            interpolator.AddUpdate(this.vehicle.GetRealPosition(), rotation);
        } else {
            interpolator.AddUpdate(position, rotation);
        }

        // The name tag is attached only once, on the first update after the name is known.
        if (!hasName && Names.ContainsKey(usedID)) {
            hasName = true;
            NetworkBodyName.AttachTo(usedBody, Names[usedID]);
        }

        // The body walks only when the last interpolated step exceeds 0.01 and it is not riding;
        // for example, a step of 0.005 or any step in a vehicle gives Idle.
        if (interpolator.LastDifferenceMagnitude > 0.01F && !attached) {
            animator.DesiredState = AnimationManager.Animator.AnimationState.Walking;
        } else {
            animator.DesiredState = AnimationManager.Animator.AnimationState.Idle;
        }
    }
}
