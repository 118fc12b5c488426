/*
 * Shows timed bar-and-icon markers either attached to an NPC or placed at a world position, driven
 * by network messages read in Process. Markers are pooled GameObjects looked up by NPC or by
 * position, so a repeated message for the same target reuses its marker; Set places and times it,
 * and SetIconShared or SetHealthShared picks the material and bar colours. Timed work goes through
 * a static min-heap keyed by time and dataVersion: UpdateInstances pops due entries and calls
 * InstanceUpdate, which pools an expired marker or redraws its bar and queues itself 0.1 s later.
 * Materials are shared per icon path, and per-marker values are applied through one
 * MaterialPropertyBlock.
 */
using static ModLoader;
using NPC;
using Welremex;
using Shared;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ColonySurvival.Client.UI.Ingame
{
    [ModManager]
    public class NPCIndicator : MonoBehaviour
    {
        /// <summary>
        /// Seconds on the Welremex.Time clock; the bar shows how far the current time has moved
        /// from timeStart to timeToDiscard.
        /// </summary>
        private double timeStart;

        private double timeToDiscard;

        private MeshRenderer mr;

        /// <summary>
        /// The unshifted world position; it keys activeLocationObjects, while the transform holds
        /// the shifted position.
        /// </summary>
        private Vector3 indicatorPosition;

        /// <summary>
        /// Left at default for position markers; the checks on ID 0 throughout tell the two kinds
        /// apart.
        /// </summary>
        private NPCIdentifier indicatorNPC;

        private Color colorForeGround;

        private Color colorBackGround;

        /// <summary>
        /// Incremented on each Set so heap entries queued for an earlier use of this marker are
        /// ignored; as a byte it wraps after 255.
        /// </summary>
        private byte dataVersion;

        /// <summary>
        /// Cleared when pooled; UpdateInstances and OnWorldShift skip markers where it is false.
        /// </summary>
        private bool isActiveIndicator;

        private bool isStriked;

        /// <summary>
        /// True for icon markers whose bar advances over time; health markers show a fixed value
        /// and are only rechecked at their discard time.
        /// </summary>
        private bool requiresUpdating;

        private static Stack<GameObject> pooledObjects = new Stack<GameObject>();

        private static Dictionary<NPCIdentifier, GameObject> activeNPCObjects = new Dictionary<NPCIdentifier, GameObject>();

        private static Dictionary<Vector3, GameObject> activeLocationObjects = new Dictionary<Vector3, GameObject>();

        private static GameObject poolParent;

        private static MaterialPropertyBlock materialProperties;

        private static GameObject prefab;

        private static Dictionary<string, Material> cachedMaterials = new Dictionary<string, Material>();

        /// <summary>
        /// Every marker ever created, used for origin shifts; entries whose objects were destroyed
        /// are pruned there.
        /// </summary>
        private static readonly List<NPCIndicator> allIndicatorsList = new List<NPCIndicator>(100);

        /// <summary>
        /// The comparer looks only at Time; DataVersion rides along to spot stale entries.
        /// </summary>
        private static readonly Welremex.Collections.BinaryHeap<(double Time, byte DataVersion), NPCIndicator> allIndicatorsByTime = new Welremex.Collections.BinaryHeap<(double Time, byte DataVersion), NPCIndicator>(100, (a, b) => a.Time.CompareTo(b.Time));

        private static int PropertyID_BarValue;

        private static int PropertyID_StrikeValue;

        private static int PropertyID_BarColorForeground;

        private static int PropertyID_BarColorBackground;

        private void InstanceUpdate(double timeNow)
        {
            // A health marker has requiresUpdating false, so its single entry at discard time ends
            // up here and pools it.
            if (timeNow >= timeToDiscard)
            {
                ResetToPool();
            }
            else if (requiresUpdating)
            {
                // For example, start 10, discard 14 and now 11 give a bar value of 0.25.
                UpdateMaterialValues((float)Welremex.Math.InverseLerp(timeStart, timeToDiscard, timeNow));
                allIndicatorsByTime.Add((timeNow + 0.1, dataVersion), this);
            }
        }

        private void UpdateMaterialValues(float barValue)
        {
            // The shared property block and the shader property IDs are created on first use.
            if (materialProperties == null)
            {
                materialProperties = new MaterialPropertyBlock();
                PropertyID_BarValue = Shader.PropertyToID("_BarValue");
                PropertyID_StrikeValue = Shader.PropertyToID("_StrikeValue");
                PropertyID_BarColorForeground = Shader.PropertyToID("_BarColorForeground");
                PropertyID_BarColorBackground = Shader.PropertyToID("_BarColorBackground");
            }
            materialProperties.SetFloat(PropertyID_BarValue, barValue);
            materialProperties.SetFloat(PropertyID_StrikeValue, isStriked ? 1.0f : 0.0f);
            materialProperties.SetColor(PropertyID_BarColorForeground, colorForeGround);
            materialProperties.SetColor(PropertyID_BarColorBackground, colorBackGround);
            mr.SetPropertyBlock(materialProperties);
        }

        /// <summary>
        /// Pooled markers sit under one root object; reparenting there also means a marker no
        /// longer moves with, or is destroyed with, the NPC it was attached to.
        /// </summary>
        public void ResetToPool()
        {
            if (poolParent == null)
            {
                poolParent = new GameObject("NPCIndicators");
            }
            isActiveIndicator = false;
            // Clearing indicatorNPC lets the next Set for any NPC reattach the marker to that
            // NPC's transform.
            if (indicatorNPC.ID != 0)
            {
                activeNPCObjects.Remove(indicatorNPC);
                indicatorNPC = default(NPCIdentifier);
            }
            else
            {
                activeLocationObjects.Remove(indicatorPosition);
            }
            base.transform.SetParent(poolParent.transform);
            pooledObjects.Push(base.gameObject);
            base.gameObject.SetActive(value: false);
        }

        private void Set(NPCIdentifier npcID, NPC.NPCBase npc, float cooldown)
        {
            // Bumping the version first makes any entry still queued for this marker's previous
            // use stale.
            dataVersion++;
            // A marker already tied to an NPC keeps its parent; if the NPC's transform cannot be
            // found, the marker goes back to the pool and Process sees indicatorNPC cleared.
            if (!indicatorNPC.IsValid)
            {
                indicatorNPC = npcID;
                if (!npcID.TryGetTransform(npc, out var transform))
                {
                    ResetToPool();
                    return;
                }
                base.transform.SetParent(transform);
                activeNPCObjects[npcID] = base.gameObject;
            }
            // Sits 1.25 units above the parent's origin.
            base.transform.position = base.transform.parent.position + new Vector3(0f, 1.25f, 0f);
            base.gameObject.SetActive(value: true);
            timeStart = Welremex.Time.SecondsSinceStartDoubleThisFrame;
            timeToDiscard = timeStart + cooldown;
        }

        private void Set(Vector3 location, float cooldown)
        {
            dataVersion++;
            // RealToFake maps the real position into the current shifted scene; the real value is
            // kept as the lookup key.
            base.transform.position = FloatingOrigin.RealToFake(location);
            base.gameObject.SetActive(value: true);
            timeStart = Welremex.Time.SecondsSinceStartDoubleThisFrame;
            timeToDiscard = timeStart + cooldown;
            indicatorPosition = location;
            activeLocationObjects[location] = base.gameObject;
        }

        /// <summary>
        /// Ends with an immediate InstanceUpdate, which draws the bar and queues the first 0.1 s
        /// refresh.
        /// </summary>
        private void SetIconShared(IndicatorState state, NPCIndicatorType type)
        {
            isActiveIndicator = true;
            isStriked = state.StrikeThrough;
            switch (type)
            {
                case NPCIndicatorType.Icon:
                    SetMaterial(state.Data);
                    break;
                case NPCIndicatorType.Science:
                {
                    // A science key with no researchable or no icon falls back to the type-0
                    // material.
                    string value = new global::Client.Science.ScienceKey(state.Data).Researchable?.Icon;
                    if (value != null)
                    {
                        SetMaterial(value);
                    }
                    else
                    {
                        SetMaterial(0);
                    }
                    break;
                }
                default:
                    SetMaterial(0);
                    break;
            }
            if (state.GreenColor)
            {
                SetGreenBar();
            }
            else
            {
                SetRedBar();
            }
            requiresUpdating = true;
            InstanceUpdate(Welremex.Time.SecondsSinceStartDoubleThisFrame);
        }

        /// <summary>
        /// Queues one entry at timeToDiscard, so the marker stays unchanged until it is pooled
        /// then.
        /// </summary>
        private void SetHealthShared(float barValue)
        {
            isActiveIndicator = true;
            SetMaterial(0);
            SetRedBar();
            isStriked = false;
            requiresUpdating = false;
            UpdateMaterialValues(barValue);
            allIndicatorsByTime.Add((timeToDiscard, dataVersion), this);
        }

        private void SetGreenBar()
        {
            colorForeGround = new Color(0.19607843f, 0.8745098f, 0.22745098f);
            colorBackGround = new Color(0.14509805f, 0.4862745f, 0.14509805f);
        }

        private void SetRedBar()
        {
            colorForeGround = new Color(0.88235295f, 0.11764706f, 0.11764706f);
            colorBackGround = new Color(0.34509805f, 0.09803922f, 0.09803922f);
        }

        private void SetMaterial(ushort iconType)
        {
            SetMaterial(ItemTypes.GetType(iconType)?.Icon);
        }

        private void SetMaterial(string iconType)
        {
            // Null becomes the empty key; a missing or destroyed cached material is built again,
            // with the INDICATOR_NO_ICON keyword when there is no icon texture.
            iconType = iconType ?? string.Empty;
            if (!cachedMaterials.TryGetValue(iconType, out var value) || value == null)
            {
                Texture2D iconByPath = ItemTypesClient.GetIconByPath(GameManager.WorldContext.Files, iconType);
                if (string.IsNullOrEmpty(iconType) || iconByPath == null)
                {
                    value = new Material(GameManager.Instance.NPCIndicator);
                    value.EnableKeyword("INDICATOR_NO_ICON");
                }
                else
                {
                    value = new Material(GameManager.Instance.NPCIndicator);
                    value.SetTexture("_MainTex", iconByPath);
                }
                cachedMaterials[iconType] = value;
            }
            if (mr == null)
            {
                mr = base.gameObject.GetComponent<MeshRenderer>();
            }
            // sharedMaterial keeps one material per icon across markers; values that differ per
            // marker come from the property block.
            mr.sharedMaterial = value;
        }

        /// <summary>
        /// Message layout: indicator type byte, target kind byte (0 = NPC id as a variable int, 1 =
        /// Vector3 position), then the payload, read by IndicatorState for Icon and Science, or two
        /// floats, cooldown then bar value, for Health.
        /// </summary>
        public static void Process(ByteReader data)
        {
            if (GameManager.WorldContext.World == null)
            {
                return;
            }
            NPCIndicatorType indicatorType = (NPCIndicatorType)data.ReadU8();
            switch (data.ReadU8())
            {
                case 0:
                {
                    NPCIdentifier npcID = (NPCIdentifier)data.ReadVariableInt();
                    switch (indicatorType)
                    {
                        case NPCIndicatorType.None:
                        {
                            // Setting timeToDiscard to 0 makes the marker pool itself when its
                            // next heap entry comes due.
                            RemoveIndicatorObject(npcID);
                            break;
                        }
                        case NPCIndicatorType.Icon:
                        case NPCIndicatorType.Science:
                        {
                            NPC.NPCBase npc = npcID.GetNPC();
                            if (npc != null)
                            {
                                NPCIndicator indicatorObject = GetIndicatorObject(npcID);
                                IndicatorState state = new IndicatorState(indicatorType, data);
                                indicatorObject.Set(npcID, npc, state.TimeToShowIndicator);
                                // Set may already have pooled the marker when the NPC's transform
                                // was missing, so styling is skipped then.
                                if (indicatorObject.indicatorNPC.ID != 0)
                                {
                                    indicatorObject.SetIconShared(state, indicatorType);
                                }
                            }
                            break;
                        }
                        case NPCIndicatorType.Health:
                        {
                            NPC.NPCBase npc = npcID.GetNPC();
                            if (npc != null)
                            {
                                NPCIndicator indicatorObject = GetIndicatorObject(npcID);
                                // The two reads must stay in this order: the cooldown comes before
                                // the bar value in the message.
                                indicatorObject.Set(npcID, npc, data.ReadF32());
                                if (indicatorObject.indicatorNPC.ID != 0)
                                {
                                    indicatorObject.SetHealthShared(data.ReadF32());
                                }
                            }
                            break;
                        }
                    }
                    break;
                }
                case 1:
                {
                    Vector3 location = data.ReadVector3Single();
                    switch (indicatorType)
                    {
                        case NPCIndicatorType.None:
                            break;
                        case NPCIndicatorType.Icon:
                        case NPCIndicatorType.Science:
                        {
                            NPCIndicator indicatorObject = GetIndicatorObject(location);
                            IndicatorState state = new IndicatorState(indicatorType, data);
                            indicatorObject.Set(location, state.TimeToShowIndicator);
                            indicatorObject.SetIconShared(state, indicatorType);
                            break;
                        }
                        case NPCIndicatorType.Health:
                        {
                            NPCIndicator indicatorObject = GetIndicatorObject(location);
                            indicatorObject.Set(location, data.ReadF32());
                            indicatorObject.SetHealthShared(data.ReadF32());
                            break;
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// A live marker for the same NPC is reused, so a new message restarts it instead of
        /// stacking a second one.
        /// </summary>
        private static NPCIndicator GetIndicatorObject(NPCIdentifier npc)
        {
            if (activeNPCObjects.TryGetValue(npc, out var value) && value != null)
            {
                value.SetActive(value: true);
                return value.GetComponent<NPCIndicator>();
            }
            return GetIndicatorObject();
        }

        private static NPCIndicator GetIndicatorObject(Vector3 position)
        {
            if (activeLocationObjects.TryGetValue(position, out var value) && value != null)
            {
                value.SetActive(value: true);
                return value.GetComponent<NPCIndicator>();
            }
            return GetIndicatorObject();
        }

        /// <summary>
        /// Destroyed objects left in the pool are skipped; only when the pool is empty is a new
        /// marker made from the prefab, which is loaded once with its shared mesh bounds set to a
        /// unit box at the origin.
        /// </summary>
        private static NPCIndicator GetIndicatorObject()
        {
            while (pooledObjects.Count > 0)
            {
                GameObject gameObject = pooledObjects.Pop();
                if (gameObject != null)
                {
                    gameObject.SetActive(value: true);
                    return gameObject.GetComponent<NPCIndicator>();
                }
            }
            if (prefab == null)
            {
                prefab = Resources.Load<GameObject>("NPCIndicator");
                prefab.GetComponent<MeshFilter>().sharedMesh.bounds = new Bounds(Vector3.zero, Vector3.one);
            }
            NPCIndicator indicator = UnityEngine.Object.Instantiate(prefab).GetComponent<NPCIndicator>();
            allIndicatorsList.Add(indicator);
            return indicator;
        }

        private static void RemoveIndicatorObject(NPCIdentifier npc)
        {
            if (activeNPCObjects.TryGetValue(npc, out var value) && value != null)
            {
                value.GetComponent<NPCIndicator>().timeToDiscard = 0.0;
            }
        }

        /// <summary>
        /// The list is walked backwards so RemoveAt does not skip the next entry.
        /// </summary>
        [ModCallback(EModCallbackType.OnOriginShift, "welremex.client.shiftindicators")]
        private static void OnWorldShift(Welremex.Vector3Int shift)
        {
            Vector3 offset = shift.Vector;
            for (int i = allIndicatorsList.Count - 1; i >= 0; i--)
            {
                NPCIndicator indicator = allIndicatorsList[i];
                if (indicator == null)
                {
                    allIndicatorsList.RemoveAt(i);
                }
                else if (indicator.isActiveIndicator && indicator.indicatorNPC.ID == 0)
                {
                    // NPC-parented markers move with their parent, so only location markers are
                    // moved here.
                    indicator.transform.position -= offset;
                }
            }
        }

        /// <summary>
        /// Runs when the main menu loads and destroys every cached material, so later markers build
        /// new ones.
        /// </summary>
        [ModCallback(EModCallbackType.OnMainMenuLoaded, "clear_npcindicator_material_cache")]
        private static void ClearCache()
        {
            foreach (Material value in cachedMaterials.Values)
            {
                UnityEngine.Object.Destroy(value);
            }
            cachedMaterials.Clear();
        }

        /// <summary>
        /// The heap is ordered by time, so the first entry not yet due ends the loop; entries
        /// re-added by InstanceUpdate are at least 0.1 s ahead, which also ends it. Entries for
        /// destroyed, pooled or re-Set markers are dropped.
        /// </summary>
        public static void UpdateInstances()
        {
            double secondsSinceStartDoubleThisFrame = Welremex.Time.SecondsSinceStartDoubleThisFrame;
            while (allIndicatorsByTime.Count > 0)
            {
                var (time, version) = allIndicatorsByTime.PeekMinKey();
                if (time > secondsSinceStartDoubleThisFrame)
                {
                    break;
                }
                NPCIndicator indicator = allIndicatorsByTime.ExtractValueMin();
                if (indicator != null && indicator.dataVersion == version && indicator.isActiveIndicator)
                {
                    indicator.InstanceUpdate(secondsSinceStartDoubleThisFrame);
                }
            }
        }
    }
}
