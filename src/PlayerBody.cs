/*
 * Simulates the local player's body as a singleton MonoBehaviour that turns a per-frame BodyInputs
 * snapshot into movement, a carried light and network messages. Move first updates the light that
 * follows the camera, then picks one mode: frozen while the world is unloaded, pinned to an
 * attached vehicle, flying or clipping free movement, or walking with gravity, jumping and
 * swimming. UpdateStatic runs separately; it sends throttled position updates and samples water at
 * head and feet, and Move reads those water flags. Static accessors give fake (floating-origin)
 * and real positions, facing and health, with fallback values when no body exists. Start must run
 * before Move, because it assigns the static instance and creates the light.
 */
using static ModLoader;
using Welremex;
using Shared;
using Shared.Networking;
using StandardAssets.Characters.Physics;
using System;
using UnityEngine;
using BoundsInt = Welremex.BoundsInt;
using Vector3Int = Welremex.Vector3Int;
using ColliderGeneration = ColonySurvival.Client.Physics.ColliderGeneration;
using ControlledMeshes = Client.ControlledMeshes.ControlledMeshes;
using ManagementObject = ColonySurvival.Client.Scenes.Ingame.FirstPerson.ManagementObject;

[ModManager]
public class PlayerBody : MonoBehaviour
{
	/// <summary>
	/// Snapshot of one frame's movement intent and look axes; Move keeps it in lastInputs, and the
	/// static Forward and Right getters read from it.
	/// </summary>
	public struct BodyInputs
	{
		public bool IsFlying;
		public bool HasTorchLit;
		public bool ToJump;
		public bool ToMoveLeft;
		public bool ToMoveRight;
		public bool ToMoveForward;
		public bool ToMoveBack;
		public bool ToMoveUp;
		public bool ToMoveDown;
		public Vector3 Forward;
		public Vector3 Right;
		/// <summary>
		/// The | operators bind tighter than &amp;&amp;, so this reads as not flying and at least
		/// one horizontal direction held.
		/// </summary>
		public bool ToMoveAny => !IsFlying && ToMoveLeft | ToMoveRight | ToMoveForward | ToMoveBack;

		/// <summary>
		/// IsFlying and HasTorchLit are left as they are; only the per-frame intents and axes are
		/// reset.
		/// </summary>
		public void Clear()
		{
			ToJump = false;
			ToMoveLeft = false;
			ToMoveRight = false;
			ToMoveForward = false;
			ToMoveBack = false;
			ToMoveUp = false;
			ToMoveDown = false;
			Forward = Vector3.zero;
			Right = Vector3.zero;
		}
	}

	/// <summary>
	/// Light settings for a light that moves with a body instead of belonging to a placed block, so
	/// Spawn at a voxel is not supported.
	/// </summary>
	public class BlockTypeLightSettingMovable : Lighting.IBlockTypeLightSettings
	{
		public Lighting.BlockTypeLightSettingsMerged.InjectionPoint[] InjectionPoints;

		private NetworkBody body;


		public int Radius => 16;

		public float Volume => 0f;

		public Color Color { get; }


		public Lighting.LightInstanceCombination Spawn(Vector3Int position)
		{
			throw new NotSupportedException();
		}


		/// <summary>
		/// Color is the linear colour with every channel, alpha included, multiplied by intensity;
		/// white at 10 gives (10, 10, 10, 10).
		/// </summary>
		public BlockTypeLightSettingMovable(NetworkBody body, Color color, float intensity, Lighting.BlockTypeLightSettingsMerged.InjectionPoint[] injections)
		{
			this.body = body;
			Color = color.linear * intensity;
			InjectionPoints = injections;
		}

		/// <summary>
		/// Returns the vector from the voxel to the light source: the local camera when body is
		/// null, otherwise the body's real position raised by 1.3.
		/// </summary>
		public Vector3 GetOffset(Vector3Int voxel)
		{
			Vector3 camera;
			if (body == null)
			{
				camera = PositionRealCamera;
			}
			else
			{
				camera = FloatingOrigin.FakeToReal(body.GetFakePosition());
				camera.y += 1.3f;
			}
			return camera - voxel.Vector;
		}
	}

	public static PlayerBody Instance => instance;

	/// <summary>
	/// Camera position in fake space is the body transform plus PlayerController.CameraOffset, or
	/// zero with no instance.
	/// </summary>
	public static Vector3 PositionFakeCamera
	{
		get
		{
			if (!(instance == null))
			{
				return instance.transform.position + PlayerController.CameraOffset;
			}
			return Vector3.zero;
		}
	}

