// Stand-in for Unity's Unity.Collections.NativeArray: a typed view over pinned memory (its own, or a texture's bytes).
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp = 2
    }

    public enum NativeArrayOptions
    {
        ClearMemory = 1
    }

    public unsafe struct NativeArray<T> where T : struct
    {
        void* buffer;
        int length;
        internal byte[] owner;

        /// <summary>
        /// The allocator and options are ignored: the memory is always a zeroed, pinned managed
        /// array that the garbage collector frees, not Dispose.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options)
        {
            this = View(GC.AllocateArray<byte>(Math.Max(1, length * Marshal.SizeOf<T>()), true));
            this.length = length;
        }

        internal static NativeArray<T> View(byte[] pinned)
        {
            return new NativeArray<T>
            {
                buffer = Marshal.UnsafeAddrOfPinnedArrayElement(pinned, 0).ToPointer(),
                length = pinned.Length / Marshal.SizeOf<T>(),
                owner = pinned
            };
        }

        public int Length => length;

        public T this[int index]
        {
            get { return Unsafe.Read<T>(At(index)); }
            set { Unsafe.Write(At(index), value); }
        }

        void* At(int index)
        {
            if ((uint)index >= (uint)length)
            {
                throw new IndexOutOfRangeException();
            }
            return (byte*)buffer + (long)index * Marshal.SizeOf<T>();
        }
    }
}
