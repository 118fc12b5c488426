using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Welremex;
using Welremex.JSON;

public static class ItemTypes {
    /// <summary>
    /// A flag enum to handle basic item properties more easily.
    /// </summary>
    [Flags]
    public enum ItemTypeFlags : ushort {
        None = 0,
        isDestructible = (1 << 0),
        isRotatable = (1 << 1),
        isSolid = (1 << 2),
        isFertile = (1 << 3),
        isPlaceable = (1 << 4),
        needsBase = (1 << 5),
        collideSelection = (1 << 6),
        collidePlayer = (1 << 7),
        blocksPathing = (1 << 8),
        requiresFertileBelow = (1 << 9)
    }

    /// <summary>
    /// A helper struct that is composed of an InventoryItem with the added field of a percent chance.
    /// </summary>
    [JSON.ManualSerializeMethod("Serialize")]
    [JSON.ManualParseMethod("Parse")]
    public struct ItemTypeDrops {
        public InventoryItem item;
        public float chance;
        public int Amount { get { return item.Amount; } }
        public ushort Type { get { return item.Type; } }

        /// <summary>
        /// Constructor for an ItemTypeDrops
        /// </summary>
        /// <param name="type">Index of the item (usually from ItemTypes.IndexLookup.GetIndex(type))</param>
        /// <param name="amount">The number of items meant to generate on a drop</param>
        /// <param name="chance">The percentage chance to have them drop, expressed as a float</param>
        public ItemTypeDrops(ushort type, int amount = 1, float chance = 1) {
            this.item = new InventoryItem(type, amount);
            this.chance = chance;
        }

        /// <summary>
        /// Constructor for an ItemTypeDrops
        /// </summary>
        /// <param name="node">JSONNode containing the item info, usually loaded from a mod</param>
        public ItemTypeDrops(JSONNode node) {
            this.item = new InventoryItem(node);
            chance = node.GetAsOrDefault("chance", 1f);
        }

        /// <summary>
        /// Constructor for an ItemTypeDrops.
        /// </summary>
        /// <param name="reader"></param>
        public ItemTypeDrops(Welremex.ByteReader reader) {
            // The read order (type, amount, chance) must match ToBytes.
            this.item = new InventoryItem(reader.ReadVariableUShort(), reader.ReadVariableInt());
            this.chance = reader.ReadF32();
        }

        public void ToBytes(Welremex.ByteBuilder b) {
            b.WriteVariable(item.Type);
            b.WriteVariable(item.Amount);
            b.Write(chance);
        }

        public static object Parse(object original, JSONNode node) {
            // A missing "chance" defaults to 1 here, as in the JSONNode constructor; both paths
            // build the same item from the node.
            return new ItemTypeDrops() { item = new InventoryItem(node), chance = node.GetAsOrDefault("chance", 1f) };
        }

        public static JSONNode Serialize(object obj) {
            ItemTypeDrops drops = (ItemTypeDrops)obj;
            return drops.item.GetJSON().SetAs("chance", drops.chance);
        }

        /// <summary>
        /// Gets a weighted random InventoryItem from a list of ItemTypeDrops
        /// </summary>
        /// <param name="drops">List of all ItemTypeDrops to be considered</param>
        /// <returns>An Inventoryitem of the chosen item</returns>
        public static InventoryItem GetWeightedRandom(List<ItemTypeDrops> drops)
        {
            int length = drops.Count;
            if (length > 1) {
                float totalWeight = 0f;
                for (int i = 0; i < length; i++) {
                    totalWeight += drops[i].chance;
                }
                // Picks a point in [0, totalWeight) and walks the cumulative chances. For example,
                // chances 0.5, 0.3 and 0.2 with a roll of 0.6 go 0.1, then -0.2, so the second
                // drop is chosen.
                float targetPoint = Welremex.Random.NextFloat(0, totalWeight);
                for (int i = 0; i < length; i++) {
                    targetPoint -= drops[i].chance;
                    // The last-index check returns the final entry when float rounding leaves
                    // targetPoint slightly above zero after every subtraction.
                    if (targetPoint <= 0 || i == length - 1) {
                        return drops[i].item;
                    }
                }
            } else if (length == 1) {
                return drops[0].item;
            }
            // An empty list yields a default InventoryItem.
            return new InventoryItem();
        }
    }

