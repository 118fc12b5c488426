using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Lighting;
using Shared;
using Shared.Networking;
using UnityEngine;
using UnityEngine.StandIn;
using Welremex;
using Xunit;
using Vector3Int = Welremex.Vector3Int;

namespace Client.Tests
{
	public class WorldTests : TempDirectoryTest
	{
		const ushort Stone = 1, Water = 2, Torch = 3;

		RecordingNetwork network;
		World world;
		int answeredMessages;
		readonly HashSet<Vector3Int> requested = new HashSet<Vector3Int>();

		/// <summary>
		/// The program's state once the types and the world data have arrived: a 32-block draw
		/// distance around (8, 8, 8) makes the box x and z -32..32, y 0..32.
		/// </summary>
		void StartWorld()
		{
			// The shipped settings, whose texture qualities water's material reads, without merged meshes.
			StartGame(JSONHelper.Deserialize<GameManager.ClientSettingsData>(Path.Combine(AppContext.BaseDirectory, "gamedata/settings/client.json")));
			GameManager.Instance.ClientSettings.AdvancedVideo.UseMeshMerging = false;
			Assert.True(GameSceneManager.TryLoadSceneHelper(GameSceneManager.EScene.FirstPerson));
			Engine.Step();

			AddType(0, "air", ItemTypes.ItemTypeFlags.None, 255, null);
			AddType(Stone, "stone", ItemTypes.ItemTypeFlags.isSolid, 0, null);
			AddType(Water, "water", ItemTypes.ItemTypeFlags.None, 255, null);
			AddType(Torch, "torch", ItemTypes.ItemTypeFlags.None, 255, "{\"torches\": {\"merged\": {\"range\": 8}}}");
			BlockTypes.BuiltinBlocks.ReadTypes();

			network = RecordingNetwork.Install();
			answeredMessages = 0;
			StartChunkManager();
			FloatingOrigin.SetOriginTo(new Vector3(8f, 8f, 8f));
			world = new World(new Vector3(8f, 8f, 8f), 32);
			GameManager.WorldContext.World = world;
		}

		static void AddType(ushort index, string name, ItemTypes.ItemTypeFlags flags, byte lightingTransparency, string customData)
		{
			ItemTypes.IndexLookup.Register(name, index);
			ItemTypes.RegisterType(new ItemTypes.ItemType
			{
				ItemIndex = index,
				Name = name,
				TypeFlags = flags,
				LightingTransparency = lightingTransparency,
				CustomDataNode = customData == null ? null : Welremex.JSON.JSON.DeserializeString(customData)
			});
		}

