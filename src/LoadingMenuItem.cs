/*
 * Acts as one row in the world list. It shows a name and either a date or a status label, and
 * tracks hover and selection as independent flags. Only rows in the LoadableWorld state react to
 * hover or clicks, and a click forwards the selection to the parent LoadingMenu. Hover exit is
 * detected by polling the input module's hovered list in Update rather than through an exit
 * handler. The static comparers give LoadingMenu its sort orders.
 */
using System;
using Welremex.Helpers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class LoadingMenuItem : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler
{
	/// <summary>
	/// Flags let hover and selection coexist, so leaving a selected row can restore the selected
	/// colour instead of the default.
	/// </summary>
	[Flags]
	private enum SelectedMode
	{
		None     = 0,
		Hover    = 1,
		Selected = 2,
	}

	private static Color ColorNone = new Color(0.4f, 0.4f, 0.4f);
	private static Color ColorSelected = new Color(0.2f, 0.2f, 0.2f);
	private static Color ColorUnavailable = new Color(99f / 255f, 34f / 255f, 28f / 255f);

	private LoadingMenu loadMenu;

	private Text worldName;
	private Text worldDate;

	private SelectedMode selectedMode;
	private string lastEditDate;
	private LoadingMenu.ELoadWorldState worldState;

	public void SetData(string name, string date, LoadingMenu.ELoadWorldState loadWorldState, RectTransform transf)
	{
		// The prefab must have Text components on its first two children, holding the name and the
		// date.
		worldName = transform.GetChild(0).GetComponent<Text>();
		worldDate = transform.GetChild(1).GetComponent<Text>();
		worldName.text = name;
		lastEditDate = date;
		worldState = loadWorldState;
		switch (loadWorldState)
		{
			case LoadingMenu.ELoadWorldState.Coop:
				worldDate.text = "Co-op world";
				break;
			case LoadingMenu.ELoadWorldState.Folder:
				worldDate.text = "Folder";
				break;
			case LoadingMenu.ELoadWorldState.LegacyWorld:
				worldDate.text = "Requires older version";
				break;
			// Any other state, in practice LoadableWorld, shows the edit date itself.
			default:
				worldDate.text = date;
				break;
			case LoadingMenu.ELoadWorldState.Singleplayer:
				worldDate.text = "Singleplayer world";
				break;
		}
		// Non-loadable rows are tinted in the unavailable colour. They never receive hover or
		// selection colours because their handlers ignore them.
		GetComponent<Image>().color = loadWorldState == LoadingMenu.ELoadWorldState.LoadableWorld ? ColorNone : ColorUnavailable;
		transform.SetParent(transf);
		gameObject.SetActive(true);
		// The parent is set before this lookup; done in the opposite order, GetComponentInParent
		// would not find the LoadingMenu.
		loadMenu = GetComponentInParent<LoadingMenu>();
	}

	public void OnResetSelection()
	{
		GetComponent<Image>().color = ColorNone;
		selectedMode = selectedMode & ~SelectedMode.Selected;
	}

	public void OnSetSelection()
	{
		GetComponent<Image>().color = ColorSelected;
		selectedMode |= SelectedMode.Selected;
	}

	public static int CompareByDateDescending(LoadingMenuItem a, LoadingMenuItem b)
	{
		// These compare the "yyyy-MM-dd - HH:mm" strings. For example, "2021-03-05 - 09:00" sorts
		// before "2021-11-01 - 08:00" because the fields are year-first and zero-padded.
		return string.Compare(a.lastEditDate, b.lastEditDate);
	}

	public static int CompareByDateAscending(LoadingMenuItem a, LoadingMenuItem b)
	{
		return -string.Compare(a.lastEditDate, b.lastEditDate);
	}

	public static int CompareByNameDescending(LoadingMenuItem a, LoadingMenuItem b)
	{
		return string.Compare(a.worldName.text, b.worldName.text);
	}

	public static int CompareByNameAscending(LoadingMenuItem a, LoadingMenuItem b)
	{
		return -string.Compare(a.worldName.text, b.worldName.text);
	}

	public void SetIndex(int i)
	{
		// Setting the sibling index moves the row within its layout container to the sorted
		// position.
		transform.SetSiblingIndex(i);
	}

	public void OnPointerEnter(PointerEventData eventData)
	{
		if (worldState == LoadingMenu.ELoadWorldState.LoadableWorld)
		{
			selectedMode |= SelectedMode.Hover;
			GetComponent<Image>().color = ColorSelected;
		}
	}

	public void OnPointerClick(PointerEventData eventData)
	{
		if (worldState == LoadingMenu.ELoadWorldState.LoadableWorld)
		{
			loadMenu.SetNewSelectedItem(this, worldName.text);
		}
	}

	private void Update()
	{
		if (worldState == LoadingMenu.ELoadWorldState.LoadableWorld)
		{
			// Each frame, a hovered row checks whether the left-mouse event data still lists it as
			// hovered; if not, it runs the exit logic.
			if ((selectedMode & SelectedMode.Hover) != SelectedMode.None)
				if (!ImprovedInputModule.GetEventDataLeftMouse().buttonData.hovered.Contains(this.gameObject))
					OnPointerExit();
		}
	}

	private void OnPointerExit()
	{
		if (worldState == LoadingMenu.ELoadWorldState.LoadableWorld)
		{
			selectedMode = selectedMode & ~SelectedMode.Hover;
			// If the row is still selected, it keeps the selected colour after the hover ends.
			if ((selectedMode & SelectedMode.Selected) != SelectedMode.None)
			{
				GetComponent<Image>().color = ColorSelected;
				return;
			}
			GetComponent<Image>().color = ColorNone;
		}
	}
}
