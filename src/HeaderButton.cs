/*
 * Drives a clickable column header that tints on hover and, when clicked, becomes the one selected
 * header and flips its sort direction. A static reference to the last clicked header lets a new
 * click reset the previous one's tint, flag and arrows. The up and down arrow objects hold the
 * sort state, and OnSort receives the new up state. Hover starts through the pointer-enter
 * handler; Update then polls the input module's hovered list to detect when the pointer leaves.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;


public class HeaderButton : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler
{

    [UnityEngine.SerializeField]
    private GameObject ImageUp;
    [UnityEngine.SerializeField]
    private GameObject ImageDown;


    [System.Serializable]
    public class SetSortEvent : UnityEvent<bool>{}
    [UnityEngine.SerializeField]
    private SetSortEvent OnSort;

    static Color32 ColorNone = new Color32(83, 71, 65, 255);
    static Color32 ColorSelected = new Color32(58, 36, 18, 255);

    [System.Flags]
    enum SelectedMode : int {
        None = 0,
        Hover = 1,
        Selected = 2
    }
    /// <summary>
    /// Bit flags, so hover and selection are tracked independently; a selected header keeps its
    /// selected tint after the pointer leaves.
    /// </summary>
    private SelectedMode mode = new SelectedMode();

    /// <summary>
    /// Shared by every HeaderButton instance, so selection is exclusive across all headers.
    /// </summary>
    static HeaderButton ClickedButton;

    public void OnPointerClick(PointerEventData eventData)
    {
        if (ClickedButton != null && ClickedButton != this) {
            ClickedButton.GetComponent<UnityEngine.UI.RawImage>().color = ColorNone;
            ClickedButton.mode &= ~SelectedMode.Selected;
            ClickedButton.ImageUp.SetActive(false);
            ClickedButton.ImageDown.SetActive(false);
        }

        ClickedButton = this;
        mode |= SelectedMode.Selected;
        GetComponent<UnityEngine.UI.RawImage>().color = ColorSelected;

        // The arrow state is the sort state. On the first click ImageUp is inactive, so temp is
        // false: OnSort gets true, the up arrow shows and the down arrow hides. A second click
        // reverses this.
        bool temp = ImageUp.activeSelf;

        OnSort.Invoke(!temp);
        ImageUp.SetActive(!temp);
        ImageDown.SetActive(temp);
    }


    public void OnPointerEnter(PointerEventData eventData)
    {
        mode |= SelectedMode.Hover;
        GetComponent<RawImage>().color = ColorSelected;
    }

    private void OnPointerExit()
    {
        mode &= ~SelectedMode.Hover;
        if ((mode & SelectedMode.Selected) == SelectedMode.Selected) {
            GetComponent<RawImage>().color = ColorSelected; // already selected
        } else {
            GetComponent<RawImage>().color = ColorNone; 
        }
    }

    private void Update() {
        // Polled each frame only while hovered, because exit is detected by checking whether this
        // object is still in the left-mouse hovered list.
        if ((mode & SelectedMode.Hover) == SelectedMode.Hover) {
            if (ImprovedInputModule.GetEventDataLeftMouse().buttonData.hovered.Contains(this.gameObject) == false) {
                OnPointerExit();
            }
        }
    }
}
