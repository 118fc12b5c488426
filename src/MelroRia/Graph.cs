/*
 * Draws a scrolling bar graph into an RGB24 texture shown by the `RawImage`. Each `AddValue`
 * writes one column: a black bar from row 0 up to the value, white above it, and a grey column
 * just ahead as the write cursor. `Update` rebuilds the texture when the rect's floored size
 * changes and uploads the pixel buffer once per frame if anything changed. `AddValue` does nothing
 * until the first resize has set `sizeX`.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MelroRia {
    [RequireComponent(typeof(RawImage))]
    public class Graph : MonoBehaviour {
        /// <summary>
        /// Starts true so the first texture is uploaded.
        /// </summary>
        private bool changed = true;

        private int sizeY;
        private RectTransform rectTransform;
        /// <summary>
        /// CPU copy of the texture, 3 bytes per pixel, row by row from y = 0. It is edited in place
        /// and pushed back by `LoadRawTextureData`.
        /// </summary>
        private byte[] usedPixels;
        private Texture2D usedTexture;
        private int sizeX;
        private int xIndex;

        public void AddValue(double percent) {
            if (sizeX == 0) {
                return;
            }

            if (percent >= 1) {
                percent = 1;
            }

            // Advances, then wraps. With `sizeX` 200 and `xIndex` 199, the new column is 0 and the
            // cursor is column 1.
            xIndex = (xIndex + 1) % sizeX;
            int showIndex = (xIndex + 1) % sizeX;

            // For example, 0.25 with `sizeY` 60 fills rows 0 to 14.
            int sizePercent = (int) (percent * sizeY);
            for (int i = 0; i < sizePercent; i++) {
                SetPixel(xIndex, i, 0, 0, 0);
                SetPixel(showIndex, i, 127, 127, 127);
            }

            for (int i = sizePercent; i < sizeY; i++) {
                SetPixel(xIndex, i, 255, 255, 255);
                SetPixel(showIndex, i, 127, 127, 127);
            }
        }

        public void Start() {
            rectTransform = transform as RectTransform;
        }

        private void Resize() {
            sizeX = Mathf.FloorToInt(rectTransform.rect.width);
            sizeY = Mathf.FloorToInt(rectTransform.rect.height);

            usedTexture = new Texture2D(sizeX, sizeY, TextureFormat.RGB24, false, false);
            usedTexture.name = "Graph texture";
            // Point filtering keeps single-pixel columns sharp when scaled.
            usedTexture.filterMode = FilterMode.Point;
            usedPixels = usedTexture.GetRawTextureData();

            GetComponent<RawImage>().texture = usedTexture;
        }

        public void Update() {
            if (sizeX != Mathf.FloorToInt(rectTransform.rect.width) ||
                sizeY != Mathf.FloorToInt(rectTransform.rect.height)) {
                Resize();
            }

            if (changed) {
                // All `SetPixel` writes of a frame are batched into this single upload.
                usedTexture.LoadRawTextureData(usedPixels);
                usedTexture.Apply(false, false);
                changed = false;
            }
        }

        private void SetPixel(int x, int y, byte r, byte g, byte b) {
            // With `sizeX` 100, x 5 and y 2, the index is 3 * 205 = 615.
            int index = 3 * (y * sizeX + x);
            usedPixels[index++] = r;
            usedPixels[index++] = g;
            usedPixels[index] = b;
            changed = true;
        }
    }
}
