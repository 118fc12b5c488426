using System;
using System.Collections.Generic;
using Shared;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ColonySurvival.Client.UI.Ingame;
using MainMenu = ColonySurvival.Client.Scenes.MainMenu.Base.ManagementObject;
using FirstPerson = ColonySurvival.Client.Scenes.Ingame.FirstPerson.ManagementObject;

/// <summary>
/// Reads the bound keys. Registered key-down actions run in Update, except while typing in an
/// input field, in the splash or main menu, or in a game menu (cursor free), unless their key was
/// allowed there.
/// </summary>
public static class InputManager
{
	/// <summary>
	/// Real time of the last frame the fly fast or fly slow key was held outside menus.
	/// </summary>
	public static float FlyingSpeedQuickLast;
	public static float FlyingSpeedSlowLast;

	private static readonly List<KeyValuePair<EInputKey, Action>> keyDownActions = new List<KeyValuePair<EInputKey, Action>>();
	private static readonly HashSet<EInputKey> allowedInGameMenu = new HashSet<EInputKey>();
	private static readonly HashSet<EInputKey> allowedInMainMenu = new HashSet<EInputKey>();
	private static readonly HashSet<EInputKey> allowedWhileTyping = new HashSet<EInputKey>();

	static InputManager()
	{
		// Escape closes the open main menu sub-menu, or in the game the chat, popups or escape menu.
		RegisterKeyDown(EInputKey.Escape, () =>
		{
			if (GameSceneManager.IsMainMenuLoaded)
			{
				MainMenu.OnEscape();
			}
			else if (GameSceneManager.IsFirstPersonSceneLoaded)
			{
				FirstPerson.OnEscape();
			}
		});
		AllowKeyWhileMainMenu(EInputKey.Escape);
		AllowKeyWhileGameMenu(EInputKey.Escape);
		AllowKeyWhileTyping(EInputKey.Escape);
		// Tab 3 is the colony's, as the banner opens it. The toggles also close the open inventory.
		RegisterInGame(EInputKey.ToggleInventory, menu => menu.ToggleInventory(0));
		RegisterInGame(EInputKey.ToggleColonyTab, menu => menu.ToggleInventory(3));
		AllowKeyWhileGameMenu(EInputKey.ToggleInventory);
		AllowKeyWhileGameMenu(EInputKey.ToggleColonyTab);
		RegisterInGame(EInputKey.ToggleQuickStartPopup, menu => FirstPerson.ToggleQuickStart());
		AllowKeyWhileGameMenu(EInputKey.ToggleQuickStartPopup);
		RegisterInGame(EInputKey.ToggleChat, menu => menu.ActivatePopup("ChatBox"));
		RegisterInGame(EInputKey.ToggleDevMenu, menu => menu.ToggleDevMenu());
		for (int i = 0; i < Inventory.SlotCount; i++)
		{
			int slot = i;
			RegisterInGame(EInputKey.Inventory1 + (uint)i, menu => Inventory.Select(slot));
		}
	}

	/// <summary>
	/// The in-game keys act on the in-game menu, which lives while the FirstPerson scene is loaded,
	/// and not under the escape menu.
	/// </summary>
	private static void RegisterInGame(EInputKey key, Action<InGameMenu> action)
	{
		RegisterKeyDown(key, () =>
		{
			if (GameSceneManager.IsFirstPersonSceneLoaded && !GameSceneManager.IsFirstPersonSceneEscapeMenu)
			{
				action(InGameMenu.Instance);
			}
		});
	}

	/// <summary>
	/// The cursor is free whenever a menu, popup or the chat is open.
	/// </summary>
	public static bool IsInMenu => !CursorWrapper.IsLocked;

	private static bool IsTyping
	{
		get
		{
			EventSystem eventSystem = EventSystem.current;
			GameObject selected = eventSystem == null ? null : eventSystem.currentSelectedGameObject;
			return selected != null && (selected.GetComponent<InputField>() != null || selected.GetComponent<TMP_InputField>() != null);
		}
	}

	public static void RegisterKeyDown(EInputKey key, Action action)
	{
		keyDownActions.Add(new KeyValuePair<EInputKey, Action>(key, action));
	}

	public static void AllowKeyWhileGameMenu(EInputKey key)
	{
		allowedInGameMenu.Add(key);
	}

	public static void AllowKeyWhileMainMenu(EInputKey key)
	{
		allowedInMainMenu.Add(key);
	}

	public static void AllowKeyWhileTyping(EInputKey key)
	{
		allowedWhileTyping.Add(key);
	}

	/// <summary>
	/// Whether the bound key is held, in or out of menus.
	/// </summary>
	public static bool GetKeyState(EInputKey key)
	{
		return Input.GetKey(SavedVariables.Get.GetKey(key));
	}

	public static void Update()
	{
		if (!IsInMenu)
		{
			if (GetKeyState(EInputKey.FlyFast))
			{
				FlyingSpeedQuickLast = Time.realtimeSinceStartup;
			}
			if (GetKeyState(EInputKey.FlySlow))
			{
				FlyingSpeedSlowLast = Time.realtimeSinceStartup;
			}
		}

		bool typing = IsTyping;
		bool mainMenu = GameSceneManager.IsSplashOrMainMenu;
		bool gameMenu = !mainMenu && IsInMenu;
		SavedVariables.Variables variables = SavedVariables.Get;
		// By index, since an action may register more.
		for (int i = 0; i < keyDownActions.Count; i++)
		{
			EInputKey key = keyDownActions[i].Key;
			if (!Input.GetKeyDown(variables.GetKey(key))
				|| (typing && !allowedWhileTyping.Contains(key))
				|| (mainMenu && !allowedInMainMenu.Contains(key))
				|| (gameMenu && !allowedInGameMenu.Contains(key)))
			{
				continue;
			}
			keyDownActions[i].Value();
		}
	}
}
