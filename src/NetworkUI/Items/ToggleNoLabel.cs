using Welremex;
using UnityEngine;

namespace NetworkUI.Items {
    /// <summary>
    /// Single checkbox with no text, right-aligned in its row.
    /// </summary>
    public class ToggleNoLabel : IItem {
        public string StorageIndexer;
        public int Size;

        public ToggleNoLabel() { }

        public ToggleNoLabel(string storageIndexer, int size = 25) {
            StorageIndexer = storageIndexer;
            Size = size;
        }

        /// <summary>
        /// Size is written before the storage key, matching Deserialize.
        /// </summary>
        public void Serialize(ByteBuilder b) {
            b.Write((byte) ENetworkBlockType.ToggleNoLabel);

            b.WriteVariable(Size);
            b.Write(StorageIndexer);
        }

        public ToggleNoLabel Deserialize(ByteReader reader) {
            Size = reader.ReadVariableInt();
            StorageIndexer = reader.ReadString();
            return this;
        }


        public void Spawn(NetworkMenu rootMenu, RectTransform parent) {
            // create a container that is the correct size
            var container =
                CommonMethods.CreateContainer("toggle-container", parent, Size, 0, -1);
            //and even if rectParent is a different size than the container, update the parent's first scrollView's content size
            CommonMethods.EnlargeParentsHeight(container, Size + 4, rootMenu.UIParent);

            // X offset puts the box 2px from the right edge: container width minus 2 minus Size.
            CommonMethods.CreateToggle(rootMenu, StorageIndexer, 2,
                CommonMethods.GetWidthInternal(container) - 2 - Size,
                Size, container);
        }
    }
}
