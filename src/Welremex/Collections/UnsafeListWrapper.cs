using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Welremex.Collections
{
	/// <summary>
	/// A List whose backing array is pinned, so native code can fill it through ListItemsPtr; Size
	/// then sets the list's count without copying, and List is handed to the API that reads it.
	/// </summary>
	public class UnsafeListWrapper<T>
	{
		public readonly List<T> List = new List<T>();
		private GCHandle handle;

		[UnsafeAccessor(UnsafeAccessorKind.Field, Name = "_items")]
		private static extern ref T[] ItemsOf(List<T> list);

		/// <summary>
		/// Points at the first item of the backing array; it changes when Capacity is set.
		/// </summary>
		public IntPtr ListItemsPtr { get; private set; }

		public int Capacity
		{
			get { return List.Capacity; }
			set
			{
				List.Capacity = value;
				if (handle.IsAllocated)
				{
					handle.Free();
				}
				handle = GCHandle.Alloc(ItemsOf(List), GCHandleType.Pinned);
				ListItemsPtr = handle.AddrOfPinnedObject();
			}
		}

		public int Size
		{
			get { return List.Count; }
			set { CollectionsMarshal.SetCount(List, value); }
		}
	}
}
