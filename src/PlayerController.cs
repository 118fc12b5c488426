using Shared;
using UnityEngine;

/// <summary>
/// Turns the player's input into the body's movement and the tools' clicks each frame, and keeps
/// the camera offset.
/// </summary>
public static class PlayerController
{
	/// <summary>
	/// Set by the server; while it is false the player cannot fly.
	/// </summary>
	public static bool AllowsFlight;

	/// <summary>
	/// The camera's offset from the body's position.
	/// </summary>
	public static Vector3 CameraOffset;

	/// <summary>
	/// Height the camera lags below the body after a step up; it returns to zero over a few
	/// frames, so stepping up looks smooth.
	/// </summary>
	public static float StepOffset { get; set; }

	/// <summary>
	/// The body's real position after the last move.
	/// </summary>
	public static Vector3 LastRealPosition;

	private static bool isFlying;
	private static bool hasTorchLit;

	static PlayerController()
	{
		InputManager.RegisterKeyDown(EInputKey.ToggleFlight, () => isFlying = !isFlying);
		InputManager.RegisterKeyDown(EInputKey.ToggleLight, () => hasTorchLit = !hasTorchLit);
	}

	/// <summary>
	/// Moves the body from the held keys, while it and a world exist. In menus only the flight and
	/// light states are kept; the movement keys count as released.
	/// </summary>
	public static void UpdateStatic()
	{
		PlayerBody body = PlayerBody.Instance;
		if (body == null || GameManager.WorldContext.World == null)
		{
			return;
		}
		if (!AllowsFlight)
		{
			isFlying = false;
		}
		PlayerBody.BodyInputs inputs = new PlayerBody.BodyInputs()
		{
			IsFlying = isFlying,
			HasTorchLit = hasTorchLit,
			Forward = body.CameraObject.forward,
			Right = body.CameraObject.right
		};
		if (!InputManager.IsInMenu)
		{
			inputs.ToJump = InputManager.GetKeyState(EInputKey.Jump);
			inputs.ToMoveForward = InputManager.GetKeyState(EInputKey.MoveForward);
			inputs.ToMoveLeft = InputManager.GetKeyState(EInputKey.MoveLeft);
			inputs.ToMoveBack = InputManager.GetKeyState(EInputKey.MoveBack);
			inputs.ToMoveRight = InputManager.GetKeyState(EInputKey.MoveRight);
			inputs.ToMoveUp = InputManager.GetKeyState(EInputKey.FlyUp);
			inputs.ToMoveDown = InputManager.GetKeyState(EInputKey.FlyDown);
		}
		body.Move(inputs);
		LastRealPosition = PlayerBody.PositionReal;
		// Clicks go along the look direction the move has just taken: a held primary button to
		// the hit handlers every frame, the secondary to the build handlers once per press.
		if (!InputManager.IsInMenu)
		{
			if (InputManager.GetKeyState(EInputKey.PrimaryAction))
			{
				ToolActionManager.ProcessBlockHit(GetClick(PlayerClickedData.EClickType.Left));
			}
			if (Input.GetKeyDown(SavedVariables.Get.GetKey(EInputKey.SecondaryAction)))
			{
				ToolActionManager.ProcessBlockBuild(GetClick(PlayerClickedData.EClickType.Right));
			}
		}
	}

	/// <summary>
	/// A click from the camera, with the block or NPC it hits within the build distance.
	/// </summary>
	private static PlayerClickedData GetClick(PlayerClickedData.EClickType clickType)
	{
		PlayerClickedData data = new PlayerClickedData(clickType, PlayerBody.PositionRealCamera, PlayerBody.Forward, Inventory.GetSelectedType(), false);
		if (PlayerBody.TryRaycast(VoxelPhysics.RayCastType.Bidirectional, out VoxelPhysics.RayHit hit))
		{
			if (hit.HitType == PlayerClickedData.EHitType.NPC)
			{
				data.SetNPCHit(hit.NPCID, hit.GetDistance());
			}
			else
			{
				data.SetVoxelHit(hit.Voxel, hit.GetDistance());
			}
		}
		return data;
	}

	/// <summary>
	/// Eases StepOffset back to zero (a quarter remains after 0.1 s) and places the camera.
	/// </summary>
	public static void UpdateCameraOffset()
	{
		StepOffset *= Mathf.Pow(0.25f, 10f * Time.deltaTime);
		CameraOffset = new Vector3(0f, StepOffset, 0f);
		PlayerBody body = PlayerBody.Instance;
		if (body != null)
		{
			body.CameraObject.localPosition = CameraOffset;
		}
	}
}
