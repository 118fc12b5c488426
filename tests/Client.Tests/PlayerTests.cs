using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ColonySurvival.Client.UI.Ingame;
using Shared.Networking;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Welremex;
using Welremex.Networking;
using Xunit;
using static Shared.Networking.ServerMessageType;
using Vector3Int = Welremex.Vector3Int;

namespace Client.Tests
{
	public class PlayerTests : TempDirectoryTest
	{
		RecordingNetwork network;

		/// <summary>
		/// The in-game menu with the death popup and its respawn button, and the popups and controls
		/// that opening and closing popups reach. Its own Start and Update stay off.
		/// </summary>
		static Button MakeMenu(out PopupDeath death)
		{
			GameObject root = new GameObject("InGameMenu");
			root.SetActive(false);
			InGameMenu menu = root.AddComponent<InGameMenu>();
			menu.enabled = false;
			T Child<T>(string name) where T : Behaviour
			{
				T child = TempDirectoryTest.Child(root, name).AddComponent<T>();
				child.gameObject.SetActive(false);
				return child;
			}
			Child<InventoryMenu>("Inventory");
			Child<InventoryBar>("InventoryBar").enabled = false;
			Child<InventoryHover>("Hover");
			death = Child<PopupDeath>("Death");
			Button respawn = new GameObject("Respawn").AddComponent<Button>();
			respawn.transform.SetParent(death.transform, false);
			respawn.onClick.AddListener(death.DoRespawn);
			Set(menu, "crosshair", new GameObject("Crosshair"));
			Wire<SelectionSizeOverlay>(menu, "sizeOverlay");
			root.SetActive(true);
			return respawn;
		}

		/// <summary>
		/// One 0.1 s frame of play with the keys held, in GameManager's Update order.
		/// </summary>
		static void Frame(params KeyCode[] keys)
		{
			foreach (KeyCode key in keys)
			{
				Engine.SetKey(key, true);
			}
			PlayerController.UpdateStatic();
			PlayerBody.UpdateStatic();
			InputManager.Update();
			Engine.Step(0.1f);
			foreach (KeyCode key in keys)
			{
				Engine.SetKey(key, false);
			}
		}

		int Sent(ServerMessageType type) => network.Sent.Count(m => BitConverter.ToUInt16(m, 0) == (ushort)type);

		[Fact]
		public void PlayerWalksFliesDiesRespawnsAndSendsUpdates()
		{
			StartGame();
			string[] names = { "air", "torch", "water" };
			for (ushort i = 0; i < names.Length; i++)
			{
				ItemTypes.IndexLookup.Register(names[i], i);
				ItemTypes.RegisterType(new ItemTypes.ItemType { ItemIndex = i, Name = names[i] });
			}
			BlockTypes.BuiltinBlocks.ReadTypes();
			network = RecordingNetwork.Install();
			StartChunkManager();

			// The scene: the player with its camera, which the mouse turns; the health bar; the menu.
			PlayerBody body = MakePlayer();
			GameObject camera = body.CameraObject.gameObject;
			camera.tag = "MainCamera";
			camera.AddComponent<Camera>();
			camera.AddComponent<SmoothMouseLook>();
			HealthBar healthBar = new GameObject("HealthBar").AddComponent<HealthBar>();
			Text healthText = Wire<Text>(healthBar, "percentageText");
			RectTransform healthFill = Wire<RectTransform>(healthBar, "existingHealth");
			Button respawn = MakeMenu(out PopupDeath death);
			Engine.Step(0.1f);
			Assert.True(CursorWrapper.IsLocked && Cursor.lockState == CursorLockMode.Locked);

			RecordingNetwork.Receive(ClientMessageType.ReceiveWorldData, b =>
			{
				b.Write(new Vector3(1f, 5f, 1f));
				b.Write(new Vector3(20f, 90f, 0f));
				b.Write(50f);
				b.Write(100f);
				b.Write(0);
			});
			// The position is sent back at once.
			Assert.Equal(1, Sent(PlayerUpdate));
			// The chunk around the player arrives as air and is readied as the frames run.
			RecordingNetwork.Receive(ClientMessageType.ReceiveChunkAir, b => b.WriteChunkPosition(Vector3Int.zero));
			Assert.True(SpinWait.SpinUntil(() =>
			{
				Thread.Sleep(2);
				ThreadManager.ExecuteMainThread();
				ModLoader.Callbacks.OnLateUpdate.Invoke();
				return PlayerBody.IsLoaded;
			}, 30000));
			Engine.Step(0.1f);
			Near(Quaternion.Euler(20f, 90f, 0f) * Vector3.forward, body.CameraObject.forward);
			Assert.Equal(("50 / 100", new Vector2(62.5f, 0f)), (healthText.text, healthFill.offsetMax));

			// Flight is not allowed: the key does not lift the walk, which moves along the ground's
			// plane while falling.
			Vector3 start = PlayerBody.PositionReal;
			Frame(KeyCode.V, KeyCode.W);
			Frame(KeyCode.W);
			Vector3 walked = PlayerBody.PositionReal - start;
			Assert.InRange(walked.x, 0.05f, 0.5f);
			Assert.True(walked.y < -0.1f);

			// Allowed, it flies along the camera's look at the server's fly speed.
			RecordingNetwork.Receive(ClientMessageType.SetFlight, b => b.Write(true));
			Frame(KeyCode.V);
			start = PlayerBody.PositionReal;
			Frame(KeyCode.W);
			Near(body.CameraObject.forward * 1.5f, PlayerBody.PositionReal - start);

			// A position is sent at most every 0.16 s: once after a wait, not again the next frame.
			int updates = Sent(PlayerUpdate);
			Thread.Sleep(170);
			Frame();
			Assert.Equal(updates + 1, Sent(PlayerUpdate));
			Frame();
			Assert.Equal(updates + 1, Sent(PlayerUpdate));

			// At no health the death is sent and its popup frees the cursor: the keys and the mouse
			// do nothing until the respawn.
			RecordingNetwork.Receive(ClientMessageType.SetPlayerHealth, b =>
			{
				b.Write(0f);
				b.Write(100f);
			});
			Assert.Equal(1, Sent(PlayerDeath));
			Assert.True(death.gameObject.activeSelf);
			Assert.False(CursorWrapper.IsLocked || Cursor.lockState == CursorLockMode.Locked);
			RecordingNetwork.Receive(ClientMessageType.ReceivePositionRotation, b =>
			{
				b.Write(new Vector3(1f, 5f, 1f));
				b.Write(new Vector3(0f, 180f, 0f));
			});
			start = PlayerBody.PositionReal;
			Frame(KeyCode.W);
			Assert.Equal(start, PlayerBody.PositionReal);
			Near(Quaternion.Euler(20f, 90f, 0f) * Vector3.forward, body.CameraObject.forward);
			Assert.Equal("0 / 100", healthText.text);

			respawn.onClick.Invoke();
			Assert.Equal(1, Sent(RequestRespawn));
			Assert.False(death.gameObject.activeSelf);
			Assert.True(CursorWrapper.IsLocked && Cursor.lockState == CursorLockMode.Locked);
			Engine.Step(0.1f);
			Near(Quaternion.Euler(0f, 180f, 0f) * Vector3.forward, body.CameraObject.forward);
		}

