/*
 * Plays a random menu browse clip on pointer enter while GameManager.IsFocused is true.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class ButtonBrowseOnHover : MonoBehaviour, IPointerEnterHandler
{
	/* (Called by UnityEngine) */
	public void OnPointerEnter(PointerEventData eventData)
	{
		if (GameManager.IsFocused)
			AudioManager.PlayRandomMenuBrowseclip();
	}
}
