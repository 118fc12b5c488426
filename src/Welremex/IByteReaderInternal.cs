/*
 * Internal reader cursor: Length, Position and AtEnd describe progress, IncrementPosition skips
 * ahead, and the read methods pull raw bytes or UTF-8 text of a given length.
 */
using System.IO;

namespace Welremex
{
    internal interface IByteReaderInternal
    {
        bool AtEnd { get; }

        int Length { get; }

        int Position { get; }

        void IncrementPosition(int count);

        byte[] ReadBytes();

        int ReadBytes(byte[] output, int outputIndex, int count);

        int ReadByte();

        string ReadUTF8(int length, bool toIntern = false);

        StreamReader ReadUTF8Reader(int length);
    }
}
