/*
 * Routes a player's clicks to per-item handlers and holds the built-in handlers for weapons, block
 * breaking, placement and block interfaces. Handlers are filed in one of three buckets for each
 * click kind: keyed by the type that was hit, keyed by the type held, or run on any click.
 * ProcessBlockHit and ProcessBlockBuild walk those buckets in that order and, within a bucket, in
 * registration order. Later handlers can therefore read and overwrite what earlier ones wrote to
 * the shared PlayerClickedData, mainly ConsumedType and TypeToBuild. InitializeTools registers the
 * built-in set, and ParseCraftingInterfaceMapping adds server-supplied interface blocks.
 */
using System;
using System.Collections.Generic;
using ColonySurvival.Client;
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using ColonySurvival.Client.UI.Ingame;
using Welremex;
using Welremex.Tools;
using Shared;
using Shared.Networking;
using UnityEngine;

public static class ToolActionManager
{
	/// <summary>
	/// Empties every handler registry and the crafting-limits map, so tools must be registered
	/// again before clicks do anything. LastHitFrame and the cooldown and breaking state in
	/// Implementations.OnHit are left as they are.
	/// </summary>
	public static void Clear()
	{
		ToolActionManager.onHitToolsHit.Clear();
		ToolActionManager.onHitToolsSelected.Clear();
		ToolActionManager.onHitToolsAny.Clear();
		ToolActionManager.onBuildToolsHit.Clear();
		ToolActionManager.onBuildToolsSelected.Clear();
		ToolActionManager.onBuildsToolsAny.Clear();
		ToolActionManager.CraftingLimitsLookup.Clear();
	}

	/// <summary>
	/// Files a hit handler by trigger kind. Anything goes into the shared list and ignores type.
	/// HitType is keyed by the type that was hit, and every other trigger value is keyed by the
	/// selected type. Registering the same pair twice appends a second entry, which then runs
	/// twice.
	/// </summary>
	public static void AddToolOnHit(ushort type, ToolAction.TriggerType triggerType, Action<PlayerClickedData> onTrigger)
	{
		ToolAction item = new ToolAction
		{
			triggerType = triggerType,
			onTrigger = onTrigger
		};
		List<ToolAction> list;
		if (item.triggerType == ToolAction.TriggerType.Anything)
		{
			list = ToolActionManager.onHitToolsAny;
		}
		else if (item.triggerType == ToolAction.TriggerType.HitType)
		{
			if (!ToolActionManager.onHitToolsHit.TryGetValue(type, out list))
			{
				// Most types get a single handler, so each new list starts with room for one.
				list = new List<ToolAction>(1);
				ToolActionManager.onHitToolsHit.Add(type, list);
			}
		}
		else if (!ToolActionManager.onHitToolsSelected.TryGetValue(type, out list))
		{
			list = new List<ToolAction>(1);
			ToolActionManager.onHitToolsSelected.Add(type, list);
		}
		list.Add(item);
	}

	/// <summary>
	/// Same filing rules as AddToolOnHit, but into the build registries used by ProcessBlockBuild.
	/// </summary>
	public static void AddToolOnBuild(ushort type, ToolAction.TriggerType triggerType, Action<PlayerClickedData> onTrigger)
	{
		ToolAction item = new ToolAction
		{
			triggerType = triggerType,
			onTrigger = onTrigger
		};
		List<ToolAction> list;
		if (item.triggerType == ToolAction.TriggerType.Anything)
		{
			list = ToolActionManager.onBuildsToolsAny;
		}
		else if (item.triggerType == ToolAction.TriggerType.HitType)
		{
			if (!ToolActionManager.onBuildToolsHit.TryGetValue(type, out list))
			{
				list = new List<ToolAction>(1);
				ToolActionManager.onBuildToolsHit.Add(type, list);
			}
		}
		else if (!ToolActionManager.onBuildToolsSelected.TryGetValue(type, out list))
		{
			list = new List<ToolAction>(1);
			ToolActionManager.onBuildToolsSelected.Add(type, list);
		}
		list.Add(item);
	}

	/// <summary>
	/// Runs the handlers in a fixed order: hit-type list, then selected-type list, then the any
	/// list. Each handler sees the ConsumedType and TypeToBuild left by the ones before it.
	/// </summary>
	public static void ProcessBlockHit(PlayerClickedData data)
	{
		// A press counts as held when this method also ran on the immediately preceding frame. For
		// example, LastHitFrame 500 and frame 501 gives true, while frame 503 gives false. The
		// SendToServer handlers use this so a held button is sent only once.
		data.IsHoldingButton = (ToolActionManager.LastHitFrame + 1 == UnityEngine.Time.frameCount);
		ToolActionManager.LastHitFrame = UnityEngine.Time.frameCount;
		List<ToolAction> list;
		// Hit-type handlers are looked up only for block hits, so those handlers can call
		// GetVoxelHit without checking HitType again.
		if (data.HitType == PlayerClickedData.EHitType.Block && ToolActionManager.onHitToolsHit.TryGetValue(data.GetVoxelHit().TypeHit, out list))
		{
			for (int i = 0; i < list.Count; i++)
			{
				list[i].Process(data);
			}
		}
		if (ToolActionManager.onHitToolsSelected.TryGetValue(data.TypeSelected, out list))
		{
			for (int j = 0; j < list.Count; j++)
			{
				list[j].Process(data);
			}
		}
		for (int k = 0; k < ToolActionManager.onHitToolsAny.Count; k++)
		{
			ToolActionManager.onHitToolsAny[k].Process(data);
		}
	}

