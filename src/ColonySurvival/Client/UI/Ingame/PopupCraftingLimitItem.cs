/*
 * One row of the limits popup: it shows a recipe's icon, a limit through a slider and a text
 * field, and a three-way priority choice, and it sends changes to the server. Limits are stored as
 * recipe runs, while the text field shows items, which is the run count times the recipe's first
 * result amount. The slider moves over indices of a fixed value table, so slider and text are
 * converted through SliderToValue and ValueToSlider. The fill colour runs from red towards green
 * as the colony's stock of the result approaches the limit, and it is computed at most once per
 * frame.
 */
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using Welremex;
using Welremex.UI.Localization;
using Shared.Networking;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Time = UnityEngine.Time;

namespace ColonySurvival.Client.UI.Ingame
{
    public class PopupCraftingLimitItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        [SerializeField]
        RawImage UsedImage;
        [SerializeField]
        Slider UsedSlider;
        [SerializeField]
        InputField UsedInput;
        [SerializeField]
        Image Priority1;
        [SerializeField]
        Image Priority2;
        [SerializeField]
        Image Priority3;
        [SerializeField]
        Image UsedSliderFillArea;
        public Crafting.Recipe Recipe;
        /// <summary>
        /// Both fields start at int.MinValue, so the first SetGUI finds them different from any
        /// real setting and applies both.
        /// </summary>
        public RecipeSetting Settings = new RecipeSetting(int.MinValue, int.MinValue);
        /// <summary>
        /// Stands for an unlimited amount. It is shown as "Inf" and kept as the last table entry.
        /// </summary>
        public const int MAX_VALUE = 2000000000;
        /// <summary>
        /// Maps a slider index to a limit value. There are 25 entries, so the slider runs from 0 to
        /// 24.
        /// </summary>
        static readonly int[] LookupSliderToValue = new int[]
        {
            0,                  //0
            1, 2, 3, 4, 5, 7,   //6
            10, 15,             //8
            20, 35,             //10
            50, 75, 100,        //13
            150, 200, 300, 500, //17
            750, 1000, 2000,    //20
            3000, 5000,         //22
            10000,              //23
            2000000000,         //MAX_VALUE
        };
        /// <summary>
        /// Set by SetSlider, so that SetLimit(float) does not treat a slider change made from code
        /// as a user edit.
        /// </summary>
        bool isSelfChange = false;
        bool isHovering = false;
        /// <summary>
        /// Frame of the last colour update. Later calls in the same frame return early.
        /// </summary>
        int lastUpdateFrame = -1;

        public void SetGUI(Crafting.Recipe recipe, RecipeSetting newSettings)
        {
            if (this.Recipe == null)
            {
                // Set on first use only, while no recipe is bound yet.
                this.UsedSlider.maxValue = LookupSliderToValue.Length - 1;
            }
            // A reused row reloads its icon only when the recipe object changes.
            if (!object.ReferenceEquals(recipe, this.Recipe))
            {
                this.Recipe = recipe;
                this.UsedImage.texture = ItemTypesClient.GetIconByType(GameManager.WorldContext.Files, recipe.Results[0].Type);
            }
            if (this.Settings.Limit != newSettings.Limit)
            {
                SetSlider(newSettings.Limit);
                SetText(newSettings.Limit);
                Settings.Limit = newSettings.Limit;
            }
            if (this.Settings.Priority != newSettings.Priority)
            {
                SetPriority(newSettings.Priority);
            }
            UpdateSliderColor();
        }
        void UpdateSliderColor()
        {
            if (Recipe == null)
            {
                return;
            }
            if (lastUpdateFrame == Time.frameCount)
            {
                return;
            }
            lastUpdateFrame = Time.frameCount;
            Colony colony = GameManager.WorldContext.ActiveColony;
            if (colony == null)
            {
                return;
            }
            ItemTypes.ItemTypeDrops itemResult = Recipe.Results[0];
            int available = colony.Stockpile.GetAmount(itemResult.Type);
            // Example: a limit of 10, a result amount of 2 and 5 in stock give max 20 and usage
            // 0.25, so the hue is 0.0825. An unlimited setting scales with the colony, at 50 plus
            // 0.2 per NPC. A limit of 0 or below gives usage 0, which is red.
            float max = Settings.Limit > 0 ? Settings.Limit : 100;
            if (Settings.Limit == MAX_VALUE)
            {
                max = 50f + .2f * colony.NPCCount;
            }
            max *= itemResult.Amount;
            float usage = Settings.Limit > 0 ? Mathf.Clamp(available / max, 0, 1) : 0;
            UsedSliderFillArea.color = Color.HSVToRGB(Mathf.Lerp(0f, .33f, usage), .7f, .7f);
        }
        public void SetPriority(int priority)
        {
            void SetPriorityColors(bool isSelected, Image image)
            {
                Color c1, c2;
                if (isSelected)
                {
                    c1 = new Color32(83, 71, 65, byte.MaxValue);
                    c2 = Color.white;
                }
                else
                {
                    c1 = Color.white;
                    c2 = new Color32(50, 50, 50, byte.MaxValue);
                }
                image.color = c1;
                image.GetComponentInChildren<Text>().color = c2;
            }

            this.Settings.Priority = priority;
            // A negative priority highlights the first button, zero the second and a positive
            // value the third.
            SetPriorityColors(priority < 0, this.Priority1);
            SetPriorityColors(priority == 0, this.Priority2);
            SetPriorityColors(priority > 0, this.Priority3);
            UpdateSliderColor();
        }