	/// <summary>
	/// With no instance this converts the fake zero vector, so the real value is not necessarily
	/// zero.
	/// </summary>
	public static Vector3 PositionRealCamera => FloatingOrigin.FakeToReal(PositionFakeCamera);

	public static Vector3 PositionFake
	{
		get
		{
			if (!(instance == null))
			{
				return instance.transform.position;
			}
			return Vector3.zero;
		}
	}

	public static Vector3 PositionReal => FloatingOrigin.FakeToReal(PositionFake);

	public static Vector3 Forward
	{
		get
		{
			if (!(instance == null))
			{
				return instance.lastInputs.Forward;
			}
			return Vector3.zero;
		}
	}

	public static Vector3 Right
	{
		get
		{
			if (!(instance == null))
			{
				return instance.lastInputs.Right;
			}
			return Vector3.zero;
		}
	}

	public static bool Exists => instance != null;

	/// <summary>
	/// Needs both the chunk holding the voxel one below and the one holding the voxel one above to
	/// be ready; when both voxels fall in one chunk, only one lookup is made.
	/// </summary>
	public static bool IsLoaded
	{
		get
		{
			Vector3Int position = new Vector3Int(PositionReal);
			Vector3Int chunkBelow = position.Add(0, -1, 0).ToChunk();
			Vector3Int chunkAbove = position.Add(0, 1, 0).ToChunk();
			if (Exists && GameManager.WorldContext.World != null && GameManager.WorldContext.World.IsChunkLoadedAndReady(chunkBelow))
			{
				if (chunkBelow != chunkAbove)
				{
					return GameManager.WorldContext.World.IsChunkLoadedAndReady(chunkAbove);
				}
				return true;
			}
			return false;
		}
	}

	/// <summary>
	/// Without a body, Health and HealthMax both report 100.
	/// </summary>
	public static float Health
	{
		get
		{
			if (!(instance == null))
			{
				return instance.health;
			}
			return 100f;
		}
	}

	public static float HealthMax
	{
		get
		{
			if (!(instance == null))
			{
				return instance.healthMax;
			}
			return 100f;
		}
	}

	/// <summary>
	/// Requires an existing instance; pushes both values to the health bar through
	/// SetHealthInstance.
	/// </summary>
	public static void SetHealth(float health, float healthMax)
	{
		instance.SetHealthInstance(health, healthMax);
	}

	/// <summary>
	/// Requires an existing instance; the impulse goes straight into velocity, and Move then eases
	/// the horizontal part back toward the input direction.
	/// </summary>
	public static void AddForce(Vector3 v)
	{
		instance.velocity += v;
	}

	/// <summary>
	/// Raises y by 1.23 before storing, clears velocity, and sends an update at once, which also
	/// restarts the periodic send timer; the callback receives the raised position.
	/// </summary>
	public static void SetPosition(Vector3 realPosition, Vector3? eulerRotation)
	{
		Log.Write(string.Format("Received player position: {0}, rot {1}", realPosition, eulerRotation));
		realPosition.y += 1.23f;
		instance.velocity = Vector3.zero;
		instance.transform.position = FloatingOrigin.RealToFake(realPosition);
		if (eulerRotation.HasValue)
		{
			SmoothMouseLook.SetRotation(Quaternion.Euler(eulerRotation.Value));
		}
		instance.SendUpdate();
		ModLoader.Callbacks.OnPlayerPositionReceived.Invoke(realPosition);
	}

	public static void TakeDamage(float dmg)
	{
		if (instance != null)
		{
			instance.InstanceTakeDamage(dmg);
		}
	}

	/// <summary>
	/// Casts from the real camera position along the last submitted Forward axis.
	/// </summary>
	public static bool TryRaycast(VoxelPhysics.RayCastType rayType, float range, int layerMask, out VoxelPhysics.RayHit hit)
	{
		return VoxelPhysics.RayCast(PositionRealCamera, Forward, range, rayType, layerMask, out hit);
	}

	public static bool TryRaycast(VoxelPhysics.RayCastType rayType, float range, out VoxelPhysics.RayHit hit)
	{
		return TryRaycast(rayType, range, -1, out hit);
	}

	/// <summary>
	/// The default layer mask is looked up on the first call only and cached in the two static
	/// fields; the range comes from BuildDistance.
	/// </summary>
	public static bool TryRaycast(VoxelPhysics.RayCastType rayType, out VoxelPhysics.RayHit hit)
	{
		if (!setDefaultLayerMask)
		{
			defaultLayerMask = LayerMask.GetMask("NPCRoughCollider");
			setDefaultLayerMask = true;
		}
		return TryRaycast(rayType, ServerProvidedSettings.Instance.BuildDistance, defaultLayerMask, out hit);
	}