	/// <summary>
	/// Same three-stage dispatch as ProcessBlockHit, but for the build registries. It does not
	/// update IsHoldingButton, so the value checked by OnBuild.SendToServer is whatever data
	/// already carries.
	/// </summary>
	public static void ProcessBlockBuild(PlayerClickedData data)
	{
		List<ToolAction> list;
		if (data.HitType == PlayerClickedData.EHitType.Block && ToolActionManager.onBuildToolsHit.TryGetValue(data.GetVoxelHit().TypeHit, out list))
		{
			for (int i = 0; i < list.Count; i++)
			{
				list[i].Process(data);
			}
		}
		if (ToolActionManager.onBuildToolsSelected.TryGetValue(data.TypeSelected, out list))
		{
			for (int j = 0; j < list.Count; j++)
			{
				list[j].Process(data);
			}
		}
		for (int k = 0; k < ToolActionManager.onBuildsToolsAny.Count; k++)
		{
			ToolActionManager.onBuildsToolsAny[k].Process(data);
		}
	}

	/// <summary>
	/// Reads a variable-length count followed by that many string pairs. Arguments are evaluated
	/// left to right, so in each pair the first string is the block type name and the second is the
	/// limits type name.
	/// </summary>
	public static void ParseCraftingInterfaceMapping(ByteReader reader)
	{
		int mappingCount = (int)reader.ReadVariableUInt();
		for (int i = 0; i < mappingCount; i++)
		{
			ToolActionManager.RegisterCraftingLimitsInterface(reader.ReadString(), reader.ReadString());
		}
	}

	/// <summary>
	/// The name mapping is stored before the type lookup, so it is kept even when the block is
	/// unknown and no handler gets attached. Registering the same block again overwrites the
	/// mapping but appends another handler.
	/// </summary>
	public static void RegisterCraftingLimitsInterface(string blockType, string limitsType)
	{
		ToolActionManager.CraftingLimitsLookup[blockType] = limitsType;
		ushort type;
		if (!ItemTypes.IndexLookup.TryGetIndex(blockType, out type))
		{
			global::Welremex.Log.WriteError("Tried to register limits mapping to " + blockType + " but the type was not found");
			return;
		}
		// Attached as a hit-type build handler, so OnLimitsInterface only runs for block hits on
		// this exact type. That is why it can index CraftingLimitsLookup by the hit block's name.
		ToolActionManager.AddToolOnBuild(type, ToolAction.TriggerType.HitType, new Action<PlayerClickedData>(ToolActionManager.Implementations.OnBuild.OnLimitsInterface));
	}

	/// <summary>
	/// Registration order sets run order inside each any list. On hit, OnDestroyItem runs before
	/// SendToServer. On build, eating comes first, then rotation, then the base checks, then
	/// OnMakeBlock, and SendToServer runs last.
	/// </summary>
	public static void InitializeTools()
	{
		ToolActionManager.AddToolOnHit(BlockTypes.BuiltinBlocks.Indices.bow, ToolAction.TriggerType.SelectedType, new Action<PlayerClickedData>(ToolActionManager.Implementations.OnHit.OnUseBow));
		ToolActionManager.AddToolOnHit(BlockTypes.BuiltinBlocks.Indices.sling, ToolAction.TriggerType.SelectedType, new Action<PlayerClickedData>(ToolActionManager.Implementations.OnHit.OnUseSlinger));
		ToolActionManager.AddToolOnHit(BlockTypes.BuiltinBlocks.Indices.crossbow, ToolAction.TriggerType.SelectedType, new Action<PlayerClickedData>(ToolActionManager.Implementations.OnHit.OnUseCrossBow));
		ToolActionManager.AddToolOnHit(BlockTypes.BuiltinBlocks.Indices.matchlockgun, ToolAction.TriggerType.SelectedType, new Action<PlayerClickedData>(ToolActionManager.Implementations.OnHit.OnUseMatchlock));
		ToolActionManager.AddToolOnHit(BlockTypes.BuiltinBlocks.Indices.commandtool, ToolAction.TriggerType.SelectedType, new Action<PlayerClickedData>(ToolActionManager.Implementations.OnHit.OnToolJobs));
		// The type argument is ignored for Anything triggers, so 0 here just fills the parameter.
		ToolActionManager.AddToolOnHit(0, ToolAction.TriggerType.Anything, new Action<PlayerClickedData>(ToolActionManager.Implementations.OnHit.OnDestroyItem));
		ToolActionManager.AddToolOnHit(0, ToolAction.TriggerType.Anything, new Action<PlayerClickedData>(ToolActionManager.Implementations.OnHit.SendToServer));
		ToolActionManager.AddToolOnHit(BlockTypes.BuiltinBlocks.Indices.banner, ToolAction.TriggerType.HitType, new Action<PlayerClickedData>(ToolActionManager.Implementations.OnHit.OnBanner));
		ToolActionManager.AddToolOnBuild(BlockTypes.BuiltinBlocks.Indices.banner, ToolAction.TriggerType.HitType, new Action<PlayerClickedData>(ToolActionManager.Implementations.OnBuild.OnBanner));
		ToolActionManager.AddToolOnBuild(BlockTypes.BuiltinBlocks.Indices.sciencelab, ToolAction.TriggerType.HitType, new Action<PlayerClickedData>(ToolActionManager.Implementations.OnBuild.OnScienceInterface));
		ToolActionManager.AddToolOnBuild(BlockTypes.BuiltinBlocks.Indices.trader, ToolAction.TriggerType.HitType, new Action<PlayerClickedData>(ToolActionManager.Implementations.OnBuild.OnTradingInterface));
		ToolActionManager.AddToolOnBuild(BlockTypes.BuiltinBlocks.Indices.npcshop, ToolAction.TriggerType.HitType, new Action<PlayerClickedData>(ToolActionManager.Implementations.OnBuild.OnHappinessInterface));
		ToolActionManager.AddToolOnBuild(BlockTypes.BuiltinBlocks.Indices.bannertool, ToolAction.TriggerType.SelectedType, new Action<PlayerClickedData>(ToolActionManager.Implementations.OnBuild.OnBanner));
		// The torch variant chosen here comes from the selected-type list, which runs before the
		// any list. OnRotateSelected therefore sees the chosen variant and may rotate it further.
		ToolActionManager.AddToolOnBuild(BlockTypes.BuiltinBlocks.Indices.torch, ToolAction.TriggerType.SelectedType, new Action<PlayerClickedData>(ToolActionManager.Implementations.OnBuild.OnRotateTorch));
		ToolActionManager.AddToolOnBuild(BlockTypes.BuiltinBlocks.Indices.commandtool, ToolAction.TriggerType.SelectedType, new Action<PlayerClickedData>(ToolActionManager.Implementations.OnBuild.OnToolJobs));
		ToolActionManager.AddToolOnBuild(0, ToolAction.TriggerType.Anything, new Action<PlayerClickedData>(ToolActionManager.Implementations.OnBuild.OnTryEat));
		// Rotation runs before OnMakeBlock, so the bed orientation checks there see the rotated
		// bed variant.
		ToolActionManager.AddToolOnBuild(0, ToolAction.TriggerType.Anything, new Action<PlayerClickedData>(ToolActionManager.Implementations.OnBuild.OnRotateSelected));
		ToolActionManager.AddToolOnBuild(0, ToolAction.TriggerType.Anything, new Action<PlayerClickedData>(ToolActionManager.Implementations.OnBuild.OnCheckFertileBase));
		ToolActionManager.AddToolOnBuild(0, ToolAction.TriggerType.Anything, new Action<PlayerClickedData>(ToolActionManager.Implementations.OnBuild.OnCheckSolidBase));
		ToolActionManager.AddToolOnBuild(0, ToolAction.TriggerType.Anything, new Action<PlayerClickedData>(ToolActionManager.Implementations.OnBuild.OnMakeBlock));
		ToolActionManager.AddToolOnBuild(0, ToolAction.TriggerType.Anything, new Action<PlayerClickedData>(ToolActionManager.Implementations.OnBuild.SendToServer));
	}