    /// <summary>
    /// An object repreenting an item type in the game.
    /// </summary>
    public class ItemType : IEquatable<ItemType> {
        /// <summary>
        ///     Max index is 65535, but it is recommended to have as few types as possible.
        /// </summary>
        public ushort ItemIndex;
        public ushort MaxStackSize;
        /// <summary>
        /// How much light passes through the block.
        /// </summary>
        public byte LightingTransparency;

        public string Name;
        public float FoodValue;
        public float DailyFoodFractionOptimal;
        public float LuxuryHours;
        /// <summary>
        /// happiness to the colony for each item used per day.
        /// </summary>
        public float Happiness;
        /// <summary>
        /// How long it takes to mine/destroy the block.
        /// </summary>
        public int DestructionTime;

        /// <summary>
        /// A JSONNode containing any miscellaneous data attached to the item. You should define a parsing method to convert this to usable data. 
        /// </summary>
        public JSONNode CustomDataNode;

        public UnityEngine.Color32 Color;

        /// <summary>
        /// The custom mesh settings for an item when held by a NPC.
        /// </summary>
        public ItemMeshSettings Mesh;

        public class ItemMeshSettings {
            public string MeshPath;

            /// <summary>
            /// Rotation of the mesh in a 4x4 transformation matrix.
            /// </summary>
            public UnityEngine.Matrix4x4 MeshRotation;

            public static ItemMeshSettings Read(ByteReader reader) {
                return new ItemMeshSettings() {
                    MeshPath = reader.ReadString(),
                    MeshRotation = reader.ReadMatrix4x4()
                };
            }

            public void WriteTo(ByteBuilder builder) {
                builder.Write(MeshPath);
                builder.Write(MeshRotation);
            }
        }

        /// <summary>
        /// The item's icon path, starting from the game data root. Example : "gamedata/textures/icons/iron.png"
        /// </summary>
        public string Icon;
        /// <summary>
        /// The sound that will play when destroyed, starting from the game data root. Example : "gamedata/audio/ggc/blocks/reference"
        /// </summary>
        public string OnRemoveAudio;
        /// <summary>
        /// The sound that will play when placed, starting from the game data root. Example : "gamedata/audio/ggc/blocks/reference"
        /// </summary>
        public string OnPlaceAudio;
        /// <summary>
        /// The shortname of the parent type.
        /// </summary>
        public string ParentType;
        /// <summary>
        /// Models
        /// </summary>
        public string RotatedXPlus;
        public string RotatedXMinus;
        public string RotatedZPlus;
        public string RotatedZMinus;
        public string SideAll;
        public string SideXPlus;
        public string SideXMinus;
        public string SideYPlus;
        public string SideYMinus;
        public string SideZPlus;
        public string SideZMinus;

        /// <summary>
        /// List of item categories, such as "ore", or "crop".
        /// </summary>
        public List<string> Categories;

        /// <summary>
        /// List of items dropped when the item is destroyed.
        /// </summary>
        public List<ItemTypeDrops> OnRemoveItems;

        /// <summary>
        /// List of bounds used for click and indirect collision.
        /// </summary>
        public List<BoundsPip> BoxColliders;

        /// <summary>
        /// Used to store the basic flags one may set for an item type.
        /// </summary>
        public ItemTypeFlags TypeFlags;

