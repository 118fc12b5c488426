/*
 * Shows incoming chat lines in a pooled scroll view and sends typed lines to the server unless the
 * chat command handler claims them. The box moves between three states: hidden; auto-shown after a
 * new line, with the input disabled and a light background; and opened by hand, with focused
 * input, an unlocked cursor and a darker background. An auto-shown box hides itself in Update six
 * seconds after the last line arrived. A box opened by hand stays until submit, a click outside or
 * a popup close. ChatBoxBlocker reports presses outside a given rect, and OnClickedMiss can answer
 * them.
 */
using Welremex;
using Welremex.UI;
using Shared;
using Shared.Networking;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Time = UnityEngine.Time;

namespace ColonySurvival.Client.UI.Ingame
{
    public class ChatBox : Popup
    {
        static ChatBox _instance;
        /// <summary>
        /// Found lazily among the in-game menu's children, inactive ones included. The font, line
        /// capacity and both background alphas from saved settings are applied once, on the first
        /// lookup that finds the box. Returns null while no menu exists.
        /// </summary>
        public static ChatBox Instance
        {
            get
            {
                if (_instance == null && InGameMenu.Instance != null)
                {
                    _instance = InGameMenu.Instance.GetComponentInChildren<ChatBox>(true);
                    if (_instance != null)
                    {
                        var vars = SavedVariables.Get;
                        _instance.scrollView.Prototype.GetComponent<TMP_Text>().font = FontAssigner.GetFontTMP(FontAssigner.EFontType.AverageSans);
                        _instance.scrollView.Implementation.SetCapacity(vars.ChatboxCapacity);
                        autoOpen.a = vars.ChatboxAutoOpenAlpha;
                        manualOpen.a = vars.ChatboxManualOpenAlpha;
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Shared background colours. The Instance getter replaces only their alpha.
        /// </summary>
        static Color autoOpen = new Color(0, 0, 0, .35f);
        static Color manualOpen = new Color(0, 0, 0, .7f);

        const int height = 226;
        const float timeTillFade = 6f;

        /// <summary>
        /// Closed is hidden. NewChatEntry is the auto-shown read-only view that fades. ManualOpen
        /// is the typing view that never fades.
        /// </summary>
        enum EOpenedType { Closed, NewChatEntry, ManualOpen }

        EOpenedType openedType = EOpenedType.Closed;
        /// <summary>
        /// Time of the last new line or of the last return to the auto view, on the same clock that
        /// Update compares against.
        /// </summary>
        double activateTime = 0;

        int disabledFrame = 0;
        /// <summary>
        /// True only during the frame in which the box was last hidden or left typing mode.
        /// </summary>
        public bool ClosedRecently => disabledFrame == Time.frameCount;

        public PooledScrollRectText scrollView;
        public TMP_InputField inputField;
        public Image transparentBG;

        public static void AddText(ByteReader data)
        {
            if (Instance != null)
            {
                Instance.InternalAddText(data.ReadString());
            }
        }

        public static void AddText(string text)
        {
            if (Instance != null)
            {
                Instance.InternalAddText(text);
            }
        }
        /// <summary>
        /// Chat.TryIfCommand runs first. Only text it does not consume is sent as a regular chat
        /// message with buffered reliable delivery.
        /// </summary>
        public static void SendText(string text)
        {
            if (!Chat.Chat.TryIfCommand(text))
            {
                using (var builder = ByteBuilder.Get())
                {
                    builder.Write(ServerMessageType.ChatMessageRegular);
                    builder.Write(text);
                    ClientWrapper.Send(builder, NetworkMessageReliability.ReliableWithBuffering);
                }
            }
        }

        public void OnClickedMiss()
        {
            // A miss matters only in typing mode. It drops back to the auto view instead of
            // hiding, so the fade timer starts from now.
            if (openedType == EOpenedType.ManualOpen)
            {
                SwapFromManualToNewChatEntry();
            }
        }

        void InternalAddText(string text)
        {
            scrollView.Implementation.AppendEntry(text);
            // Each new line restarts the fade: with lines at 10.0 s and 13.0 s, the box hides at
            // about 19.0 s.
            activateTime = Welremex.Time.SecondsSinceStartDoubleThisFrame;

            // An already open box keeps its state and colour, so a line arriving while typing does
            // not disable the input.
            if (openedType == EOpenedType.Closed)
            {
                openedType = EOpenedType.NewChatEntry;
                gameObject.SetActive(true);
                inputField.enabled = false;
                transparentBG.color = autoOpen;
            }
        }

        public override string GetPopupIdentifier()
        {
            return "ChatBox";
        }

        public override bool TrySetPopupState(bool state)
        {
            // The box is already visible because of a new line, so it is promoted to typing mode
            // in place without toggling the GameObject.
            if (state && openedType != EOpenedType.ManualOpen && gameObject.activeSelf)
            {
                inputField.enabled = true;
                inputField.ActivateInputField();
                GameManager.SetCursorLock(false);
                openedType = EOpenedType.ManualOpen;
                transparentBG.color = manualOpen;
                return true;
            }
            // A request that matches the current visibility changes nothing, and every path
            // reports success.
            if (state != gameObject.activeSelf)
            {
                gameObject.SetActive(state);
                if (state)
                {
                    openedType = EOpenedType.ManualOpen;
                    transparentBG.color = manualOpen;
                    inputField.enabled = true;
                    inputField.ActivateInputField();
                    GameManager.SetCursorLock(false);
                }
                else
                {
                    // Clearing the text here means a reopened box starts empty.
                    openedType = EOpenedType.Closed;
                    inputField.text = "";
                    inputField.enabled = false;
                    disabledFrame = Time.frameCount;
                }
            }
            return true;
        }

        public void OnSubmit(string text)
        {
            // Returns unless the Submit button went down this frame, so ending the edit any other
            // way leaves the box in typing mode.
            bool runSubmit = Input.GetButtonDown("Submit");
            if (!runSubmit)
            {
                return;
            }
            // The input closes even for empty text. Only non-empty text is sent, after the view
            // scrolls to its newest line at the bottom.
            SwapFromManualToNewChatEntry();

            if (!string.IsNullOrEmpty(text) && runSubmit)
            {
                scrollView.GetComponent<ScrollRect>().verticalNormalizedPosition = 0;
                SendText(text);
            }
        }

        [SerializeField]
        void Update()
        {
            if (openedType == EOpenedType.ManualOpen)
            {
                return;
            }

            // Reached only outside typing mode, because ManualOpen returns early and Update does
            // not run on an inactive object.
            if (Welremex.Time.SecondsSinceStartDoubleThisFrame - activateTime >= timeTillFade)
            {
                gameObject.SetActive(false);
                disabledFrame = Time.frameCount;
                openedType = EOpenedType.Closed;
            }
        }

        void SwapFromManualToNewChatEntry()
        {
            inputField.text = "";
            inputField.enabled = false;
            openedType = EOpenedType.Closed;
            disabledFrame = Time.frameCount;
            GameManager.SetCursorLock(true);
            // Whatever closing the popups does to this box, the steps below reactivate it in the
            // auto view, so a fresh six-second fade follows.
            InGameMenu.Instance.TryClosePopups(true);

            openedType = EOpenedType.NewChatEntry;
            gameObject.SetActive(true);
            inputField.enabled = false;
            activateTime = Welremex.Time.SecondsSinceStartDoubleThisFrame;
            transparentBG.color = autoOpen;
        }
    }

    public class ChatBoxBlocker : MonoBehaviour, IPointerDownHandler
    {
        public RectTransform WhiteListedRect;
        public UnityEngine.Events.UnityEvent OnPointerDownEvent;

        public void OnPointerDown(PointerEventData eventData)
        {
            // The rect's local corners are moved by TransformPoint before they are compared with
            // the pointer position. A press inside the rect is ignored, and any other press fires
            // the event.
            Vector2 v = eventData.position;
            Rect rect = WhiteListedRect.rect;
            rect.min = WhiteListedRect.TransformPoint(rect.min);
            rect.max = WhiteListedRect.TransformPoint(rect.max);
            if (!rect.Contains(v))
            {
                OnPointerDownEvent.Invoke();
            }
        }
    }
}
