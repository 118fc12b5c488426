/*
 * Shows the active colony's happiness in a panel: a total rations bar, one row per ration and
 * luxury item type, a sorted list of happiness causes, free-text effects and a total. Update
 * checks the colony's happiness state each frame and rebuilds the panel only when that state is
 * flagged dirty. A refresh fills the rations bar first, then updates or creates item rows through
 * one map keyed by item index, then rebuilds the cause rows from a pool of reusable objects. A
 * static helper sends a new weight for one item type to the server.
 */
using System.Collections.Generic;
using System.Text;
using Client.Happiness;
using Client.UI.Happiness;
using Welremex;
using Welremex.Collections;
using Welremex.UI.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame {
    public class InventoryHappinessMenu : MonoBehaviour {

        [SerializeField] private GameObject RationPrototype;
        [SerializeField] private RectTransform RationsActiveObjectsParent;

        [SerializeField] private GameObject LuxuryPrototype;
        [SerializeField] private RectTransform LuxuryActiveObjectsParent;

        [SerializeField] private Text TotalRationsRatio;
        [SerializeField] private Slider TotalRationsSlider;
        [SerializeField] private RectTransform TotalRationsBGHappy;
        [SerializeField] private RectTransform TotalRationsBGSad;

        [SerializeField] private GameObject HappyCausesPrototype;
        [SerializeField] private RectTransform HappyCausesParent;

        [SerializeField] private Text HappyEffects;

        [SerializeField] private Text TotalHappiness;

        /// <summary>
        /// Item index to row object, shared by ration and luxury rows, so an index maps to
        /// whichever row was created for it first. Entries are never removed, so rows persist and
        /// are updated in place on later refreshes.
        /// </summary>
        private Welremex.Collections.SortedList<ushort, GameObject> activeObjects = new Welremex.Collections.SortedList<ushort, GameObject>(10);

        /// <summary>
        /// Cleared and refilled on each cause refresh, then sorted before rows are laid out.
        /// </summary>
        private List<HappinessCause> causes = new List<HappinessCause>();

        private struct HappinessCause {
            public readonly float Effect;
            public readonly string Description;

            public HappinessCause(float effect, string description) {
                Effect = effect;
                Description = description;
            }
        }

        /// <summary>
        /// Pool of cause rows: rows hidden by a refresh wait here until GetNewHappyCauseObject
        /// reuses them instead of instantiating new ones.
        /// </summary>
        private Queue<RectTransform> happyCausesInactive = new Queue<RectTransform>();
        private List<RectTransform> happyCausesActive = new List<RectTransform>();

        /// <summary>
        /// Placeholder rows for notable item types are added only on the first refresh of each
        /// list; these flags stop them being re-checked.
        /// </summary>
        private bool isFirstRationsRefresh = true;
        private bool isFirstLuxuryRefresh = true;

        private void Update() {
            Colony colony = GameManager.WorldContext.ActiveColony;
            if (colony == null) {
                return;
            }

            if (colony.Happiness.IsUIDirty) {
                // The flag is cleared before rebuilding, so the panel redraws once per change
                // rather than every frame.
                colony.Happiness.IsUIDirty = false;
                this.InstanceRefresh();
            }
        }

        private void InstanceRefresh() {
            Colony colony = GameManager.WorldContext.ActiveColony;
            if (colony == null) {
                return;
            }

            HappinessState manager = colony.Happiness;
            float setRatio = manager.TotalRationsSet;
            // The cast truncates: a set ratio of 0.5 shows "1000" and puts the slider at 5.
            TotalRationsRatio.text = ((int) (setRatio * 2000f)).ToString();
            TotalRationsSlider.value = setRatio * 10f;

            float reachedRatio = manager.TotalRationsReached;
            // Fraction of the set rations actually reached, clamped to 0..1. A set ratio of 0
            // yields 0 instead of dividing by zero. Example: reached 0.3 of set 0.5 gives 0.6.
            float ratio = setRatio > 0 ? Mathf.Clamp01(reachedRatio / setRatio) : 0f;
            float sliderWidth = TotalRationsSlider.fillRect.rect.width;
            // The happy and sad backgrounds split the slider's fill width: with width 200 and
            // ratio 0.6 they become 120 and 80.
            TotalRationsBGHappy.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, sliderWidth * ratio);
            TotalRationsBGSad.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, sliderWidth * (1f - ratio));

            // Rations are refreshed before luxuries; since both use the same map, this order
            // decides which prefab an index shared by both lists gets.
            InstanceRefreshRations(manager.RationStates);
            InstanceRefreshLuxury(manager.LuxuryStates);
            InstanceRefreshCauses(manager);
        }

        private void InstanceRefreshCauses(HappinessState manager) {
            causes.Clear();
            {
                string format = Locale.GetTranslation("happiness.availableluxury");
                for (int i = 0; i < manager.LuxuryStates.Count; i++) {
                    HappinessItem item = manager.LuxuryStates[i];
                    // Items with nothing reached add no cause.
                    if (item.Reached <= 0) {
                        continue;
                    }

                    // Reached is shown as a whole percentage: 0.25 becomes 25. With a Happiness of
                    // 8 the effect is 0.25 * 8 = 2.
                    string description = string.Format(format, (int) (item.Reached * 100), Locale.GetTypeTranslation(item.ItemType.ItemIndex));
                    float effect = item.Reached * item.ItemType.Happiness;
                    causes.Add(new HappinessCause(effect, description));
                }
            }
            {
                string format = Locale.GetTranslation("happiness.availablefood");
                for (int i = 0; i < manager.RationStates.Count; i++) {
                    HappinessItem item = manager.RationStates[i];
                    if (item.Reached <= 0) {
                        continue;
                    }

                    string description = string.Format(format, (int) (item.Reached * 100), Locale.GetTypeTranslation(item.ItemType.ItemIndex));
                    float effect = item.Reached * item.ItemType.Happiness;
                    causes.Add(new HappinessCause(effect, description));
                }
            }
            // Misc causes are taken as given, with no filtering on their effect.
            for (int i = 0; i < manager.MiscCauses.Count; i++) {
                MiscHappinessCause item = manager.MiscCauses[i];
                causes.Add(new HappinessCause(item.Effect, item.Description));
            }
            // Largest magnitude first, whatever the sign, then by description. Effects -5, +3 and
            // +5 sort as the two fives (ordered by text) and then +3.
            causes.Sort((a, b) => {
                int result = Math.Abs(b.Effect).CompareTo(Math.Abs(a.Effect));
                if (result != 0) {
                    return result;
                }

                return a.Description.CompareTo(b.Description);
            });

            // Every shown row goes back to the pool before the new list is built, so rows from a
            // longer previous list are hidden.
            for (int i = 0; i < happyCausesActive.Count; i++) {
                happyCausesActive[i].gameObject.SetActive(false);
                happyCausesInactive.Enqueue(happyCausesActive[i]);
            }
            happyCausesActive.Clear();

            for (int i = 0; i < causes.Count; i++) {
                HappinessCause cause = causes[i];
                RectTransform t = this.GetNewHappyCauseObject();
                // Keeps the visual order under the parent equal to the sorted order, even for
                // pooled rows that sit elsewhere among the siblings.
                t.SetSiblingIndex(i);

                // Rounds to the nearest integer and adds a sign: 2.6 shows "+3", -2.6 shows "-3".
                t.GetChild(0).GetComponent<Text>().text = Mathf.RoundToInt(cause.Effect).ToString("'+'#;'-'#");
                t.GetChild(1).GetComponent<Text>().text = cause.Description;
            }

            StringBuilder builder = new StringBuilder();
            // Effects are joined with line breaks, none after the last one.
            for (int i = 0; i < manager.MiscEffects.Count; i++) {
                builder.Append(manager.MiscEffects[i]);
                if (i < manager.MiscEffects.Count - 1) {
                    builder.AppendLine();
                }
            }
            HappyEffects.text = builder.ToString();

            // The total is truncated toward zero before formatting.
            TotalHappiness.text = string.Format(Locale.GetTranslation("happiness.totalhappiness"), (int) manager.TotalHappiness);
        }
        
        /// <summary>
        /// Returns a row that is active and already recorded in happyCausesActive, so callers only
        /// fill in its text. Pooled rows are preferred; a new clone of the prototype is made only
        /// when the pool is empty.
        /// </summary>
        private RectTransform GetNewHappyCauseObject() {
            if (happyCausesInactive.Count > 0) {
                RectTransform itemFromPool = happyCausesInactive.Dequeue();
                itemFromPool.gameObject.SetActive(true);
                happyCausesActive.Add(itemFromPool);
                return itemFromPool;
            }

            // Create new
            GameObject o = GameObject.Instantiate<GameObject>(this.HappyCausesPrototype, this.HappyCausesParent);
            o.SetActive(true);
            RectTransform t = o.transform as RectTransform;
            happyCausesActive.Add(t);
            return t;
        }

        private void InstanceRefreshLuxury(List<HappinessItem> states) {
            // The prototype is enabled only while cloning, so clones start active, and disabled
            // again at the end so the template itself stays hidden.
            LuxuryPrototype.SetActive(true);

            for (int i = 0; i < states.Count; i++) {
                HappinessItem state = states[i];
                GameObject t;
                // An existing row for this index is updated; otherwise a new row is cloned and
                // recorded.
                if (!activeObjects.TryGetValue(state.ItemType.ItemIndex, out t)) {
                    // Create new
                    t = GameObject.Instantiate<GameObject>(this.LuxuryPrototype, this.LuxuryActiveObjectsParent);
                    activeObjects.AddIfUnique(state.ItemType.ItemIndex, t);
                }
                t.GetComponent<HappinessBehaviour>().Set(state);
            }

            if (isFirstLuxuryRefresh) {
                isFirstLuxuryRefresh = false;
                // On the first refresh, notable types with luxury hours that have no row yet get
                // one, set from an empty HappinessItem for that type.
                foreach (ItemTypes.ItemType notableType in ItemTypes.NotableTypes) {
                    if (notableType.LuxuryHours > 0 && !activeObjects.Contains(notableType.ItemIndex)) {
                        GameObject t = GameObject.Instantiate<GameObject>(this.LuxuryPrototype, this.LuxuryActiveObjectsParent);
                        activeObjects.AddIfUnique(notableType.ItemIndex, t);
                        t.GetComponent<HappinessBehaviour>().Set(new HappinessItem(notableType.ItemIndex));
                    }
                }
            }

            LuxuryPrototype.SetActive(false);
        }

        private void InstanceRefreshRations(List<HappinessItem> states) {
            // Same enable/clone/disable pattern as the luxury rows.
            RationPrototype.SetActive(true);

            for (int i = 0; i < states.Count; i++) {
                HappinessItem state = states[i];
                GameObject t;
                if (!activeObjects.TryGetValue(state.ItemType.ItemIndex, out t)) {
                    // Create new
                    t = GameObject.Instantiate<GameObject>(this.RationPrototype, this.RationsActiveObjectsParent);
                    activeObjects.AddIfUnique(state.ItemType.ItemIndex, t);
                }
                t.GetComponent<HappinessBehaviour>().Set(state);
            }

            if (isFirstRationsRefresh) {
                isFirstRationsRefresh = false;
                foreach (ItemTypes.ItemType notableType in ItemTypes.NotableTypes) {
                    // On the first refresh, notable types with an optimal daily food fraction and
                    // no row yet get a row from an empty HappinessItem.
                    if (notableType.DailyFoodFractionOptimal > 0 && !activeObjects.Contains(notableType.ItemIndex)) {
                        GameObject t = GameObject.Instantiate<GameObject>(this.RationPrototype, this.RationsActiveObjectsParent);
                        activeObjects.AddIfUnique(notableType.ItemIndex, t);
                        t.GetComponent<HappinessBehaviour>().Set(new HappinessItem(notableType.ItemIndex));
                    }
                }
            }

            RationPrototype.SetActive(false);
        }

        /// <summary>
        /// Writes the message type, a variable-length ushort 2, the item type and the new weight as
        /// a float. Fields must stay in this order for the receiver to read them. The builder is
        /// released when the using block ends, after the send.
        /// </summary>
        public static void SetHappyWeight(ushort type, float newWeight) {
            using (ByteBuilder b = ByteBuilder.Get()) {
                b.Write(Shared.Networking.ServerMessageType.UpdateHappinessWeight);
                b.WriteVariable((ushort) 2);
                b.WriteVariable(type);
                b.Write(newWeight);
                ClientWrapper.Send(b, Shared.Networking.NetworkMessageReliability.ReliableWithBuffering);
            }
        }
    }
}
