/*
 * Lets the player create a world from a subscribed Steam Workshop scenario. On enable it reads
 * each workshop folder's scenarioInfo.json in parallel and fills the dropdown. Selecting an entry
 * loads that scenario's mod settings into the parent menu's mod list. GetOptions returns the
 * options plus a deferred action that the parent runs later: it copies the scenario into a
 * savegame folder, writes the mod state, and sets WorldType to match singleplayer or coop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using static ModLoader;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Collections;
using Welremex.Helpers;
using Welremex.JSON;
using Shared.Options;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class WorkshopSettingsBehaviour : MonoBehaviour{
    private List<WorkshopWorldDescription> WorldDescriptions = new List<WorkshopWorldDescription>();
	public InputField _WorldNameField;
	public Dropdown _WorldOptionsDropdown;
	public TextMeshProUGUI _SelectedWorldDescription;
	public RectTransform _ModMenuParent;
	public SingleplayerMenu _ParentMenu;

	private ModLoadingState ModState;

	public string WorldName { get; set; }
	public WorkshopWorldDescription WorldDescription { get; set; }
	
	private void OnEnable(){
		WorldDescriptions.Clear();
		SetWorldName(null);

		// ForAll blocks until every folder is processed, so the count check below sees all
		// results. The lock is needed because List is not thread-safe.
		SteamManager.GetWorkshopFolders().AsParallel().ForAll(delegate(ValueTuple<ulong, string> tuple)
		{
			WorkshopWorldDescription item;
			if (JSONHelper.Deserialize<WorkshopWorldDescription>(Path.Combine(tuple.Item2, "scenarioInfo.json"), out item))
			{
				// folder is JsonIgnore, so it is never read from the file and is set from the
				// workshop path instead.
				item.folder = tuple.Item2;
				lock (WorldDescriptions)
				{
					WorldDescriptions.Add(item);
				}
			}
		});

		if (WorldDescriptions.Count == 0)
		{
			// The placeholder has no folder, so CanMake rejects it.
			WorldDescriptions.Add(new WorkshopWorldDescription()
			{
				name = "None",
				description = "No subscribed workshop worlds found"
			});
		}
		this._WorldOptionsDropdown.ClearOptions();
		this._WorldOptionsDropdown.AddOptions(WorldDescriptions.Select((WorkshopWorldDescription description) => description.name).ToList());
		this._WorldOptionsDropdown.value = 0;
		this.SetScenarioIndex(0);
	}
	public WorkshopWorldOptions GetOptions(ref Action onCompleteAction)
	{
		// The closure reads WorldName and WorldDescription when it runs, not when GetOptions is
		// called. Mod state is written on a background task while WorldType is rewritten (2 for
		// coop, 1 otherwise), and the wait keeps both finished before the action returns.
		onCompleteAction = () =>
		{
			IOHelper.CopyDirectory(new DirectoryInfo(WorldDescription.folder), new DirectoryInfo("gamedata/savegames/" + WorldName + "/"), true);
			Task t = Task.Run(() =>
			{
				ModState.Serialize(WorldName, true);
			});

			//We rewrite the world type directly here
			
			string settingsPath = "gamedata/savegames/" + WorldName + "/settings_readonly.json";
			JToken token = JSONHelper.DeserializeToToken(settingsPath);

			int oldType = token.Value<int>("WorldType");
			int newType = _ParentMenu.IsCoop() ? 2 : 1;
			if(oldType != newType)
			{
				Log.Write($"Changing WorldType from {oldType} to {newType}");
				token["WorldType"] = newType;

				JSONHelper.SerializeToken(settingsPath, token);
			}

			t.Wait();
		};

		return new WorkshopWorldOptions
		{
			WorkshopPath = this.WorldDescription.folder,
			WorldName = this.WorldName
		};
	}
	public bool CanMake()
	{
		if (string.IsNullOrWhiteSpace(this.WorldName))
		{
			return false;
		}
		if (this.WorldDescription == null)
		{
			return false;
		}
		if (this.WorldDescription.folder == null)
		{
			return false;
		}
		// Refuses to overwrite an existing savegame folder of the same name.
		if (Directory.Exists("gamedata/savegames/" + this.WorldName + "/"))
		{
			return false;
		}
		return true;
	}
	public void SetWorldName(string name)
	{
		this.WorldName = name;
		this._WorldNameField.text = name;
	}
	public void SetScenarioIndex(int i)
	{
		// An out-of-range index clears both the selection and the mod list.
		if (i < 0 || i >= this.WorldDescriptions.Count)
		{
			this.WorldDescription = null;
			this._ParentMenu.ClearModSettings(this._ModMenuParent);
			return;
		}
		this.WorldDescription = this.WorldDescriptions[i];
		this._SelectedWorldDescription.SetText(this.WorldDescription.description);

		//Get mods from the selected world
		ModState = ModLoader.GetModSettings(WorldDescription.folder, SteamManager.GetWorkshopFolders()).Result;

		this._ParentMenu.SpawnModSettings(this._ModMenuParent, ModState, false);
	}

	public class WorkshopWorldDescription
	{
		public string name;

		public string description;

		[JsonIgnore]
		public string folder;
	}
}
