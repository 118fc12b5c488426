/*
 * A labelled toggle item sent over the network. It serializes a type byte, height, toggle size,
 * label data and storage key, and `Deserialize` reads them back in that order. `Spawn` makes a
 * container of the given height, grows the scroll content by the larger of height and toggle size
 * plus 4, puts the label in the left half of the container's width, and creates the toggle bound
 * to the storage key.
 */
using System;
using Welremex;
using UnityEngine;

namespace NetworkUI.Items {
    public class Toggle : IItem {
        public LabelData Label;
        public string StorageIndexer;
        public int Height;
        public int Togglesize;

        public Toggle() { }

        /// <summary>
        /// The string form defaults to middle-left alignment, font size 18 and text localized from
        /// the database.
        /// </summary>
        public Toggle(string label, string storageIndexer, int height = 25, int toggleSize = 20)
            : this(new LabelData(label, TextAnchor.MiddleLeft, 18, LabelData.ELocalizationType.FromDataBase), storageIndexer, height, toggleSize) {
        }


        public Toggle(LabelData label, string storageIndexer, int height = 25, int toggleSize = 20) {
            this.Label = label;
            StorageIndexer = storageIndexer;
            Height = height;
            Togglesize = toggleSize;
        }


        public void Serialize(ByteBuilder b) {
            b.Write((byte) ENetworkBlockType.Toggle);
            b.WriteVariable(Height);
            b.WriteVariable(Togglesize);
            this.Label.WriteTo(b);
            b.Write(StorageIndexer);
        }

        public Toggle Deserialize(ByteReader reader) {
            Height = reader.ReadVariableInt();
            Togglesize = reader.ReadVariableInt();
            this.Label = new LabelData(reader);
            StorageIndexer = reader.ReadString();
            return this;
        }

        public void Spawn(NetworkMenu rootMenu, RectTransform parent) {
            // create a container that is the correct size
            var container =
                CommonMethods.CreateContainer("toggle-container", parent, Height, 0, -1);
            // Width is measured on the new container, not the parent.
            float marginedWidth = CommonMethods.GetWidthInternal(container);

            // With `Height` 25 and `Togglesize` 20, the content grows by 29.
            CommonMethods.EnlargeParentsHeight(parent, Welremex.Math.Max(Height, Togglesize) + 4, rootMenu.UIParent);

            CommonMethods.CreateLabel(rootMenu, this.Label, container, 2, 8, Height, marginedWidth / 2);

            // Both position values come from half the container width, the second minus the toggle
            // size. For example, a width of 400 gives 200 and 180.
            CommonMethods.CreateToggle(rootMenu, StorageIndexer, marginedWidth / 2,
                marginedWidth / 2 - Togglesize, Togglesize, container);
        }
    }
}
