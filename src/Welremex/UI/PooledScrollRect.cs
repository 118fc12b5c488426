/*
 * Shows a long list of variable-height items in a vertical Unity ScrollRect, and keeps game
 * objects only for the entries that overlap the viewport. The generic class stores each entry's
 * data and measured height in a deque. It sizes the content rect to the sum of those heights and
 * places each live object by its inset from the top; a sizer supplies the heights and fills or
 * resets objects. Scroll events only set a dirty flag, and LateUpdate then grows or shrinks the
 * contiguous range of spawned indices, taking objects from a pool and returning them to it. Two
 * MonoBehaviour wrappers forward Unity callbacks and measure plain strings with TextMeshPro or
 * legacy UI Text.
 */
using System.Collections.Generic;
using Welremex.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI
{
    /// <summary>
    /// Owns the entry list and the spawned range. The caller must route OnEnable, OnDisable,
    /// LateUpdate and OnResize to it, because the only Unity hook registered here is the scroll
    /// listener added in OnEnable.
    /// </summary>
    public class PooledScrollRectGeneric<TData, TSizer> : IScrollRectNoSizer<TData> where TSizer : IScrollRectDataSizer<TData>
    {
        /// <summary>
        /// Entries in display order, with index 0 at the top of the content; appending adds at the
        /// back, and capacity trimming removes from the front.
        /// </summary>
        readonly Deque<DataEntry> _items = new Deque<DataEntry>();
        readonly GameObject ProtoType;
        readonly TSizer DataSizer;
        readonly ScrollRect _scrollRect;

        /// <summary>
        /// Inclusive index bounds of the entries that currently own a game object. MinValue for the
        /// max and MaxValue for the min together mean nothing is spawned, and every index between
        /// the two bounds has an object.
        /// </summary>
        int _maxSpawnedEntry = int.MinValue;
        int _minSpawnedEntry = int.MaxValue;

        /// <summary>
        /// Derived from the sentinel pair: min 4 and max 7 give 4 spawned entries, and the reset
        /// state returns 0 rather than computing MinValue minus MaxValue.
        /// </summary>
        private int SpawnedEntriesCount
        {
            get
            {
                if (_minSpawnedEntry == int.MaxValue)
                {
                    return 0;
                }
                else
                {
                    return (_maxSpawnedEntry - _minSpawnedEntry) + 1;
                }
            }
        }

        /// <summary>
        /// Maximum number of stored entries, with int.MaxValue meaning no limit.
        /// </summary>
        int _capacity;

        /// <summary>
        /// Sum of all ItemHeight values, kept in step on append, remove, resize and clear, and
        /// written to the content height by AdjustContentSize.
        /// </summary>
        float _totalHeight = 0;

        /// <summary>
        /// When false, the next CheckOverlap re-reads the viewport and content world corners. It is
        /// cleared at the start of each dirty LateUpdate pass and on resize, so one pass uses a
        /// single snapshot while it spawns and deletes objects.
        /// </summary>
        bool _hasWorldCorners;

        Vector3[] _viewPortCorners = new Vector3[4];
        Vector3[] _contentCorners = new Vector3[4];

        /// <summary>
        /// Inactive instances ready for reuse; SpawnEntry pops from here before it instantiates a
        /// new copy of the prototype.
        /// </summary>
        Stack<GameObject> _objectPool = new Stack<GameObject>();

        /// <summary>
        /// Set by scrolling, appending and resizing; LateUpdate consumes it, so visibility is
        /// recomputed at most once per frame.
        /// </summary>
        bool _isDirtied;

        public PooledScrollRectGeneric(ScrollRect scrollRect, GameObject protoType, TSizer sizer, int capacity = 0)
        {
            this.ProtoType = protoType;
            this.DataSizer = sizer;
            this._scrollRect = scrollRect;

            // Here a value of 1 or less means no limit, so 0 and 1 both become int.MaxValue.
            this._capacity = capacity > 1 ? capacity : int.MaxValue;
        }

        /// <summary>
        /// Zero or negative means no limit. When the new limit is lower, the oldest entries are
        /// removed from the front through RemoveAt, which handles spawned objects and scroll
        /// position as for any removal. For example, 120 entries with a new capacity of 100 remove
        /// index 0 twenty times.
        /// </summary>
        public void SetCapacity(int capacity)
        {
            if (capacity <= 0)
            {
                capacity = int.MaxValue;
            }
            if (_capacity == capacity)
            {
                return;
            }
            if (capacity != int.MaxValue)
            {
                _items.EnsureCapacity(capacity);
            }

            if (capacity < _capacity)
            {
                while (_items.Count > capacity)
                {
                    RemoveAt(0);
                }
            }
            this._capacity = capacity;
        }

        public void OnEnable()
        {
            // A scroll change only marks the list dirty; the actual spawning waits for LateUpdate.
            _scrollRect.onValueChanged.AddListener(OnScrollMoved);
            AdjustContentSize();
        }

        public void OnDisable()
        {
            _scrollRect.onValueChanged.RemoveListener(OnScrollMoved);
        }

        /// <summary>
        /// Returns every live object to the pool before dropping the entries, then resets the
        /// spawned range and the total height, so the content collapses to zero height.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < _items.Count; i++)
            {
                ref DataEntry entry = ref _items.GetAt(i);
                if (entry.GameObject != null)
                {
                    DeleteInstance(i, ref entry);
                }
                entry.Data = default;
            }
            _items.Clear(true);
            _maxSpawnedEntry = int.MinValue;
            _minSpawnedEntry = int.MaxValue;
            _totalHeight = 0;
            AdjustContentSize();
        }

        void OnScrollMoved(Vector2 delta)
        {
            _isDirtied = true;
        }

        /// <summary>
        /// Runs the visibility pass only when something marked the list dirty, and with fresh world
        /// corners, since scrolling moves the content.
        /// </summary>
        public void LateUpdate()
        {
            if (_isDirtied)
            {
                _hasWorldCorners = false;
                _isDirtied = false;
                CheckMinMax();
            }
        }

        /// <summary>
        /// Heights depend on the viewport width, so every live object is pooled and every entry is
        /// re-measured. The normalized scroll position is read first and restored after the content
        /// is resized, and the dirty flag makes the next LateUpdate spawn from scratch.
        /// </summary>
        public void OnResize()
        {
            _hasWorldCorners = false;

            float position = _scrollRect.verticalNormalizedPosition;

            // With nothing spawned, the sentinels make this loop run zero times.
            for (int i = _minSpawnedEntry; i <= _maxSpawnedEntry; i++)
            {
                DeleteInstance(i, ref _items.GetAt(i));
            }

            _minSpawnedEntry = int.MaxValue;
            _maxSpawnedEntry = int.MinValue;

            int count = _items.Count;
            float width = _scrollRect.viewport.rect.width;

            _totalHeight = 0;
            for (int i = 0; i < count; i++)
            {
                ref var entry = ref _items.GetAt(i);
                entry.ItemHeight = DataSizer.GetHeight(entry.Data, width);
                _totalHeight += entry.ItemHeight;
            }

            AdjustContentSize();
            _scrollRect.verticalNormalizedPosition = position;
            _isDirtied = true;
        }

        public int GetEntryCount()
        {
            return _items.Count;
        }

        public void ScrollToTop()
        {
            _scrollRect.verticalNormalizedPosition = 1;
        }

        /// <summary>
        /// Appends at the bottom and measures the entry at the current viewport width; when the
        /// list is full, the oldest entry is removed first.
        /// </summary>
        public void AppendEntry(TData data)
        {
            if (_items.Count >= this._capacity)
            {
                // dequeue the first element to make space for the new one
                RemoveAt(0);
            }

            DataEntry entry = new DataEntry()
            {
                Data = data
            };
            entry.ItemHeight = DataSizer.GetHeight(data, _scrollRect.viewport.rect.width);
            _items.Enqueue(entry);
            _totalHeight += entry.ItemHeight;

            // Read before the content is resized, because growing the content changes the
            // normalized position. A position under 0.0001 counts as scrolled to the bottom, and
            // the view is then set back to 0 so it keeps following the bottom.
            var fullyDowned = this._scrollRect.verticalNormalizedPosition < 0.0001f;

            AdjustContentSize();

            if (fullyDowned)
            {
                _scrollRect.verticalNormalizedPosition = 0f;
            }

            _isDirtied = true;
        }

        /// <summary>
        /// Returns a reference into the stored entry so the caller can change data in place.
        /// EntryFinishEdit must follow to push the change to a visible object, and the stored
        /// height is not re-measured.
        /// </summary>
        public ref TData EntryStartEdit(int idx)
        {
            return ref _items.GetAt(idx).Data;
        }

        /// <summary>
        /// Refreshes the object only when the entry is currently spawned; an entry off screen gets
        /// its data applied when it is next spawned.
        /// </summary>
        public void EntryFinishEdit(int idx)
        {
            ref var data = ref _items.GetAt(idx);

            if (data.GameObject != null)
            {
                DataSizer.ApplyData(data.GameObject, idx, data.Data);
            }
        }

        /// <summary>
        /// Removes one entry. Spawned objects after it move up by its height, and the spawned index
        /// range shifts to match the deque's new numbering.
        /// </summary>
        public void RemoveAt(int idx)
        {
            ref var entry = ref _items.GetAt(idx);

            float height = entry.ItemHeight;

            float? oldEdgeSize = null;

            if (SpawnedEntriesCount > 0)
            {
                // Removing an entry above everything spawned shortens the content above the view.
                // The normalized position is scaled by the old total over the new total: 0.5 with
                // a total of 1000 and a removed height of 100 becomes 500 / 900 ≈ 0.556, applied
                // after the content shrinks.
                if (idx < _minSpawnedEntry)
                {
                    oldEdgeSize = (_scrollRect.verticalNormalizedPosition * _totalHeight) / (_totalHeight - height);
                }


                // Objects after the removed index move up by its height in place, so they need no
                // respawn.
                for (int i = _minSpawnedEntry; i <= _maxSpawnedEntry; i++)
                {
                    if (i > idx)
                    {
                        var entryItem = _items[i];

                        entryItem.GameObject.GetComponent<RectTransform>().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, entryItem.GameObjectOffset - height, entryItem.ItemHeight);
                    }
                }

                if (entry.GameObject != null)
                {
                    DeleteInstance(idx, ref entry);
                }

                // If the removed entry was the only spawned one, the range returns to the empty
                // sentinels.
                if (_minSpawnedEntry == _maxSpawnedEntry && _minSpawnedEntry == idx)
                {
                    _minSpawnedEntry = int.MaxValue;
                    _maxSpawnedEntry = int.MinValue;
                }
                else
                {
                    // Indices after idx shift down by one in the deque. Range 5..9 with idx 2
                    // becomes 4..8, and with idx 7 it becomes 5..8, since only the max moves.
                    if (_minSpawnedEntry > idx) { _minSpawnedEntry--; }
                    if (_maxSpawnedEntry >= idx) { _maxSpawnedEntry--; }
                }
            }


            _items.RemoveAt(idx);
            _totalHeight -= height;
            AdjustContentSize();

            if (oldEdgeSize != null)
            {
                _scrollRect.verticalNormalizedPosition = oldEdgeSize.Value;
            }
        }

        /// <summary>
        /// Recomputes the spawned range against the viewport. With nothing spawned it scans every
        /// entry. Otherwise it extends outward from each end until an entry misses the viewport,
        /// then trims from each end while the end entries no longer overlap.
        /// </summary>
        void CheckMinMax()
        {
            int count = _items.Count;

            // Spawn initial objects or update min and max that are cached.
            if (SpawnedEntriesCount == 0 && count > 0)
            {
                // Offsets accumulate from the top: heights 30, 50 and 20 give offsets 0, 30 and
                // 80.
                float heightOffset = 0;

                for (int i = 0; i < count; i++)
                {
                    ref var entry = ref _items.GetAt(i);

                    if (CheckOverlap(heightOffset, entry.ItemHeight))
                    {
                        SpawnEntry(ref entry, i, heightOffset);
                    }
                    heightOffset += entry.ItemHeight;
                }
            }
            else if (SpawnedEntriesCount > 0)
            {
                // check upwards for objects that need to be spawned
                while (_maxSpawnedEntry + 1 < count)
                {
                    // Grows toward higher indices, which lie further down the content, and stops
                    // at the first entry that misses the viewport. GetOffsetHeight derives the
                    // offset from the nearest spawned neighbour instead of summing from index 0.
                    int newIdx = _maxSpawnedEntry + 1;
                    ref var entry = ref _items.GetAt(newIdx);

                    float offsetHeight = GetOffsetHeight(newIdx);

                    if (CheckOverlap(offsetHeight, entry.ItemHeight))
                    {
                        SpawnEntry(ref entry, newIdx, offsetHeight);
                    }
                    else
                    {
                        break;
                    }
                }

                // check downwards for objects that need to be spawned
                while (_minSpawnedEntry - 1 >= 0)
                {
                    // The same walk toward lower indices, higher up the content.
                    int newIdx = _minSpawnedEntry - 1;
                    ref var entry = ref _items.GetAt(newIdx);

                    float offsetHeight = GetOffsetHeight(newIdx);

                    if (CheckOverlap(offsetHeight, entry.ItemHeight))
                    {
                        SpawnEntry(ref entry, newIdx, offsetHeight);
                    }
                    else
                    {
                        break;
                    }
                }

                // check the lowest entry to see if we need to diminish the range
                while (SpawnedEntriesCount > 1)
                {
                    // Trims from the top end while more than one object remains, using the offset
                    // stored in each live object's RectTransform.
                    ref var entry = ref _items.GetAt(_minSpawnedEntry);

                    if (!CheckOverlap(entry.GameObjectOffset, entry.ItemHeight))
                    {
                        DeleteInstance(_minSpawnedEntry, ref entry);
                        _minSpawnedEntry += 1;
                    }
                    else
                    {
                        break;
                    }
                }

                // check the highest entry to see if we need to diminish the range
                while (SpawnedEntriesCount > 1)
                {
                    // Trims the bottom end the same way.
                    ref var entry = ref _items.GetAt(_maxSpawnedEntry);

                    if (!CheckOverlap(entry.GameObjectOffset, entry.ItemHeight))
                    {
                        DeleteInstance(_maxSpawnedEntry, ref entry);
                        _maxSpawnedEntry -= 1;
                    }
                    else
                    {
                        break;
                    }
                }

                // final check for viewport height < element size
                if (SpawnedEntriesCount == 1)
                {
                    // The trimming loops above never remove the last remaining object. So a lone
                    // entry that no longer overlaps is pooled here and the range is reset. The
                    // recursive call then takes the full-scan branch, so the recursion goes only
                    // one level deep.
                    ref var entry = ref _items.GetAt(_maxSpawnedEntry);
                    if (!CheckOverlap(entry.GameObjectOffset, entry.ItemHeight))
                    {
                        DeleteInstance(_maxSpawnedEntry, ref entry);
                        // cheap way to also update the rect when the entry is overlapping in both directions
                        _maxSpawnedEntry = int.MinValue;
                        _minSpawnedEntry = int.MaxValue;
                        CheckMinMax();
                    }
                }
            }
        }

        /// <summary>
        /// Lets the sizer undo per-instance changes, then hides the object and pools it.
        /// entry.GameObject must be non-null, and the caller adjusts the spawned range.
        /// </summary>
        void DeleteInstance(int index, ref DataEntry entry)
        {
            DataSizer.Reset(entry.GameObject, index, entry.Data);
            entry.GameObject.SetActive(false);
            _objectPool.Push(entry.GameObject);
            entry.GameObject = null;
        }

        /// <summary>
        /// Takes a pooled or new object, fills it through the sizer, and pins it to the content's
        /// top edge at offsetHeight with the entry's height. It then widens the spawned range to
        /// include idx. CheckMinMax, its only caller, passes indices next to the range or scans in
        /// order, so the range stays contiguous.
        /// </summary>
        void SpawnEntry(ref DataEntry entry, int idx, float offsetHeight)
        {
            GameObject obj;
            if (_objectPool.Count > 0)
            {
                obj = _objectPool.Pop();
            }
            else
            {
                // New instances are parented under the content, so their top insets are measured
                // from the content's top.
                obj = Object.Instantiate(ProtoType.gameObject, _scrollRect.content);
            }

            obj.SetActive(true);

            DataSizer.ApplyData(obj, idx, entry.Data);

            obj.GetComponent<RectTransform>().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, offsetHeight, entry.ItemHeight);
            entry.GameObject = obj;
            _minSpawnedEntry = Mathf.Min(idx, _minSpawnedEntry);
            _maxSpawnedEntry = Mathf.Max(idx, _maxSpawnedEntry);
        }

        /// <summary>
        /// Tests an entry's vertical band against the viewport in world space, using the cached
        /// corners, where index 0 is bottom-left and index 2 is top-right. The band is measured
        /// down from the content's top edge and scaled by the content's lossy Y scale. For example,
        /// a top at 500, offset 100, height 50 and scale 1 give a band from 350 to 400.
        /// </summary>
        bool CheckOverlap(float heightOffset, float height)
        {
            if (!_hasWorldCorners)
            {
                _scrollRect.viewport.GetWorldCorners(_viewPortCorners);
                _scrollRect.content.GetWorldCorners(_contentCorners);
                _hasWorldCorners = true;
            }

            var viewPortShape = new Rect()
            {
                min = _viewPortCorners[0],
                max = _viewPortCorners[2]
            };

            Rect objectShape = new Rect();
            float scale = _scrollRect.content.lossyScale.y;
            objectShape.Set(_contentCorners[0].x, _contentCorners[2].y - (heightOffset + height) * scale, _contentCorners[2].x - _contentCorners[0].x, height * scale);

            return viewPortShape.Overlaps(objectShape);
        }

        /// <summary>
        /// Sets the content height to the total of all entry heights, spawned or not, so the scroll
        /// range covers every entry while only visible ones have objects.
        /// </summary>
        void AdjustContentSize()
        {
            var size = _scrollRect.content.sizeDelta;
            size.y = _totalHeight;
            _scrollRect.content.sizeDelta = size;
        }

        /// <summary>
        /// Finds an entry's top inset from the nearest end of the spawned range by adding or
        /// subtracting the heights in between. For example, min 5 at offset 400 and idx 3 give 400
        /// − h4 − h3. A tie picks the max end, and an empty range yields 0.
        /// </summary>
        float GetOffsetHeight(int idx)
        {
            var entry = _items[idx];

            // Hit an element loaded into unity, let's directly return that one
            if (entry.GameObject != null)
            {
                return entry.GameObjectOffset;
            }

            if (SpawnedEntriesCount == 0)
            {
                return 0f;
            }

            // walk from the closest entry, min or max.
            int downIdx = Mathf.Abs(_minSpawnedEntry - idx);
            int upIdx = Mathf.Abs(_maxSpawnedEntry - idx);

            int closestIdx;

            if (downIdx < upIdx)
                closestIdx = _minSpawnedEntry;
            else
                closestIdx = _maxSpawnedEntry;

            float closestAmount = _items[closestIdx].GameObjectOffset;

            if (closestIdx > idx)
            {
                while (closestIdx != idx)
                {
                    closestAmount -= _items[--closestIdx].ItemHeight;
                }
            }
            else
            {
                while (closestIdx != idx)
                {
                    closestAmount += _items[closestIdx++].ItemHeight;
                }
            }

            return closestAmount;
        }

        /// <summary>
        /// Per-entry record; GameObject is null whenever the entry is outside the spawned range.
        /// </summary>
        struct DataEntry
        {
            public TData Data;
            public float ItemHeight;
            public GameObject GameObject;
            /// <summary>
            /// Reads back the top inset that SetInsetAndSizeFromParentEdge stored as a negated
            /// offsetMax.y; valid only while GameObject is set.
            /// </summary>
            public float GameObjectOffset => -GameObject.GetComponent<RectTransform>().offsetMax.y;
        }
    }


    /// <summary>
    /// Component wrapper that builds the pool for strings rendered with TextMeshPro, using the
    /// inspector's prototype and capacity, and forwards Unity lifecycle calls to it.
    /// </summary>
    [RequireComponent(typeof(ScrollRect))]
    public class PooledScrollRectText : MonoBehaviour
    {
        public GameObject Prototype;
        public int Capacity;

        public PooledScrollRectGeneric<string, Sizer> Implementation => implementation;
        private PooledScrollRectGeneric<string, Sizer> implementation;

        void Awake()
        {
            // Measures with the prototype's own TMP_Text, so heights reflect the prototype's font
            // settings, not those of any pooled instance.
            this.implementation = new PooledScrollRectGeneric<string, Sizer>(GetComponent<ScrollRect>(), Prototype, new Sizer(Prototype.GetComponent<TMPro.TMP_Text>()), Capacity);
        }

        void OnEnable()
        {
            implementation.OnEnable();
        }

        void OnDisable()
        {
            implementation.OnDisable();
        }

        void LateUpdate()
        {
            implementation.LateUpdate();
        }

        /// <summary>
        /// The null check skips resizes reported while the implementation has not been created yet.
        /// </summary>
        void OnRectTransformDimensionsChange()
        {
            implementation?.OnResize();
        }

        public class Sizer : IScrollRectDataSizer<string>
        {
            TMPro.TMP_Text sizer;

            public Sizer(TMPro.TMP_Text sizer)
            {
                this.sizer = sizer;
            }

            public void ApplyData(GameObject instance, int dataIndex, string data)
            {
                instance.GetComponent<TMPro.TMP_Text>().SetText(data);
            }

            /// <summary>
            /// Preferred text height at the given width, where the width constrains wrapping.
            /// </summary>
            public float GetHeight(string data, float width)
            {
                return sizer.GetPreferredValues(data, width, 25).y;
            }

            /// <summary>
            /// Nothing to undo, since ApplyData overwrites the text on every reuse.
            /// </summary>
            public void Reset(GameObject instance, int dataIndex, string data)
            {
            }
        }
    }

    /// <summary>
    /// The same wrapper for the legacy UI Text component.
    /// </summary>
    [RequireComponent(typeof(ScrollRect))]
    public class PooledScrollRectTextUGUI : MonoBehaviour
    {
        public GameObject Prototype;
        public int Capacity;

        public PooledScrollRectGeneric<string, Sizer> Implementation => implementation;
        private PooledScrollRectGeneric<string, Sizer> implementation;

        void Awake()
        {
            this.implementation = new PooledScrollRectGeneric<string, Sizer>(GetComponent<ScrollRect>(), Prototype, new Sizer(Prototype.GetComponent<Text>()), Capacity);
        }

        void OnEnable()
        {
            implementation.OnEnable();
        }

        void OnDisable()
        {
            implementation.OnDisable();
        }

        void LateUpdate()
        {
            implementation.LateUpdate();
        }

        void OnRectTransformDimensionsChange()
        {
            implementation?.OnResize();
        }

        public class Sizer : IScrollRectDataSizer<string>
        {
            Text sizer;

            public Sizer(Text sizer)
            {
                this.sizer = sizer;
            }

            public void ApplyData(GameObject instance, int dataIndex, string data)
            {
                instance.GetComponent<Text>().text = data;
            }

            public float GetHeight(string data, float width)
            {
                // Runs the layout text generator at the given width with the prototype's settings;
                // dividing by pixelsPerUnit converts the generator's pixel result into the Text's
                // layout units.
                return sizer.cachedTextGeneratorForLayout.GetPreferredHeight(data, sizer.GetGenerationSettings(new Vector2(width, 25))) / sizer.pixelsPerUnit;
            }

            public void Reset(GameObject instance, int dataIndex, string data)
            {
            }
        }
    }
}
