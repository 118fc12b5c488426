// Stand-in for Unity's UnityEngine.EventSystems event data and pointer handler interfaces: plain data, handlers are called by whoever sends the event.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Plain data holders. pointerCurrentRaycast is always a default RaycastResult whose gameObject
    /// is null, since nothing here raycasts, and the constructors ignore their EventSystem.
    /// </summary>
    public interface IEventSystemHandler
    {
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }

        public bool used { get; private set; }

        public void Use()
        {
            used = true;
        }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left,
            Right
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public List<GameObject> hovered = new List<GameObject>();

        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public RaycastResult pointerCurrentRaycast { get; }
    }
}