	/// <summary>
	/// Type that was hit → hit handlers. Consulted only for block hits.
	/// </summary>
	private static Dictionary<ushort, List<ToolAction>> onHitToolsHit = new Dictionary<ushort, List<ToolAction>>();

	/// <summary>
	/// Type the player holds → hit handlers.
	/// </summary>
	private static Dictionary<ushort, List<ToolAction>> onHitToolsSelected = new Dictionary<ushort, List<ToolAction>>();

	/// <summary>
	/// Hit handlers that run on every hit, after both keyed lists.
	/// </summary>
	private static List<ToolAction> onHitToolsAny = new List<ToolAction>();

	private static Dictionary<ushort, List<ToolAction>> onBuildToolsHit = new Dictionary<ushort, List<ToolAction>>();

	private static Dictionary<ushort, List<ToolAction>> onBuildToolsSelected = new Dictionary<ushort, List<ToolAction>>();

	private static List<ToolAction> onBuildsToolsAny = new List<ToolAction>();

	/// <summary>
	/// Block type name → crafting-limits type name, filled by RegisterCraftingLimitsInterface and
	/// read by OnLimitsInterface.
	/// </summary>
	public static Dictionary<string, string> CraftingLimitsLookup = new Dictionary<string, string>();

	/// <summary>
	/// Frame count of the last ProcessBlockHit call, used to tell a held button from a new press.
	/// </summary>
	private static int LastHitFrame = 0;

	public static class Implementations
	{
		public static class OnHit
		{
			/// <summary>
			/// The four weapon handlers share one pattern: claim the click, enforce a cooldown,
			/// consume ammo, then spawn a projectile. The click is marked UsedAsTool before the
			/// cooldown test, so it is claimed even when no shot is fired.
			/// </summary>
			public static void OnUseSlinger(PlayerClickedData data)
			{
				if (data.IsConsumed)
				{
					return;
				}
				data.ConsumedType = PlayerClickedData.EConsumedType.UsedAsTool;
				if (Welremex.Time.SecondsSinceStartDoubleThisFrame - ToolActionManager.Implementations.OnHit.LastSlingerShot < ToolActionManager.Implementations.OnHit.SlingerShotCooldown)
				{
					return;
				}
				// The cooldown timestamp is recorded before the ammo check. A click with no ammo
				// still restarts the cooldown, so the warning shows at most once per
				// SlingerShotCooldown.
				ToolActionManager.Implementations.OnHit.LastSlingerShot = Welremex.Time.SecondsSinceStartDoubleThisFrame;
				if (!Inventory.TryConsume(BlockTypes.BuiltinBlocks.Indices.slingbullet, 1, true))
				{
					ChatBox.AddText("<color=red>Can't use sling, no sling bullets in inventory!</color>");
					return;
				}
				Vector3 direction = PlayerBody.Forward;
				// The projectile starts 0.3 units along the view direction and 0.2 units below the
				// camera. Its velocity is that direction scaled by the weapon's force.
				Vector3 origin = PlayerBody.PositionFakeCamera + direction * 0.3f + new Vector3(0f, -0.2f, 0f);
				AudioManager.Play(FloatingOrigin.FakeToReal(origin), "sling", 1f);
				Projectile.New(ProjectileType.Sling, origin, direction * ToolActionManager.Implementations.OnHit.SlingerForce);
			}

