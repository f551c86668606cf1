namespace App.Decoding
{
    using ImageGear.Core;

    internal static class RawReaders
    {
        /// <summary>
        /// Reads the white balance kept in a camera's private data: blocks of a 4-byte name and
        /// a 32-bit length after a header of zero, 'M', 'R', and 'M' or 'I' for the byte order.
        /// </summary>
        internal class WhiteBalanceReader
        {
            public double[] WhiteBalance;

            public void Read(ImageStream stream, long position)
            {
                stream.Seek(position, StreamSeekOrigin.Begin);
                byte[] header = stream.ReadBytes(8);
                if (header.Length < 8 || header[0] != 0 || header[1] != 'M' || header[2] != 'R')
                    return;

                ByteOrder order = header[3] == 'I' ? ByteOrder.LittleEndian : ByteOrder.BigEndian;
                long end = position + 8 + ByteConverter.ToInt32(header, 4, order);
                while (stream.GetPosition() < end)
                {
                    byte[] block = stream.ReadBytes(8);
                    if (block.Length < 8)
                        return;

                    int length = ByteConverter.ToInt32(block, 4, order);
                    if (ByteConverter.ToInt32(block, 0, ByteOrder.BigEndian) == 0x574247)
                    {
                        // Levels in R, G, G, B order after 4 bytes; kept as R, G, B, G
                        byte[] levels = stream.ReadBytes(12);
                        WhiteBalance = new double[4];
                        for (int i = 0; i < 4; i++)
                            WhiteBalance[i ^ (i >> 1)] = (ushort)ByteConverter.ToInt16(levels, 4 + i * 2, order);
                        return;
                    }
                    stream.Seek(length, StreamSeekOrigin.Current);
                }
            }
        }
    }
}