	public static bool StandsIn(Vector3Int voxel)
	{
		return instance?.StandsInInstance(voxel) ?? false;
	}

	public static bool StandsIn(Bounds bounds)
	{
		return instance?.StandsInInstance(bounds) ?? false;
	}

	/// <summary>
	/// Subtracting the shift from the fake position keeps the body's real position unchanged when
	/// the floating origin moves.
	/// </summary>
	[ModCallback(EModCallbackType.OnOriginShift, "welremex.client.playeroriginshift")]
	private static void OnShift(Vector3Int shift)
	{
		if (instance != null)
		{
			instance.transform.position -= shift.Vector;
		}
	}

	public bool StandsInInstance(Vector3Int voxel)
	{
		return StandsInInstance(new Bounds(voxel.Vector, Vector3.one));
	}

	/// <summary>
	/// Builds a box from 0.25 either side in x and z and from 1.7 below to 0.1 above the real
	/// position: size (0.5, 1.8, 0.5), centre 0.8 below the position.
	/// </summary>
	public bool StandsInInstance(Bounds bounds)
	{
		Vector3 positionReal = PositionReal;
		Vector3 min = positionReal + new Vector3(-0.25f, -1.7f, -0.25f);
		Vector3 size = positionReal + new Vector3(0.25f, 0.1f, 0.25f) - min;
		return new Bounds(min + size * 0.5f, size).Intersects(bounds);
	}

	/// <summary>
	/// Rebuilds the capsule's end sphere centres, half height minus radius from the centre, and
	/// tests the same layer mask the crouch cast uses.
	/// </summary>
	public bool ClipsIntoWorld()
	{
		Vector3 center = CharCollider.transform.TransformPoint(CharCollider.center);
		float height = CharCollider.height;
		float radius = CharCollider.radius;
		Vector3 halfAxis = Vector3.up * (height * 0.5f - radius);
		Vector3 top = center + halfAxis;
		Vector3 bottom = center - halfAxis;
		return Physics.CheckCapsule(top, bottom, radius, 2048);
	}

	/// <summary>
	/// Any health at or below zero sends PlayerDeath, closes the escape menu if it is open and
	/// shows the Death popup, and does so again on each such call.
	/// </summary>
	public void SetHealthInstance(float health, float healthMax)
	{
		this.health = health;
		this.healthMax = healthMax;
		ColonySurvival.Client.UI.Ingame.HealthBar.Health = health;
		ColonySurvival.Client.UI.Ingame.HealthBar.HealthMax = healthMax;
		if (health <= 0f)
		{
			using (ByteBuilder byteBuilder = ByteBuilder.Get())
			{
				byteBuilder.Write(ServerMessageType.PlayerDeath);
				ClientWrapper.Send(byteBuilder, NetworkMessageReliability.ReliableWithBuffering);
			}
			if (GameSceneManager.IsFirstPersonSceneEscapeMenu)
			{
				GameSceneManager.TryUnloadSceneHelper(GameSceneManager.EScene.EscapeMenu, null, true);
			}
			ManagementObject.ActivatePopup("Death");
		}
	}

