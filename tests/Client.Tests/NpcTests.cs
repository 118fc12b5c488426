/*
 * Feeds NPC type, position, removal and ragdoll messages into the client and checks the bodies
 * NPCManager keeps. The checks cover where bodies are placed, how they move between updates, how
 * they are destroyed, and the ragdoll that takes over a body's children. They also check that an
 * unknown NPC type is requested once before its NPC appears. A third test checks another player's
 * body and name tag after the floating origin moves. StartWorld prepares the shared state each
 * test needs: a started game, a recording network, a world at the origin and NPC type 1.
 */
using System;
using System.Collections.Generic;
using NPC;
using Shared.Networking;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using Welremex;
using Xunit;

namespace Client.Tests
{
	public class NpcTests : TempDirectoryTest
	{
		/// <summary>
		/// Set by StartWorld. The tests read the messages the client sent from it.
		/// </summary>
		RecordingNetwork network;

		/// <summary>
		/// A world at the origin with the NPC type 1 received.
		/// </summary>
		void StartWorld()
		{
			StartGame();
			network = RecordingNetwork.Install();
			FloatingOrigin.SetOriginTo(Vector3.zero);
			GameManager.WorldContext.World = new World(Vector3.zero, 32);
			ReceiveColonist();
		}

		/// <summary>
		/// The NPC type 1 received. The body prefab gets the mesh filter and renderer its art holds.
		/// </summary>
		internal static void ReceiveColonist()
		{
			// The components go onto the loaded prefab, so each body spawned from it has a mesh
			// filter, checked for a mesh further down.
			GameObject prefab = Resources.Load<GameObject>("GenericBodyCollider");
			prefab.AddComponent<MeshFilter>();
			prefab.AddComponent<MeshRenderer>();
			ReceiveTypes(1);
		}

		static void ReceiveTypes(ushort type)
		{
			RecordingNetwork.Receive(ClientMessageType.ReceiveNPCTypes, b =>
			{
				b.Write("albedo.png");
				b.Write("normal.png");
				b.Write("special.png");
				b.Write(type);
				b.Write(false);
				b.Write("Colonist");
				b.Write(2f);
				b.Write(new byte[] { 255, 0, 0, 0, 0, 255 }, 0, 6);
			});
		}

		/// <summary>
		/// Internal so other tests can build NPC position entries in the same layout.
		/// </summary>
		internal static void WriteNPC(ByteBuilder b, int id, ushort type, Vector3 position)
		{
			b.WriteVariable(id);
			b.Write(type);
			b.Write(position);
			b.WriteVariable(90u);
			b.Write(false);
		}

		static Vector3 BodyPosition(int id)
		{
			return ((NPCIdentifier)id).GetNPC().body.GetTransform().position;
		}

		[Fact]
		public void NpcsFollowPositionsAndAreRemovedOrRagdolled()
		{
			StartWorld();
			RecordingNetwork.Receive(ClientMessageType.NPCPosition, b =>
			{
				WriteNPC(b, 1, 1, new Vector3(2f, 1f, 2f));
				WriteNPC(b, 2, 1, new Vector3(20f, 1f, 2f));
			});
			// Bodies stand 0.4 above the server position.
			Assert.Equal(new Vector3(2f, 1.4f, 2f), BodyPosition(1));
			Assert.Equal(new Vector3(20f, 1.4f, 2f), BodyPosition(2));

			RecordingNetwork.Receive(ClientMessageType.NPCPosition, b => WriteNPC(b, 1, 1, new Vector3(3f, 1f, 2f)));
			Transform body = ((NPCIdentifier)1).GetNPC().body.GetTransform();
			// Ten steps of 0.05 s make 0.5 s. At 1.9 blocks per second that covers 0.95 of the
			// one-block gap, giving x of about 2.95.
			for (int i = 0; i < 10; i++)
			{
				Engine.Step(0.05f);
				NPCManager.UpdateVisualPositions();
			}
			// At 1.9 blocks per second (0.95 times the speed of 2 per block of gap) it is on its way.
			Assert.InRange(body.position.x, 2.9f, 2.99f);
			// Another 0.5 s is more than the remaining 0.05 blocks need, so the body ends exactly
			// on the target.
			for (int i = 0; i < 10; i++)
			{
				Engine.Step(0.05f);
				NPCManager.UpdateVisualPositions();
			}
			Assert.Equal(new Vector3(3f, 1.4f, 2f), body.position);
			Assert.NotNull(body.GetComponent<MeshFilter>().sharedMesh);

			Transform body2 = ((NPCIdentifier)2).GetNPC().body.GetTransform();
			RecordingNetwork.Receive(ClientMessageType.NPCRemoval, b => b.WriteVariable(2));
			// The step lets the destruction take effect. Unity's overloaded == then makes the
			// destroyed transform compare equal to null.
			Engine.Step();
			Assert.False(NPCManager.Exists(2));
			Assert.True(body2 == null);

			// An arrow stuck in the body stays with the ragdoll.
			Transform arrow = new GameObject("arrow").transform;
			arrow.SetParent(body, false);
			((NPCIdentifier)1).GetNPC().body.ChildsToMoveOnRagdoll = new List<Transform> { arrow };
			RecordingNetwork.Receive(ClientMessageType.NPCRagdoll, b => b.WriteVariable(1));
			Engine.Step();
			Assert.False(NPCManager.Exists(1));
			Assert.True(body == null);
			Assert.StartsWith("RagdollColonist", arrow.parent.name);
			// The ragdoll starts where the body last stood.
			Assert.Equal(new Vector3(3f, 1.4f, 2f), arrow.parent.position);
		}

