// Stand-in for the host imaging library: the byte stream with a settable byte order.
using System;
using System.IO;

namespace ImageGear.Core
{
    public enum StreamSeekOrigin
    {
        Begin,
        Current,
        End
    }

    public enum StreamAccess
    {
        Read
    }

    public enum ByteOrder
    {
        LittleEndian,
        BigEndian
    }

    /// <summary>
    /// A readable stream over a byte array or a file. Every multi-byte read uses the byte order
    /// set with SetByteOrder; a read that runs past the end throws an IOException.
    /// </summary>
    public class ImageStream : IDisposable
    {
        private readonly Stream m_Stream;
        private ByteOrder m_ByteOrder = ByteOrder.LittleEndian;

        private ImageStream(Stream stream)
        {
            m_Stream = stream;
        }

        public static ImageStream FromBytes(byte[] data)
        {
            return new ImageStream(new MemoryStream(data, false));
        }

        public static ImageStream FromBuffer(byte[] buffer, int offset, int length, StreamAccess access)
        {
            return new ImageStream(new MemoryStream(buffer, offset, length, false));
        }

        public static ImageStream FromFile(string path)
        {
            return new ImageStream(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
        }

        public ByteOrder GetByteOrder()
        {
            return m_ByteOrder;
        }

        public void SetByteOrder(ByteOrder order)
        {
            m_ByteOrder = order;
        }

        public long GetLength()
        {
            return m_Stream.Length;
        }

        public long GetPosition()
        {
            return m_Stream.Position;
        }

        public bool CanReadTo(long position)
        {
            return m_Stream.Length >= position;
        }

        public void Seek(long offset, StreamSeekOrigin origin)
        {
            switch (origin)
            {
                case StreamSeekOrigin.Begin:
                    m_Stream.Seek(offset, SeekOrigin.Begin);
                    break;
                case StreamSeekOrigin.Current:
                    m_Stream.Seek(offset, SeekOrigin.Current);
                    break;
                default:
                    m_Stream.Seek(offset, SeekOrigin.End);
                    break;
            }
        }

        public void SetPosition(long position)
        {
            Seek(position, StreamSeekOrigin.Begin);
        }

        /// <summary>Reads up to count bytes; returns how many were read (fewer only at the end).</summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            int total = 0;
            while (total < count)
            {
                int read = m_Stream.Read(buffer, offset + total, count - total);
                if (read == 0)
                    break;
                total += read;
            }
            return total;
        }

        /// <summary>Returns the next count bytes; the array is shorter when the data ends first.</summary>
        public byte[] ReadBytes(int count)
        {
            byte[] buffer = new byte[count];
            int read = Read(buffer, 0, count);
            if (read < count)
                Array.Resize(ref buffer, read);
            return buffer;
        }

        public byte ReadByte()
        {
            int value = m_Stream.ReadByte();
            if (value < 0)
                throw new EndOfStreamException();
            return (byte)value;
        }

        public short ReadInt16()
        {
            return ByteConverter.ToInt16(ReadExactly(2), 0, m_ByteOrder);
        }

        public int ReadInt32()
        {
            return ByteConverter.ToInt32(ReadExactly(4), 0, m_ByteOrder);
        }

        /// <summary>Reads a 32-bit unsigned offset in the stream's byte order.</summary>
        public long ReadOffset()
        {
            return (uint)ReadInt32();
        }

        public void ReadInt16Array(short[] values, int offset, int count)
        {
            byte[] data = ReadExactly(count * 2);
            for (int i = 0; i < count; i++)
                values[offset + i] = ByteConverter.ToInt16(data, i * 2, m_ByteOrder);
        }

        public void ReadInt32Array(int[] values, int offset, int count)
        {
            byte[] data = ReadExactly(count * 4);
            for (int i = 0; i < count; i++)
                values[offset + i] = ByteConverter.ToInt32(data, i * 4, m_ByteOrder);
        }

        public void Dispose()
        {
            m_Stream.Dispose();
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            if (Read(buffer, 0, count) < count)
                throw new EndOfStreamException();
            return buffer;
        }
    }
}
