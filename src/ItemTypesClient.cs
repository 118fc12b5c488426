/*
 * Reads a compressed table of item types from the server and defers their registration to actions
 * queued on the connection screen, followed by builtin block setup and the after-types-defined
 * callback. Each registered type runs through ProcessType through the OnItemTypeRegistered
 * callback, which fills static tables indexed by the type's ushort index: lighting transparency,
 * per-side render mappings, rotation variants, meshes and NPC height offsets. Clear replaces those
 * tables with empty ones and clears rendering state. SpecialLoad and SpecialRemove consult
 * HasCustomMesh and ActionTable when blocks are placed or removed. OnDestroy decides whether a
 * player's destroy click goes ahead, and icon lookups fall back to an error texture.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using BlockTypes;
using static ModLoader;
using ColonySurvival.Client.UI.Ingame;
using Vector3Int = Welremex.Vector3Int;

[ModLoader.ModManager]
public static class ItemTypesClient
{
    /// <summary>
    /// All types are parsed at once, but registration is deferred; actions are queued in this
    /// order: batches of 25, the remainder, BuiltinBlocks.ReadTypes, then AfterItemTypesDefined.
    /// </summary>
    public static void ReadTypes(Welremex.ByteReader comp)
    {
        // The decompressed reader is disposed at the end of this block; the queued delegates
        // capture only the parsed list, never the reader.
        using (Welremex.ByteReader byteReader = comp.ReadCompressed())
        {
            int typeCount = (int)byteReader.ReadVariableUInt();
            var types = new List<ItemTypes.ItemType>(typeCount);
            // The index map is replaced with an empty dictionary before any type is queued for
            // registration.
            ItemTypes._TypeByUShort = new Dictionary<ushort, ItemTypes.ItemType>(typeCount);
            for (int j = 0; j < typeCount; j++)
            {
                types.Add(new ItemTypes.ItemType(byteReader));
            }
            // Integer division counts only full batches: 60 types give 2 batches, 0..24 and
            // 25..49.
            for (int i = 0; i < typeCount / 25; i++)
            {
                // min and max are declared inside the loop so each delegate captures its own pair;
                // capturing i would give every delegate the loop's final value.
                int min = i * 25;
                int max = (i + 1) * 25;
                Scenes.ConnectionScreen.ConnectionScreenManager.AddPostFileTableAction(delegate
                {
                    for (int c = min; c < max; c++)
                    {
                        ItemTypes.RegisterType(types[c]);
                    }
                });
            }
            // Registers the remainder the batches skipped; with 60 types, remainderStart is 50 and this
            // covers 50..59. When typeCount is a multiple of 25 the loop is empty.
            Scenes.ConnectionScreen.ConnectionScreenManager.AddPostFileTableAction(delegate
            {
                int remainderStart = (typeCount / 25) * 25;
                for(int c = remainderStart; c < typeCount; c++)
                {
                    ItemTypes.RegisterType(types[c]);
                }
            });
        }
        Scenes.ConnectionScreen.ConnectionScreenManager.AddPostFileTableAction(delegate{
            BuiltinBlocks.ReadTypes();
        });
        Scenes.ConnectionScreen.ConnectionScreenManager.AddPostFileTableAction(delegate
        {
            ModLoader.Callbacks.AfterItemTypesDefined.Invoke();
        });
    }

    /// <summary>
    /// Each per-index table is replaced with a new empty one, so values from previous registrations
    /// do not carry over.
    /// </summary>
    public static void Clear()
    {
        RequiresSpecialAction = new BitArray(65535, false);
        RotatableData = new Dictionary<ushort, RotatableSubTypes>();
        HasCustomMesh = new BitArray(65535, false);
        Rotatable = new BitArray(65535, false);
        ActionTable = new Dictionary<ushort, ItemAction>();
        NPCHeightOffsets = new Dictionary<ushort, float>();
        LightingTransparency = new byte[65535];
        Rendering.ClearItemTypes();
    }

    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnItemTypeRegistered, "welremex.client.processitemtype")]
    private static void ProcessType(ItemTypes.ItemType rawType)
    {
        // Each side uses its own texture name, falling back to SideAll and then to "error" when
        // both are null.
        LightingTransparency[(int)rawType.ItemIndex] = rawType.LightingTransparency;
        Rendering.AddMapping(rawType.ItemIndex, Rendering.BlockSide.XPlus, rawType.Color, TerrainMaterial.GetUVs(rawType.SideXPlus ?? rawType.SideAll ?? "error"));
        Rendering.AddMapping(rawType.ItemIndex, Rendering.BlockSide.XMinus, rawType.Color, TerrainMaterial.GetUVs(rawType.SideXMinus ?? rawType.SideAll ?? "error"));
        Rendering.AddMapping(rawType.ItemIndex, Rendering.BlockSide.YPlus, rawType.Color, TerrainMaterial.GetUVs(rawType.SideYPlus ?? rawType.SideAll ?? "error"));
        Rendering.AddMapping(rawType.ItemIndex, Rendering.BlockSide.YMinus, rawType.Color, TerrainMaterial.GetUVs(rawType.SideYMinus ?? rawType.SideAll ?? "error"));
        Rendering.AddMapping(rawType.ItemIndex, Rendering.BlockSide.ZPlus, rawType.Color, TerrainMaterial.GetUVs(rawType.SideZPlus ?? rawType.SideAll ?? "error"));
        Rendering.AddMapping(rawType.ItemIndex, Rendering.BlockSide.ZMinus, rawType.Color, TerrainMaterial.GetUVs(rawType.SideZMinus ?? rawType.SideAll ?? "error"));
        if (rawType.IsRotatable)
        {
            Rotatable[(int)rawType.ItemIndex] = true;
            // Starts from default, so a rotated variant with a null name keeps index 0.
            RotatableSubTypes subTypes = default(RotatableSubTypes);
            if (rawType.RotatedXPlus != null)
            {
                subTypes.typeXPlus = ItemTypes.IndexLookup.GetIndex(rawType.RotatedXPlus);
            }
            if (rawType.RotatedXMinus != null)
            {
                subTypes.typeXMinus = ItemTypes.IndexLookup.GetIndex(rawType.RotatedXMinus);
            }
            if (rawType.RotatedZPlus != null)
            {
                subTypes.typeZPlus = ItemTypes.IndexLookup.GetIndex(rawType.RotatedZPlus);
            }
            if (rawType.RotatedZMinus != null)
            {
                subTypes.typeZMinus = ItemTypes.IndexLookup.GetIndex(rawType.RotatedZMinus);
            }
            // Dictionary.Add throws if the same item index is processed twice without a Clear in
            // between.
            RotatableData.Add(rawType.ItemIndex, subTypes);
        }
        Welremex.JSON.JSONNode customDataNode = rawType.CustomDataNode;
        if(rawType.Mesh != null)
        {
            // Mesh colours are optional and come from a "colors" child of the custom data, if
            // present.
            Welremex.JSON.JSONNode colors = null;
            if(customDataNode != null)
            {
                customDataNode.TryGetChild("colors", out colors);
            }

            // The whole mesh takes its UVs from the X+ side texture, using the same fallback
            // chain.
            var uvs = Rendering.CompressUV(TerrainMaterial.GetUVs(rawType.SideXPlus ?? rawType.SideAll ?? "error"));
            MeshImporter.MeshSettings meshSettings = new MeshImporter.MeshSettings(
                rawType.Mesh.MeshPath,
                colors,
                uvs);
            
            Rendering.LoadMesh(rawType.ItemIndex, meshSettings);
        }
        // Only player-colliding types with box colliders get an entry; every other type reads 0
        // from GetNPCHeightOffset.
        if(rawType.CollidePlayer && rawType.BoxColliders != null)
        {
            float height = 1f;
            for(int i = 0; i < rawType.BoxColliders.Count; i++)
            {
                var bounds = new Bounds();
                bounds.SetMinMax(rawType.BoxColliders[i].Min, rawType.BoxColliders[i].Max);
                // Adds 0.25 to the total width on X and Z (0.125 on each side), so colliders whose
                // edge stops just short of the centre still catch the vertical ray.
                bounds.size = bounds.size + new Vector3(0.25f, 0.0f, 0.25f);
                float dist = 0.0f;
                // The ray starts half a unit up at x=z=0 and points down; for a collider whose top
                // is at y=0, dist is 0.5, height becomes 0.5 and the offset is 0.5.
                if(bounds.IntersectRay(new Ray(Vector3.up * 0.5f, Vector3.down), out dist))
                {
                    height = Welremex.Math.Min(height, dist);
                }
            }
            NPCHeightOffsets[rawType.ItemIndex] = 1 - height;
        }
    }
    /// <summary>
    /// Pairs optional add and remove callbacks with flags that say whether each must run on the
    /// main thread. When the flag is set and the caller is off the main thread, the call is posted
    /// through ThreadManager.InvokeOnMainThread with the captured position and type; otherwise it
    /// runs inline. A null callback is skipped.
    /// </summary>
    public class ItemAction
    {
        public ItemAction(Action<Vector3Int, ushort> onAdd, bool onAddMainThreadOnly, Action<Vector3Int, ushort> onRemove, bool onRemoveMainThreadOnly)
        {
            OnAdd = onAdd;
            OnRemove = onRemove;
            OnAddNeedsMainThread = onAddMainThreadOnly;
            OnRemoveNeedsMainthread = onRemoveMainThreadOnly;
        }
        public void InvokeAdd(Vector3Int position, ushort type, bool isMainThread)
        {
            if(OnAdd != null)
            {
                if(!OnAddNeedsMainThread || isMainThread)
                {
                    OnAdd(position, type);
                }
                else
                {
                    ThreadManager.InvokeOnMainThread(delegate() {
                    OnAdd(position, type);
                    });
                }
            }
        }
        public void InvokeRemove(Vector3Int position, ushort type, bool isMainThread)
        {
            if(OnRemove != null)
            {
                if(!OnRemoveNeedsMainthread || isMainThread)
                {
                    OnRemove(position, type);
                }
                else
                {
                    ThreadManager.InvokeOnMainThread(delegate() {
                    OnRemove(position, type);
                    });
                }
            }
        }
        private Action<Vector3Int, ushort> OnAdd;
        private Action<Vector3Int, ushort> OnRemove;
        private bool OnAddNeedsMainThread;
        private bool OnRemoveNeedsMainthread;
    }
    /// <summary>
    /// Item indices of the rotated variants for each horizontal facing, as filled in by
    /// ProcessType.
    /// </summary>
    public struct RotatableSubTypes
    {
        public ushort typeXPlus;
        public ushort typeXMinus;
        public ushort typeZPlus;
        public ushort typeZMinus;
    }



    /// <summary>
    /// Replaces any action already set for the index and marks it in RequiresSpecialAction; both
    /// are reset by Clear.
    /// </summary>
    public static void RegisterItemAction(ushort index, ItemAction action)
    {
        ActionTable[index] = action;
        RequiresSpecialAction[(int)index] = true;
    }

    public static float GetNPCHeightOffset(ushort type)
    {
        float heightOffset;
        if(NPCHeightOffsets.TryGetValue(type, out heightOffset))
        {
            return heightOffset;
        }
        return 0.0f;
    }

    /// <summary>
    /// Index 0 returns null without any lookup.
    /// </summary>
    public static Texture2D GetIconByType(FileTable files, ushort type)
    {
        if (type == 0)
            return null;
        return GetIconByType(files, ItemTypes.GetType(type));
    }

    /// <summary>
    /// A null type, or one with no icon, uses the missingerror block's icon; a type with index 0
    /// returns null.
    /// </summary>
    public static Texture2D GetIconByType(FileTable files, ItemTypes.ItemType type)
    {
        if (type != null && type.ItemIndex == 0)
            return null;
        string path;
        if (type != null && type.Icon != null)
        {
            path = type.Icon;
        }
        else
        {
            path = BuiltinBlocks.Types.missingerror.Icon;
        }
        return GetIconByPath(files, path);
    }

    /// <summary>
    /// A missing path is logged and replaced by the error icon; null comes back only when the error
    /// icon is missing too.
    /// </summary>
    public static Texture2D GetIconByPath(FileTable files, string path)
    {
        Texture2D result;
        if (files.TryGetByPath<Texture2D>(path, out result))
        {
            return result;
        }
        Welremex.Log.WriteWarning("Icon {0} not found", path);
        if (files.TryGetByPath<Texture2D>(".\\gamedata\\textures\\icons\\error.png", out result))
        {
            return result;
        }
        return null;
    }

    //returns whether or not the destruction can proceed
    public static bool OnDestroy(Shared.PlayerClickedData data)
    {
        // The removal sound plays whether or not the destroy goes ahead.
        Shared.PlayerClickedData.VoxelHit hit = data.GetVoxelHit();
        ItemTypes.ItemType blockUnder = ItemTypes.GetType(hit.TypeHit);
        if (blockUnder.OnRemoveAudio != null)
        {
            AudioManager.Play(hit.BlockHit.Vector, blockUnder.OnRemoveAudio);
        }
        List<ItemTypes.ItemTypeDrops> items = blockUnder.OnRemoveItems;
        if (blockUnder.IsDestructible)
        {
            // With no active colony, the first destroy whose drops do not all fit is cancelled
            // with a warning. The next attempt goes ahead because the flag is already set, and the
            // flag clears once everything fits again.
            if (GameManager.WorldContext.ActiveColony == null)
            {
                bool canFitAll = true;
                if (items != null)
                {
                    for (int i = 0; i < items.Count; i++)
                    {
                        if (!Inventory.CanAdd(items[i].item))
                        {
                            canFitAll = false;
                            break;
                        }
                    }
                }
                if (canFitAll)
                {
                    GameManager.WorldContext.WarnedItemLossBarFull = false;
                }
                else if (!GameManager.WorldContext.WarnedItemLossBarFull)
                {
                    GameManager.WorldContext.WarnedItemLossBarFull = true;
                    ChatBox.AddText("<color=orange>Inventory is full! New items may be discarded.</color>");

                    return false;
                }
            }
            // Only destructible blocks reach MakeBlock; a non-destructible block instead only
            // hands out its drops.
            GameAction.MakeBlock(data, true);
        }
        else if (items != null)
        {
            for (int j = 0; j < items.Count; j++)
            {
                InventoryItem returnItems;
                // Each drop rolls on its own: with chance 0.3, the item is added when the roll is
                // 0.3 or less. When AddPossible reports failure, the returned item is passed to
                // the stockpile helper.
                if (Welremex.Random.NextDouble() <= (double)items[j].chance && !Inventory.AddPossible(items[j].item, out returnItems, true))
                {
                    Shared.ItemManagementAction.CreateStockpileProducedHack(returnItems);
                }
            }
        }
        return true;
    }

    /// <summary>
    /// The custom mesh is added before the action's add callback runs; isMainThread is passed
    /// through so the action can decide whether to marshal.
    /// </summary>
    public static void SpecialLoad(Vector3Int position, ushort type, bool isMainThread)
    {
        if(HasCustomMesh[(int)type])
        {
            WorldRenderer.AddMeshedBlock(position, ItemTypes.GetType(type));
        }
        ItemAction action;
        if(ActionTable.TryGetValue(type, out action))
        {
            action.InvokeAdd(position, type, isMainThread);
        }
    }
    
    /// <summary>
    /// Mirrors SpecialLoad: the mesh is removed first, then the action's remove callback runs.
    /// </summary>
    public static void SpecialRemove(Vector3Int position, ushort type, bool isMainThread)
    {
        if(HasCustomMesh[(int)type])
        {
            WorldRenderer.RemoveMeshesBlock(position, ItemTypes.GetType(type));
        }
        ItemAction action;
        if(ActionTable.TryGetValue(type, out action))
        {
            action.InvokeRemove(position, type, isMainThread);
        }
    }

    /// <summary>
    /// Bit arrays and the byte array are indexed by item index and hold 65535 entries.
    /// </summary>
    public static BitArray RequiresSpecialAction = new BitArray(65535, false);
    public static BitArray HasCustomMesh = new BitArray(65535, false);
    public static BitArray Rotatable = new BitArray(65535, false);
    public static byte[] LightingTransparency = new byte[65535];
    public static Dictionary<ushort, RotatableSubTypes> RotatableData = new Dictionary<ushort, RotatableSubTypes>();
    /// <summary>
    /// Filled by ProcessType and read through GetNPCHeightOffset.
    /// </summary>
    private static Dictionary<ushort, float> NPCHeightOffsets = new Dictionary<ushort, float>();
    /// <summary>
    /// Filled by RegisterItemAction and read by SpecialLoad and SpecialRemove.
    /// </summary>
    private static Dictionary<ushort, ItemAction> ActionTable = new Dictionary<ushort, ItemAction>();
}