	/// <summary>
	/// Order matters: the light and lastInputs are updated before any early return, so the light
	/// and facing stay current even while frozen or attached.
	/// </summary>
	public void Move(BodyInputs inputs)
	{
		// The light is registered with the lighting manager on the first Move that finds one, and
		// only once.
		if (!lightRegistered && GameManager.WorldContext.World.LightingManager is Lighting.LightingManager lightingManager)
		{
			lightingManager.RegisterMovable(lightInstance);
			lightRegistered = true;
		}
		// A lit torch input or a selected torch uses the fixed torch colour; a selected item with
		// the lantern category uses that item's colour instead.
		lastLightOn = inputs.HasTorchLit;
		lastLightColor = torchColor;
		ushort selectedType = Inventory.GetSelectedType();
		if (selectedType == BlockTypes.BuiltinBlocks.Indices.torch)
		{
			lastLightOn = true;
		}
		else
		{
			ItemTypes.ItemType type = ItemTypes.GetType(selectedType);
			if (type != null && type.HasCategory("lantern"))
			{
				lastLightColor = (Color)type.Color;
				lastLightOn = true;
			}
		}
		lightInstance.SetEnabled(lastLightOn);
		if (lastLightOn)
		{
			// The colour is scaled by 10, the LIGHT_INTENSITY value, and the light is queued at
			// the camera's voxel.
			lightInstance.prop_LightColor = lastLightColor * 10f;
			lightInstance.QueueMoveLight(new Vector3Int(PositionRealCamera));
		}
		lastInputs = inputs;
		// While the needed chunks are not ready, the body is held still and lifted to y = 1 if it
		// is lower, so it cannot keep falling through missing terrain.
		if (!IsLoaded)
		{
			Vector3 positionReal = PositionReal;
			if (positionReal.y < 1f)
			{
				base.transform.position = FloatingOrigin.RealToFake(new Vector3(positionReal.x, 1f, positionReal.z));
			}
			velocity = Vector3.zero;
			return;
		}
		// Other attach results fall through to normal movement; when attached, the body simply
		// copies the vehicle's fake position.
		switch (ControlledMeshes.TryGetPlayerAttachedMesh(out var vehicle))
		{
		case ControlledMeshes.EPlayerAttachResult.AttachedUnloaded:
			velocity = Vector3.zero;
			return;
		case ControlledMeshes.EPlayerAttachResult.Attached:
			velocity = Vector3.zero;
			base.transform.position = vehicle.GetFakePosition();
			return;
		}
		// Clipping into solid blocks is handled like flying, with no gravity, so the player can
		// move out of the geometry.
		bool clipsIntoWorld = ClipsIntoWorld();
		Vector3 moveDirection = Vector3.zero;
		Vector3 right = inputs.Right;
		Vector3 forward = inputs.Forward;
		// When walking, the look axes are flattened so that looking up or down does not slow
		// horizontal movement; moveDirection.y stays 0 as a result.
		if (!(inputs.IsFlying | clipsIntoWorld))
		{
			forward.y = 0f;
			right.y = 0f;
		}
		forward.Normalize();
		right.Normalize();
		if (inputs.ToMoveForward)
		{
			moveDirection += forward;
		}
		if (inputs.ToMoveLeft)
		{
			moveDirection -= right;
		}
		if (inputs.ToMoveBack)
		{
			moveDirection -= forward;
		}
		if (inputs.ToMoveRight)
		{
			moveDirection += right;
		}
		// Normalising keeps diagonals at unit length: forward plus right gives about 1.41 before
		// and 1 after.
		moveDirection.Normalize();
		bool isGrounded = CharController.isGrounded;
		bool isCrouching = !InputManager.IsInMenu && InputManager.GetKeyState(Shared.EInputKey.Crouch);
		bool isRunning = !InputManager.IsInMenu && InputManager.GetKeyState(Shared.EInputKey.Sprint);
		// Flying replaces velocity with a direct position change; the boost and slow factors apply
		// only within 0.1 s of the last fast or slow input time.
		if (inputs.IsFlying | clipsIntoWorld)
		{
			velocity = Vector3.zero;
			if (inputs.ToMoveUp)
			{
				moveDirection += Vector3.up;
			}
			if (inputs.ToMoveDown)
			{
				moveDirection -= Vector3.up;
			}
			float flySpeedFactor = 1f;
			if (inputs.IsFlying)
			{
				if (UnityEngine.Time.realtimeSinceStartup - InputManager.FlyingSpeedQuickLast < 0.1f)
				{
					flySpeedFactor *= ServerProvidedSettings.Instance.FlySpeedBoost;
				}
				if (UnityEngine.Time.realtimeSinceStartup - InputManager.FlyingSpeedSlowLast < 0.1f)
				{
					flySpeedFactor *= ServerProvidedSettings.Instance.FlySpeedSlower;
				}
			}
			else
			{
				// Clipping without flying moves at a fifth of the base fly speed.
				flySpeedFactor = 0.2f;
			}
			base.transform.position += moveDirection * ServerProvidedSettings.Instance.FlySpeedBase * UnityEngine.Time.deltaTime * flySpeedFactor;
			return;
		}
		float movePower;
		if (isCrouching)
		{
			movePower = ServerProvidedSettings.Instance.MovePowerCrouch;
		}
		else if (isRunning)
		{
			movePower = ServerProvidedSettings.Instance.MovePowerSprint;
		}
		else
		{
			movePower = ServerProvidedSettings.Instance.MovePower;
		}
		// Speed drops to 30% with the head underwater and 70% with only the feet underwater.
		if (hasHeadUnderWater)
		{
			movePower *= 30f / 100f;
		}
		else if (hasFeetUnderWater)
		{
			movePower *= 7f / 10f;
		}
		moveDirection *= movePower;
		// 1 - base^(k*dt) is frame-rate independent easing: on dry ground with dt = 0.02,
		// 0.25^0.14 ≈ 0.824, so velocity closes about 17.6% of the gap in that frame; in the air
		// the gap halves every third of a second.
		float lerpFactor;
		if (isGrounded)
		{
			if (hasHeadUnderWater)
			{
				lerpFactor = 1f - Mathf.Pow(0.25f, 0.5f * UnityEngine.Time.deltaTime);
			}
			else if (hasFeetUnderWater)
			{
				lerpFactor = 1f - Mathf.Pow(0.25f, 3.5f * UnityEngine.Time.deltaTime);
			}
			else
			{
				lerpFactor = 1f - Mathf.Pow(0.25f, 7f * UnityEngine.Time.deltaTime);
			}
		}
		else
		{
			lerpFactor = 1f - Mathf.Pow(0.5f, 3f * UnityEngine.Time.deltaTime);
		}
		// On the ground velocity.y is reset to moveDirection.y, which is 0 in this mode, before
		// any jump is added.
		if (isGrounded)
		{
			velocity.x = Mathf.Lerp(velocity.x, moveDirection.x, lerpFactor);
			velocity.y = moveDirection.y;
			velocity.z = Mathf.Lerp(velocity.z, moveDirection.z, lerpFactor);
			// With the head underwater, jumping adds a small per-frame push, JumpPower times
			// deltaTime, with no cooldown or vertical speed check.
			if (hasHeadUnderWater)
			{
				if (inputs.ToJump && !isCrouching)
				{
					lastJump = Welremex.Time.SecondsSinceStartDouble;
					velocity.y += ServerProvidedSettings.Instance.JumpPower * UnityEngine.Time.deltaTime;
				}
				else
				{
					CheckFootStepWalking();
				}
			}
			else if (inputs.ToJump && !isCrouching && Welremex.Math.Abs(velocity.y) < 0.01f && Welremex.Time.SecondsSinceStartDouble - lastJump > (double)ServerProvidedSettings.Instance.JumpCooldown)
			{
				// A normal jump needs near-zero vertical speed and the JumpCooldown to have
				// passed; with the feet in water it is half strength and plays no footstep.
				lastJump = Welremex.Time.SecondsSinceStartDouble;
				if (hasFeetUnderWater)
				{
					velocity.y += ServerProvidedSettings.Instance.JumpPower * 0.5f;
				}
				else
				{
					velocity.y += ServerProvidedSettings.Instance.JumpPower;
					PlayFootStep(PositionReal);
				}
			}
			else
			{
				CheckFootStepWalking();
			}
		}
		else
		{
			velocity.x = Mathf.Lerp(velocity.x, moveDirection.x, lerpFactor);
			// Gravity per frame is cut to 10% with the head underwater and 50% with the feet
			// underwater.
			float gravityStep = ServerProvidedSettings.Instance.Gravity * UnityEngine.Time.deltaTime;
			if (hasHeadUnderWater)
			{
				gravityStep *= 0.1f;
			}
			else if (hasFeetUnderWater)
			{
				gravityStep *= 0.5f;
			}
			velocity.y -= gravityStep;
			// Holding jump in water adds back gravityStep times swimFactor: within 0.3 s of the
			// feet entering water it only cancels gravity, later the net push is up 1.8 steps
			// while sinking or 0.4 while rising.
			if ((hasHeadUnderWater || hasFeetUnderWater) && inputs.ToJump && !isCrouching)
			{
				lastJump = Welremex.Time.SecondsSinceStartDouble;
				float swimFactor;
				if (Welremex.Time.SecondsSinceStartDoubleThisFrame - lastFeetWaterEnter > 0.3)
				{
					if (velocity.y < 0f)
					{
						swimFactor = 2.8f;
					}
					else
					{
						swimFactor = 1.4f;
					}
				}
				else
				{
					swimFactor = 1f;
				}
				velocity.y += gravityStep * swimFactor;
			}
			velocity.z = Mathf.Lerp(velocity.z, moveDirection.z, lerpFactor);
		}
		Vector3 startPosition = base.transform.position;
		Vector3 step = velocity * UnityEngine.Time.deltaTime;
		Vector3 targetPosition = startPosition + step;
		// Voxel colliders are spawned for the box spanning the start and target, widened by 2 each
		// side and converted to real coordinates, so the controller has geometry to hit.
		Vector3 realMin = FloatingOrigin.FakeToReal(Vector3.Min(startPosition, targetPosition) - Vector3.one * 2f);
		Vector3 realMax = FloatingOrigin.FakeToReal(Vector3.Max(startPosition, targetPosition) + Vector3.one * 2f);
		BoundsInt colliderBounds = new BoundsInt(new Vector3Int(realMin), new Vector3Int(realMax));
		ColliderGeneration.SpawnAround(GameManager.WorldContext.World, colliderBounds, ColliderGeneration.EBlockSpawnReason.Player);
		Vector3 moved;
		// Crouching on the ground keeps the player from walking off edges by clamping the feet
		// target to the nearest top face of a collider found below.
		if (isCrouching && isGrounded)
		{
			Vector3 colliderCenter = CharCollider.transform.TransformPoint(CharCollider.center);
			float height = CharCollider.height;
			float radius = CharCollider.radius;
			Vector3 halfAxis = Vector3.up * (height * 0.5f - radius);
			Vector3 capsuleTop = colliderCenter + halfAxis;
			Vector3 capsuleBottom = colliderCenter - halfAxis;
			// Offset from the transform to just below the capsule bottom, two skin widths under
			// it.
			Vector3 feetOffset = CharCollider.center - (height * 0.5f + CharController.GetSkinWidth() * 2f) * Vector3.up;
			Vector3 feetTarget = targetPosition + feetOffset;
			// The cast uses twice the radius and reaches 0.3 down; only up to 32 hits fit the
			// shared buffer.
			int hitCount = Physics.CapsuleCastNonAlloc(capsuleTop, capsuleBottom, radius * 2f, Vector3.down, ColliderHits, 0.3f, 2048, QueryTriggerInteraction.Ignore);
			if (hitCount > 0)
			{
				Vector3 closestPoint = Vector3.zero;
				float closestDistance = float.MaxValue;
				for (int i = 0; i < hitCount; i++)
				{
					RaycastHit hit = ColliderHits[i];
					Bounds bounds = hit.collider.bounds;
					Vector3 center = bounds.center;
					Vector3 extents = bounds.extents;
					// Each hit becomes a flat rectangle on the top of its bounds, widened by 0.7
					// radius on every side, so the feet may hang that far past the edge.
					bounds = new Bounds(new Vector3(center.x, center.y + extents.y, center.z), new Vector3(extents.x * 2f + 1.4f * radius, 0f, extents.z * 2f + 1.4f * radius));
					Vector3 candidate = bounds.ClosestPoint(feetTarget);
					float sqrMagnitude = (feetTarget - candidate).sqrMagnitude;
					if (sqrMagnitude < closestDistance)
					{
						closestPoint = candidate;
						closestDistance = sqrMagnitude;
					}
					// Clearing the entry keeps the static buffer from holding collider references
					// between frames.
					ColliderHits[i] = default(RaycastHit);
				}
				feetTarget = closestPoint;
			}
			else
			{
				// With no support within 0.3, the body is marked as not grounded.
				CharController.isGrounded = false;
			}
			Vector3 newPosition = startPosition;
			// The clamped delta is applied one axis at a time, vertical first, then x, then z.
			Vector3 delta = feetTarget - feetOffset - newPosition;
			Vector3 axisStep = new Vector3(0f, delta.y, 0f);
			CharController.MoveMajorStep(ref axisStep, false, false, ref newPosition);
			axisStep = new Vector3(delta.x, 0f, 0f);
			CharController.MoveMajorStep(ref axisStep, false, false, ref newPosition);
			axisStep = new Vector3(0f, 0f, delta.z);
			CharController.MoveMajorStep(ref axisStep, false, false, ref newPosition);
			moved = newPosition - startPosition;
			base.transform.position = newPosition;
		}
		else
		{
			// Touching the ceiling or the floor cancels vertical speed; a floor hit first reports
			// the fall speed, positive while moving down, for fall damage.
			CollisionFlags collisionFlags = CharController.Move(step);
			if ((collisionFlags & (CollisionFlags.Above | CollisionFlags.Below)) != 0)
			{
				if ((collisionFlags & CollisionFlags.Below) != 0)
				{
					OnHittingGround(0f - velocity.y);
				}
				velocity.y = 0f;
			}
			moved = base.transform.position - startPosition;
		}
		// If the body rose more than planned, for example planned -0.1 and moved +0.4, the 0.5
		// difference is subtracted from PlayerController.StepOffset.
		if (moved.y >= step.y)
		{
			PlayerController.StepOffset -= moved.y - step.y;
		}
		// A horizontal axis whose actual movement is below 20% of the planned step counts as
		// blocked: planned 0.1, moved 0.01 gives 0.02 - 0.01 > 0, so that velocity is zeroed.
		if (Welremex.Math.Abs(step.x * 0.2f) - Welremex.Math.Abs(moved.x) > 0f)
		{
			velocity.x = 0f;
		}
		if (Welremex.Math.Abs(step.z * 0.2f) - Welremex.Math.Abs(moved.z) > 0f)
		{
			velocity.z = 0f;
		}
	}

