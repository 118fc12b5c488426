/*
 * Creates, steers and resolves client-side projectiles. New builds a physics object with a mesh
 * and collider for the projectile type, sets its velocity and lists its transform for
 * floating-origin shifts. Each frame Update sweeps the path for the next step against NPCs. On an
 * NPC hit it reports the hit to the server and sticks the projectile to the NPC's body; on a solid
 * or unknown block it plays an impact sound and destroys the projectile. Otherwise it aligns the
 * projectile with its velocity and tints its trail. The shared meshes, material, parent and trail
 * prefab are loaded together on first use and reloaded after Clear.
 */
using System.Collections.Generic;
using static ModLoader;
using NPC;
using Welremex;
using Shared.Networking;
using UnityEngine;
using UnityEngine.Rendering;
using static VoxelPhysics;
using Time = UnityEngine.Time;
using Vector3Int = Welremex.Vector3Int;

[ModLoader.ModManager]
public class Projectile : MonoBehaviour
{
    /// <summary>
    /// Transforms that OnShift must move when the origin shifts; a projectile is removed from the
    /// list when it sticks or hits terrain, and destroyed ones are pruned inside OnShift.
    /// </summary>
    private static List<Transform> transformsToMove = new List<Transform>();

    private ProjectileType projectileType;

    private Transform _transform;
    private Rigidbody _rigidbody;
    private TrailRenderer _trail;
    /// <summary>
    /// Parent of every new projectile; it is created in the lazy initialisation of New.
    /// </summary>
    private static Transform projectileParent;

    private static Mesh meshArrow;
    private static Mesh meshCrossbowBolt;
    private static Mesh meshSlingBullet;
    private static Mesh meshLeadBullet;
    private static Material meshMaterial;

    private static GameObject trailRendererPrefab;

    private void Update() {
        Vector3 pos = FloatingOrigin.FakeToReal(_transform.localPosition);
        Vector3 velocity = _rigidbody.velocity;

        // Sweeps the segment the projectile covers during this frame, in real coordinates, so that
        // fast projectiles cannot pass through an NPC between frames.
        if (NPCManager.TryCollision(pos, pos + velocity * Time.deltaTime, out RayHit.NPCHit npcHit)) {
            // The trail is detached so that it stays in the world and fades after the projectile
            // has stopped.
            if (_trail != null) {
                _trail.transform.SetParent(null);
            }

            // Removed from the shift list because, once parented to the NPC, it moves with that
            // body.
            transformsToMove.Remove(_transform);
            // Advances the projectile to the contact point, npcHit.Distance along the direction of
            // flight.
            _transform.localPosition += velocity.normalized * npcHit.Distance;

            // Sends the projectile type and the NPC id reliably.
            using (ByteBuilder byteBuilder = ByteBuilder.Get()) {
                byteBuilder.Write(ServerMessageType.RequestProjectHit);
                byteBuilder.Write((byte) projectileType);
                byteBuilder.Write(npcHit.Identifier.ID);
                ClientWrapper.Send(byteBuilder, NetworkMessageReliability.ReliableWithBuffering);
            }

            //if the projectile hits, stick the projectile to the npc
            try {
                NPCBody body = npcHit.Identifier.GetNPC().body;

                // Creates the list on first use, so bodies that were never hit need none.
                body.ChildsToMoveOnRagdoll ??= new List<Transform>();

                body.ChildsToMoveOnRagdoll.Add(_transform);

                // Keeps the world position while reparenting, so the projectile stays where it
                // struck.
                _transform.SetParent(body.GetTransform(), true);

                // Removing the rigidbody, the collider and this component stops physics and
                // further Update calls, and leaves only the stuck mesh.
                Destroy(gameObject.GetComponent<Rigidbody>());

                Destroy(gameObject.GetComponent<BoxCollider>());

                Destroy(gameObject.GetComponent<Projectile>());
            } catch (System.Exception exception) {
                Log.WriteException("Exception in handling projectile-sticking:", exception);
                // If the NPC or its body cannot be reached, the whole projectile is destroyed
                // instead.
                Destroy(gameObject);
            }

            return;
        }

        Vector3Int posInt = new Vector3Int(pos);
        // A block that cannot be queried counts as a hit, like a solid one.
        if (!GameManager.WorldContext.World.TryIsSolid(posInt, out bool isSolid) || isSolid) {
            OnHitTerrain(this);
        }

        // LookRotation needs a nonzero direction, so the rotation is left as it is when the
        // projectile is not moving.
        if (velocity != Vector3.zero) {
            _rigidbody.MoveRotation(Quaternion.LookRotation(velocity));
        }

        if (SavedVariables.Get.ParticleEffects) {
            if (_trail == null) {
                // Created lazily and only while particle effects are enabled.
                GameObject gameObject = Instantiate(trailRendererPrefab, _transform);
                _trail = gameObject.GetComponent<TrailRenderer>();
            }

            Color color = TOD_Sky.Instance.SampleSkyColor();
            // For example, if SunAltitude*0.02 is 0.9 and LerpValue is 1, the alpha is 0.9; when
            // LerpValue is 0 it is 0.2. The clamp keeps it between 0.2 and 1.
            color.a = Mathf.Clamp(Mathf.Lerp(0.2f, TOD_Sky.Instance.SunAltitude * 0.02f, TOD_Sky.Instance.LerpValue), 0.2f, 1.0f);
            _trail.startColor = color;
            color.a = 0;
            _trail.endColor = color;
        }
    }