        /// <summary>
        /// Default, parameterless constructor for ItemType.
        /// </summary>
        public ItemType() { }
        /// <summary>
        /// ItemType constructor that deserializes from a ByteReader. Should only be needed by the game internally.
        /// </summary>
        /// <param name="reader"></param>
        public ItemType(ByteReader reader) {
            // Field order here must match ItemType.GetBytes exactly, since the stream carries no
            // field names; reordering, adding or removing a read on either side shifts every later
            // field.
            ItemIndex = reader.ReadVariableUShort();
            Name = reader.ReadString();
            MaxStackSize = reader.ReadVariableUShort();
            this.LightingTransparency = reader.ReadU8();
            FoodValue = reader.ReadF32();
            DailyFoodFractionOptimal = reader.ReadF32();
            LuxuryHours = reader.ReadF32();
            Happiness = reader.ReadF32();
            DestructionTime = reader.ReadVariableInt();
            TypeFlags = (ItemTypeFlags)reader.ReadVariableUShort();
            if (reader.ReadBool()) {
                CustomDataNode = reader.ReadJSON();
            }
            if (reader.ReadBool()) {
                Mesh = ItemMeshSettings.Read(reader);
            }
            Icon = reader.ReadOptionalString();
            OnRemoveAudio = reader.ReadOptionalString();
            OnPlaceAudio = reader.ReadOptionalString();
            ParentType = reader.ReadOptionalString();
            RotatedXPlus = reader.ReadOptionalString();
            RotatedXMinus = reader.ReadOptionalString();
            RotatedZPlus = reader.ReadOptionalString();
            RotatedZMinus = reader.ReadOptionalString();
            SideAll = reader.ReadOptionalString();
            SideXPlus = reader.ReadOptionalString();
            SideXMinus = reader.ReadOptionalString();
            SideYPlus = reader.ReadOptionalString();
            SideYMinus = reader.ReadOptionalString();
            SideZPlus = reader.ReadOptionalString();
            SideZMinus = reader.ReadOptionalString();
            if (reader.ReadBool()) {
                int count = reader.ReadVariableInt();
                Categories = new List<string>(count);
                for (int i = 0; i < count; i++) {
                    Categories.Add(reader.ReadString());
                }
            }
            if (reader.ReadBool())
            {
                Color = new UnityEngine.Color32(reader.ReadU8(), reader.ReadU8(), reader.ReadU8(), reader.ReadU8());
            } else
            {
                Color = UnityEngine.Color.white;
            }
            if (reader.ReadBool()) {
                int length = reader.ReadVariableInt();
                OnRemoveItems = new List<ItemTypeDrops>(length);
                for (int i = 0; i < length; i++) {
                    OnRemoveItems.Add(new ItemTypeDrops(reader));
                }
            }
            if (reader.ReadBool()) {
                int length = reader.ReadVariableInt();
                BoxColliders = new List<BoundsPip>(length);
                for (int i = 0; i < length; i++) {
                    BoxColliders.Add(new BoundsPip(reader.ReadVector3Single(), reader.ReadVector3Single()));
                }
            }
        }

        /// <summary>
        /// Interning makes the many types that share the same model, icon or audio paths point at
        /// one string instance. Null fields are skipped.
        /// </summary>
        public void InternStrings() {
            Intern(ref Name);
            if (Mesh != null) {
                Intern(ref Mesh.MeshPath);
            }
            Intern(ref Icon);
            Intern(ref OnRemoveAudio);
            Intern(ref OnPlaceAudio);
            Intern(ref ParentType);
            Intern(ref RotatedXPlus);
            Intern(ref RotatedXMinus);
            Intern(ref RotatedZPlus);
            Intern(ref RotatedZMinus);
            Intern(ref SideAll);
            Intern(ref SideXPlus);
            Intern(ref SideXMinus);
            Intern(ref SideYPlus);
            Intern(ref SideYMinus);
            Intern(ref SideZPlus);
            Intern(ref SideZMinus);

            if (Categories != null) {
                for (int i = 0; i < Categories.Count; i++) {
                    Categories[i] = string.Intern(Categories[i]);
                }
            }
        }

        static void Intern(ref string str) {
            if (str != null) {
                str = string.Intern(str);
            }
        }