		/// <summary>
		/// The world's part of GameManager's Update and LateUpdate, one frame per call, until done.
		/// Chunk requests sent meanwhile are answered as the server would.
		/// </summary>
		void RunUntil(Func<bool> done)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!done())
			{
				Assert.True(watch.Elapsed.TotalSeconds < 30, "timed out");
				Engine.Step();
				ThreadManager.ExecuteMainThread();
				ModLoader.Callbacks.OnUpdate.Invoke();
				Client.ControlledMeshes.ControlledMeshes.UpdateRendering();
				ModLoader.Callbacks.OnLateUpdate.Invoke();
				world.LightingManager.OnLateUpdate();
				AnswerRequests();
				Thread.Sleep(2);
			}
		}

		/// <summary>
		/// Chunk (0,0,0) gets a stone floor at y = 0 (simple), (0,0,16) only the floor's row at
		/// z = 16 (compressed), (-16,0,0) is all stone (uniform), every other chunk air.
		/// </summary>
		void AnswerRequests()
		{
			for (; answeredMessages < network.Sent.Count; answeredMessages++)
			{
				ByteReader message = ByteReader.Get(network.Sent[answeredMessages]);
				if ((ServerMessageType)message.ReadU16() != ServerMessageType.RequestChunks)
					continue;
				using (ByteReader content = message.ReadCompressed())
				{
					Vector3Int area = content.ReadChunkPosition();
					int index = 0;
					for (int delta = content.ReadVariableInt(); delta != -1; delta = content.ReadVariableInt())
					{
						index += delta;
						Vector3Int chunk = area.Add(index / 64 * 16, index / 8 % 8 * 16, index % 8 * 16);
						requested.Add(chunk);
						SendChunk(chunk);
					}
				}
			}
		}

		static void SendChunk(Vector3Int chunk)
		{
			if (chunk == new Vector3Int(0, 0, 0))
				RecordingNetwork.Receive(ClientMessageType.ReceiveChunkSimple, b => { b.WriteChunkPosition(chunk); WriteFloor(b, 16); });
			else if (chunk == new Vector3Int(0, 0, 16))
				RecordingNetwork.Receive(ClientMessageType.ReceiveChunkCompressed, b =>
				{
					b.WriteChunkPosition(chunk);
					using (ByteBuilder blocks = ByteBuilder.Get())
					{
						WriteFloor(blocks, 1);
						b.WriteCompressed(blocks);
					}
				});
			else if (chunk == new Vector3Int(-16, 0, 0))
				RecordingNetwork.Receive(ClientMessageType.ReceiveChunkUniform, b => { b.WriteChunkPosition(chunk); b.Write(Stone); });
			else
				RecordingNetwork.Receive(ClientMessageType.ReceiveChunkAir, b => b.WriteChunkPosition(chunk));
		}

		static void WriteFloor(ByteBuilder builder, int depth)
		{
			for (int i = 0; i < 4096; i++)
				builder.Write((i >> 4 & 15) == 0 && (i & 15) < depth ? Stone : (ushort)0);
		}

		internal static void ChangeBlock(Vector3Int position, ushort type)
		{
			RecordingNetwork.Receive(ClientMessageType.BlockChange, b =>
			{
				b.WriteVariable(position.x);
				b.WriteVariable(position.y);
				b.WriteVariable(position.z);
				b.WriteVariable(type);
			});
		}

		/// <summary>
		/// The meshes shown for the chunk: its terrain, and its water if it has any.
		/// </summary>
		static List<MeshFilter> MeshesAt(Vector3Int chunk)
		{
			List<MeshFilter> shown = new List<MeshFilter>();
			foreach (MeshFilter filter in UnityEngine.Object.FindObjectsOfType<MeshFilter>())
			{
				if (filter.gameObject.activeInHierarchy && filter.gameObject.layer == 8 && filter.sharedMesh != null && filter.transform.position == FloatingOrigin.RealToFake(chunk.Vector))
					shown.Add(filter);
			}
			return shown;
		}

		/// <summary>
		/// The vertex count of the terrain mesh shown for the chunk at the origin, 0 if none.
		/// </summary>
		static int OriginMeshVertices()
		{
			List<MeshFilter> shown = MeshesAt(Vector3Int.zero);
			return shown.Count == 0 ? 0 : shown[0].sharedMesh.vertices.Length;
		}

		internal static ushort TypeAt(World world, int x, int y, int z)
		{
			Assert.True(world.TryGetTypeAt(new Vector3Int(x, y, z), out ushort type));
			return type;
		}

		[Fact]
		public void WorldRequestsMeshesAndChangesChunks()
		{
			StartWorld();
			Assert.Equal(ChunkType.RequestedData, world.GetChunk(new Vector3Int(0, 0, 0)).ChunkType);

			RunUntil(() => requested.Count == 32 && world.IsChunkLoadedAndReady(Vector3Int.zero) && OriginMeshVertices() > 0);
			Assert.Contains(new Vector3Int(-32, 16, 16), requested);
			Assert.Equal(Stone, TypeAt(world, 3, 0, 3));
			Assert.Equal(0, TypeAt(world, 3, 1, 3));
			Assert.Equal(Stone, TypeAt(world, 2, 0, 16));
			Assert.Equal(0, TypeAt(world, 2, 0, 17));
			Assert.Equal(Stone, TypeAt(world, -10, 7, 2));
			// The floor's top and its two sides toward air (+x, -z): one merged quad each, four
			// vertices per quad; the sides against stone neighbours are hidden.
			Assert.Equal(12, OriginMeshVertices());

			// Water comes and goes (with the material paths the server sends).
			using (ByteBuilder paths = ByteBuilder.Get())
			{
				foreach (string path in new[] { "water.png", "water_normal.png", "water_height.png" })
					paths.Write(path);
				WaterMaterial.Initialize(ByteReader.Get(paths.ToArray()));
			}
			ChangeBlock(new Vector3Int(5, 1, 5), Water);
			RunUntil(() => MeshesAt(Vector3Int.zero).Count == 2);
			ChangeBlock(new Vector3Int(5, 1, 5), 0);
			RunUntil(() => MeshesAt(Vector3Int.zero).Count == 1);
			ChangeBlock(new Vector3Int(3, 0, 3), 0);
			Assert.Equal(0, TypeAt(world, 3, 0, 3));
			// The hole splits the top and shows four inner walls.
			RunUntil(() => OriginMeshVertices() > 12);
			// Another chunk's first mesh takes a pooled renderer, not the one shown here.
			ChangeBlock(new Vector3Int(-12, 1, -12), Stone);
			RunUntil(() => MeshesAt(new Vector3Int(-16, 0, -16)).Count == 1);
			Assert.True(OriginMeshVertices() > 12);
		}

		[Fact]
		public void TorchInLoadedChunkIsALightSource()
		{
			StartWorld();
			// A reload disposes the world under the chunk thread, held on the origin chunk's lock
			// meanwhile; the thread goes on with the next world.
			Chunk origin = world.GetChunk(Vector3Int.zero);
			origin.LockWrite();
			RunUntil(() => answeredMessages > 0);
			GameManager.ReloadToMainMenu();
			origin.UnlockWrite();
			// The swap to the main menu's scene completes.
			Engine.Run(2);
			Assert.True(GameSceneManager.IsMainMenuLoaded);
			StartWorld();
			RunUntil(() => world.IsChunkLoadedAndReady(Vector3Int.zero));

			ChangeBlock(new Vector3Int(5, 1, 5), Torch);
			List<LightInstance> found = new List<LightInstance>();
			RunUntil(() => SourcesAt(new Vector3(5f, 1f, 5f), found) == 1);
			Assert.Equal(new Vector3(5f, 1f, 5f), found[0].Position);

			// Its volume is computed on the lighting thread and uploaded into a layer.
			Texture2DArray layers = new Texture2DArray(1024, 32, 1, TextureFormat.RGB24, false, true);
			bool copied = false;
			int uploads = 1;
			RunUntil(() => found[0].Render(layers, 0, ref copied, ref uploads));
			Assert.True(copied);
			// A stone from the server beside it shades the volume, which is computed anew.
			copied = false;
			ChangeBlock(new Vector3Int(6, 1, 5), Stone);
			RunUntil(() => found[0].Render(layers, 0, ref copied, ref uploads) && copied);

			ChangeBlock(new Vector3Int(5, 1, 5), 0);
			RunUntil(() => SourcesAt(new Vector3(5f, 1f, 5f), found) == 0);
		}

		int SourcesAt(Vector3 position, List<LightInstance> found)
		{
			found.Clear();
			return world.LightingManager.GetSourcesInSphereRange(position, 1f, found);
		}

		static byte[] Data(string name, [CallerFilePath] string source = "")
		{
			return File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(source), "data", name));
		}

		[Fact]
		public void MeshImporterReadsObjAndPly()
		{
			Mesh triangle = MeshImporter.ImportFile(new MeshImporter.MeshSettings("triangle.obj", null, Vector2.zero), Data("triangle.obj"));
			Assert.Equal(new[] { new Vector3(0f, 0f, 0f), new Vector3(1f, 0f, 0f), new Vector3(0f, 1f, 0f) }, triangle.vertices);
			Assert.Equal(new[] { 0, 1, 2 }, triangle.triangles);

			// The quad becomes two triangles, each corner its own vertex.
			Mesh quad = MeshImporter.ImportFile(new MeshImporter.MeshSettings("quad.ply", null, Vector2.zero), Data("quad.ply"));
			Assert.Equal(6, quad.vertices.Length);
			Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, quad.triangles);
			// A colour is replaced by its linear value, pure or not.
			quad = MeshImporter.ImportFile(new MeshImporter.MeshSettings("quad.ply", Welremex.JSON.JSON.DeserializeString("[\"#C08040->#FFFFFF\"]"), Vector2.zero), Data("quad.ply"));
			Assert.Equal(new Color32(255, 255, 255, 255), ((Color32[])typeof(Mesh).GetField("m_Colors", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(quad))[5]);
		}

		[Fact]
		public void FileTableStoresDownloadsAndReadsTheCache()
		{
			byte[] content = { 1, 2, 3, 4, 5 };
			void ReceiveTable(FileTable files)
			{
				using (ByteBuilder table = ByteBuilder.Get())
				{
					table.WriteVariable(4);
					table.WriteVariable(1);
					table.Write("meshes/box.obj");
					table.Write((byte)ECachedFileType.Mesh);
					table.Write("key1");
					table.WriteVariable(content.Length);
					files.Initialize(ByteReader.Get(table.ToArray()));
				}
			}

			FileTable downloaded = new FileTable();
			ReceiveTable(downloaded);
			Assert.False(downloaded.TryGetByPath("meshes/box.obj", out byte[] missing));
			foreach (int offset in new[] { 4, 0 })
			{
				using (ByteBuilder part = ByteBuilder.Get())
				{
					part.WriteVariable(0);
					part.WriteVariable(offset);
					part.WriteVariable(System.Math.Min(4, content.Length - offset));
					part.Write(content, offset, System.Math.Min(4, content.Length - offset));
					downloaded.ReceiveFilePart(ByteReader.Get(part.ToArray()));
				}
			}
			Assert.True(downloaded.TryGetByPath("meshes/box.obj", out byte[] data));
			Assert.Equal(content, data);
			Assert.Equal(content, File.ReadAllBytes("gamedata/cache/key1"));

			// Without a connecting screen the cached copy is read at once.
			FileTable cached = new FileTable();
			ReceiveTable(cached);
			Assert.True(cached.TryGetByPath("meshes/box.obj", out data));
			Assert.Equal(content, data);
		}
	}
}