	/// <summary>
	/// The light uses a null body, so its offset follows the local camera, and it starts at the
	/// origin until Move queues a position.
	/// </summary>
	private void Start()
	{
		waterFog = new WaterFog();
		instance = this;
		lastLightColor = torchColor;
		BlockTypeLightSettingMovable injection = new BlockTypeLightSettingMovable(null, Color.white, 10f, new Lighting.BlockTypeLightSettingsMerged.InjectionPoint[1]
		{
			new Lighting.BlockTypeLightSettingsMerged.InjectionPoint
			{
				InjectEvenIfOpaque = false,
				OffsetX = 0,
				OffsetY = 0,
				OffsetZ = 0,
				StartValue = 18f
			}
		});
		lightInstance = new Lighting.LightInstance(new Vector3Int(0, 0, 0), injection, isMovable: true);
		lightInstance.prop_LightColor = lastLightColor.gamma * 10f;
	}

	/// <summary>
	/// Stores where the step played, so the next walking step is measured from there.
	/// </summary>
	private void PlayFootStep(Vector3 posReal)
	{
		AudioManager.Play(posReal + new Vector3(0f, 0.5f, 0f), "footStep", 1f);
		lastFootStepWalking = posReal;
	}

	private void CheckFootStepWalking()
	{
		// Despite its name, FootStepCooldown is compared here with a distance in world units, not
		// with a time.
		if ((PositionReal - lastFootStepWalking).magnitude > (double)ServerProvidedSettings.Instance.FootStepCooldown)
		{
			PlayFootStep(PositionReal);
		}
	}

