using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ColonySurvival.Client.UI.Ingame;
using NPC;
using Shared;
using Shared.Networking;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using UnityStandardAssets.ImageEffects;
using Welremex;
using Welremex.Collections;
using Welremex.Tools;
using Xunit;
using static Shared.Networking.ServerMessageType;
using Vector3Int = Welremex.Vector3Int;

namespace Client.Tests
{
	public class ToolJobsTests : TempDirectoryTest
	{
		/// <summary>
		/// The types by index. Stone is 1, the ground the world reports below y = 0.
		/// </summary>
		static readonly string[] Names =
		{
			"air", "stone", "torch", "torchxn", "torchxp", "torchyp", "torchzn", "torchzp", "bed", "bedxp", "bread", "bow",
			"bronzearrow", "banner", "sciencelab", "npcshop", "trader", "commandtool", "guardbowdayjob", "water",
			"projectile_arrow", "projectile_crossbowbolt", "projectile_leadbullet", "projectile_slingbullet"
		};

		RecordingNetwork network;
		World world;
		PlayerBody body;

		static ushort Type(string name) => (ushort)Array.IndexOf(Names, name);

		/// <summary>
		/// The program in play once the types and the world data have arrived: the player's camera
		/// at (1, 2.23, 1) and the chunk at the origin loaded with air, above the ground.
		/// </summary>
		void StartWorld()
		{
			StartGame(new GameManager.ClientSettingsData
			{
				AdvancedVideo = new GameManager.ClientSettingsData.AdvancedVideoSettings(),
				WaterFog = new GameManager.ClientSettingsData.WaterFogSettings { StartDistance = 3f, UnderwaterSunMultiplier = 0.5f, UnderwaterAmbientMultiplier = 0.25f }
			});
			GameManager.WorldContext.Files = new FileTable();
			for (ushort i = 0; i < Names.Length; i++)
			{
				ItemTypes.IndexLookup.Register(Names[i], i);
			}
			for (ushort i = 0; i < Names.Length; i++)
			{
				string name = Names[i];
				bool solid = name == "stone" || (i >= Type("banner") && i <= Type("trader"));
				ItemTypes.RegisterType(new ItemTypes.ItemType
				{
					ItemIndex = i,
					Name = name,
					TypeFlags = ItemTypes.ItemTypeFlags.isPlaceable | ItemTypes.ItemTypeFlags.isDestructible
						| (solid ? ItemTypes.ItemTypeFlags.isSolid | ItemTypes.ItemTypeFlags.isFertile : ItemTypes.ItemTypeFlags.None)
						| (name == "bed" ? ItemTypes.ItemTypeFlags.isRotatable : ItemTypes.ItemTypeFlags.None),
					RotatedXPlus = name == "bed" ? "bedxp" : null,
					FoodValue = name == "bread" ? 2f : 0f,
					Mesh = name.StartsWith("projectile") ? new ItemTypes.ItemType.ItemMeshSettings { MeshPath = name + ".obj" } : null
				});
			}
			BlockTypes.BuiltinBlocks.ReadTypes();

			network = RecordingNetwork.Install();
			SavedVariables.Get.DrawDistance = 32;
			// The scene's sky, and the trail prefabs with the renderer their art holds.
			new GameObject("Sky").AddComponent<TOD_Sky>();
			Resources.Load<GameObject>("BulletTrailCurved").AddComponent<TrailRenderer>();
			Resources.Load<GameObject>("BulletTrailStraight").AddComponent<LineRenderer>();
			body = MakePlayer();
			Engine.Step();
			RecordingNetwork.Receive(ClientMessageType.ReceiveWorldData, b =>
			{
				b.Write(new Vector3(1f, 1f, 1f));
				b.Write(Vector3.zero);
				b.Write(50f);
				b.Write(100f);
				b.Write(0);
			});
			world = GameManager.WorldContext.World;
			// What the chunk manager's thread does with a uniform chunk.
			using (ByteBuilder air = ByteBuilder.Get())
			{
				air.Write((ushort)0);
				StructList<ushort> buffer = new StructList<ushort>(1);
				world.GetChunk(Vector3Int.zero).SetData(world, ClientMessageType.ReceiveChunkUniform, ByteReader.Get(air.ToArray()), ref buffer);
			}
			Engine.Step();
		}

		static void SetBlock(int x, int y, int z, string type) => WorldTests.ChangeBlock(new Vector3Int(x, y, z), Type(type));

		ushort TypeAt(int x, int y, int z) => WorldTests.TypeAt(world, x, y, z);