		static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-3f, actual.ToString());

		static Action<ByteBuilder> Settings(float buildDistance) => b =>
		{
			b.Write(buildDistance);
			for (int i = 0; i < 13; i++)
			{
				b.Write(1f);
			}
		};

		[Fact]
		public void MetaMessagesAreDispatchedInOrderAndTheRestIsHeldAfterAStop()
		{
			List<string> errors = LoggedErrors();
			network = RecordingNetwork.Install();
			Assert.True(GameSceneManager.TryLoadSceneHelper(GameSceneManager.EScene.ConnectingScreen));
			Engine.Step();

			// While connecting only the setup messages pass; after a refusal the rest of the batch
			// waits for the next update.
			byte[][] inner =
			{
				RecordingNetwork.Message(ClientMessageType.SetFlight, b => b.Write(true)),
				RecordingNetwork.Message(ClientMessageType.ReceiveServerPerClientSettings, Settings(5f)),
				RecordingNetwork.Message(ClientMessageType.ConnectionRefused, b => b.Write((ushort)ConnectionRefusalReason.MaxPlayerCount)),
				RecordingNetwork.Message(ClientMessageType.ReceiveServerPerClientSettings, Settings(7f))
			};
			using (ByteBuilder meta = ByteBuilder.Get())
			using (ByteBuilder batch = ByteBuilder.Get())
			{
				foreach (byte[] message in inner)
				{
					batch.WriteVariable((uint)message.Length);
					batch.Write(message, 0, message.Length);
				}
				batch.WriteVariable(0u);
				meta.Write(ClientMessageType.MetaMessage);
				meta.WriteCompressed(batch);
				Assert.True(ClientWrapper.ProcessMessage(new MessageIn { Reader = ByteReader.Get(meta.ToArray()) }));
			}
			Assert.False(PlayerController.AllowsFlight);
			Assert.Equal(5f, ServerProvidedSettings.Instance.BuildDistance);
			ClientWrapper.Update();
			Assert.Equal(7f, ServerProvidedSettings.Instance.BuildDistance);

			// In play, an unknown type is reported and the next message is read.
			GameSceneManager.TryUnloadSceneHelper(GameSceneManager.EScene.ConnectingScreen);
			Engine.Step();
			Assert.True(ClientWrapper.ProcessMessage(new MessageIn { Reader = ByteReader.Get(RecordingNetwork.Message((ClientMessageType)60000, b => b.Write(1))) }));
			Engine.Step();
			Assert.Contains("Unknown message type received. type = 60000", errors);
			RecordingNetwork.Receive(ClientMessageType.SetFlight, b => b.Write(true));
			Assert.True(PlayerController.AllowsFlight);
		}
	}
}