	public static void UpdateStatic()
	{
		if (instance != null)
		{
			instance.UpdateInstance();
		}
	}

	/// <summary>
	/// The debug Y stat is shown one unit lower than the real position.
	/// </summary>
	private void UpdateInstance()
	{
		if (!IsLoaded)
		{
			velocity = Vector3.zero;
			return;
		}
		Vector3 positionReal = FloatingOrigin.FakeToReal(base.transform.position);
		MelroRia.DebugStats.SetStat(MelroRia.NumberType.PositionX, positionReal.x);
		MelroRia.DebugStats.SetStat(MelroRia.NumberType.PositionY, (double)positionReal.y - 1.0);
		MelroRia.DebugStats.SetStat(MelroRia.NumberType.PositionZ, positionReal.z);
		// Periodic updates go out at most about every 0.16 s and only while the client connection
		// is alive.
		if (ClientWrapper.IsAlive && Welremex.Time.SecondsSinceStartDoubleThisFrame - lastSendUpdate > 0.16)
		{
			SendUpdate();
		}
		if (GameManager.WorldContext.World != null)
		{
			CheckWaterSplashing(positionReal);
			waterFog.Check();
		}
	}

	private void InstanceTakeDamage(float dmg)
	{
		using (ByteBuilder byteBuilder = ByteBuilder.Get())
		{
			byteBuilder.Write(ServerMessageType.PlayerTakeDamage);
			byteBuilder.Write(dmg);
			ClientWrapper.Send(byteBuilder, NetworkMessageReliability.ReliableWithBuffering);
		}
	}

