/*
 * Tracks the in-game UI state: first person, popup open, or inactive. All child popups, inactive
 * ones included, are collected at Awake and keyed by identifier. Opening a popup first tries to
 * close every popup, then opens the requested ones and unlocks the cursor. TryClosePopups returns
 * to first person with the inventory bar and crosshair shown. A popup may refuse to close; closing
 * then stops and the state is left unchanged.
 */
using System.Collections.Generic;
using System.IO;
using NetworkUI;
using NetworkUI.Items;
using Welremex;
using Welremex.UI.DevMenu;
using Welremex.UI.SettingsMenu;
using Welremex.UI.UnityAdditions;
using UnityEngine;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
	public class InGameMenu : MonoBehaviour
	{
		public static InGameMenu Instance
		{
			get
			{
				return InGameMenu._instance;
			}
		}

		public bool IsMenu
		{
			get
			{
				return this.state != InGameMenu.State.FirstPerson;
			}
		}

		public bool IsPopup
		{
			get
			{
				return this.state == InGameMenu.State.Popup;
			}
		}

		[SerializeField]
		private void Awake()
		{
			InGameMenu._instance = this;
			// RegisterPopup uses Dictionary.Add, so two popups with the same identifier throw at
			// Awake.
			foreach (Popup popup in base.GetComponentsInChildren<Popup>(true))
			{
				this.RegisterPopup(popup.GetPopupIdentifier(), popup);
			}
			base.GetComponentInChildren<InventoryHover>(true).RegisterInstance();
		}

		private void Start()
		{
			SettingsVideo.Reload();
			SettingsVideo.Apply();
			// While the marker file is absent, the game starts on the QuickStart popup; otherwise
			// it goes straight to first person.
			if (!File.Exists("gamedata/savegames/donotshowquickstart"))
			{
				this.ActivatePopup("QuickStart");
				return;
			}
			// The flag is true only for the duration of this close call and is reset right after
			// it.
			InputProcessor.CurrentEventIsF1 = true;
			this.TryClosePopups(true);
			InputProcessor.CurrentEventIsF1 = false;
		}

		private void Update()
		{
			float destructionProgress = ToolActionManager.Implementations.OnHit.DestructionProgress;
			if (destructionProgress > 0f)
			{
				// The slider value changes only while progress is positive, so the hidden slider
				// keeps its last value.
				this.destructionProgress.value = destructionProgress;
			}
			if (this.destructionProgress.gameObject.activeSelf != destructionProgress > 0f)
			{
				this.destructionProgress.gameObject.SetActive(destructionProgress > 0f);
			}
		}

		private bool TryDeactivateAll()
		{
			// The inventory is asked first; if it refuses, nothing else is hidden or changed.
			if (!this.Popups["Inventory"].TrySetPopupState(false))
			{
				return false;
			}
			this.sizeOverlay.SetActive(false);
			this.crosshair.SetActive(false);
			foreach (KeyValuePair<string, Popup> keyValuePair in this.Popups)
			{
				if (!keyValuePair.Value.TrySetPopupState(false))
				{
					Log.Write<string>("Tried to close popup {0} but was refused.", keyValuePair.Value.GetPopupIdentifier());
					// Stops at the first refusal, which can leave earlier popups closed while the
					// state stays as it was.
					return false;
				}
			}
			this.state = InGameMenu.State.Inactive;
			return true;
		}

		/// <summary>
		/// Returns the first popup of type T in dictionary enumeration order, or null when there is
		/// none.
		/// </summary>
		public T GetPopup<T>() where T : Popup
		{
			foreach (KeyValuePair<string, Popup> keyValuePair in this.Popups)
			{
				if (keyValuePair.Value is T t)
				{
					return t;
				}
			}
			return default(T);
		}

		public Popup GetPopup(string name)
		{
			// An unknown name throws KeyNotFoundException, as do IsActivePopup and the
			// ActivatePopup overloads.
			return this.Popups[name];
		}

		public bool IsActivePopup(string name)
		{
			return this.Popups[name].IsActive;
		}

		public void RegisterPopup(string name, Popup popup)
		{
			this.Popups.Add(name, popup);
		}

		public void ActivatePopup(string popupNameA)
		{
			// The result is ignored, so the popup opens even if another popup refused to close.
			this.TryDeactivateAll();
			this.Popups[popupNameA].TrySetPopupState(true);
			this.state = InGameMenu.State.Popup;
			GameManager.SetCursorLock(false);
		}

		public void ActivatePopup(string popupNameA, string popupNameB)
		{
			this.TryDeactivateAll();
			this.Popups[popupNameA].TrySetPopupState(true);
			this.Popups[popupNameB].TrySetPopupState(true);
			GameManager.SetCursorLock(false);
			this.state = InGameMenu.State.Popup;
		}

		public bool TryClosePopups(bool lockMouse = true)
		{
			if (this.TryDeactivateAll())
			{
				this.Popups["InventoryBar"].TrySetPopupState(true);
				this.crosshair.SetActive(true);
				if (lockMouse)
				{
					GameManager.SetCursorLock(true);
				}
				this.state = InGameMenu.State.FirstPerson;
				return true;
			}
			return false;
		}

		public void ToggleDevMenu()
		{
			Behaviour component = base.GetComponent<ShaderFeatures>();
			component.enabled = !component.enabled;
		}

		public void ToggleInventory(int tab)
		{
			// From first person this opens the inventory on the given tab. Otherwise it only
			// closes, and only when the inventory is the open popup; the tab is then ignored.
			if (this.state == InGameMenu.State.FirstPerson)
			{
				this.GetPopup<InventoryMenu>().SetTabIndex(tab);
				this.ActivatePopup("Inventory", "InventoryBar");
				return;
			}
			if (this.Popups["Inventory"].IsActive)
			{
				this.TryClosePopups(true);
			}
		}

		public void SetInventoryBarDescription(string text)
		{
			this.inventoryBarDescription.SetText(text);
		}

		public void ShowSelectionSize(bool state)
		{
			this.sizeOverlay.SetActive(state);
		}

		public void SetSelectionText(string text)
		{
			this.sizeOverlay.SetText(text);
		}

		/// <summary>
		/// Returns true when the escape key was used. A chat box that closed recently takes the
		/// press, so it does not also close popups.
		/// </summary>
		public bool OnEscape()
		{
			if (this.chatBox.ClosedRecently)
			{
				return true;
			}
			if (this.state == InGameMenu.State.Popup)
			{
				this.TryClosePopups(true);
				return true;
			}
			return false;
		}

		private static InGameMenu _instance;

		[SerializeField]
		private GameObject crosshair;

		[SerializeField]
		private SelectionSizeOverlay sizeOverlay;

		[SerializeField]
		private InventoryBarDescription inventoryBarDescription;

		[SerializeField]
		private ChatBox chatBox;

		[SerializeField]
		private Slider destructionProgress;

		private readonly Dictionary<string, Popup> Popups = new Dictionary<string, Popup>();

		private InGameMenu.State state = InGameMenu.State.FirstPerson;

		private enum State
		{
			Invalid,
			Inactive,
			FirstPerson,
			Popup
		}
	}
}
