// Stand-in for Unity's UnityEngine.EventSystems input modules: keep the mouse's per-button pointer data; with no input device nothing is raycast or sent.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// The modules never read input. GetMousePointerEventData returns one lazily made MouseState,
    /// whose per-button data is created on the first request and never updated; Unity refreshes it
    /// from the mouse on each call.
    /// </summary>
    [RequireComponent(typeof(EventSystem))]
    public abstract class BaseInputModule : UIBehaviour
    {
    }

    public abstract class PointerInputModule : BaseInputModule
    {
        public class MouseButtonEventData
        {
            public PointerEventData buttonData;
        }

        public class ButtonState
        {
            public MouseButtonEventData eventData { get; set; }
        }

        protected class MouseState
        {
            readonly List<ButtonState> states = new List<ButtonState>();
            readonly EventSystem eventSystem;

            internal MouseState(EventSystem eventSystem)
            {
                this.eventSystem = eventSystem;
            }

            public ButtonState GetButtonState(PointerEventData.InputButton button)
            {
                foreach (ButtonState state in states)
                {
                    if (state.eventData.buttonData.button == button)
                    {
                        return state;
                    }
                }
                PointerEventData data = new PointerEventData(eventSystem) { button = button };
                ButtonState created = new ButtonState { eventData = new MouseButtonEventData { buttonData = data } };
                states.Add(created);
                return created;
            }
        }

        MouseState mouseState;

        protected virtual MouseState GetMousePointerEventData()
        {
            mouseState ??= new MouseState(GetComponent<EventSystem>());
            return mouseState;
        }
    }

    public class StandaloneInputModule : PointerInputModule
    {
    }
}