	/// <summary>
	/// Landings below the safe speed do nothing, and damage is spaced at least 250 ms apart; with a
	/// safe speed of 10, a base of 2 and 1 per unit, landing at 16 deals 2 + 6 = 8.
	/// </summary>
	private void OnHittingGround(float fallSpeed)
	{
		if (!(fallSpeed < ServerProvidedSettings.Instance.FallDamageSafeSpeed))
		{
			if (Welremex.Time.MillisecondsSinceStartThisFrame - lastFallDamage >= 250)
			{
				lastFallDamage = Welremex.Time.MillisecondsSinceStartThisFrame;
				fallSpeed -= ServerProvidedSettings.Instance.FallDamageSafeSpeed;
				float dmg = ServerProvidedSettings.Instance.FallDamageBaseDamage + fallSpeed * ServerProvidedSettings.Instance.FallDamagePerUnit;
				InstanceTakeDamage(dmg);
				AudioManager.Play(PositionReal, "bodyFall", 1f);
			}
		}
	}

	/// <summary>
	/// Layout: message type, real position lowered by 1, Euler angles truncated to whole degrees as
	/// variable-length uints, light flag, then RGB bytes only while the light is on; it is sent
	/// unreliably.
	/// </summary>
	private void SendUpdate()
	{
		lastSendUpdate = Welremex.Time.SecondsSinceStartDoubleThisFrame;
		using (ByteBuilder byteBuilder = ByteBuilder.Get())
		{
			byteBuilder.Write(ServerMessageType.PlayerUpdate);
			Vector3 positionReal = PositionReal;
			positionReal.y -= 1f;
			byteBuilder.Write(positionReal);
			Vector3 eulerAngles = CameraObject.transform.rotation.eulerAngles;
			byteBuilder.WriteVariable((uint)eulerAngles.x);
			byteBuilder.WriteVariable((uint)eulerAngles.y);
			byteBuilder.WriteVariable((uint)eulerAngles.z);
			byteBuilder.Write(lastLightOn);
			if (lastLightOn)
			{
				byteBuilder.Write((byte)(lastLightColor.r * 255f));
				byteBuilder.Write((byte)(lastLightColor.g * 255f));
				byteBuilder.Write((byte)(lastLightColor.b * 255f));
			}
			ClientWrapper.Send(byteBuilder, NetworkMessageReliability.Unreliable);
		}
	}

