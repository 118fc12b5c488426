/*
 * Reads values in ByteBuilder's wire format from a slice of an array, moving a cursor forward.
 * Every fixed-size and counted read goes through Take, which checks that the bytes remain,
 * advances the cursor and returns where they began; a failed read therefore throws
 * EndOfStreamException and leaves the cursor unmoved. Readers come from a shared pool: Get with
 * data calls SetData, and Dispose returns the reader, whose pool reset clears the array reference,
 * so a reader must not be read after Dispose.
 */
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
    /// Reads what ByteBuilder writes (see there for the formats) from a byte array it does not
    /// copy. Pooled: take one with Get, Dispose hands it back. Reading past the end throws.
    /// </summary>
    public class ByteReader : IByteReaderInternal, IDisposable
    {
        const int POOL_MAX = 64;
        /// <summary>
        /// The reset hook runs on Return and drops the array, so a pooled reader keeps no data
        /// alive and reads as empty until SetData is called again.
        /// </summary>
        static readonly ThreadedObjectPool<ByteReader> pool = new ThreadedObjectPool<ByteReader>(() => new ByteReader(), POOL_MAX, reader => reader.SetData(null, 0, 0));

        /// <summary>
        /// buffer indexes are absolute: the slice runs from start up to end, and position is the
        /// absolute cursor between them.
        /// </summary>
        byte[] buffer;
        int start;
        int end;
        int position;

        public static ByteReader Get()
        {
            return pool.Get();
        }

        public static ByteReader Get(byte[] data)
        {
            return Get(data, 0, data.Length);
        }

        public static ByteReader Get(byte[] data, int offset, int length)
        {
            ByteReader reader = Get();
            reader.SetData(data, offset, length);
            return reader;
        }

        public void Dispose()
        {
            pool.Return(this);
        }

        /// <summary>
        /// Length is not checked against the array, so offset + length must lie inside data.
        /// Example: offset 10, length 5 gives start 10, end 15 and Position 0.
        /// </summary>
        public void SetData(byte[] data, int offset, int length)
        {
            buffer = data;
            start = offset;
            end = offset + length;
            position = offset;
        }

        /// <summary>
        /// The array read from; the data starts at the offset given to SetData.
        /// </summary>
        public byte[] Buffer { get { return buffer; } }

        public int Length { get { return end - start; } }

        public int LengthInt { get { return end - start; } }

        /// <summary>
        /// Counted from the slice start, so it is the number of bytes consumed since SetData.
        /// </summary>
        public int Position { get { return position - start; } }

        public bool AtEnd { get { return position >= end; } }

        public void IncrementPosition(int count)
        {
            Take(count);
        }

        /// <summary>
        /// Index of the next count bytes, which are then consumed.
        /// </summary>
        int Take(int count)
        {
            // A negative count is refused as well, so a corrupt length can never move the cursor
            // backwards.
            if (count < 0 || end - position < count)
                throw new EndOfStreamException();
            int index = position;
            position += count;
            return index;
        }

        ReadOnlySpan<byte> TakeSpan(int count)
        {
            return new ReadOnlySpan<byte>(buffer, Take(count), count);
        }

        /// <summary>
        /// The next byte, or -1 at the end.
        /// </summary>
        public int ReadByte()
        {
            // Unlike the typed reads, this never throws at the end, so callers can probe for more
            // data.
            return position < end ? buffer[position++] : -1;
        }

        public byte ReadU8() { return buffer[Take(1)]; }
        public bool ReadBool() { return buffer[Take(1)] != 0; }
        public ushort ReadU16() { return BinaryPrimitives.ReadUInt16LittleEndian(TakeSpan(2)); }
        public uint ReadU32() { return BinaryPrimitives.ReadUInt32LittleEndian(TakeSpan(4)); }
        public ulong ReadU64() { return BinaryPrimitives.ReadUInt64LittleEndian(TakeSpan(8)); }
        public int ReadS32() { return BinaryPrimitives.ReadInt32LittleEndian(TakeSpan(4)); }
        public long ReadS64() { return BinaryPrimitives.ReadInt64LittleEndian(TakeSpan(8)); }
        public float ReadF32() { return BinaryPrimitives.ReadSingleLittleEndian(TakeSpan(4)); }
        public double ReadF64() { return BinaryPrimitives.ReadDoubleLittleEndian(TakeSpan(8)); }

        public ClientMessageType ReadClientMessageType()
        {
            return (ClientMessageType)ReadU16();
        }

        public uint ReadVariableUInt()
        {
            // Each byte adds its low seven bits above those already read, and a byte below 0x80
            // ends the number. Example: 0xAC 0x02 gives 0x2C | (2 << 7) = 300.
            uint value = 0;
            for (int shift = 0; ; shift += 7)
            {
                byte b = ReadU8();
                value |= (uint)(b & 0x7F) << shift;
                if (b < 0x80)
                    return value;
            }
        }

        /// <summary>
        /// The cast undoes ByteBuilder's uint cast, so the five bytes FF FF FF FF 0F read back as
        /// -1.
        /// </summary>
        public int ReadVariableInt() { return (int)ReadVariableUInt(); }
        public ushort ReadVariableUShort() { return (ushort)ReadVariableUInt(); }

        /// <summary>
        /// A new array of the next count bytes.
        /// </summary>
        public byte[] ReadBytes(int count)
        {
            byte[] result = new byte[count];
            System.Buffer.BlockCopy(buffer, Take(count), result, 0, count);
            return result;
        }

        /// <summary>
        /// Bytes written with a variable count in front.
        /// </summary>
        public byte[] ReadBytes()
        {
            return ReadBytes((int)ReadVariableUInt());
        }

        /// <summary>
        /// Copies up to count bytes into output and returns how many were copied.
        /// </summary>
        public int ReadBytes(byte[] output, int outputIndex, int count)
        {
            // Clamping to the bytes left makes this return 0 at the end instead of throwing.
            count = Math.Min(count, end - position);
            System.Buffer.BlockCopy(buffer, Take(count), output, outputIndex, count);
            return count;
        }

        public string ReadUTF8(int length, bool toIntern = false)
        {
            // Take runs before decoding, so a length past the end throws before any string is
            // built.
            string result = Encoding.UTF8.GetString(buffer, Take(length), length);
            return toIntern ? string.Intern(result) : result;
        }

        public StreamReader ReadUTF8Reader(int length)
        {
            // The MemoryStream wraps the same array without copying and is read-only; the bytes
            // are consumed at once, so this reader moves past them while the StreamReader is still
            // open.
            return new StreamReader(new MemoryStream(buffer, Take(length), length, false), Encoding.UTF8);
        }

        public string ReadString()
        {
            return ReadUTF8((int)ReadVariableUInt());
        }

        public string ReadOptionalString()
        {
            uint count = ReadVariableUInt();
            // 0 means null and any other count is one more than the byte count, so 1 reads an
            // empty string and 6 reads five bytes.
            return count == 0 ? null : ReadUTF8((int)count - 1);
        }

        public Vector3 ReadVector3Single()
        {
            return new Vector3(ReadF32(), ReadF32(), ReadF32());
        }

        public Vector3Int ReadVector3Int()
        {
            return new Vector3Int(ReadS32(), ReadS32(), ReadS32());
        }

        public Vector3Int ReadVariableVector3Int()
        {
            return new Vector3Int(ReadVariableInt(), ReadVariableInt(), ReadVariableInt());
        }

        public Vector3Int ReadChunkPosition()
        {
            // Shifting back by 4 gives the chunk's lowest corner, not the written position: 35 was
            // written as 2 and reads as 32, and -1 was written as -1 and reads as -16.
            return new Vector3Int(ReadVariableInt() << 4, ReadVariableInt() << 4, ReadVariableInt() << 4);
        }

        public Matrix4x4 ReadMatrix4x4()
        {
            Matrix4x4 matrix = default(Matrix4x4);
            // Fills by flat index in the same order Write(Matrix4x4) wrote.
            for (int i = 0; i < 16; i++)
                matrix[i] = ReadF32();
            return matrix;
        }

        public JSONNode ReadJSON()
        {
            // The length prefix bounds the StreamReader, so the parser cannot run into the bytes
            // that follow the text.
            using (StreamReader reader = ReadUTF8Reader((int)ReadVariableUInt()))
            {
                return JSON.JSON.DeserializeFromReader(reader);
            }
        }

        /// <summary>
        /// Reads a compressed block into a new reader, which the caller disposes.
        /// </summary>
        public ByteReader ReadCompressed()
        {
            int rawLength = ReadVariableInt();
            int compressedLength = ReadVariableInt();
            byte[] raw = new byte[rawLength];
            // The Deflate bytes are consumed from this reader and inflated into an array exactly
            // rawLength long; ReadExactly throws if the stream yields fewer bytes.
            using (DeflateStream deflate = new DeflateStream(new MemoryStream(buffer, Take(compressedLength), compressedLength, false), CompressionMode.Decompress))
            {
                deflate.ReadExactly(raw, 0, rawLength);
            }
            // The new pooled reader reads its own array, independent of this one, so either can be
            // disposed first.
            return Get(raw);
        }
    }
}