			public static void OnUseBow(PlayerClickedData data)
			{
				if (data.IsConsumed)
				{
					return;
				}
				data.ConsumedType = PlayerClickedData.EConsumedType.UsedAsTool;
				if (Welremex.Time.SecondsSinceStartDoubleThisFrame - ToolActionManager.Implementations.OnHit.LastBowShot < ToolActionManager.Implementations.OnHit.BowShotCooldown)
				{
					return;
				}
				ToolActionManager.Implementations.OnHit.LastBowShot = Welremex.Time.SecondsSinceStartDoubleThisFrame;
				if (!Inventory.TryConsume(BlockTypes.BuiltinBlocks.Indices.bronzearrow, 1, true))
				{
					ChatBox.AddText("<color=red>Can't use bow, no arrows in inventory!</color>");
					return;
				}
				Vector3 direction = PlayerBody.Forward;
				Vector3 origin = PlayerBody.PositionFakeCamera + direction * 0.3f + new Vector3(0f, -0.2f, 0f);
				AudioManager.Play(FloatingOrigin.FakeToReal(origin), "bowShoot", 1f);
				Projectile.New(ProjectileType.Arrow, origin, direction * ToolActionManager.Implementations.OnHit.BowForce);
			}

			public static void OnUseCrossBow(PlayerClickedData data)
			{
				if (data.IsConsumed)
				{
					return;
				}
				data.ConsumedType = PlayerClickedData.EConsumedType.UsedAsTool;
				if (Welremex.Time.SecondsSinceStartDoubleThisFrame - ToolActionManager.Implementations.OnHit.LastCrossbowShot < ToolActionManager.Implementations.OnHit.CrossbowShotCooldown)
				{
					return;
				}
				ToolActionManager.Implementations.OnHit.LastCrossbowShot = Welremex.Time.SecondsSinceStartDoubleThisFrame;
				if (!Inventory.TryConsume(BlockTypes.BuiltinBlocks.Indices.crossbowbolt, 1, true))
				{
					ChatBox.AddText("<color=red>Can't use crossbow, no bolts in inventory!</color>");
					return;
				}
				Vector3 direction = PlayerBody.Forward;
				Vector3 origin = PlayerBody.PositionFakeCamera + direction * 0.3f + new Vector3(0f, -0.2f, 0f);
				AudioManager.Play(FloatingOrigin.FakeToReal(origin), "bowShoot", 1f);
				Projectile.New(ProjectileType.Crossbow, origin, direction * ToolActionManager.Implementations.OnHit.CrossbowForce);
			}

			public static void OnUseMatchlock(PlayerClickedData data)
			{
				if (data.IsConsumed)
				{
					return;
				}
				data.ConsumedType = PlayerClickedData.EConsumedType.UsedAsTool;
				if (Welremex.Time.SecondsSinceStartDoubleThisFrame - ToolActionManager.Implementations.OnHit.LastMatchlockShot < ToolActionManager.Implementations.OnHit.MatchlockShotCooldown)
				{
					return;
				}
				ToolActionManager.Implementations.OnHit.LastMatchlockShot = Welremex.Time.SecondsSinceStartDoubleThisFrame;
				// The two-item ammo list is built on first use and reused afterwards. Both items
				// are consumed in one TryConsume call.
				if (ToolActionManager.Implementations.OnHit.MatchlockAmmo == null)
				{
					ToolActionManager.Implementations.OnHit.MatchlockAmmo = new List<InventoryItem>
					{
						new InventoryItem(BlockTypes.BuiltinBlocks.Indices.gunpowderpouch, 1),
						new InventoryItem(BlockTypes.BuiltinBlocks.Indices.leadbullet, 1)
					};
				}
				if (!Inventory.TryConsume(ToolActionManager.Implementations.OnHit.MatchlockAmmo, true))
				{
					ChatBox.AddText("<color=red>Can't use matchlock gun, missing gunpowder pouches or lead bullets in inventory!</color>");
					return;
				}
				Vector3 direction = PlayerBody.Forward;
				Vector3 origin = PlayerBody.PositionFakeCamera + direction * 0.3f + new Vector3(0f, -0.2f, 0f);
				AudioManager.Play(FloatingOrigin.FakeToReal(origin), "matchlock", 1f);
				Projectile.New(ProjectileType.Matchlock, origin, direction * ToolActionManager.Implementations.OnHit.MatchlockForce);
			}

			/// <summary>
			/// Fraction of the current block's break time that has elapsed. It is zero once
			/// breaking was not updated on this or the previous frame. For example, start 1000 ms,
			/// end 1500 ms and now 1250 ms gives 0.5. The value can exceed 1 between the end time
			/// passing and the block being removed.
			/// </summary>
			public static float DestructionProgress
			{
				get
				{
					if (UnityEngine.Time.frameCount <= ToolActionManager.Implementations.OnHit.lastVoxelHitFrame + 1)
					{
						return (float)(Welremex.Time.MillisecondsSinceStartThisFrame - ToolActionManager.Implementations.OnHit.lastVoxelHitStartTime) / (float)(ToolActionManager.Implementations.OnHit.lastVoxelHitEndTime - ToolActionManager.Implementations.OnHit.lastVoxelHitStartTime);
					}
					return 0f;
				}
			}

