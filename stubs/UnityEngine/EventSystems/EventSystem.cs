// Stand-in for Unity's UnityEngine.EventSystems.EventSystem and UIBehaviour: the current event system and its selection; raycasts find nothing.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake()
        {
        }
    }

    /// <summary>
    /// current is the first enabled EventSystem still alive. Unlike Unity, RaycastAll always clears
    /// the list, and IsPointerOverGameObject is always false.
    /// </summary>
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();

        public static EventSystem current
        {
            get
            {
                systems.RemoveAll(s => s == null);
                return systems.Count > 0 ? systems[0] : null;
            }
        }

        public GameObject currentSelectedGameObject { get; private set; }

        void OnEnable()
        {
            systems.Add(this);
        }

        void OnDisable()
        {
            systems.Remove(this);
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            currentSelectedGameObject = selected;
        }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
        }

        public bool IsPointerOverGameObject()
        {
            return false;
        }
    }
}
