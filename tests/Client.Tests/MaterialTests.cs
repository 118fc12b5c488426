/*
 * Drives the client through a cache table, a texture mapping, a type mapping and a block type
 * while pumping the connecting screen's Update through reflection. It then reads the terrain
 * texture arrays and the block LUT through private statics. Each cached file is a single solid
 * colour, so any pixel of an array slice shows which file it came from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Scenes.ConnectionScreen;
using Shared;
using Shared.Networking;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Welremex;
using Xunit;

namespace Client.Tests
{
	public class MaterialTests : TempDirectoryTest
	{
		/// <summary>
		/// Four distinct colours, one per file, so a slice can be matched to its source by a single
		/// pixel.
		/// </summary>
		static readonly Color32 Error = new Color32(255, 0, 255, 255), Grass = new Color32(0, 200, 0, 255), Dirt = new Color32(120, 80, 40, 255), Flat = new Color32(128, 128, 255, 255);

		/// <summary>
		/// Writes the payload into a pooled builder that the using block disposes, then wraps it
		/// compressed in a message of the given type.
		/// </summary>
		static void Compressed(ClientMessageType type, Action<ByteBuilder> write)
		{
			RecordingNetwork.Receive(type, b =>
			{
				using (ByteBuilder content = ByteBuilder.Get())
				{
					write(content);
					b.WriteCompressed(content);
				}
			});
		}

		/// <summary>
		/// The server's cache table, each file a one-coloured 2x2 PNG already in the cache folder.
		/// </summary>
		static void ReceiveFiles(params (string path, Color32 colour)[] files)
		{
			RecordingNetwork.Receive(ClientMessageType.ReceiveCacheTable, b =>
			{
				b.WriteVariable(1024);
				b.WriteVariable(files.Length);
				foreach ((string path, Color32 colour) in files)
				{
					Texture2D texture = new Texture2D(2, 2);
					texture.SetPixels32(new[] { colour, colour, colour, colour });
					byte[] png = texture.EncodeToPNG();
					// The bytes are written where the client looks for cached files, and the
					// length written below is that of these same bytes.
					File.WriteAllBytes(FileTable.CACHE_DIRECTORY + path, png);
					b.Write(path);
					b.Write((byte)ECachedFileType.BlockTextureGamma);
					b.Write(path);
					b.WriteVariable(png.Length);
				}
			});
		}

		/// <summary>
		/// Reads a private static field. A wrong name makes GetField return null, and the call then
		/// throws.
		/// </summary>
		static T Field<T>(Type type, string name)
		{
			return (T)type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
		}

		[Fact]
		public void TextureMappingBuildsTheArraysAndTheBlockLUT()
		{
			StartGame(JSONHelper.Deserialize<GameManager.ClientSettingsData>(Path.Combine(AppContext.BaseDirectory, "gamedata/settings/client.json")));
			RecordingNetwork.Install();

			// The connecting screen runs the queued work in its Update.
			GameObject scene = new GameObject("ConnectingScreen");
			scene.SetActive(false);
			ConnectionScreenManager screen = scene.AddComponent<ConnectionScreenManager>();
			// With the component disabled, the loop below calls Update itself, once per frame.
			screen.enabled = false;
			Wire<RawImage>(screen, "backgroundImage");
			Wire<Text>(screen, "loadingDescription");
			Wire<RectTransform>(screen, "RotatingUI");
			scene.SetActive(true);

			// The cache directory must exist before ReceiveFiles writes the PNGs into it.
			Directory.CreateDirectory(FileTable.CACHE_DIRECTORY);
			ReceiveFiles(("error.png", Error), ("grass.png", Grass), ("dirt.png", Dirt), ("flat.png", Flat));
			Compressed(ClientMessageType.ReceiveTextureMapping, b =>
			{
				b.Write("dirt.png");
				b.Write("flat.png");
				b.Write("flat.png");
				b.Write(3);
				foreach (string key in new[] { "dirt", "grass", "error" })
				{
					b.Write(key);
					b.Write(key + ".png");
					b.Write("flat.png");
					b.Write("flat.png");
					b.Write("flat.png");
				}
			});
			// Grass on top, dirt on the other sides.
			ItemTypes.ItemType type = new ItemTypes.ItemType { ItemIndex = 1, Name = "grassdirt", SideAll = "dirt", SideYPlus = "grass", Color = new Color32(200, 100, 50, 255) };
			Compressed(ClientMessageType.ReceiveTypeMapping, b => b.Write(Welremex.JSON.JSON.DeserializeString("{\"grassdirt\": 1}")));
			Compressed(ClientMessageType.ReceiveTypes, b =>
			{
				b.WriteVariable(1u);
				type.GetBytes(b);
			});

			MethodInfo update = typeof(ConnectionScreenManager).GetMethod("Update", BindingFlags.NonPublic | BindingFlags.Instance);
			// The loop stops once the state leaves FillingFileTable. The 100-frame cap turns a
			// hang into a failed assert.
			for (int frame = 0; ConnectionScreenManager.connectionState == EConnectionState.FillingFileTable; frame++)
			{
				Assert.True(frame < 100, "the queued work did not finish");
				update.Invoke(screen, null);
			}
			// The in-game scene that the screen loads on completion finishes loading.
			Engine.Run(2);

			// Each channel's array holds its distinct files once, in the order the keys name them.
			Assert.Equal(new Vector4(1f, 0f, 0f, 0f), TerrainMaterial.GetUVs("grass"));
			Assert.Equal(new Vector4(2f, 0f, 0f, 0f), TerrainMaterial.GetUVs("missing"));
			// Slice 1 is copied into a readable texture. Its last pixel, at index width * height -
			// 1, must then be the grass colour.
			Texture2DArray albedo = Field<List<Texture2DArray>>(typeof(TerrainMaterial), "texArrays")[0];
			Texture2D slice = new Texture2D(albedo.width, albedo.height, TextureFormat.ARGB32, false);
			Graphics.CopyTexture(albedo, 1, 0, slice, 0, 0);
			Assert.Equal(Grass, slice.GetPixels32()[albedo.width * albedo.height - 1]);
			Assert.NotNull(WaterMaterial.Get());

			// A LUT entry is the type's colour, then albedo and normal slices in base-128 digits.
			Color32[] lut = Field<Texture2D>(typeof(global::Rendering), "LUTTexture").GetPixels32();
			// Each LUT entry spans three pixels, hence the times 3. For the top face, grass is
			// slice 1, which gives (0, 1, 0, 0). For the sides, dirt is slice 0, which gives all
			// zeros.
			int top = global::Rendering.GetLUTIndex(1, (int)global::Rendering.BlockSide.YPlus) * 3;
			int side = global::Rendering.GetLUTIndex(1, (int)global::Rendering.BlockSide.XMinus) * 3;
			Assert.Equal(type.Color, lut[top]);
			Assert.Equal(new Color32(0, 1, 0, 0), lut[top + 1]);
			Assert.Equal(new Color32(0, 0, 0, 0), lut[side + 1]);
		}
	}
}