			/// <summary>
			/// Breaking a block needs the button held over consecutive frames. Each call either
			/// continues a streak started on the previous frame or starts a new one. The block is
			/// destroyed only once the current time passes lastVoxelHitEndTime while the same block
			/// has been held.
			/// </summary>
			public static void OnDestroyItem(PlayerClickedData data)
			{
				if (data.IsConsumed)
				{
					return;
				}
				// This runs for every unconsumed hit, including non-block hits, before the
				// hit-type checks.
				ManagementObject.TriggerVoxelSelection();
				if (data.HitType != PlayerClickedData.EHitType.Block)
				{
					return;
				}
				PlayerClickedData.VoxelHit voxelHit = data.GetVoxelHit();
				if (voxelHit.BlockHit.y < 0)
				{
					return;
				}
				ItemTypes.ItemType type = ItemTypes.GetType(voxelHit.TypeHit);
				WorldRenderer.ForceShowMeshedBlocks(type.ItemIndex, TimeSpan.FromSeconds(2.0));
				// Continuing a streak. Advancing lastVoxelHitFrame by one keeps it equal to the
				// current frame for the next call and for DestructionProgress.
				if (UnityEngine.Time.frameCount == ToolActionManager.Implementations.OnHit.lastVoxelHitFrame + 1)
				{
					ToolActionManager.Implementations.OnHit.lastVoxelHitFrame++;
					if (ToolActionManager.Implementations.OnHit.lastVoxelHitPosition == voxelHit.BlockHit)
					{
						if (Welremex.Time.MillisecondsSinceStartThisFrame > ToolActionManager.Implementations.OnHit.lastVoxelHitEndTime)
						{
							// The position is reset before destroying. The next consecutive frame
							// then takes the new-block branch and starts timing afresh, even if
							// the vehicle check below refuses the edit.
							ToolActionManager.Implementations.OnHit.lastVoxelHitPosition = Welremex.Vector3Int.invalidPos;
							if (Client.ControlledMeshes.ControlledMeshes.DoesVehicleAllowBlockEditing())
							{
								// A true result marks the click ChangedBlock; otherwise it is
								// marked TriggeredUI.
								if (ItemTypesClient.OnDestroy(data))
								{
									data.ConsumedType = PlayerClickedData.EConsumedType.ChangedBlock;
									return;
								}
								data.ConsumedType = PlayerClickedData.EConsumedType.TriggeredUI;
								return;
							}
						}
					}
					else
					{
						ToolActionManager.Implementations.OnHit.lastVoxelHitPosition = voxelHit.BlockHit;
						// Switching blocks mid-streak keeps the old start time when less than 200
						// ms have passed since it. Otherwise timing restarts now. For example,
						// with start 1000, a switch at 1150 keeps 1000, while a switch at 1300
						// sets 1300. The end time is always recomputed from the new block's
						// DestructionTime.
						if (Welremex.Time.MillisecondsSinceStartThisFrame - ToolActionManager.Implementations.OnHit.lastVoxelHitStartTime > 200L)
						{
							ToolActionManager.Implementations.OnHit.lastVoxelHitStartTime = Welremex.Time.MillisecondsSinceStartThisFrame;
						}
						ToolActionManager.Implementations.OnHit.lastVoxelHitEndTime = ToolActionManager.Implementations.OnHit.lastVoxelHitStartTime + (long)type.DestructionTime;
					}
					return;
				}
				// No streak from the previous frame, so this is a fresh press on this block and
				// all timing restarts.
				ToolActionManager.Implementations.OnHit.lastVoxelHitPosition = voxelHit.BlockHit;
				ToolActionManager.Implementations.OnHit.lastVoxelHitFrame = UnityEngine.Time.frameCount;
				ToolActionManager.Implementations.OnHit.lastVoxelHitStartTime = Welremex.Time.MillisecondsSinceStartThisFrame;
				ToolActionManager.Implementations.OnHit.lastVoxelHitEndTime = ToolActionManager.Implementations.OnHit.lastVoxelHitStartTime + (long)type.DestructionTime;
			}

			public static void OnToolJobs(PlayerClickedData data)
			{
				if (data.IsConsumed)
				{
					return;
				}
				// NPC clicks are throttled to one per 0.25 s. The first click is marked Reserved
				// and records the time. Repeats inside the window are only marked UsedAsTool, and
				// because they leave LastClear unchanged the window does not extend.
				if (data.HitType == PlayerClickedData.EHitType.NPC)
				{
					if (Welremex.Time.SecondsSinceStartDoubleThisFrame - ToolJobs.LastClear < 0.25)
					{
						data.ConsumedType = PlayerClickedData.EConsumedType.UsedAsTool;
						return;
					}
					data.ConsumedType = PlayerClickedData.EConsumedType.Reserved;
					ToolJobs.LastClear = Welremex.Time.SecondsSinceStartDoubleThisFrame;
					return;
				}
				else
				{
					ToolJobs.OnLeftClick(data);
				}
			}

			/// <summary>
			/// Calls GetVoxelHit without checking HitType, so it relies on being invoked only for
			/// block hits. It stores the hit block and its type, changes the inventory selection,
			/// and opens the removal popup.
			/// </summary>
			public static void OnSpecialBlockRemoval(PlayerClickedData data)
			{
				if (data.IsConsumed)
				{
					return;
				}
				PlayerClickedData.VoxelHit voxelHit = data.GetVoxelHit();
				data.ConsumedType = PlayerClickedData.EConsumedType.TriggeredUI;
				ColonySurvival.Client.UI.Ingame.SpecialBlockRemoval.SetBlock(voxelHit.BlockHit, voxelHit.TypeHit);
				Inventory.Select(-2);
				ManagementObject.ActivatePopup("SpecialBlockRemoval");
			}

			/// <summary>
			/// Has no IsConsumed check, so it forwards every press whatever earlier handlers
			/// decided. Held frames are skipped.
			/// </summary>
			public static void SendToServer(PlayerClickedData data)
			{
				if (data.IsHoldingButton)
				{
					return;
				}
				using (ByteBuilder byteBuilder = ByteBuilder.Get())
				{
					byteBuilder.Write(ServerMessageType.TriggerLongPressClick);
					data.WriteTo(byteBuilder);
					ClientWrapper.Send(byteBuilder, NetworkMessageReliability.ReliableWithBuffering);
				}
			}

			/// <summary>
			/// Claims banner hits as Reserved without checking IsConsumed, overwriting any earlier
			/// value.
			/// </summary>
			public static void OnBanner(PlayerClickedData data)
			{
				data.ConsumedType = PlayerClickedData.EConsumedType.Reserved;
			}

			/// <summary>
			/// Cooldowns are in seconds and are compared against SecondsSinceStartDoubleThisFrame.
			/// </summary>
			public static double SlingerShotCooldown = 1.0;

			public static double BowShotCooldown = 1.5;

			public static double CrossbowShotCooldown = 2.5;

			public static double MatchlockShotCooldown = 3.0;