        public void SetLimit(float amount)
        {
            // Takes a slider position, rounds and clamps it to a table index, shows the matching
            // item count and sends it. For example, 6.4 gives index 6 and a limit of 7.
            if (!this.isSelfChange)
            {
                Settings.Limit = SliderToValue(amount);
                SetText(Settings.Limit);
                ApplyLimit();
            }
        }

        public void SetLimit(string amount)
        {
            // Typed text counts items. It is clamped at zero and converted to recipe runs,
            // rounding up: with a result amount of 4, typing 10 stores 3 and the field shows 12.
            if (int.TryParse(amount, out int integerAmount))
            {
                if (integerAmount < 0)
                {
                    integerAmount = 0;
                }
                integerAmount = Mathf.CeilToInt(integerAmount / (float)Recipe.Results[0].Amount);
                SetSlider(integerAmount);
                SetText(integerAmount);
                Settings.Limit = integerAmount;
                ApplyLimit();
            }
            //handle string "infinite" etc
            else if (amount.ToLower().StartsWith("inf"))
            {
                SetSlider(MAX_VALUE);
                SetText(MAX_VALUE);
                Settings.Limit = MAX_VALUE;
                ApplyLimit();
            }
            else //invalid, set text to previous value
            {
                // Any other text restores the field to the stored limit.
                SetText(Settings.Limit);
            }
        }

        void ApplyLimit()
        {
            // Refreshes the colour, and the hover hint if the pointer is over this row, then sends
            // the recipe key index and the new limit.
            UpdateSliderColor();
			if (isHovering)
			{
                InventoryHover.SetRecipeWithLimit(this.Recipe);
            }
            using (ByteBuilder builder = ByteBuilder.Get())
            {
                builder.Write(ServerMessageType.RecipeSetLimit);
                builder.WriteVariable(Recipe.Key.Index);
                builder.WriteVariable(Settings.Limit);
                ClientWrapper.Send(builder, NetworkMessageReliability.ReliableWithBuffering);
            }
        }

        void SetSlider(int amount)
        {
            isSelfChange = true;
            UsedSlider.value = ValueToSlider(amount);
            isSelfChange = false;
        }

        void SetText(int amount)
        {
            // Converts runs to items for display, leaving MAX_VALUE untouched so it still shows
            // "Inf".
            if(amount != MAX_VALUE && Recipe != null && Recipe.Results.Count > 0)
            {
                amount *= Recipe.Results[0].Amount;
            }
            if(amount == MAX_VALUE)
            {
                UsedInput.text = "Inf";
                return;
            }
            UsedInput.text = amount.ToString();
        }

        static int SliderToValue(float v)
        {
            return LookupSliderToValue[Welremex.Math.Clamp(Welremex.Math.RoundToInt(v), 0, LookupSliderToValue.Length - 1)];
        }

        static float ValueToSlider(int v)
        {
            // Returns the first index whose table value is at least v. For example, 6 maps to
            // index 6 (value 7), 0 and negatives map to 0, and anything above 10000 maps to 24.
            if (v < 0) return 0;
            for (int i = 0; i < LookupSliderToValue.Length; i++)
            {
                if (LookupSliderToValue[i] >= v)
                {
                    return i;
                }
            }
            return LookupSliderToValue.Length - 1;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            UpdateSliderColor();
            isHovering = true;
            //only make the hint if having the cursor on the left hand side
            var collection = eventData.hovered;
            // The last entry of the hovered list is checked against the icon, the input and the
            // slider. Any other hovered child shows the priority hint instead.
            var hoveredObject = collection[collection.Count - 1];
            if (hoveredObject == UsedImage.gameObject || hoveredObject == UsedInput.gameObject || hoveredObject == UsedSlider.gameObject)
            {
                InventoryHover.SetRecipeWithLimit(Recipe);
            }
            else
            {
                InventoryHover.SetLocalOnly("popup.limits.hoverpriority.a", "popup.limits.hoverpriority.b", null);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            UpdateSliderColor();
			// The hint is reset only while this row is marked as hovering, so a second exit
			// without an enter leaves the hover hint alone.
			if (isHovering)
			{
                isHovering = false;
                InventoryHover.ResetHover();
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            UpdateSliderColor();
            var go = eventData.pointerCurrentRaycast.gameObject;
            // Clicks on the three buttons set -100, 0 or 100. The priority message is then sent on
            // every click and carries the current priority, even when it did not change.
            if (go == this.Priority1.gameObject)
            {
                SetPriority(-100);
            }
            else if (go == this.Priority2.gameObject)
            {
                SetPriority(00);
            }
            else if (go == this.Priority3.gameObject)
            {
                SetPriority(100);
            }
            using (ByteBuilder builder = ByteBuilder.Get())
            {
                builder.Write(ServerMessageType.RecipeSetPriority);
                builder.WriteVariable(Recipe.Key.Index);
                builder.WriteVariable(Settings.Priority);
                ClientWrapper.Send(builder, NetworkMessageReliability.ReliableWithBuffering);
            }
        }
    }
}
