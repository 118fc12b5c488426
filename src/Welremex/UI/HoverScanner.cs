using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Welremex.UI
{
    /// <summary>
    /// Finds the topmost IHoverScannable under the mouse each Scan, and tells it when the hover
    /// begins, stays (with the seconds since it began) and ends.
    /// </summary>
    public class HoverScanner
    {
        private static readonly List<RaycastResult> results = new List<RaycastResult>();

        private IHoverScannable current;
        private double beginTime;

        public void Scan()
        {
            IHoverScannable found = null;
            EventSystem eventSystem = EventSystem.current;
            if (eventSystem != null)
            {
                PointerEventData pointer = new PointerEventData(eventSystem) { position = Input.mousePosition };
                eventSystem.RaycastAll(pointer, results);
                for (int i = 0; i < results.Count && found == null; i++)
                {
                    found = results[i].gameObject.GetComponentInParent<IHoverScannable>();
                }
                results.Clear();
            }

            double now = Time.SecondsSinceStartDoubleThisFrame;
            if (found == current)
            {
                current?.OnStayHover((float)(now - beginTime));
                return;
            }
            IHoverScannable ended = current;
            current = found;
            beginTime = now;
            ended?.OnEndHover();
            found?.OnBeginHover(this);
        }

        /// <summary>
        /// Called by an item whose hover ended on its own side (hidden, destroyed, reused); it
        /// gets no OnEndHover, and is found anew if the mouse stays on it.
        /// </summary>
        public void OnEndHoverPrematurely(IHoverScannable item)
        {
            if (current == item)
            {
                current = null;
            }
        }
    }
}
