/*
 * Makes a group of buttons behave like radio buttons. A static ClickedButton is shared by all
 * instances, so clicking one clears the Selected flag and colour of the button clicked before it.
 * After that, the button runs its configured OnClick event. Hover colouring works as it does for
 * list rows: hover exit is found by polling in Update, and a selected button keeps its colour
 * after the pointer leaves.
 */
using System;
using Shared.Options;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class NetworkTypeSelector : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler
{
	/// <summary>
	/// The field is static, so every selector in the scene shares one current choice.
	/// </summary>
	private static NetworkTypeSelector ClickedButton;
	[Flags]
	private enum SelectedMode
	{
		None     = 0,
		Hover    = 1,
		Selected = 2,
	}

	[SerializeField]
	private bool StartSelected;
	private static Color ColorNone = new Color(83f/255f, 71f/255f, 65f/255f);
	private static Color ColorSelected = new Color(58f/255f, 36f/255f, 18f/255f);
	[SerializeField]
	private UnityEvent OnClick;
	private SelectedMode mode;

	public void OnPointerClick(PointerEventData eventData)
	{
		if (ClickedButton != null && ClickedButton != this)
		{
			ClickedButton.GetComponent<RawImage>().color = ColorNone;
			ClickedButton.mode = ClickedButton.mode & ~SelectedMode.Selected;
		}
		ClickedButton = this;
		mode |= SelectedMode.Selected;
		this.GetComponent<RawImage>().color = ColorSelected;
		if (OnClick != null)
			OnClick.Invoke();
	}

	public void OnPointerEnter(PointerEventData eventData)
	{
		mode |= SelectedMode.Hover;
		this.GetComponent<RawImage>().color = ColorSelected;
	}

	private void OnPointerExit()
	{
		mode = mode & ~SelectedMode.Hover;
		if ((mode & SelectedMode.Selected) != SelectedMode.None)
		{
			this.GetComponent<RawImage>().color = ColorSelected;
			return;
		}
		this.GetComponent<RawImage>().color = ColorNone;
	}

	private void Start()
	{
		// A button marked StartSelected simulates a click when it starts. This passes null event
		// data, which OnPointerClick never reads.
		if (StartSelected)
			OnPointerClick(null);
	}

	private void Update()
	{
		// Because no exit handler is implemented, hover end is found by checking whether this
		// object has left the left mouse's hovered list.
		if ((mode & SelectedMode.Hover) != SelectedMode.None)
			if (!ImprovedInputModule.GetEventDataLeftMouse().buttonData.hovered.Contains(this.gameObject))
				OnPointerExit();
	}
}