		[Fact]
		public void UnknownNpcTypeIsRequestedOnceAndShownOnceReceived()
		{
			StartWorld();
			for (int i = 0; i < 2; i++)
			{
				RecordingNetwork.Receive(ClientMessageType.NPCPosition, b => WriteNPC(b, 5, 9, new Vector3(1f, 1f, 1f)));
			}
			Assert.False(NPCManager.Exists(5));
			// Each sent message begins with its type as a ushort, so this counts the type
			// requests. Two positions of the unknown type 9 give exactly one.
			Assert.Single(network.Sent, m => BitConverter.ToUInt16(m, 0) == (ushort)ServerMessageType.RequestNPCTypes);

			ReceiveTypes(9);
			// The NPC is asserted to exist only after a position that arrives once its type is
			// known.
			RecordingNetwork.Receive(ClientMessageType.NPCPosition, b => WriteNPC(b, 5, 9, new Vector3(1f, 1f, 1f)));
			Assert.True(NPCManager.Exists(5));
		}

		[Fact]
		public void PlayerUpdatesShowAnotherPlayersBodyWithItsName()
		{
			StartWorld();
			// Away from the origin, real and floating positions differ.
			FloatingOrigin.SetOriginTo(new Vector3(300f, 0f, 300f));
			RecordingNetwork.Receive(ClientMessageType.SetNetworkedName, b =>
			{
				b.Write((byte)NetworkID.IDType.Steam);
				b.Write(7ul);
				b.Write("Alice");
			});
			for (int i = 0; i < 3; i++)
			{
				RecordingNetwork.Receive(ClientMessageType.PlayerUpdate, b =>
				{
					b.Write((byte)NetworkID.IDType.Steam);
					b.Write(7ul);
					b.Write((ushort)1);
					b.Write(new Vector3(305f, 1f, 305f));
					b.WriteVariable(0u);
					b.WriteVariable(90u);
					b.WriteVariable(0u);
					b.Write(false);
					b.Write(false);
				});
			}
			// Running the late-update callbacks applies the received player updates to the body
			// and its name tag.
			ModLoader.Callbacks.OnLateUpdate.Invoke();

			NetworkBodyName name = UnityEngine.Object.FindObjectOfType<NetworkBodyName>();
			Assert.Equal("Alice", name.GetComponent<TextMeshProUGUI>().text);
			// Raised by 0.2, at the floating position.
			Assert.Equal(new Vector3(49f, 1.2f, 49f), name.transform.parent.position);
			Assert.True(NetworkBody.StandsIn(new Bounds(new Vector3(305f, 1.2f, 305f), Vector3.one)));
			// StandsIn takes real positions, so bounds at the floating position miss the body.
			Assert.False(NetworkBody.StandsIn(new Bounds(new Vector3(49f, 1.2f, 49f), Vector3.one)));
		}
	}
}
