using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Welremex.JSON;
using Xunit;

namespace Client.Tests
{
	/// <summary>
	/// Welremex.Application.Kill is one-way for a process, so the example player runs as a child
	/// process, from a temporary install folder that holds its build output and gamedata.
	/// </summary>
	public class StartTests : TempDirectoryTest
	{
		[Fact]
		public void PlayerStartsRunsFramesAndQuits()
		{
			string install = Environment.CurrentDirectory;
			string build = AppContext.BaseDirectory;
			foreach (string file in Directory.GetFiles(build).Concat(Directory.GetFiles(Path.Combine(build, "gamedata"), "*", SearchOption.AllDirectories)))
			{
				string target = Path.Combine(install, Path.GetRelativePath(build, file));
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target);
			}
			// The mod OnQuit callback ClearCache deletes it.
			string cache = Path.Combine(install, "tmp", "pip_cs_cache");
			Directory.CreateDirectory(cache);

			Assert.Contains("Ran 30 frames", Run(install));
			string log = File.ReadAllText(Assert.Single(Directory.GetFiles("gamedata/logs/client")));
			Assert.Contains("Unity version: ", log);
			Assert.Contains("OS: ", log);
			Assert.Contains("CurrentDirectory: " + install + Environment.NewLine, log);
			Assert.DoesNotContain("Exception", log);
			// Logged by a quit hook after the mod OnQuit callbacks, before the log thread is joined.
			Assert.Contains("[SteamAPI] Succesfully shut down", log);
			Assert.False(Directory.Exists(cache));
			JSONNode stored = JSON.Deserialize("gamedata/savegames/clientversion.json");
			Assert.Equal(VersionTrackerClient.CurrentVersion, new VersionTracker.Version(stored["version"]));

			Run(install);
			log = File.ReadAllText(Directory.GetFiles("gamedata/logs/client").Max());
			Assert.Contains("Detected version " + VersionTrackerClient.CurrentVersion, log);
			Assert.DoesNotContain("Exception", log);
		}

		/// <summary>
		/// Starts the player from another working directory; it makes its own folder the install root.
		/// </summary>
		static string Run(string install)
		{
			ProcessStartInfo start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
			{
				ArgumentList = { Path.Combine(install, "Player.dll"), "--frames", "30" },
				WorkingDirectory = Path.Combine(install, "tmp"),
				RedirectStandardOutput = true
			};
			start.Environment["TMPDIR"] = start.WorkingDirectory;
			using (Process process = Process.Start(start))
			{
				Task<string> output = process.StandardOutput.ReadToEndAsync();
				if (!process.WaitForExit(60000))
				{
					process.Kill(true);
				}
				Assert.Equal(0, process.ExitCode);
				return output.Result;
			}
		}
	}
}
