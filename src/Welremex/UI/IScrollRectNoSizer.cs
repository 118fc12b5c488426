/*
 * Scroll list data operations without sizing: set capacity, clear, count, remove, append, in-place
 * edits and scroll to top.
 */
namespace Welremex.UI
{
    public interface IScrollRectNoSizer<TData>
    {
        void SetCapacity(int newCapacity);

        void Clear();

        int GetEntryCount();

        void RemoveAt(int idx);

        void AppendEntry(TData data);

        /// <summary>
        /// Returns a ref to the stored entry, so writes through it change the entry in place; it
        /// pairs with EntryFinishEdit for the same index.
        /// </summary>
        ref TData EntryStartEdit(int idx);

        void EntryFinishEdit(int idx);

        void ScrollToTop();
    }
}