	/// <summary>
	/// Head water is sampled at the position's voxel and feet water 1.7 below; a failed lookup
	/// leaves that flag unchanged, and a failed head lookup also skips the feet check.
	/// </summary>
	private void CheckWaterSplashing(Vector3 originalPos)
	{
		bool wasUnderWater = hasHeadUnderWater;
		if (!GameManager.WorldContext.World.TryGetTypeAt(new Vector3Int(originalPos), out var typeIndex))
		{
			return;
		}
		hasHeadUnderWater = typeIndex == BlockTypes.BuiltinBlocks.Indices.water;
		if (wasUnderWater != hasHeadUnderWater)
		{
			if (hasHeadUnderWater)
			{
				AudioManager.SetUnderWaterWeight(0.85f);
				AudioManager.Play(originalPos, "waterSubmergeHead", 1f);
			}
			else
			{
				AudioManager.SetUnderWaterWeight(0f);
				AudioManager.Play(originalPos, "waterEmergeHead", 1f);
			}
		}
		wasUnderWater = hasFeetUnderWater;
		if (!GameManager.WorldContext.World.TryGetTypeAt(new Vector3Int(originalPos - Vector3.up * 1.7f), out typeIndex))
		{
			return;
		}
		hasFeetUnderWater = typeIndex == BlockTypes.BuiltinBlocks.Indices.water;
		if (wasUnderWater != hasFeetUnderWater)
		{
			AudioManager.Play(originalPos, "waterSplashFeet", 1f);
			// The timestamp is set when the feet enter water and also when they leave it.
			lastFeetWaterEnter = Welremex.Time.SecondsSinceStartDoubleThisFrame;
		}
	}

	/// <summary>
	/// Fixed torch colour, stored in linear space.
	/// </summary>
	private static Color torchColor = new Color(195f / 255f, 135f / 255f, 46f / 255f, 1f).linear;

	private const float LIGHT_INTENSITY = 10f;

	private static PlayerBody instance;

	/// <summary>
	/// Shared hit buffer for the crouch cast; it is static, so every instance uses the same array.
	/// </summary>
	private static RaycastHit[] ColliderHits = new RaycastHit[32];

	private static int defaultLayerMask = 0;

	private static bool setDefaultLayerMask = false;

	public Transform CameraObject;

	public OpenCharacterController CharController;

	public CapsuleCollider CharCollider;

	private WaterFog waterFog;

	/// <summary>
	/// Units per second in fake space; Move scales it by deltaTime.
	/// </summary>
	private Vector3 velocity;

	private BodyInputs lastInputs;

	private double lastJump;

	private double lastFeetWaterEnter;

	private bool hasFeetUnderWater;

	private bool hasHeadUnderWater;

	private long lastFallDamage;

	private float health;

	private float healthMax;

	private bool lastLightOn;

	private Color lastLightColor;

	private Lighting.LightInstance lightInstance;

	private bool lightRegistered;

	/// <summary>
	/// Starting from the current time delays the first periodic send by about 0.16 s.
	/// </summary>
	private double lastSendUpdate = Welremex.Time.SecondsSinceStartDoubleThisFrame;

	private Vector3 lastFootStepWalking;
}
