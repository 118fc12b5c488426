using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;
using Shared.Networking;
using UnityEngine;
using Welremex.JSON;

namespace Welremex
{
    /// <summary>
    /// Builds a message in a MemoryStream, little-endian. Pooled: take one with Get and hand it back
    /// with Return or Dispose. Wire formats (ByteReader reads the same):
    /// - fixed numbers in their own size; bool as one byte; message types as a ushort;
    /// - variable numbers as 7 bits per byte, low bits first, high bit set when more follow
    ///   (ints as their two's-complement uint, so -1 takes 5 bytes);
    /// - strings as a variable byte count and UTF-8; optional strings as count + 1, 0 for null;
    /// - vectors as their components, Matrix4x4 as 16 floats by index, JSON as its text;
    /// - a chunk position as three variable ints of position / 16;
    /// - a compressed block as variable raw length, variable Deflate length, Deflate bytes.
    /// </summary>
    public class ByteBuilder : IDisposable
    {
        const int POOL_MAX = 64;
        static readonly ThreadedObjectPool<ByteBuilder> pool = new ThreadedObjectPool<ByteBuilder>(() => new ByteBuilder(), POOL_MAX, builder => builder.Reset());

        public MemoryStream UsedMemoryStream = new MemoryStream(256);

        public static ByteBuilder Get()
        {
            return pool.Get();
        }

        /// <summary>
        /// Resets the builder and keeps it for a later Get. Null is ignored.
        /// </summary>
        public static void Return(ByteBuilder builder)
        {
            pool.Return(builder);
        }

        public void Dispose()
        {
            Return(this);
        }

        public void Reset()
        {
            UsedMemoryStream.SetLength(0);
        }

        /// <summary>
        /// Grows the stream's buffer (GetBuffer) to at least capacity bytes.
        /// </summary>
        public void EnsureCapacity(int capacity)
        {
            if (UsedMemoryStream.Capacity < capacity)
                UsedMemoryStream.Capacity = capacity;
        }

        public byte[] ToArray()
        {
            return UsedMemoryStream.ToArray();
        }

        public void Write(byte[] data, int offset, int count)
        {
            UsedMemoryStream.Write(data, offset, count);
        }

        void WriteSpan(ReadOnlySpan<byte> data)
        {
            UsedMemoryStream.Write(data);
        }

        public void Write(byte value)
        {
            UsedMemoryStream.WriteByte(value);
        }

        public void Write(bool value)
        {
            UsedMemoryStream.WriteByte(value ? (byte)1 : (byte)0);
        }

        public void Write(ushort value)
        {
            Span<byte> span = stackalloc byte[2];
            BinaryPrimitives.WriteUInt16LittleEndian(span, value);
            WriteSpan(span);
        }

        public void Write(int value)
        {
            Span<byte> span = stackalloc byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(span, value);
            WriteSpan(span);
        }

        public void Write(uint value)
        {
            Span<byte> span = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(span, value);
            WriteSpan(span);
        }

        public void Write(ulong value)
        {
            Span<byte> span = stackalloc byte[8];
            BinaryPrimitives.WriteUInt64LittleEndian(span, value);
            WriteSpan(span);
        }

        public void Write(float value)
        {
            Span<byte> span = stackalloc byte[4];
            BinaryPrimitives.WriteSingleLittleEndian(span, value);
            WriteSpan(span);
        }

        public void Write(double value)
        {
            Span<byte> span = stackalloc byte[8];
            BinaryPrimitives.WriteDoubleLittleEndian(span, value);
            WriteSpan(span);
        }

        public void Write(ServerMessageType type)
        {
            Write((ushort)type);
        }

        public void Write(ClientMessageType type)
        {
            Write((ushort)type);
        }

        public void Write(string value)
        {
            int count = Encoding.UTF8.GetByteCount(value);
            WriteVariable((uint)count);
            WriteUTF8(value, count);
        }

        public void WriteOptionalString(string value)
        {
            if (value == null)
            {
                WriteVariable(0u);
                return;
            }
            int count = Encoding.UTF8.GetByteCount(value);
            WriteVariable((uint)count + 1);
            WriteUTF8(value, count);
        }

        void WriteUTF8(string value, int count)
        {
            int position = (int)UsedMemoryStream.Length;
            EnsureCapacity(position + count);
            UsedMemoryStream.SetLength(position + count);
            Encoding.UTF8.GetBytes(value, 0, value.Length, UsedMemoryStream.GetBuffer(), position);
            UsedMemoryStream.Position = position + count;
        }

        public void WriteVariable(uint value)
        {
            while (value >= 0x80)
            {
                UsedMemoryStream.WriteByte((byte)(value | 0x80));
                value >>= 7;
            }
            UsedMemoryStream.WriteByte((byte)value);
        }

        public void WriteVariable(int value)
        {
            WriteVariable((uint)value);
        }

        public void WriteVariable(ushort value)
        {
            WriteVariable((uint)value);
        }

        public void Write(Vector3 value)
        {
            Write(value.x);
            Write(value.y);
            Write(value.z);
        }

        public void Write(Vector3Int value)
        {
            Write(value.x);
            Write(value.y);
            Write(value.z);
        }

        public void Write(Matrix4x4 value)
        {
            for (int i = 0; i < 16; i++)
                Write(value[i]);
        }

        /// <summary>
        /// Written as compact JSON text with a trailing newline, so a bare number still ends.
        /// </summary>
        public void Write(JSONNode node)
        {
            using (StringWriter writer = new StringWriter(System.Globalization.CultureInfo.InvariantCulture))
            {
                JSON.JSON.SerializeToWriter(node, writer, 0);
                Write(writer.ToString());
            }
        }

        public void WriteChunkPosition(Vector3Int position)
        {
            WriteVariable(position.x >> 4);
            WriteVariable(position.y >> 4);
            WriteVariable(position.z >> 4);
        }

        /// <summary>
        /// Writes the whole content of data as one compressed block.
        /// </summary>
        public void WriteCompressed(ByteBuilder data)
        {
            using (ByteBuilder compressed = Get())
            {
                using (DeflateStream deflate = new DeflateStream(compressed.UsedMemoryStream, System.IO.Compression.CompressionLevel.Fastest, true))
                {
                    deflate.Write(data.UsedMemoryStream.GetBuffer(), 0, (int)data.UsedMemoryStream.Length);
                }
                WriteVariable((uint)data.UsedMemoryStream.Length);
                WriteVariable((uint)compressed.UsedMemoryStream.Length);
                Write(compressed.UsedMemoryStream.GetBuffer(), 0, (int)compressed.UsedMemoryStream.Length);
            }
        }
    }
}