		/// <summary>
		/// Frames of play, as GameManager's Update runs them, with the button held and the camera on
		/// the real point; then a frame with it released. Gives the types of the messages sent.
		/// </summary>
		ServerMessageType[] Click(KeyCode button, float x, float y, float z, int frames = 1)
		{
			int sent = network.Sent.Count;
			body.CameraObject.LookAt(FloatingOrigin.RealToFake(new Vector3(x, y, z)));
			Engine.SetKey(button, true);
			for (int i = 0; i < frames; i++)
			{
				PlayerController.UpdateStatic();
				Thread.Sleep(2);
				Engine.Step();
			}
			Engine.SetKey(button, false);
			Engine.Step();
			return network.Sent.Skip(sent).Select(m => (ServerMessageType)BitConverter.ToUInt16(m, 0)).ToArray();
		}

		(byte, Vector3Int, ushort) LastBlockChange()
		{
			ByteReader change = network.Last(BlockChange);
			return (change.ReadU8(), change.ReadVector3Int(), change.ReadU16());
		}

		static void AnswerBlockChange()
		{
			RecordingNetwork.Receive(ClientMessageType.BlockChangeRequestResult, b =>
			{
				b.Write(true);
				b.Write(0);
			});
		}

		/// <summary>
		/// The in-game menu with the popups and controls the tools reach, in first-person play. Its
		/// own Start and Update (settings, quick start, break progress) and the bar's redraw stay off.
		/// </summary>
		static List<RectTransform> MakeMenu(out PopupToolJob toolJob)
		{
			GameObject root = new GameObject("InGameMenu");
			root.SetActive(false);
			InGameMenu menu = root.AddComponent<InGameMenu>();
			menu.enabled = false;
			List<RectTransform> tabs = Enumerable.Range(0, 4).Select(i => new GameObject("Tab" + i).AddComponent<RectTransform>()).ToList();
			InventoryMenu inventory = Child(root, "Inventory").AddComponent<InventoryMenu>();
			Set(inventory, "tabParents", tabs);
			Set(inventory, "activeColonyButtons", new List<Button>());
			InventoryBar bar = Child(root, "InventoryBar").AddComponent<InventoryBar>();
			bar.enabled = false;
			Set(bar, "SelectionSpot", new GameObject("Selection", typeof(RectTransform)));
			toolJob = Child(root, "ToolJob").AddComponent<PopupToolJob>();
			Child(root, "Hover").AddComponent<InventoryHover>().gameObject.SetActive(false);
			Set(menu, "crosshair", new GameObject("Crosshair"));
			Wire<Text>(Wire<SelectionSizeOverlay>(menu, "sizeOverlay"), "text");
			InventoryBarDescription description = Wire<InventoryBarDescription>(menu, "inventoryBarDescription");
			Wire<Text>(description, "descriptionText");
			Wire<Image>(description, "descriptionImage");
			root.SetActive(true);
			menu.TryClosePopups(true);
			return tabs;
		}

