/*
 * Relays pointer enter and exit events from Unity's event system to UnityEvents configured in the
 * inspector, skipping any event left unassigned.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace Welremex.UI.UnityAdditions
{
    public class OnHoverExtension : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public UnityEvent onPointerEnter;
        public UnityEvent onPointerExit;
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (onPointerEnter != null)
                onPointerEnter.Invoke();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (onPointerExit != null)
                onPointerExit.Invoke();
        }
    }
}
