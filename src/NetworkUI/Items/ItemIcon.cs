/*
 * An item-icon menu element sent over the network. It serializes a type byte, size and item index,
 * and `Deserialize` reads the last two back in that order. `Spawn` makes a container 4 px taller
 * than the icon, grows the enclosing scroll content to match, and places a square `RawImage`
 * holding the item's icon, inset by 2 px.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using NetworkUI;
using Welremex;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace NetworkUI.Items {
    [SuppressMessage("ReSharper", "UseObjectOrCollectionInitializer")]
    public class ItemIcon : IItem {
        public ushort ItemIndex;
        public int Size;

        public ItemIcon() {
        }

        public ItemIcon(ushort itemIndex, int size = 64) {
            ItemIndex = itemIndex;
            Size = size;
        }

        /// <summary>
        /// Resolves the item name to its index through `ItemTypes.IndexLookup` at construction, so
        /// only the index is serialized.
        /// </summary>
        public ItemIcon(string itemName, int size = 64) : this(ItemTypes.IndexLookup.GetIndex(itemName),
            size) {
        }

        /// <summary>
        /// Size is written before the index, which is the order `Deserialize` expects.
        /// </summary>
        public void Serialize(ByteBuilder b) {
            b.Write((byte) ENetworkBlockType.ItemIcon);
            b.WriteVariable(Size);
            b.WriteVariable(ItemIndex);
        }

        public ItemIcon Deserialize(ByteReader reader) {
            Size = reader.ReadVariableInt();
            ItemIndex = reader.ReadVariableUShort();
            return this;
        }

        public void Spawn(NetworkMenu rootMenu, RectTransform rectParent) {
            // create a container that is the correct size
            var container =
                CommonMethods.CreateContainer("itemicon-container", rectParent, Size + 4, 0, -1);

            //and even if rectParent is a different size than the container, update the parent's first scrollView's content size
            CommonMethods.EnlargeParentsHeight(rectParent, Size + 4, rootMenu.UIParent);


            var icon = new GameObject("itemicon",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(RawImage));
            // The texture is looked up by item index from the current world's files.
            icon.GetComponent<RawImage>().texture =
                ItemTypesClient.GetIconByType(GameManager.WorldContext.Files, ItemIndex);

            var rect = icon.GetComponent<RectTransform>();

            rect.SetParent(container);
            // Both edges get inset 2 and size `Size`, so the icon is square inside the padding.
            // With the default 64, the container is 68 tall.
            rect.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 2, Size);
            rect.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 2, Size);
        }
    }
}