		[Fact]
		public void ClicksGoThroughTheToolHandlersAndSendWhatEachSends()
		{
			StartWorld();
			ToolJobs.Reset();
			List<RectTransform> tabs = MakeMenu(out PopupToolJob toolJob);
			SetBlock(4, 2, 1, "stone");
			SetBlock(1, 2, 4, "stone");
			SetBlock(0, 2, 1, "banner");
			const KeyCode Hit = KeyCode.Mouse0, Build = KeyCode.Mouse1;

			// Held on a block, the press is sent once and the block breaks when its time is over.
			Inventory.SetAt(0, Type("stone"), 1);
			Assert.Equal(new[] { TriggerLongPressClick, BlockChange }, Click(Hit, 3.6f, 2.23f, 1f, 2));
			Assert.Equal(((byte)0, new Vector3Int(4, 2, 1), (ushort)0), LastBlockChange());
			Assert.Equal(0, TypeAt(4, 2, 1));
			AnswerBlockChange();

			// A torch on the side of a block faces away from it; the server's answer takes one.
			Inventory.SetAt(0, Type("torch"), 5);
			Assert.Equal(new[] { BlockChange, TriggerLongPressClick }, Click(Build, 1f, 2.23f, 3.6f));
			Assert.Equal(((byte)0, new Vector3Int(1, 2, 3), Type("torchzp")), LastBlockChange());
			Assert.Equal(Type("torchzp"), TypeAt(1, 2, 3));
			AnswerBlockChange();
			Assert.Equal(4, Inventory.GetAt(0).Amount);

			// A bed turns the way the player looks, its second cell free on the ground.
			Inventory.SetAt(0, Type("bed"), 1);
			Click(Build, 2.2f, -0.5f, 1f);
			Assert.Equal(((byte)0, new Vector3Int(2, 0, 1), Type("bedxp")), LastBlockChange());
			AnswerBlockChange();

			// Food heals the missing health, up to ten times its value.
			Inventory.SetAt(0, Type("bread"), 3);
			Assert.Equal(new[] { ClientToServerActionQueue, PlayerTakeDamage, TriggerLongPressClick }, Click(Build, 1f, 9f, 1f));
			Assert.Equal(-20f, network.Last(PlayerTakeDamage).ReadF32());
			Assert.Equal(2, Inventory.GetAt(0).Amount);

			// The bow takes an arrow and shoots it; its cooldown counts from the program's start.
			Thread.Sleep(System.Math.Max(0, 1600 - (int)Welremex.Time.MillisecondsSinceStart));
			Engine.Step();
			Inventory.SetAt(0, Type("bow"), 1);
			Inventory.SetAt(1, Type("bronzearrow"), 1);
			Assert.Equal(new[] { ClientToServerActionQueue, TriggerLongPressClick }, Click(Hit, 1f, 9f, 1f));
			Assert.NotNull(UnityEngine.Object.FindObjectOfType<Projectile>());
			Assert.Equal(0, Inventory.GetAt(1).Amount);

			// A banner is not broken: the press only reserves it.
			Inventory.SetAt(0, Type("stone"), 1);
			Assert.Equal(new[] { TriggerLongPressClick }, Click(Hit, 0.4f, 2.23f, 1f, 2));
			ByteReader press = network.Last(TriggerLongPressClick);
			Assert.Equal((0, 1, (byte)PlayerClickedData.EConsumedType.Reserved), (press.ReadU8(), press.ReadU8(), press.ReadU8()));
			Assert.Equal(Type("banner"), TypeAt(0, 2, 1));

			// The science lab and the colony shop open their inventory tabs; the trader's dialogue is asked for.
			foreach ((string block, int tab) in new[] { ("sciencelab", 1), ("npcshop", 2) })
			{
				SetBlock(4, 2, 1, block);
				Click(Build, 3.6f, 2.23f, 1f);
				Assert.True(tabs[tab].gameObject.activeSelf);
				InGameMenu.Instance.TryClosePopups(true);
			}
			SetBlock(4, 2, 1, "trader");
			Assert.Equal(new[] { BlockDialogueTrigger, TriggerLongPressClick }, Click(Build, 3.6f, 2.23f, 1f));
			Assert.Equal("trading", network.Last(BlockDialogueTrigger).ReadString());

			// The command tool with no job asks for one; a guard's job block is asked of the server
			// as a change not made by hand.
			Inventory.Select(-2);
			Click(Build, 2.2f, -0.5f, 3f);
			Assert.True(toolJob.gameObject.activeSelf);
			toolJob.SelectAreaType((int)EAreaType.GuardDayBow);
			Assert.Equal(new[] { BlockChange, TriggerLongPressClick }, Click(Build, 2.2f, -0.5f, 3f));
			Assert.Equal(((byte)1, new Vector3Int(2, 0, 3), Type("guardbowdayjob")), LastBlockChange());

			// A wheat farm is spanned over twenty fertile columns by two clicks and sent as an area.
			toolJob.SelectAreaType((int)EAreaType.WheatFarm);
			Click(Build, 0f, -0.5f, 2f);
			Click(Build, 4f, -0.5f, 5f);
			ByteReader area = network.Last(ModLoaderCallbacks);
			Assert.Equal(((byte)2, "welremex.wheatfarm", false), (area.ReadU8(), area.ReadString(), area.ReadBool()));
			Assert.Equal((new Vector3Int(0, 0, 2), new Vector3Int(4, 0, 5)), (area.ReadVector3Int(), area.ReadVector3Int()));
		}