			/// <summary>
			/// Speeds applied to the launch direction when a projectile is spawned.
			/// </summary>
			public static float SlingerForce = 20f;

			public static float BowForce = 40f;

			public static float CrossbowForce = 50f;

			public static float MatchlockForce = 90f;

			/// <summary>
			/// Time of the last accepted shot for each weapon, in the same seconds clock as the
			/// cooldowns.
			/// </summary>
			private static double LastBowShot;

			private static double LastSlingerShot;

			private static double LastCrossbowShot;

			private static double LastMatchlockShot;

			private static List<InventoryItem> MatchlockAmmo;

			/// <summary>
			/// Block currently being broken. It is set to invalidPos after a break attempt so the
			/// next frame starts fresh timing.
			/// </summary>
			private static Welremex.Vector3Int lastVoxelHitPosition;

			/// <summary>
			/// Start and end of the current break, in milliseconds. The end is the start plus the
			/// block type's DestructionTime.
			/// </summary>
			private static long lastVoxelHitStartTime;

			private static long lastVoxelHitEndTime;

			/// <summary>
			/// Frame of the last breaking update. Both OnDestroyItem and DestructionProgress
			/// compare it with the current frame to detect a continuous hold.
			/// </summary>
			private static int lastVoxelHitFrame;
		}

		public static class OnBuild
		{
			/// <summary>
			/// Same message as OnHit.SendToServer. It runs last in the build any list and ignores
			/// IsConsumed.
			/// </summary>
			public static void SendToServer(PlayerClickedData data)
			{
				if (data.IsHoldingButton)
				{
					return;
				}
				using (ByteBuilder byteBuilder = ByteBuilder.Get())
				{
					byteBuilder.Write(ServerMessageType.TriggerLongPressClick);
					data.WriteTo(byteBuilder);
					ClientWrapper.Send(byteBuilder, NetworkMessageReliability.ReliableWithBuffering);
				}
			}

			/// <summary>
			/// Eating takes priority over placing because this handler runs first in the build any
			/// list. Healing is capped at the missing health. For example, Health 80, HealthMax 100
			/// and FoodValue 3 heals min(20, 30) = 20. One item is taken from the selected slot,
			/// and healing is applied as negative damage.
			/// </summary>
			public static void OnTryEat(PlayerClickedData data)
			{
				if (data.IsConsumed || data.OnBuildCooldown)
				{
					return;
				}
				ushort typeSelected = data.TypeSelected;
				if (Inventory.GetSelectedAmount() <= 0)
				{
					return;
				}
				float foodValue = ItemTypes.GetType(typeSelected).FoodValue;
				if (foodValue <= 0f)
				{
					return;
				}
				if (PlayerBody.Health >= PlayerBody.HealthMax)
				{
					return;
				}
				float healAmount = Welremex.Math.Min(PlayerBody.HealthMax - PlayerBody.Health, foodValue * 10f);
				Inventory.TryConsumeIndex(Inventory.GetSelectionIndex(), typeSelected, 1, true);
				PlayerBody.TakeDamage(-healAmount);
				data.ConsumedType = PlayerClickedData.EConsumedType.UsedAsTool;
			}

			/// <summary>
			/// Picks a torch variant from the side of the hit block that the build cell lies on.
			/// For example, hit (5,3,5) and build (6,3,5) gives torchxn. The checks run x, then z,
			/// then above. A build cell below a solid block is marked InvalidBuild. A hit block
			/// that is not solid, or whose solidity cannot be read, gives the upright torch.
			/// </summary>
			public static void OnRotateTorch(PlayerClickedData data)
			{
				if (data.IsConsumed)
				{
					return;
				}
				if (data.HitType != PlayerClickedData.EHitType.Block)
				{
					return;
				}
				PlayerClickedData.VoxelHit voxelHit = data.GetVoxelHit();
				Welremex.Vector3Int blockHit = voxelHit.BlockHit;
				Welremex.Vector3Int positionBuild = voxelHit.PositionBuild;
				bool isSolid;
				if (GameManager.WorldContext.World.TryIsSolid(blockHit, out isSolid) && isSolid)
				{
					if (positionBuild.x > blockHit.x)
					{
						data.TypeToBuild = BlockTypes.BuiltinBlocks.Indices.torchxn;
						return;
					}
					if (positionBuild.x < blockHit.x)
					{
						data.TypeToBuild = BlockTypes.BuiltinBlocks.Indices.torchxp;
						return;
					}
					if (positionBuild.z > blockHit.z)
					{
						data.TypeToBuild = BlockTypes.BuiltinBlocks.Indices.torchzn;
						return;
					}
					if (positionBuild.z < blockHit.z)
					{
						data.TypeToBuild = BlockTypes.BuiltinBlocks.Indices.torchzp;
						return;
					}
					if (positionBuild.y > blockHit.y)
					{
						data.TypeToBuild = BlockTypes.BuiltinBlocks.Indices.torchyp;
						return;
					}
					data.ConsumedType = PlayerClickedData.EConsumedType.InvalidBuild;
					return;
				}
				else
				{
					data.TypeToBuild = BlockTypes.BuiltinBlocks.Indices.torchyp;
				}
			}

			public static void OnRotateSelected(PlayerClickedData data)
			{
				if (data.IsConsumed)
				{
					return;
				}
				// Rotatable is indexed by type, so TypeToBuild must be a valid index into it.
				if (ItemTypesClient.Rotatable[(int)data.TypeToBuild])
				{
					data.TypeToBuild = Rotating.GetRotatedType(data.TypeToBuild);
				}
			}

