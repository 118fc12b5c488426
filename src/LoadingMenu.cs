/*
 * Lists the folders under gamedata/savegames, sorts them and manages which world is selected for
 * loading or deletion. ReloadList classifies each folder from its settings_readonly.json and
 * regions folder, and creates one LoadingMenuItem per folder. It then re-sorts the list, using the
 * nameSorting and dateSorting states to choose a comparer. Items call back into SetNewSelectedItem
 * when clicked. That method records the world name and its mod state, and the load, delete and
 * mod-change actions all act on this recorded selection. Opening the menu through SetActive(true)
 * clears the selection and sorting state before rebuilding the list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Helpers;
using Welremex.UI.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

//Stores the current list criteria, and sorts etc
public class LoadingMenu : MonoBehaviour
{
	public enum ELoadWorldState
	{
		Folder,
		LegacyWorld,
		LoadableWorld,
		Singleplayer,
		Coop,
	}

	/// <summary>
	/// This base path is also used as a prefix for world folder names, so it must keep its trailing
	/// slash.
	/// </summary>
	private const string SavedGameFilePath = "gamedata/savegames/";

	public SingleplayerMenu MenuParent;
	public LoadingMenuItem ItemPrototype;
	public RectTransform ItemContainer;
	public Sprite DescendingSprite;
	public Sprite AscendingSprite;
	public Sprite TransparentSprite;
	public Image NameSortIndicator;
	public Image DateSortIndicator;
	public Text WorldDeleteSubject;
	public Button[] WorldDependentButtons;
	public TextMeshProUGUI WorldNameText;
	public RectTransform WorldDetailsContentParent;

	private List<LoadingMenuItem> items = new List<LoadingMenuItem>(10);
	private LoadingMenuItem currentSelectedItem;
	private string currentSelectedWorld;
	private ModLoader.ModLoadingState currentSelectedWorldMods;

	//0 - no sorting, 1 - ascending, 2 - descending
	private int dateSorting, nameSorting;

	public GameObject ModsChangedMenu;
	public TextMeshProUGUI ModsChangedText;

	public void SetActive(bool state)
	{
		// Returns early if the state is unchanged, so showing an already visible menu does not
		// reset the selection or reload the list.
		if (gameObject.activeSelf == state)
			return;

		gameObject.SetActive(state);
		if (state)
		{
			//we need to reset selected world and disable all buttons
			SetNewSelectedItem(null, null);
			//Reset so reload is predicatble
			dateSorting = 0;
			nameSorting = 0;
			ReloadList();
		}
	}

	public void SerializeModState(string worldName, bool updateVersions)
	{
		currentSelectedWorldMods.Serialize(worldName, updateVersions);
	}

	//Called from item and this
	public void SetNewSelectedItem(LoadingMenuItem item, string worldName)
	{
		// The previous item is reset only if it differs from the new one; reselecting the same
		// item keeps its highlight.
		if (currentSelectedItem != null && currentSelectedItem != item)
			currentSelectedItem.OnResetSelection();
		currentSelectedItem = item;
		currentSelectedWorld = worldName;
		if (item != null)
			item.OnSetSelection();
		foreach (Button b in WorldDependentButtons)
			b.interactable = item != null;
		WorldNameText.SetText("Selected World: " + worldName);
		// When nothing is selected, a null mod state is passed on; otherwise the world folder's
		// mod settings are loaded synchronously.
		if (worldName == null)
			currentSelectedWorldMods = null;
		else
			currentSelectedWorldMods = ModLoader.GetModSettings(SavedGameFilePath + worldName + "/", SteamManager.GetWorkshopFolders()).Result;
		MenuParent.SpawnModSettings(WorldDetailsContentParent, currentSelectedWorldMods, false);
	}

	private void ReloadList()
	{
		// Existing item GameObjects are destroyed before rebuilding, so the list never holds stale
		// entries.
		for (int a = 0; a < items.Count; a++)
			Destroy(items[a].gameObject);
		items.Clear();
		IOHelper.CreateDirectoryFromFile(SavedGameFilePath);
		// The query runs in parallel, so results arrive in no fixed order. The sort after the loop
		// makes the final order deterministic. Items are still instantiated one at a time by this
		// foreach.
		foreach ((string Name, ELoadWorldState State, string LastWriteTime) world in Directory.GetDirectories(SavedGameFilePath, "*", SearchOption.TopDirectoryOnly)
			.AsParallel()
			.Select(directory => (Path: directory, Token: JSONHelper.DeserializeToToken(directory + "/settings_readonly.json"), HasRegions: Directory.Exists(directory + "/regions")))
			.Select(tuple =>
			{
				// The folder's own write time serves as the sort key for every state except
				// LoadableWorld. The date string is year-first and zero-padded, so comparing the
				// strings gives chronological order.
				string lastEditFull = Directory.GetLastWriteTime(tuple.Path).ToString("yyyy-MM-dd - HH:mm");
				string name = System.IO.Path.GetFileName(tuple.Path);
				// With no settings token, a folder with a regions subfolder counts as a legacy
				// save, and any other folder counts as a plain folder.
				if (tuple.Token == null)
				{
					if (tuple.HasRegions)
						return (name, ELoadWorldState.LegacyWorld, lastEditFull); //very old save type
					return (name, ELoadWorldState.Folder, lastEditFull); //user folder
				}
				int val = tuple.Token.GetAsOrDefault<int>("WorldType", 0);
				if (val == 0) //world type Base
				{
					// Loadable worlds are dated by their settings_variable.json file rather than
					// by the folder.
					string lastWriteVar = File.GetLastWriteTime(tuple.Path + "/settings_variable.json").ToString("yyyy-MM-dd - HH:mm");
					return (name, ELoadWorldState.LoadableWorld, lastWriteVar);
				}
				//world type Singleplayer and CoopHosted, and whatever else, gets shortcircuited to disabled loads
				return (name, MenuParent.GetLoadWorldListItemState(val), lastEditFull);
			}))
		{
			LoadingMenuItem item = Instantiate(ItemPrototype);
			item.SetData(world.Name, world.LastWriteTime, world.State, ItemContainer);
			items.Add(item);
		}

		if (nameSorting != 0)
		{
			// SortAlphabet toggles direction, so the state is flipped first; the toggle then
			// restores the direction used before the reload. For example, 2 becomes 1, and
			// SortAlphabet sets it back to 2 with the same comparer.
			nameSorting = nameSorting == 1 ? 2 : 1; //Trick to re-enter name sorting
			SortAlphabet();
		}
		else if (dateSorting != 0)
		{
			dateSorting = dateSorting == 1 ? 2 : 1; //Trick to reenter date sorting
			SortDate();
		}
		else //default sorting on enter state
		{
			SortDate();
		}

		// Clears the selection fields only. Buttons and the highlight are left as
		// SetNewSelectedItem set them.
		currentSelectedItem = null;
		currentSelectedWorld = null;
	}

	public void SortAlphabet()
	{
		// When the state is 0 or 1, the list is sorted with CompareByNameDescending and the state
		// becomes 2; when it is 2, the list uses CompareByNameAscending and the state becomes 1.
		if (nameSorting == 0 || nameSorting == 1)
		{
			items.Sort(LoadingMenuItem.CompareByNameDescending);
			NameSortIndicator.sprite = DescendingSprite;
			nameSorting = 2;
		}
		else
		{
			items.Sort(LoadingMenuItem.CompareByNameAscending);
			NameSortIndicator.sprite = AscendingSprite;
			nameSorting = 1;
		}
		dateSorting = 0;
		DateSortIndicator.sprite = TransparentSprite;
		// Sibling indices are updated so the on-screen order matches the sorted list.
		for (int i = 0; i < items.Count; i++)
			items[i].SetIndex(i);
	}

	public void SortDate()
	{
		// Only state 1 switches to CompareByDateDescending. States 0 and 2 both use
		// CompareByDateAscending, so the first date sort always sets state 1.
		if (dateSorting == 1)
		{
			items.Sort(LoadingMenuItem.CompareByDateDescending);
			DateSortIndicator.sprite = DescendingSprite;
			dateSorting = 2;
		}
		else
		{
			items.Sort(LoadingMenuItem.CompareByDateAscending);
			DateSortIndicator.sprite = AscendingSprite;
			dateSorting = 1;
		}
		NameSortIndicator.sprite = TransparentSprite;
		nameSorting = 0;
		for (int i = 0; i < items.Count; i++)
			items[i].SetIndex(i);
	}

	public void CheckModsLoadWorld()
	{
		if (currentSelectedWorld != null)
		{
			List<SingleplayerMenu.ModMenuManager.Item> modItems = MenuParent.GetModChangeItems();

			StringBuilder stringBuilder = new StringBuilder().AppendFormat(Locale.GetTranslation("singleplayermenu.modschanged.main"), currentSelectedWorld).AppendLine().AppendLine();

			bool hasChanged = false;

			for (int index = 0; index < modItems.Count; index++)
			{
				SingleplayerMenu.ModMenuManager.Item item = modItems[index];

				// Each item appends its own change text to the shared builder. The |= ensures a
				// single changed item is enough to trigger the warning.
				hasChanged |= item.GetModsChangedString(stringBuilder);
			}

			if (hasChanged)
			{
				ModsChangedMenu.SetActive(true);
				ModsChangedText.SetText(stringBuilder);
				// Hiding the menu with SetActive(false) keeps currentSelectedWorld, so LoadWorld
				// can still act on it from the mods-changed dialog.
				SetActive(false);
			}
			else LoadWorld();
		}
	}

	//wrap for onclicks
	public void LoadWorld()
	{
		if (currentSelectedWorld != null)
		{
			ModsChangedMenu.SetActive(false);
			MenuParent.CompleteLoadSettings(currentSelectedWorld);
		}
	}

	public void DeleteWorld()
	{
		// The whitespace check stops an empty name from turning the delete path into the savegames
		// root itself.
		if (!string.IsNullOrWhiteSpace(currentSelectedWorld))
		{
			WorldDeleteSubject.text = currentSelectedWorld;
			MenuParent.SetSubMenuIndex(3);
		}
	}

	public void ConfirmDeleteWorld()
	{
		if (!string.IsNullOrWhiteSpace(currentSelectedWorld))
		{
			// Deletes the world folder and everything inside it, with no further confirmation at
			// this point.
			Directory.Delete(SavedGameFilePath + currentSelectedWorld, true);
			MenuParent.SetSubMenuIndex(1);
		}
	}
}
