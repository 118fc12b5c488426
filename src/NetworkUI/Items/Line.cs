/*
 * A horizontal coloured line item sent over the network. It serializes a type byte, the four
 * colour channels, width, height and both margins, and `Deserialize` reads them in the same order.
 * `Spawn` picks the line height, creates a container that includes the vertical margins, grows the
 * scroll content to match, then sizes the line either to a clamped, centred width or to the full
 * width minus the horizontal margins.
 */
using System;
using Welremex;
using UnityEngine;
using UnityEngine.UI;

namespace NetworkUI.Items {
    public class Line : IItem {
        public int Height;
        public int Width;
        public Color Color;
        public int MarginHorizontal;
        public int MarginVertical;


        public Line() { }

        public Line(Color color, int height = 4 /*px*/, int width = -1 /*px*/, int marginHorizontal = 10,
            int marginVertical = 2) {
            Color = color;
            Height = height;
            Width = width;
            MarginHorizontal = marginHorizontal;
            MarginVertical = marginVertical;
        }

        public void Serialize(ByteBuilder b) {
            b.Write((byte) ENetworkBlockType.Line);

            // The four channels are read back with `ReadF32` in r, g, b, a order.
            b.Write(Color.r);
            b.Write(Color.g);
            b.Write(Color.b);
            b.Write(Color.a);
            b.WriteVariable(Width);
            b.WriteVariable(Height);
            b.WriteVariable(MarginHorizontal);
            b.WriteVariable(MarginVertical);
        }

        public Line Deserialize(ByteReader reader) {
            Color = new Color(reader.ReadF32(), reader.ReadF32(), reader.ReadF32(), reader.ReadF32());

            Width = reader.ReadVariableInt();
            Height = reader.ReadVariableInt();

            MarginHorizontal = reader.ReadVariableInt();
            MarginVertical = reader.ReadVariableInt();
            return this;
        }

        public void Spawn(NetworkMenu rootMenu, RectTransform parent) {
            float height, marginedHeight;
            // An explicit height adds both vertical margins: `Height` 4 with margin 2 gives a 8 px
            // container.
            if (Height > 0) {
                height = Height;
                marginedHeight = height + MarginVertical * 2;
            } else if (parent == rootMenu.UIParent) {
                height = 4;
                marginedHeight = height + MarginVertical * 2;
            } else {
                // Otherwise the line fills the parent's height minus the margins: a 30 px parent
                // with margin 2 gives a 26 px line.
                marginedHeight = parent.rect.height;
                height = marginedHeight - MarginVertical * 2;
            }

            // create the container (with margins)
            var container =
                CommonMethods.CreateContainer("line-container", parent, marginedHeight, 0, -1);

            //and even if rectParent is a different size than the container, update that parent's first scrollView's content size
            CommonMethods.EnlargeParentsHeight(parent, marginedHeight, rootMenu.UIParent);


            var line = new GameObject("line",
                typeof(RectTransform),
                typeof(Image));


            var r = line.GetComponent<RectTransform>();

            r.SetParent(container);
            r.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, MarginVertical, height);

            float marginedWidth = CommonMethods.GetWidthInternal(parent);
            if (Width >= 1) {
                // Clamps to the width between the margins and centres the line. With a width of
                // 300, margins of 10 and `Width` 500, this gives 280 with a left inset of 10. The
                // clamped value is stored back into `Width`.
                Width = (int) Welremex.Math.Min(marginedWidth - MarginHorizontal * 2, Width);
                r.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, (marginedWidth - Width) / 2, Width);
            } else {
                // Without a positive width, the line spans the parent minus both horizontal
                // margins.
                r.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, MarginHorizontal,
                    marginedWidth - MarginHorizontal * 2);
            }

            line.GetComponent<Image>().color = Color;
        }
    }
}