        /// <summary>
        /// Serializes the type to JSON for debug purposes.
        /// </summary>
        public JSONNode ToJSONDEBUG() {
            JSONNode jsonnode = new JSONNode(NodeType.Object);
            jsonnode.SetAs("index", ItemIndex);
            jsonnode.SetAsIfNotNull("name", Name);
            jsonnode.SetAs("foodvalue", FoodValue);
            jsonnode.SetAs("dailyFoodFractionOptimal", DailyFoodFractionOptimal);
            jsonnode.SetAs("luxuryhours", LuxuryHours);
            jsonnode.SetAs("happiness", Happiness);
            jsonnode.SetAs("stacksize", MaxStackSize);
            jsonnode.SetAs("destructionTime", DestructionTime);
            jsonnode.SetAsIfNotNull("customData", CustomDataNode);
            jsonnode.SetAsIfNotNull("color", Color.ToString());
            if (Mesh!=null) {
                jsonnode.SetAsIfNotNull("mesh", Mesh.MeshPath);
            }
            jsonnode.SetAsIfNotNull("icon", Icon);
            jsonnode.SetAsIfNotNull("onRemoveAudio", OnRemoveAudio);
            jsonnode.SetAsIfNotNull("onPlaceAudio", OnPlaceAudio);
            jsonnode.SetAsIfNotNull("parentType", ParentType);
            jsonnode.SetAsIfNotNull("rotatedX+", RotatedXPlus);
            jsonnode.SetAsIfNotNull("rotatedX-", RotatedXMinus);
            jsonnode.SetAsIfNotNull("rotatedZ+", RotatedZPlus);
            jsonnode.SetAsIfNotNull("rotatedZ-", RotatedZMinus);
            jsonnode.SetAsIfNotNull("sideall", SideAll);
            jsonnode.SetAsIfNotNull("sidex+", SideXPlus);
            jsonnode.SetAsIfNotNull("sidex-", SideXMinus);
            jsonnode.SetAsIfNotNull("sidey+", SideYPlus);
            jsonnode.SetAsIfNotNull("sidey-", SideYMinus);
            jsonnode.SetAsIfNotNull("sidez+", SideZPlus);
            jsonnode.SetAsIfNotNull("sidez-", SideZMinus);
            jsonnode.SetAs("categories", JSONNode.Create(Categories));
            jsonnode.SetAs("OnRemoveItems", JSONNode.Create(OnRemoveItems, drop => new JSONNode(NodeType.Object).SetAs("item", drop.item.GetJSON()).SetAs("chance", drop.chance)));
            jsonnode.SetAs("BoxColliders", JSONNode.Create(BoxColliders, box => new JSONNode(NodeType.Object).SetAs("min",box.Min).SetAs("max", box.Max)));

            // CollidePlayer and RequiresFertileBelow are not included in this debug output.
            jsonnode.SetAs("isDestructible", IsDestructible);
            jsonnode.SetAs("isRotatable", IsRotatable);
            jsonnode.SetAs("isSolid", IsSolid);
            jsonnode.SetAs("isFertile", IsFertile);
            jsonnode.SetAs("isPlaceable", IsPlaceable);
            jsonnode.SetAs("needsBase", NeedsBase);
            jsonnode.SetAs("collideSelection", CollideSelection);
            jsonnode.SetAs("blocksPathing", BlocksPathing);
            return jsonnode;
        }

        /// <summary>
        /// Used for serializaiton. Should not need to be used by mods. 
        /// </summary>
        /// <param name="b"></param>
        public void GetBytes(ByteBuilder b) {
            b.WriteVariable(ItemIndex);
            b.Write(Name);
            b.WriteVariable(MaxStackSize);
            b.Write(LightingTransparency);
            b.Write(FoodValue);
            b.Write(DailyFoodFractionOptimal);
            b.Write(LuxuryHours);
            b.Write(Happiness);
            b.WriteVariable(DestructionTime);
            b.WriteVariable((ushort)TypeFlags);
            b.Write(CustomDataNode != null);
            if (CustomDataNode!=null) {
                b.Write(CustomDataNode);
            }
            b.Write(Mesh != null);
            Mesh?.WriteTo(b);
            b.WriteOptionalString(Icon);
            b.WriteOptionalString(OnRemoveAudio);
            b.WriteOptionalString(OnPlaceAudio);
            b.WriteOptionalString(ParentType);
            b.WriteOptionalString(RotatedXPlus);
            b.WriteOptionalString(RotatedXMinus);
            b.WriteOptionalString(RotatedZPlus);
            b.WriteOptionalString(RotatedZMinus);
            b.WriteOptionalString(SideAll);
            b.WriteOptionalString(SideXPlus);
            b.WriteOptionalString(SideXMinus);
            b.WriteOptionalString(SideYPlus);
            b.WriteOptionalString(SideYMinus);
            b.WriteOptionalString(SideZPlus);
            b.WriteOptionalString(SideZMinus);
            if (Categories != null) {
                b.Write(true);
                b.WriteVariable(Categories.Count);
                for (int i = 0; i < Categories.Count; i++) {
                    b.Write(Categories[i]);
                }
            } else {
                b.Write(false);
            }
            // Color is written only when r, g or b differs from 255; alpha is not checked, so a
            // white color with alpha below 255 is written as "absent" and reads back as opaque
            // white.
            if (Color.r != 255 || Color.g != 255 || Color.b != 255)
            {
                b.Write(true);
                b.Write(Color.r);
                b.Write(Color.g);
                b.Write(Color.b);
                b.Write(Color.a);
            } 
            else
            {
                b.Write(false);
            }
            if (OnRemoveItems != null) {
                b.Write(true);
                b.WriteVariable(OnRemoveItems.Count);
                for (int i = 0; i < OnRemoveItems.Count; i++) {
                    OnRemoveItems[i].ToBytes(b);
                }
            } else {
                b.Write(false);
            }
            // An empty collider list is written the same as null, so after a round trip
            // BoxColliders is null rather than an empty list. Categories and OnRemoveItems keep an
            // empty list.
            if (BoxColliders != null && BoxColliders.Count > 0) {
                b.Write(true);
                b.WriteVariable(BoxColliders.Count);
                for (int i = 0; i < BoxColliders.Count; i++) {
                    b.Write(BoxColliders[i].Min);
                    b.Write(BoxColliders[i].Max);
                }
            } else {
                b.Write(false);
            }
        }

