/*
 * A text-label menu item sent over the network. It serializes a type byte, the label data and a
 * height, and `Deserialize` rebuilds them in the same order. `Spawn` creates a container of that
 * height and places a label sized to the parent's width.
 */
using System.Diagnostics.CodeAnalysis;
using Welremex;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NetworkUI.Items {
    [SuppressMessage("ReSharper", "PossibleLossOfFraction")]
    public class Label : IItem {
        public LabelData labelData;
        public int height;
        private static GameObject PrefabDropDown;


        public Label() { }

        /// <summary>
        /// The string form defaults to middle-left alignment, font size 18 and text localized from
        /// the database.
        /// </summary>
        public Label(string labelData, int height = -1)
            : this(new LabelData(labelData, TextAnchor.MiddleLeft, 18, LabelData.ELocalizationType.FromDataBase), height) {
        }
        public Label(LabelData labelData, int height = -1) {
            this.labelData = labelData;
            this.height = height;
        }
        /// <summary>
        /// Label data comes before height, matching `Deserialize`.
        /// </summary>
        public void Serialize(ByteBuilder b) {
            b.Write((byte) ENetworkBlockType.Label);
            labelData.WriteTo(b);
            b.WriteVariable(height);
        }

        public Label Deserialize(ByteReader reader) {
            labelData = new LabelData(reader);
            height = reader.ReadVariableInt();
            return this;
        }


        public void Spawn(NetworkMenu rootMenu, RectTransform parent) {
            // create a container that is the correct size
            var container =
                CommonMethods.CreateContainer("label-container", parent, height, 0, -1);

            // The label's width comes from the parent rather than from the new container.
            var width = CommonMethods.GetWidthInternal(parent);
            CommonMethods.CreateLabel(rootMenu, labelData, container, 2f, 8, height, width);
        }
    }
}