    /// <summary>
    /// The length of forceDir becomes the initial speed, since it is assigned directly as the
    /// velocity.
    /// </summary>
    public static void New(ProjectileType type, Vector3 start, Vector3 forceDir) {
        // meshArrow serves as the loaded flag for all the shared assets, so clearing it makes the
        // next call reload all of them.
        if (meshArrow == null) {
            Rendering.TryGetMesh(BlockTypes.BuiltinBlocks.Types.projectile_arrow, out meshArrow);
            Rendering.TryGetMesh(BlockTypes.BuiltinBlocks.Types.projectile_crossbowbolt, out meshCrossbowBolt);
            Rendering.TryGetMesh(BlockTypes.BuiltinBlocks.Types.projectile_slingbullet, out meshSlingBullet);
            Rendering.TryGetMesh(BlockTypes.BuiltinBlocks.Types.projectile_leadbullet, out meshLeadBullet);

            meshMaterial = WorldRenderer.GetMeshMaterial(false, false);

            projectileParent = new GameObject("projectileparent").transform;

            trailRendererPrefab = Resources.Load<GameObject>("BulletTrailCurved");
        }

        GameObject usedObj = new GameObject("projectile",
            typeof(MeshFilter), typeof(MeshRenderer),
            typeof(Projectile), typeof(BoxCollider), typeof(Rigidbody));

        Transform transform = usedObj.transform;

        transform.SetParent(projectileParent);
        transform.position = start;
        // Points the local forward axis along the launch direction, which the colliders below
        // extend along.
        transform.LookAt(start + forceDir);

        transformsToMove.Add(transform);

        MeshFilter filter = usedObj.GetComponent<MeshFilter>();
        MeshRenderer renderer = usedObj.GetComponent<MeshRenderer>();

        renderer.lightProbeUsage = LightProbeUsage.Off;
        renderer.motionVectorGenerationMode = MotionVectorGenerationMode.Object;
        renderer.reflectionProbeUsage = ReflectionProbeUsage.BlendProbesAndSkybox;
        renderer.shadowCastingMode = ShadowCastingMode.On;
        renderer.sharedMaterial = meshMaterial;

        Rigidbody body = usedObj.GetComponent<Rigidbody>();
        body.angularDrag = 0.05F;
        body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        body.drag = 0F;
        body.interpolation = RigidbodyInterpolation.Interpolate;
        body.mass = 0.1F;
        body.velocity = forceDir;

        BoxCollider collider = usedObj.GetComponent<BoxCollider>();

        Projectile p = usedObj.GetComponent<Projectile>();
        p.projectileType = type;
        p._transform = transform;
        p._rigidbody = body;

        // Each type gets its mesh and a collider fitted to it; an unlisted type keeps no mesh and
        // a default collider.
        switch (type) {
            case ProjectileType.Arrow:
                filter.mesh = meshArrow;
                collider.center = new Vector3(0.0006f, 0.0001f, 0.013287f);
                collider.size = new Vector3(0.029473f, 0.03862f, 0.838916f);
                break;
            case ProjectileType.Crossbow:
                filter.mesh = meshCrossbowBolt;
                collider.center = new Vector3(0, 0, 0.0191f);
                collider.size = new Vector3(0.0295f, 0.0295f, 0.521f);
                break;
            case ProjectileType.Matchlock:
                filter.mesh = meshLeadBullet;
                collider.center = new Vector3(0, 0, 0f);
                collider.size = new Vector3(0.03f, 0.03f, 0.03f);
                break;
            case ProjectileType.Sling:
                filter.mesh = meshSlingBullet;
                collider.center = new Vector3(0, 0, 0f);
                collider.size = new Vector3(0.06f, 0.06f, 0.06f);
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Detaches the trail, stops shifting the transform and plays the impact sound at the real
    /// position before destroying the projectile.
    /// </summary>
    private static void OnHitTerrain(Projectile proj) {
        if (proj._trail != null) {
            proj._trail.transform.SetParent(null);
        }

        transformsToMove.Remove(proj._transform);
        AudioManager.Play(FloatingOrigin.FakeToReal(proj._transform.localPosition), "arrowImpact", 1f);
        Destroy(proj.gameObject);
    }

    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnOriginShift, "welremex.client.projectilesshift")]
    private static void OnShift(Vector3Int shift) {
        // Moves each listed projectile by the opposite of the origin shift, so it keeps its real
        // position.
        Vector3 move = -shift.Vector;
        // i advances only when nothing was removed: with entries [a, null, b], a moves, null is
        // removed, and b then moves at index 1.
        for (int i = 0; i < transformsToMove.Count;) {
            if (transformsToMove[i] == null) {
                transformsToMove.RemoveAt(i);
            } else {
                transformsToMove[i++].position += move;
            }
        }
    }

    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnMainMenuLoaded, "welremex.client.resetprojectiles")]
    private static void Clear() {
        // Clearing meshArrow makes the next New call rebuild the parent and reload the assets.
        projectileParent = null;
        meshArrow = null;
    }
}