		[Fact]
		public void ProjectilesHitAnNpcOrTheTerrainAndServerTrailsFade()
		{
			StartWorld();
			NpcTests.ReceiveColonist();
			RecordingNetwork.Receive(ClientMessageType.NPCPosition, b => NpcTests.WriteNPC(b, 7, 1, new Vector3(8f, 1f, 5f)));
			SetBlock(8, 1, 9, "stone");

			// An arrow flying into the NPC reports the hit and sticks in its body.
			Projectile.New(ProjectileType.Arrow, new Vector3(4f, 1.4f, 5f), new Vector3(40f, 0f, 0f));
			Transform arrow = UnityEngine.Object.FindObjectOfType<Projectile>().transform;
			for (int i = 0; i < 20; i++)
			{
				Engine.Step();
			}
			ByteReader hit = network.Last(RequestProjectHit);
			Assert.Equal(((byte)ProjectileType.Arrow, 7), (hit.ReadU8(), hit.ReadS32()));
			NPCBody npc = ((NPCIdentifier)7).GetNPC().body;
			Assert.Same(npc.GetTransform(), arrow.parent);
			Assert.Contains(arrow, npc.ChildsToMoveOnRagdoll);
			Assert.Null(arrow.GetComponent<Projectile>());

			// One flying into a block is gone, and its trail is left behind.
			Projectile.New(ProjectileType.Arrow, new Vector3(4f, 1.4f, 9f), new Vector3(40f, 0f, 0f));
			Projectile flying = UnityEngine.Object.FindObjectOfType<Projectile>();
			for (int i = 0; i < 20; i++)
			{
				Engine.Step();
			}
			Assert.True(flying == null);
			Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<TrailRenderer>().Count(trail => trail.transform.parent == null));

			// A trail from the server fades out over its time, then is removed.
			RecordingNetwork.Receive(ClientMessageType.TriggerParticles, b =>
			{
				b.Write((byte)EParticleType.TrailDefault);
				b.Write(new Vector3(1f, 2f, 1f));
				b.Write(new Vector3(5f, 2f, 1f));
				b.Write(0.5f);
			});
			LineRenderer line = UnityEngine.Object.FindObjectOfType<LineRenderer>();
			float alpha = line.startColor.a;
			Engine.Step(0.25f);
			ModLoader.Callbacks.OnUpdate.Invoke();
			Assert.Equal(alpha / 2f, line.startColor.a, 2);
			Engine.Step(0.25f);
			ModLoader.Callbacks.OnUpdate.Invoke();
			Engine.Step();
			Assert.True(line == null);
		}

		static void Heartbeat(long ticks)
		{
			RecordingNetwork.Receive(ClientMessageType.ReceiveHeartBeat, b =>
			{
				b.Write(0.0);
				b.Write((ulong)ticks);
				b.Write(60f);
				b.Write(false);
			});
		}

		[Fact]
		public void HeartbeatsMoveTheSkyClockAndWaterTurnsTheFogOnAndOff()
		{
			StartWorld();
			TOD_Sky sky = UnityEngine.Object.FindObjectOfType<TOD_Sky>();
			sky.gameObject.AddComponent<TimeCycle>();
			GameObject camera = new GameObject("Main Camera") { tag = "MainCamera" };
			camera.AddComponent<Camera>();
			UnderwaterFog fog = camera.AddComponent<UnderwaterFog>();
			fog.enabled = false;

			// The first heartbeat sets the clock; a later one is reached over a second, after which
			// the clock runs on at the server's pace, here a minute a second.
			const long Hour = TimeSpan.TicksPerHour;
			Heartbeat(10 * Hour);
			Engine.Step();
			Assert.Equal(10 * Hour, sky.Cycle.Ticks);
			Heartbeat(10 * Hour + Hour / 2);
			Engine.Step();
			Assert.InRange(sky.Cycle.Ticks, 10 * Hour, 10 * Hour + Hour / 2 - 1);
			Thread.Sleep(1100);
			Engine.Step();
			Assert.InRange(sky.Cycle.Ticks, 10 * Hour + Hour / 2 + Hour / 1200, 10 * Hour + Hour / 2 + Hour / 10);
			// A jump of over three hours is taken at once.
			Heartbeat(20 * Hour);
			Engine.Step();
			Assert.Equal(20 * Hour, sky.Cycle.Ticks);

			// Under water the fog comes on and the sky's light dims; out of it both are undone.
			camera.transform.position = FloatingOrigin.RealToFake(new Vector3(3f, 2.2f, 3f));
			WaterFog waterFog = new WaterFog();
			SetBlock(3, 2, 3, "water");
			waterFog.Check();
			waterFog.Check();
			Assert.True(fog.enabled && RenderSettings.fog);
			Assert.Equal((3f, 0.5f, 0.25f), (fog.startDistance, sky.Day.LightIntensity, sky.Day.AmbientMultiplier));
			SetBlock(3, 2, 3, "air");
			waterFog.Check();
			Assert.False(fog.enabled || RenderSettings.fog);
			Assert.Equal((1f, 1f), (sky.Day.LightIntensity, sky.Day.AmbientMultiplier));
		}
	}
}
