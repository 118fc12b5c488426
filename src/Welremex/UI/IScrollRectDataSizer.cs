/*
 * Scroll list adapter that measures an entry's height for a given width and applies or resets data
 * on a GameObject instance at a data index.
 */
using UnityEngine;

namespace Welremex.UI
{
    public interface IScrollRectDataSizer<TData>
    {
        float GetHeight(TData data, float width);

        void ApplyData(GameObject instance, int dataIndex, TData data);

        void Reset(GameObject instance, int dataIndex, TData data);
    }
}
