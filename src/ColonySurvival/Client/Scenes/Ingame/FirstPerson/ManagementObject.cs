using System;
using ColonySurvival.Client.UI.Ingame;
using UnityEngine;

namespace ColonySurvival.Client.Scenes.Ingame.FirstPerson
{
	/// <summary>
	/// Drives the in-game scene. It runs OnLoad once the scene has started, and passes the popup and
	/// selection calls of the tools on to the in-game menu.
	/// </summary>
	public class ManagementObject : MonoBehaviour
	{
		/// <summary>
		/// Set by the connecting screen before the scene loads.
		/// </summary>
		public static Action OnLoad;

		private void Start()
		{
			OnLoad?.Invoke();
		}

		/// <summary>
		/// Escape closes the escape menu; else the in-game menu takes it (chat, popups); else it opens
		/// the escape menu with the cursor free.
		/// </summary>
		public static void OnEscape()
		{
			if (GameSceneManager.IsFirstPersonSceneEscapeMenu)
			{
				if (GameSceneManager.TryUnloadSceneHelper(GameSceneManager.EScene.EscapeMenu))
				{
					GameManager.SetCursorLock(true);
				}
			}
			else if (!InGameMenu.Instance.OnEscape() && GameSceneManager.TryLoadSceneHelper(GameSceneManager.EScene.EscapeMenu))
			{
				GameManager.SetCursorLock(false);
			}
		}

		/// <summary>
		/// The quick start key opens the quick start help, or closes it as the F1 event.
		/// </summary>
		public static void ToggleQuickStart()
		{
			if (!InGameMenu.Instance.IsActivePopup("QuickStart"))
			{
				ActivatePopup("QuickStart");
				return;
			}
			InputProcessor.CurrentEventIsF1 = true;
			ClosePopup(true);
			InputProcessor.CurrentEventIsF1 = false;
		}

		public static void ActivatePopup(string popupName)
		{
			InGameMenu.Instance.ActivatePopup(popupName);
		}

		public static void ClosePopup(bool lockMouse)
		{
			InGameMenu.Instance.TryClosePopups(lockMouse);
		}

		/// <summary>
		/// A click on the world starts the fade of the selected item's description.
		/// </summary>
		public static void TriggerVoxelSelection()
		{
			InGameMenu.Instance.SetInventoryBarDescription(null);
		}

		public static void ShowSelectionSize(bool show)
		{
			InGameMenu.Instance.ShowSelectionSize(show);
		}

		public static void SetSelectionText(string text)
		{
			InGameMenu.Instance.SetSelectionText(text);
		}
	}
}