			/// <summary>
			/// Places the block only after every earlier handler has left the click unconsumed. It
			/// also requires that the build cell is readable and holds air (0) or water, that no
			/// body overlaps it, that the player holds at least one item, that the cell's y is not
			/// negative, that the type is placeable and that the vehicle allows editing.
			/// </summary>
			public static void OnMakeBlock(PlayerClickedData data)
			{
				if (data.IsConsumed || data.HitType != PlayerClickedData.EHitType.Block || data.OnBuildCooldown)
				{
					return;
				}
				// A bed covers a second cell in the direction of its rotated variant.
				// OnCheckBedOffset validates that cell and may mark the click InvalidBuild, which
				// is then tested right after. Bed variants other than these four are not checked.
				if (data.TypeSelected == BlockTypes.BuiltinBlocks.Indices.bed)
				{
					if (data.TypeToBuild == BlockTypes.BuiltinBlocks.Indices.bedxp)
					{
						ToolActionManager.Implementations.OnBuild.OnCheckBedOffset(data, new Welremex.Vector3Int(1, 0, 0));
					}
					else if (data.TypeToBuild == BlockTypes.BuiltinBlocks.Indices.bedxn)
					{
						ToolActionManager.Implementations.OnBuild.OnCheckBedOffset(data, new Welremex.Vector3Int(-1, 0, 0));
					}
					else if (data.TypeToBuild == BlockTypes.BuiltinBlocks.Indices.bedzp)
					{
						ToolActionManager.Implementations.OnBuild.OnCheckBedOffset(data, new Welremex.Vector3Int(0, 0, 1));
					}
					else if (data.TypeToBuild == BlockTypes.BuiltinBlocks.Indices.bedzn)
					{
						ToolActionManager.Implementations.OnBuild.OnCheckBedOffset(data, new Welremex.Vector3Int(0, 0, -1));
					}
					if (data.IsConsumed)
					{
						return;
					}
				}
				PlayerClickedData.VoxelHit voxelHit = data.GetVoxelHit();
				ushort existingType;
				if (!GameManager.WorldContext.World.TryGetTypeAt(voxelHit.PositionBuild, out existingType) || (existingType != 0 && existingType != BlockTypes.BuiltinBlocks.Indices.water))
				{
					return;
				}
				ItemTypes.ItemType type = ItemTypes.GetType(data.TypeToBuild);
				if (ToolActionManager.Implementations.OnBuild.OverlapsPlayers(voxelHit.PositionBuild, type) || Inventory.GetSelectedAmount() <= 0)
				{
					return;
				}
				if (voxelHit.PositionBuild.y < 0 || !type.IsPlaceable || !Client.ControlledMeshes.ControlledMeshes.DoesVehicleAllowBlockEditing())
				{
					return;
				}
				data.ConsumedType = PlayerClickedData.EConsumedType.ChangedBlock;
				GameAction.MakeBlock(data, false);
			}

			/// <summary>
			/// Solid blocks are tested as a 1×1×1 box centred on the cell position. Non-solid
			/// blocks are tested only when they collide with players, using each box collider
			/// shifted to the cell. Any other type never overlaps.
			/// </summary>
			private static bool OverlapsPlayers(Welremex.Vector3Int location, ItemTypes.ItemType buildType)
			{
				if (buildType.IsSolid)
				{
					return ToolActionManager.Implementations.OnBuild.OverlapsPlayer(new Bounds(location.Vector, Vector3.one));
				}
				if (buildType.CollidePlayer && buildType.BoxColliders != null && buildType.BoxColliders.Count > 0)
				{
					List<BoundsPip> boxColliders = buildType.BoxColliders;
					for (int i = 0; i < boxColliders.Count; i++)
					{
						BoundsPip boundsPip = boxColliders[i];
						boundsPip.Shift(location.Vector);
						if (ToolActionManager.Implementations.OnBuild.OverlapsPlayer(boundsPip.UnityBounds))
						{
							return true;
						}
					}
				}
				return false;
			}

			/// <summary>
			/// Counts the local player, networked player bodies and NPCs as blocking.
			/// </summary>
			private static bool OverlapsPlayer(Bounds bounds)
			{
				NPC.NPCBase npcbase;
				return PlayerBody.StandsIn(bounds) || NetworkBody.StandsIn(bounds) || NPC.NPCManager.TryOverlap(bounds, out npcbase);
			}

			/// <summary>
			/// Both tests can mark InvalidBuild, and the second runs even when the first has
			/// failed. For example, offset (1,0,0) and build cell (10,4,10) requires (11,4,10) to
			/// be empty and (11,3,10) to be solid.
			/// </summary>
			public static void OnCheckBedOffset(PlayerClickedData data, Welremex.Vector3Int offset)
			{
				if (data.IsConsumed)
				{
					return;
				}
				if (data.HitType != PlayerClickedData.EHitType.Block)
				{
					return;
				}
				PlayerClickedData.VoxelHit voxelHit = data.GetVoxelHit();
				ushort secondCellType;
				if (!GameManager.WorldContext.World.TryGetTypeAt(voxelHit.PositionBuild + offset, out secondCellType) || secondCellType != 0)
				{
					data.ConsumedType = PlayerClickedData.EConsumedType.InvalidBuild;
				}
				ushort type;
				if (!GameManager.WorldContext.World.TryGetTypeAt(voxelHit.PositionBuild + offset + new Welremex.Vector3Int(0, -1, 0), out type) || !ItemTypes.GetType(type).IsSolid)
				{
					data.ConsumedType = PlayerClickedData.EConsumedType.InvalidBuild;
				}
			}

			/// <summary>
			/// Applies only when the held type requires fertile ground. The cell below the build
			/// position must be readable and fertile.
			/// </summary>
			public static void OnCheckFertileBase(PlayerClickedData data)
			{
				if (data.IsConsumed || data.HitType != PlayerClickedData.EHitType.Block || !ItemTypes.GetType(data.TypeSelected).RequiresFertileBelow)
				{
					return;
				}
				ushort type;
				PlayerClickedData.VoxelHit voxelHit = data.GetVoxelHit();
				if (!GameManager.WorldContext.World.TryGetTypeAt(voxelHit.PositionBuild.Add(0, -1, 0), out type) || !ItemTypes.GetType(type).IsFertile)
				{
					data.ConsumedType = PlayerClickedData.EConsumedType.InvalidBuild;
				}
			}

