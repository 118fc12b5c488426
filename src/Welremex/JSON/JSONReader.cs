/*
 * Wraps a TextReader in a ring buffer of chars so the parser can look any number of characters
 * ahead and then consume them. bufferIndex marks where unread data starts and bufferLength counts
 * it, with positions wrapping modulo the buffer's length. When a look-ahead reaches past the
 * loaded data, the buffer doubles and more is read. Dispose hands the current array back to a
 * shared pool, so each reader is disposed once and not used afterwards.
 */
using System;
using System.IO;

namespace Welremex.JSON
{
  public static partial class JSON
  {
    private class JSONTextReader : IDisposable
    {
      /// <summary>
      /// The pool supplies 4096-char arrays. Dispose returns whatever array the reader holds, so a
      /// buffer that was doubled goes back to the pool at its larger size.
      /// </summary>
      private static ThreadedObjectPool<char[]> charBufferPool = new ThreadedObjectPool<char[]>(() => new char[4096], 3, new Action<char[]>((char[] obj) => Array.Clear(obj, 0, obj.Length)), null);

      public JSONTextReader(TextReader reader)
      {
        if (reader == null)
          throw new ArgumentNullException("reader");
        this.reader = reader;
        buffer = charBufferPool.Get();
      }

      /// <summary>
      /// True only when nothing is buffered and the underlying reader has no more characters.
      /// </summary>
      public bool IsEmpty => bufferLength == 0 && reader.Peek() < 0;

      /// <summary>
      /// Shows all unread buffered text with control characters escaped, for error messages. For
      /// example, with an 8-char buffer, index 6 and length 4, end is 10, so it joins chars 6–7
      /// with chars 0–1.
      /// </summary>
      public string ErrorString
      {
        get
        {
          string result;
          int end = bufferIndex + bufferLength;
          if (end >= buffer.Length)
          {
            result = new string(buffer, bufferIndex, buffer.Length - bufferIndex) + new string(buffer, 0, end % buffer.Length);
          }
          else
          {
            result = new string(buffer, bufferIndex, end - bufferIndex);
          }

          result = result.Replace("\r", "\\r");
          result = result.Replace("\n", "\\n");
          result = result.Replace("\t", "\\t");
          result = result.Replace("\b", "\\b");
          result = result.Replace("\f", "\\f");

          return result;
        }
      }

      public void SkipWhitespace()
      {
        while (!IsEmpty)
        {
          switch (Peek())
          {
            case '\t':
            case '\n':
            case '\r':
            case ' ':
              Increment();
              continue;
          }
          break;
        }
      }

      private char[] buffer;
      private TextReader reader;
      private int bufferIndex;
      private int bufferLength;

      /// <summary>
      /// Loads data on demand. At the end of the input it throws InvalidOperationException instead
      /// of returning a sentinel.
      /// </summary>
      public char Peek()
      {
        if (bufferLength == 0)
        {
          if (reader.Peek() < 0)
            throw new InvalidOperationException("Reached end of reader");
          ReadBuffer();
        }
        return buffer[bufferIndex];
      }

      /// <summary>
      /// The index is relative to the unread start, so PeekAt(0) equals Peek. EnsureBufferSize
      /// guarantees index &lt; bufferLength before the wrapped read.
      /// </summary>
      public char PeekAt(int index)
      {
        EnsureBufferSize(index);
        return buffer[(bufferIndex + index) % buffer.Length];
      }

      /// <summary>
      /// Splits the string at the ring end, as ErrorString does, then consumes the characters. For
      /// example, length 3 from index 4094 of 4096 joins 2 chars with 1 char.
      /// </summary>
      public string GetString(int length)
      {
        int end = bufferIndex + length;
        string result;
        if (end >= buffer.Length)
        {
          result = new string(buffer, bufferIndex, buffer.Length - bufferIndex) + new string(buffer, 0, end % buffer.Length);
        }
        else
        {
          result = new string(buffer, bufferIndex, end - bufferIndex);
        }
        Increment(length);
        return result;
      }

      /// <summary>
      /// Throws if asked to skip more than is buffered, so callers peek far enough first. For
      /// example, ReadTrue's PeekAt(3) makes four chars available before Increment(4).
      /// </summary>
      public void Increment(int amount = 1)
      {
        if (amount > bufferLength)
          throw new Exception("Can't process [" + amount + "] of buffer as the buffer does not contain that much data.");

        bufferIndex = (bufferIndex + amount) % buffer.Length;
        bufferLength -= amount;
      }

      /// <summary>
      /// Each pass doubles the buffer and then reads, until the offset is buffered. For example,
      /// offset 5000 with a 4096-char buffer ends at 8192.
      /// </summary>
      private void EnsureBufferSize(int size)
      {
        while (size >= bufferLength)
        {
          if (reader.Peek() < 0)
            throw new InvalidOperationException("Reached end of reader");
          EnlargeBuffer();
          ReadBuffer();
        }
      }

      /// <summary>
      /// Array.Resize keeps the old contents at the same positions. If the data had wrapped, its
      /// front part is copied to just past the old end so the data runs on from bufferIndex. For
      /// example, with oldLength 4, index 2 and length 4, the 2 wrapped chars move from 0 to 4.
      /// </summary>
      private void EnlargeBuffer()
      {
        int oldLength = buffer.Length;
        Array.Resize(ref buffer, oldLength * 2);

        //move the old buffer at overflow to the new buffer, so it fits nicely behind the overflow
        if (bufferIndex + bufferLength >= oldLength)
        {
          Array.Copy(buffer, 0, buffer, oldLength, ((bufferIndex + bufferLength) % oldLength));
        }
      }

      /// <summary>
      /// Fills the free space in the ring and returns at once when the buffer is full.
      /// </summary>
      private void ReadBuffer()
      {
        if (bufferLength == buffer.Length)
        {
          return;
        }
        int startIndex = bufferLength + bufferIndex;
        // The data does not wrap here. Reading fills up to the array end and then the front,
        // stopping at bufferIndex.
        if (startIndex < buffer.Length)
        {
          bufferLength += reader.ReadBlock(buffer, startIndex, buffer.Length - startIndex);

          //then we load all that overflowed from the start
          bufferLength += reader.ReadBlock(buffer, 0, bufferIndex);

          if (bufferLength > buffer.Length)
            throw new Exception("Invalid state; somehow fitting more in buffer than possible");
        }
        else
        {
          startIndex %= buffer.Length;
          //read the data until the end of the buffer
          bufferLength += reader.ReadBlock(buffer, bufferIndex, buffer.Length - bufferIndex);

          //read the rest of the data until data of the expansion
          bufferLength += reader.ReadBlock(buffer, startIndex, bufferIndex - startIndex);

          if (bufferLength > buffer.Length)
            throw new Exception("Invalid state; somehow fitting more in buffer than possible");
        }
      }

      /// <summary>
      /// Returns the buffer to the pool and drops the reference, so any later call fails instead of
      /// touching a pooled array.
      /// </summary>
      public void Dispose()
      {
        charBufferPool.Return(buffer);
        buffer = null;
      }
    }
  }
}