        /// <summary>
        /// Returns whether or not the type has a certain custom behaviour.
        /// </summary>
        public bool HasBehaviour(string behaviour) {
            JSONNode attachNode;
            if (CustomDataNode != null && CustomDataNode.TryGetChild("attachBehaviour", out attachNode)) {
                for (int i = 0; i < attachNode.ChildCount; i++) {
                    if (attachNode[i].GetAs<string>("id") == behaviour) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Gets the root-most parent of the chain.
        /// </summary>
        public ItemType GetRootParentType() {
            ItemType result = this;
            // At most 100 steps, so a parent chain that loops back on itself ends instead of
            // spinning forever; in that case the type reached at the cap is returned, not a true
            // root.
            for (int i = 0; i < 100; i++) {
                ItemType newtype = result.ParentItemType;
                if (newtype != null) {
                    result = newtype;
                } else {
                    return result;
                }
            }
            return result;
        }
        /// <summary>
        /// Returns whether or not this type has another as a parent somewhere up its parent chain.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public bool HasParentType(ItemType type) {
            // There is no step limit here, so a cyclic parent chain never ends unless the type
            // being checked is found in it.
            for (ItemType check = ParentItemType; check != null; check = check.ParentItemType) {
                if (check == type) {
                    return true;
                }
            }
            return false;
        }

        /* Settings */

        public ItemType ParentItemType {
            // Each access resolves ParentType by name. GetIndex throws if that name is
            // unregistered, and GetType falls back to the "missingerror" type when the index has
            // no registered ItemType.
            get { return ParentType == null ? null : ItemTypes.GetType(ItemTypes.IndexLookup.GetIndex(ParentType)); }
        }
        public bool IsDestructible {
            get { return (TypeFlags & ItemTypeFlags.isDestructible) != ItemTypeFlags.None; }
            set {
                if (value) {
                    TypeFlags |= ItemTypeFlags.isDestructible;
                } else {
                    TypeFlags &= ~ItemTypeFlags.isDestructible;
                }
            }
        }
        public bool IsRotatable {
            get { return (TypeFlags & ItemTypeFlags.isRotatable) != ItemTypeFlags.None; }
            set {
                if (value) {
                    TypeFlags |= ItemTypeFlags.isRotatable;
                } else {
                    TypeFlags &= ~ItemTypeFlags.isRotatable;
                }
            }
        }
        public bool IsSolid {
            get { return (TypeFlags & ItemTypeFlags.isSolid) != ItemTypeFlags.None; }
            set {
                if (value) {
                    TypeFlags |= ItemTypeFlags.isSolid;
                } else {
                    TypeFlags &= ~ItemTypeFlags.isSolid;
                }
            }
        }
        public bool IsFertile {
            get { return (TypeFlags & ItemTypeFlags.isFertile) != ItemTypeFlags.None; }
            set {
                if (value) {
                    TypeFlags |= ItemTypeFlags.isFertile;
                } else {
                    TypeFlags &= ~ItemTypeFlags.isFertile;
                }
            }
        }
        public bool IsPlaceable {
            get { return (TypeFlags & ItemTypeFlags.isPlaceable) != ItemTypeFlags.None; }
            set {
                if (value) {
                    TypeFlags |= ItemTypeFlags.isPlaceable;
                } else {
                    TypeFlags &= ~ItemTypeFlags.isPlaceable;
                }
            }
        }
        public bool NeedsBase {
            get { return (TypeFlags & ItemTypeFlags.needsBase) != ItemTypeFlags.None; }
            set {
                if (value) {
                    TypeFlags |= ItemTypeFlags.needsBase;
                } else {
                    TypeFlags &= ~ItemTypeFlags.needsBase;
                }
            }
        }
        public bool CollidePlayer {
            get { return (TypeFlags & ItemTypeFlags.collidePlayer) != ItemTypeFlags.None; }
            set {
                if (value) {
                    TypeFlags |= ItemTypeFlags.collidePlayer;
                } else {
                    TypeFlags &= ~ItemTypeFlags.collidePlayer;
                }
            }
        }
        public bool CollideSelection {
            get { return (TypeFlags & ItemTypeFlags.collideSelection) != ItemTypeFlags.None; }
            set {
                if (value) {
                    TypeFlags |= ItemTypeFlags.collideSelection;
                } else {
                    TypeFlags &= ~ItemTypeFlags.collideSelection;
                }
            }
        }
        public bool BlocksPathing {
            get { return (TypeFlags & ItemTypeFlags.blocksPathing) != ItemTypeFlags.None; }
            set {
                if (value) {
                    TypeFlags |= ItemTypeFlags.blocksPathing;
                } else {
                    TypeFlags &= ~ItemTypeFlags.blocksPathing;
                }
            }
        }
        public bool RequiresFertileBelow {
            get { return (TypeFlags & ItemTypeFlags.requiresFertileBelow) != ItemTypeFlags.None; }
            set {
                if (value) {
                    TypeFlags |= ItemTypeFlags.requiresFertileBelow;
                } else {
                    TypeFlags &= ~ItemTypeFlags.requiresFertileBelow;
                }
            }
        }
        /// <summary>
        /// The weight of a single item. You can calculate an InventoryItem's total mass with item.Amount * item.Weight.
        /// </summary>
        public float Weight {
            // A MaxStackSize of 0 gives float division by zero, which yields positive infinity
            // rather than throwing. A stack size of 50 gives 0.02 per item.
            get { return 1.0f / MaxStackSize; }
        }
        
        /// <summary>
        /// Returns true if the item has said category.
        /// </summary>
        public bool HasCategory(string category) {
            if (Categories == null)
                return false;

            for (int i = 0; i < Categories.Count; i++) {
                // The comparison ignores case using the current culture, so results can vary with
                // the machine's locale.
                if (string.Equals(Categories[i], category, StringComparison.CurrentCultureIgnoreCase)) {
                    return true;
                }
            }
            return false;
        }

        public override bool Equals(object obj) {
            return Equals(obj as ItemType);
        }

        /// <summary>
        /// Equals compares only ItemIndex, but == and != compare references. Two separate instances
        /// with the same index are Equals-equal yet != each other.
        /// </summary>
        public bool Equals(ItemType other) {
            return other != null && ItemIndex == other.ItemIndex;
        }

        public override int GetHashCode() {
            // The hash uses only ItemIndex, so it agrees with Equals.
            return 1696200282 + ItemIndex.GetHashCode();
        }

        public static bool operator ==(ItemType a, ItemType b) {
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(ItemType a, ItemType b) {
            return !(a == b);
        }
    }

    /// <summary>
    /// A helper struct to store parsed ItemTypeDrops values from JSON. You should never need to use this.
    /// </summary>
    public struct ItemTypeRawDrops {
        public string type;
        public int amount;
        public double chance;

        public ItemTypeRawDrops(JSONNode node) {
            this.type = node["type"].GetAs<string>();
            this.amount = node["amount"].GetAs<int>();
            this.chance = node["chance"].GetAs<float>();
        }
        
        public ItemTypeRawDrops(string type, int amount, double chance) {
            this.type = type;
            this.amount = amount;
            this.chance = chance;
        }
    }

    /// <summary>
    /// A helper class to more easily transform indexes to item type shortnames and back. You likely will never need to use this.
    /// </summary>
    public static class IndexLookup {
        /// <summary>
        /// Resets all index mappings. Should not be called by the user.
        /// </summary>
        public static void Reset() {
            // Fresh dictionaries replace the old ones, so any caller still holding a reference to
            // the old tables keeps the stale mappings.
            StringLookupTable = new Dictionary<string, ushort>();
            IndexLookupTable = new Dictionary<ushort, string>();
            firstUnusedIndex = 0;
            // "air" is always index 0 after a reset; Register relies on this by refusing index 0.
            RegisterUnchecked("air", 0);
        }

        public static Welremex.JSON.JSONNode ToJSON() {
            Welremex.JSON.JSONNode node = new Welremex.JSON.JSONNode(NodeType.Object);
            foreach (KeyValuePair<string, ushort> mapping in StringLookupTable) {
                node.SetAs(mapping.Key, mapping.Value);
            }
            return node;
        }

        /// <summary>
        /// Returns the type index of the given block string name on success, logs an error and throws on failure
        /// </summary>
        public static ushort GetIndex(string name) {
            ushort index;
            if (StringLookupTable.TryGetValue(name, out index)) {
                return index;
            }
            Log.WriteError("Could not find index of type {0}", name);
            throw new ArgumentException();
        }

        /// <summary>
        /// Tries to get reference to the index, returns false if not found
        /// </summary>
        public static bool TryGetIndex(string name, out ushort index) {
            return StringLookupTable.TryGetValue(name, out index);
        }

        /// <summary>
        /// Returns the shortname associated with the given type, or the index as text if none is registered
        /// </summary>
        public static string GetName(ushort index) {
            string str;
            if (IndexLookupTable.TryGetValue(index, out str)) {
                return str;
            }
            return index.ToString();
        }

        /// <summary>
        /// Returns a printable name, first character is capitalized
        /// </summary>
        public static bool TryGetNamePrintable(ushort type, out string name) {
            if (TryGetName(type, out name)) {
                char[] charArray = name.ToCharArray();
                // An empty registered name would throw here, because charArray[0] does not exist.
                charArray[0] = char.ToUpper(charArray[0]);
                name = new string(charArray);
                return true;
            }
            return false;

        }

        /// <summary>
        /// Tries to get the shortname associated with the given type, returns false if not found
        /// </summary>
        public static bool TryGetName(ushort index, out string name) {
            return IndexLookupTable.TryGetValue(index, out name);
        }

        /// <summary>
        /// Gets or assigns the type index for the given block string name, expects valid shortname and returns unassigned type index
        /// </summary>
        public static ushort GetOrGenerate(string name) {
            ushort index;
            if (!StringLookupTable.TryGetValue(name, out index)) {
                // Skips indexes already claimed, including those fixed through Register, so a
                // generated index never collides with an existing one.
                while (IndexLookupTable.ContainsKey(firstUnusedIndex)) {
                    firstUnusedIndex++;
                }
                ushort newIndex = firstUnusedIndex;
                // The cast wraps to 0 after 65535. Index 0 is registered as "air", so the while
                // loop above then searches upward again from there.
                firstUnusedIndex = (ushort)(newIndex + 1);
                index = newIndex;
                RegisterUnchecked(name, index);
            }
            return index;
        }

        /// <summary>
        /// Forces the mapping of a shortname to an index
        /// </summary>
        public static void Register(string name, ushort index) {
            // Index 0 is reserved for "air" by Reset, so any request for it is silently ignored,
            // whatever the name.
            if (index == 0) {
                return;
            }

            // Both the name and the index must be unused; remapping either one throws instead of
            // overwriting.
            if (!StringLookupTable.ContainsKey(name) && !(IndexLookupTable.ContainsKey(index))) {
                RegisterUnchecked(name, index);
            } else {
                Log.WriteError("Could not register index/name combo {0}:{1}, as one of them is already registered.", index, name);
                throw new ArgumentException("Already exists");
            }
        }

        /// <summary>
        /// The highest index registered so far
        /// </summary>
        public static ushort MaxRegistered {
            get { return maxRegistered; }
        }

        /// <summary>
        /// Should only be called from within this class
        /// </summary>
        private static void RegisterUnchecked(string name, ushort index) {
            // Overwrites without checking, so callers must ensure the name and index are free. It
            // also sets Changed and raises maxRegistered.
            Changed = true;
            StringLookupTable[name] = index;
            IndexLookupTable[index] = name;
            maxRegistered = (ushort)Welremex.Math.Max((int)index, (int)maxRegistered);
        }

        /// <summary>
        /// Necessary, used for indexing
        /// </summary>
        public static bool Changed { get; set; }

        public static Dictionary<string, ushort> StringLookupTable = new Dictionary<string, ushort>();
        public static Dictionary<ushort, string> IndexLookupTable = new Dictionary<ushort, string>();
        /// <summary>
        /// firstUnusedIndex is only a search start; GetOrGenerate checks the table before using it.
        /// </summary>
        private static ushort firstUnusedIndex = 0;
        private static ushort maxRegistered = 0;
    }

    private const int DefaultMaxStack = 50;
    private const float DefaultWeight = 0.02f;
    
    /// <summary>
    /// Sets up the dictionaries to their default types, as is necessary for saves/loads.
    /// </summary>
    public static void Reset() {
        // The array has 65535 bits, covering indexes 0 through 65534. Every index is treated as
        // solid until RegisterType sets its real value, and index 65535 lies outside the array.
        Solids = new BitArray(65535, true);
        IndexLookup.Reset();
        // Clearing notableTypes makes the next NotableTypes read rebuild it from the current
        // types.
        notableTypes = null;
    }

    public static void ReadTypesMapping(ByteReader reader) {
        // The mapping is a compressed JSON object of name to index. Register throws on any
        // duplicate, so this expects a freshly reset IndexLookup.
        using (ByteReader block = reader.ReadCompressed()) {
            foreach (KeyValuePair<string, JSONNode> mapping in block.ReadJSON().LoopObject()) {
                ushort value = mapping.Value.GetAs<ushort>();
                IndexLookup.Register(mapping.Key, value);
            }
        }
    }

    /// <summary>
    /// Writes a count followed by each type's record; only ItemType.GetBytes defines the record
    /// layout, and the count matches the number of records that follow.
    /// </summary>
    public static void GetBytes(ByteBuilder b) {
        b.WriteVariable((uint)_TypeByUShort.Count);
        foreach (ItemTypes.ItemType type in _TypeByUShort.Values) {
            type.GetBytes(b);
        }
    }

    public static void RegisterType(ItemTypes.ItemType type) {
        // Interning happens before the type is stored, so the stored type and mod callbacks see
        // the shared string instances.
        type.InternStrings();
        // A type with an existing index replaces the earlier entry.
        _TypeByUShort[type.ItemIndex] = type;
        // Indexes of 65535 fall outside Solids, so the indexer throws.
        Solids[type.ItemIndex] = type.IsSolid;
        if (type.Categories != null && type.Categories.Count > 0) {
            // Only types with categories can change the notable list, so only they invalidate the
            // cache.
            notableTypes = null;
        }
        // Mods are notified after the type is stored, so a callback can already look it up by
        // index.
        ModLoader.Callbacks.OnItemTypeRegistered.Invoke(type);
    }

    /// <summary>
    /// Gets an ItemType object from an index, returns an "missingerror" type object if none is registred for the index.
    /// </summary>
    public static ItemTypes.ItemType GetType(ushort type) {
        ItemTypes.ItemType returnValue;
        if (TryGetType(type, out returnValue)) {
            return returnValue;
        }
        // Throws if "missingerror" is not registered as a name, or as a KeyNotFoundException if
        // its type object has not been stored.
        return _TypeByUShort[IndexLookup.GetIndex("missingerror")];
    }

    /// <summary>
    /// Gets an ItemType object from a shortname, looking up index 0 if the shortname is not registered.
    /// </summary>
    public static ItemTypes.ItemType GetType(string type) {
        ushort index;
        if (!IndexLookup.TryGetIndex(type, out index)) {
            // Unknown names fall back to index 0 ("air"), or to "missingerror" if no type is
            // stored at 0.
            index = 0;
        }
        return GetType(index);
    }

    /* TryGetter Methods */
    public static bool TryGetType(ushort type, out ItemTypes.ItemType itemType) {
        return _TypeByUShort.TryGetValue(type, out itemType);
    }
    public static bool TryGetType(string type, out ItemTypes.ItemType itemType) {
        itemType = null;
        ushort index;
        // Short-circuits: itemType stays null when the name is unknown.
        return IndexLookup.TryGetIndex(type, out index)
            && TryGetType(index, out itemType);
    }

    //Mapping of you guessed it, the item index to an instance of the type class
    public static Dictionary<ushort, ItemTypes.ItemType> _TypeByUShort = new Dictionary<ushort, ItemTypes.ItemType>();

    /// <summary>
    /// Used to quickly get if a block is solid or not.
    /// </summary>
    public static BitArray Solids = new BitArray(65535, true);

    private static List<ItemType> notableTypes = null;
    public static List<ItemType> NotableTypes { get {
            // An empty list also triggers a rebuild, so with no categorized types every read
            // rescans all types.
            if (notableTypes == null || notableTypes.Count == 0) {
                FindNotableItems();
            }
            return notableTypes;
        } }

    private static void FindNotableItems() {
        if (notableTypes == null) {
            // The list is only created when null; an existing empty list is appended to in place.
            notableTypes = new List<ItemType>(); 
        }
        foreach (var type in _TypeByUShort.Values) {
            if (type.Categories != null && type.Categories.Count > 0) {
                notableTypes.Add(type);
            }
        }
    }
}
