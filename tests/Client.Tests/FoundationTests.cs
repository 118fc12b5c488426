/*
 * Exercises core client pieces: the JSON reader and writer under a comma-decimal culture, with
 * child lookup by key segment; mod callback registration and dependency sorting, with the
 * documentation it writes; mod discovery across mod and workshop folders against a world's saved
 * mod state; version updaters run against a saved version file; and packet framing over a loopback
 * TCP pair. ModCallbackProbe is parsed as if it were a mod's assembly, and its Calls list records
 * the order the loader invokes its callbacks. Every file is read and written by relative path.
 * Static state that a test depends on (culture, updater list, queued changelog, probe calls) is
 * set by that test before use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.JSON;
using Welremex.Networking;
using Xunit;

namespace Client.Tests
{
	/// <summary>
	/// Callbacks for the mod loader to find when it parses this assembly as a mod's.
	/// </summary>
	[ModLoader.ModManager]
	public static class ModCallbackProbe
	{
		/// <summary>
		/// Static and shared across parses, so the test clears it after sorting and before the one
		/// Invoke it checks.
		/// </summary>
		public static readonly List<string> Calls = new List<string>();

		/// <summary>
		/// C runs only after probe.b, whatever its index.
		/// </summary>
		[ModLoader.ModCallback(ModLoader.EModCallbackType.OnConnectionScreenDone, "probe.c")]
		[ModLoader.ModCallbackDependsOn("probe.b")]
		static void C() { Calls.Add("c"); }

		/// <summary>
		/// A's index is 5, yet it must follow D, which provides for probe.a.
		/// </summary>
		[ModLoader.ModCallback(ModLoader.EModCallbackType.OnConnectionScreenDone, "probe.a", 5)]
		static void A() { Calls.Add("a"); }

		/// <summary>
		/// The optional probe.missing dependency (the true flag) does not stop B from running,
		/// since b appears in the expected order after a.
		/// </summary>
		[ModLoader.ModCallback(ModLoader.EModCallbackType.OnConnectionScreenDone, "probe.b")]
		[ModLoader.ModCallbackDependsOn("probe.a")]
		[ModLoader.ModCallbackDependsOn("probe.missing", true)]
		static void B() { Calls.Add("b"); }

		/// <summary>
		/// ProvidesFor puts D before probe.a even though 10 is the highest index, so the expected
		/// d, a, b, c shows dependency edges taking precedence over indices.
		/// </summary>
		[ModLoader.ModCallback(ModLoader.EModCallbackType.OnConnectionScreenDone, "probe.d", 10)]
		[ModLoader.ModCallbackProvidesFor("probe.a")]
		static void D() { Calls.Add("d"); }
	}

	public class FoundationTests : TempDirectoryTest
	{
		[Fact]
		public void JSONParsesAndSavesWhateverTheCulture()
		{
			// The culture is per-thread state; it is saved so the finally can restore it for later
			// tests on the thread.
			CultureInfo culture = CultureInfo.CurrentCulture;
			// de-DE writes decimals with a comma, so parsing 1.5 or writing it as "1,5" would show
			// the JSON code using the current culture.
			CultureInfo.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				// The input covers a negative and a fractional number in an array, an escaped
				// quote and newline, a bool, and 12345678901, which is above int's 2147483647 and
				// must come back as a long.
				JSONNode root = JSON.DeserializeString("{\"b\": [1, -2, 1.5], \"a\": {\"s\": \"x\\\"y\\n\", \"t\": true}, \"Z\": 12345678901}");
				Assert.Equal(-2, root["b"][1].GetAs<int>());
				Assert.Equal(1.5, root["b"][2].GetAs<double>());
				Assert.Equal("x\"y\n", root["a"].GetAs<string>("s"));
				Assert.Equal("\u00e9!", JSON.DeserializeString("{\"s\": \"\\u00e9!\"}").GetAs<string>("s"));
				Assert.True(root["a"].GetAs<bool>("t"));
				Assert.Equal(12345678901L, root.GetAs<long>("Z"));
				// The output orders keys ordinally: "Z" precedes "a" and "b" because uppercase
				// letters sort before lowercase, whatever the input order. Whitespace is dropped
				// and escapes are kept.
				string compact = "{\"Z\":12345678901,\"a\":{\"s\":\"x\\\"y\\n\",\"t\":true},\"b\":[1,-2,1.5]}";
				Assert.Equal(compact, JSON.SerializeToString(root));
				// A null value survives DeepClone as a Value node with a null BareObject, and the
				// next line shows it written back as the literal null rather than dropped.
				JSONNode clone = JSON.DeserializeString("{\"n\": null}").DeepClone()["n"];
				Assert.True(clone.NodeType == NodeType.Value && clone.BareObject == null);
				Assert.Equal("{\"n\":null}", JSON.SerializeToString(JSON.DeserializeString("{\"n\": null}")));

				// The second save replaces the first through a side file and keeps a backup.
				JSON.Serialize("gamedata/test.json", new JSONNode().SetAs("old", 1));
				// Overwriting an existing file: the assertions below find the new content in place
				// and the previous content in test.json.csbak.
				JSON.Serialize("gamedata/test.json", root);
				Assert.Equal(compact, JSON.SerializeToString(JSON.Deserialize("gamedata/test.json")));
				Assert.Equal(1, JSON.DeserializeString(File.ReadAllText("gamedata/test.json.csbak")).GetAs<int>("old"));
			}
			finally
			{
				CultureInfo.CurrentCulture = culture;
			}
		}

		[Fact]
		public void ObjectChildIsFoundByItsWholeKeySegment()
		{
			JSONNode root = JSON.DeserializeString("{\"ab\": 2, \"a\": 1, \"abc\": 3, \"B\": 0}");
			// The key "x.ab.c" read from index 2 for 2 characters is "ab", which must match "ab"
			// alone, not its neighbours "a" or "abc".
			Assert.True(root.TryGetChild("x.ab.c", 2, 2, out JSONNode child));
			Assert.Equal(2, child.GetAs<int>());
			// "b" does not find "B", so matching is case-sensitive.
			Assert.False(root.TryGetChild("b.x", 0, 1, out child));
			// Index 0 is "B", not the first key written ("ab"), so children by index follow the
			// same ordinal order as the saved output.
			Assert.True(root.TryGetChild(0, out string key, out child));
			Assert.Equal("B", key);
			// After "ab" is removed, "abc" is still found whole by a key spanning all 3
			// characters.
			root.RemoveChild("ab");
			Assert.True(root.TryGetChild("abc", 0, 3, out child));
			Assert.Equal(3, child.GetAs<int>());
		}

		[Fact]
		public void ModCallbacksAreRegisteredAndSortedByTheirDependencies()
		{
			ModLoader.Callbacks.Create();
			ModLoader.Initialize();
			// Initialize registers the built-in callbacks; one known to hang on OnMainMenuLoaded
			// shows that it ran.
			Assert.Contains(ModLoader.Callbacks.OnMainMenuLoaded.CallbackDescriptions, description => description.Name == "welremex.client.gamemanagerclear");

			ModLoader.ModDescription mod = new ModLoader.ModDescription();
			mod.SetAssembly(typeof(ModCallbackProbe).Assembly);
			ModLoader.ParseAssembly(mod);
			// SortAll orders the newly parsed probe callbacks by their dependency attributes
			// before Invoke runs them.
			ModLoader.Callbacks.SortAll();
			ModCallbackProbe.Calls.Clear();
			ModLoader.Callbacks.OnConnectionScreenDone.Invoke();
			// By index alone the order would be b, c, a, d.
			Assert.Equal(new[] { "d", "a", "b", "c" }, ModCallbackProbe.Calls);

			// The help folder is made first so GenerateDocumentation can write mod_callbacks.md
			// into it.
			Directory.CreateDirectory("gamedata/help");
			ModLoader.Callbacks.GenerateDocumentation();
			string documentation = File.ReadAllText("gamedata/help/mod_callbacks.md");
			// The document lists callbacks in sorted position: d at 0 with its name, method and
			// index 10.
			Assert.Contains("0.\t'probe.d' -> 'Client.Tests.ModCallbackProbe.D' index: 10", documentation);
			Assert.Contains("Parent @ 1 : 'probe.a'", documentation);
		}

		[Fact]
		public async System.Threading.Tasks.Task ModsAreFoundInModAndWorkshopFoldersNewestVersionKeptAndTheWorldStateUpdated()
		{
			// mods/b's modInfo sits two levels deep, so discovery must search below each mod
			// folder.
			Directory.CreateDirectory("gamedata/mods/a");
			Directory.CreateDirectory("gamedata/mods/b/deep");
			Directory.CreateDirectory("workshop/77");
			Directory.CreateDirectory("gamedata/savegames/w");
			File.WriteAllText("gamedata/mods/a/modInfo.json", "[{\"name\": \"fancy\", \"version\": \"1.2.0\"}, {\"name\": \"plain\", \"version\": \"1.0.0\"}]");
			File.WriteAllText("gamedata/mods/b/deep/modInfo.json", "[{\"name\": \"fancy\", \"version\": \"1.10.0\"}]");
			File.WriteAllText("workshop/77/modInfo.json", "[{\"name\": \"plain\", \"version\": \"0.9.0\"}, {\"name\": \"extra\", \"version\": \"2.0.0\"}]");
			// The world's state records fancy at 1.2.0 and a mod named gone that no folder
			// installs.
			File.WriteAllText("gamedata/savegames/w/modstate.json", "{\"entries\": [{\"ModName\": \"fancy\", \"ModVersionLastKnown\": \"1.2.0\", \"Enabled\": true}, {\"ModName\": \"gone\", \"ModVersionLastKnown\": \"1.0.0\", \"Enabled\": true}]}");

			// Steam's workshop item 77, subscribed and installed.
			GameManager.Instance = new UnityEngine.GameObject("GameManager").AddComponent<GameManager>();
			SteamManager.Initialize();
			// The world folder is passed with a trailing slash, and the workshop folders come from
			// Steam's installed items.
			ModLoader.ModLoadingState state = await ModLoader.GetModSettings("gamedata/savegames/w/", SteamManager.GetWorkshopFolders());
			// 1.10 is newer than 1.2 by number; the workshop's older plain is dropped.
			Assert.Equal(new[] { "plain 1.0.0", "fancy 1.10.0", "extra 2.0.0" }, state.ModDescriptions.Select(pair => pair.Item2.name + " " + pair.Item2.version));
			Assert.True(state.TryGetModByName("extra", out var extra));
			// extra is found only in the workshop folder named 77, so its file carries that
			// published id.
			Assert.Equal(77UL, extra.file.ModID.m_PublishedFileId);
			Assert.True(state.TryGetModByName("fancy", out var fancy));
			// Recorded as 1.2.0 but installed as 1.10.0, fancy reports a version change and keeps
			// the Enabled flag from the state file.
			Assert.Equal(ModLoader.ModLoadingState.ModConfigurationFile.EGetEntryResult.VersionChange, state.WorldConfigFile.GetEntry(fancy.file, fancy.mod, false, out var entry));
			Assert.True(entry.EnabledNew);
			// Without permission to add, an unknown mod is Missing; with it, the same lookup
			// reports NewInstall and yields an entry, which is then enabled.
			Assert.Equal(ModLoader.ModLoadingState.ModConfigurationFile.EGetEntryResult.Missing, state.WorldConfigFile.GetEntry(extra.file, extra.mod, false, out entry));
			Assert.Equal(ModLoader.ModLoadingState.ModConfigurationFile.EGetEntryResult.NewInstall, state.WorldConfigFile.GetEntry(extra.file, extra.mod, true, out entry));
			entry.EnabledNew = true;

			// Written for another world with the installed versions; a removed mod's entry stays.
			state.Serialize("copy", true);
			JToken saved = JToken.Parse(File.ReadAllText("gamedata/savegames/copy/modstate.json"))["entries"];
			// Existing entries keep their order with fancy's version brought up to date, and the
			// new extra entry is appended last.
			Assert.Equal(new[] { "fancy 1.10.0 True", "gone 1.0.0 True", "extra 2.0.0 True" }, saved.Select(e => $"{e["ModName"]} {e["ModVersionLastKnown"]} {e["Enabled"]}"));
		}

		[Fact]
		public void VersionFileRunsOnlyTheUpdatersAboveItsVersion()
		{
			Directory.CreateDirectory("gamedata/cache");
			Directory.CreateDirectory("gamedata/savegames");
			File.WriteAllText("gamedata/savegames/client.json", "{}");
			File.WriteAllText("gamedata/savegames/clientversion.json", "{\"version\": {\"Major\": 0, \"Minor\": 7, \"Build\": 0, \"Revision\": 0}, \"logs\": []}");
			// Cleared so a changelog queued by an updater would show up in the assertion below.
			ChangelogMenuManager.QueuedLog = null;
			CheckVersion();
			// 0.7.1.0 is above the file's version and runs; 0.7.0.0 is not and would have deleted
			// client.json and queued its changelog.
			Assert.False(Directory.Exists("gamedata/cache"));
			Assert.True(File.Exists("gamedata/savegames/client.json"));
			Assert.Null(ChangelogMenuManager.QueuedLog);

			// A first start has no version file: every updater runs.
			File.Delete("gamedata/savegames/clientversion.json");
			CheckVersion();
			Assert.False(File.Exists("gamedata/savegames/client.json"));

			// The changelog menu opens on the entry an update queues, the first one here.
			Directory.CreateDirectory("gamedata/changelogs");
			File.WriteAllText("gamedata/changelogs/index.json", "[\"0.7.0.0\", \"0.7.3.3\"]");
			File.WriteAllText("gamedata/changelogs/0.7.0.0.txt", "first");
			File.WriteAllText("gamedata/changelogs/0.7.3.3.txt", "last");
			UnityEngine.GameObject menu = new UnityEngine.GameObject("Changelog");
			menu.SetActive(false);
			UnityEngine.UI.Text text = Wire<UnityEngine.UI.Text>(menu.AddComponent<ChangelogMenuManager>(), "changelogText");
			ChangelogMenuManager.QueuedLog = "0.7.0.0";
			// The menu is activated only after QueuedLog is set, and it shows the text of that
			// entry's file.
			menu.SetActive(true);
			Assert.Equal("first", text.text);
		}

		/// <summary>
		/// CheckVersion empties the updater list once it has run, as the program checks only once.
		/// </summary>
		static void CheckVersion()
		{
			// The static updater list is replaced with an empty one before each call, so the
			// second CheckVersion in a test starts from the same state as the first.
			typeof(VersionTracker).GetField("versionUpdaters", BindingFlags.NonPublic | BindingFlags.Static)
				.SetValue(null, new List<(VersionTracker.Version, Action<JSONNode>)>());
			VersionTrackerClient.CheckVersion();
		}

		[Fact]
		public void TCPWrapperDeliversSmallAndLargePacketsInOrder()
		{
			// Port 0 lets the system pick a free loopback port; the listener is stopped once its
			// single connection has been accepted.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			TCPWrapper client = new TCPWrapper();
			Assert.True(client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port));
			TCPWrapper server = new TCPWrapper(listener.AcceptSocket());
			listener.Stop();

			byte[] large = new byte[200_000];
			// The fixed seed gives the same 200 000 bytes on every run.
			new System.Random(1).NextBytes(large);
			using (ByteBuilder builder = ByteBuilder.Get())
			{
				builder.Write("hello");
				Assert.True(client.SendPacket(builder));
			}
			// The second send uses the raw byte array overload; the first used a builder.
			Assert.True(client.SendPacket(large));

			ByteReader reader = ByteReader.Get();
			// One reader serves both reads; the packets arrive whole and in the order they were
			// sent.
			Assert.Equal("hello", Receive(client, server, reader).ReadString());
			Assert.Equal(large, Receive(client, server, reader).ReadBytes(large.Length));
			client.Close();
			server.Close();
		}

		/// <summary>
		/// Polls the receiving side until it returns something other than NoResult or 5000 ms pass,
		/// calling Update on the sending side between polls. A timeout leaves NoResult and fails
		/// the Success assertion.
		/// </summary>
		static ByteReader Receive(TCPWrapper from, TCPWrapper to, ByteReader reader)
		{
			Stopwatch watch = Stopwatch.StartNew();
			TCPWrapper.SocketResult result;
			while ((result = to.TryReadPacket(reader)) == TCPWrapper.SocketResult.NoResult && watch.ElapsedMilliseconds < 5000)
			{
				from.Update();
				Thread.Sleep(1);
			}
			Assert.Equal(TCPWrapper.SocketResult.Success, result);
			return reader;
		}
	}
}