			/// <summary>
			/// Unlike the fertile check, this looks at TypeToBuild, the possibly rotated variant,
			/// and its NeedsBase flag. The cell below must be readable and solid.
			/// </summary>
			public static void OnCheckSolidBase(PlayerClickedData data)
			{
				if (data.IsConsumed || data.HitType != PlayerClickedData.EHitType.Block || !ItemTypes.GetType(data.TypeToBuild).NeedsBase)
				{
					return;
				}
				bool baseIsSolid;
				PlayerClickedData.VoxelHit voxelHit = data.GetVoxelHit();
				if (!GameManager.WorldContext.World.TryIsSolid(voxelHit.PositionBuild.Add(0, -1, 0), out baseIsSolid) || !baseIsSolid)
				{
					data.ConsumedType = PlayerClickedData.EConsumedType.InvalidBuild;
				}
			}

			/// <summary>
			/// Registered for both a hit banner block and the held banner tool. It ignores
			/// IsConsumed and always overwrites ConsumedType. A non-block click toggles the
			/// inventory with argument 3.
			/// </summary>
			public static void OnBanner(PlayerClickedData data)
			{
				if (data.HitType != PlayerClickedData.EHitType.Block)
				{
					data.ConsumedType = PlayerClickedData.EConsumedType.UsedAsTool;
					InGameMenu.Instance.ToggleInventory(3);
					return;
				}
				data.ConsumedType = PlayerClickedData.EConsumedType.Reserved;
				// When placing a banner, the build cell must be empty and sit on a solid cell.
				// Either failure replaces Reserved with InvalidBuild.
				if (data.TypeSelected == BlockTypes.BuiltinBlocks.Indices.bannertool || data.TypeSelected == BlockTypes.BuiltinBlocks.Indices.banner)
				{
					bool baseIsSolid;
					Welremex.Vector3Int positionBuild = data.GetVoxelHit().PositionBuild;
					if (!GameManager.WorldContext.World.TryIsSolid(positionBuild.Add(0, -1, 0), out baseIsSolid) || !baseIsSolid)
					{
						data.ConsumedType = PlayerClickedData.EConsumedType.InvalidBuild;
					}
					ushort type;
					if (!GameManager.WorldContext.World.TryGetTypeAt(positionBuild, out type) || type != 0)
					{
						data.ConsumedType = PlayerClickedData.EConsumedType.InvalidBuild;
					}
				}
			}

			public static void OnToolJobs(PlayerClickedData data)
			{
				if (data.IsConsumed)
				{
					return;
				}
				data.ConsumedType = PlayerClickedData.EConsumedType.TriggeredUI;
				Welremex.Vector3Int positionBuild;
				Welremex.Vector3Int blockHit;
				// For a non-block click there is no voxel hit, so both positions are taken from a
				// point BuildDistance ahead of the real camera.
				if (data.HitType == PlayerClickedData.EHitType.Block)
				{
					positionBuild = data.GetVoxelHit().PositionBuild;
					blockHit = data.GetVoxelHit().BlockHit;
				}
				else
				{
					Welremex.Vector3Int aheadPosition = new Welremex.Vector3Int(PlayerBody.Forward * ServerProvidedSettings.Instance.BuildDistance + PlayerBody.PositionRealCamera);
					positionBuild = aheadPosition;
					blockHit = aheadPosition;
				}
				ToolJobs.OnRightClick(positionBuild, blockHit, data);
			}

			/// <summary>
			/// The dictionary lookup assumes the hit block's name was registered. That holds
			/// because this handler is attached only through RegisterCraftingLimitsInterface, after
			/// the mapping is stored.
			/// </summary>
			public static void OnLimitsInterface(PlayerClickedData data)
			{
				if (data.IsConsumed || data.OnBuildCooldown)
				{
					return;
				}
				data.ConsumedType = PlayerClickedData.EConsumedType.TriggeredUI;
				PopupCraftingLimit.SetDesiredType(ToolActionManager.CraftingLimitsLookup[ItemTypes.IndexLookup.GetName(data.GetVoxelHit().TypeHit)]);
				ManagementObject.ActivatePopup("CraftingLimits");
			}

			public static void OnScienceInterface(PlayerClickedData data)
			{
				if (data.IsConsumed || data.OnBuildCooldown)
				{
					return;
				}
				data.ConsumedType = PlayerClickedData.EConsumedType.TriggeredUI;
				InGameMenu.Instance.ToggleInventory(1);
			}

			public static void OnTradingInterface(PlayerClickedData data)
			{
				if (data.IsConsumed || data.OnBuildCooldown)
				{
					return;
				}
				data.ConsumedType = PlayerClickedData.EConsumedType.TriggeredUI;
				// The server handles the trading dialogue; the client only sends the dialogue
				// trigger with the "trading" key.
				using (ByteBuilder byteBuilder = ByteBuilder.Get())
				{
					byteBuilder.Write(ServerMessageType.BlockDialogueTrigger);
					byteBuilder.Write("trading");
					ClientWrapper.Send(byteBuilder, NetworkMessageReliability.ReliableWithBuffering);
				}
			}

			/// <summary>
			/// Same pattern as OnScienceInterface, but toggles the inventory with argument 2.
			/// </summary>
			public static void OnHappinessInterface(PlayerClickedData data)
			{
				if (data.IsConsumed || data.OnBuildCooldown)
				{
					return;
				}
				data.ConsumedType = PlayerClickedData.EConsumedType.TriggeredUI;
				InGameMenu.Instance.ToggleInventory(2);
			}
		}
	}
}
