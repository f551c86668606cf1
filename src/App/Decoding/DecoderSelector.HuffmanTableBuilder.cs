namespace App.Decoding
{
    using System;
    using ImageGear.Core;

    using CameraMetadata = CameraRaw.CfaCatalog.CameraMetadata;

    internal sealed partial class DecoderSelector
    {
        /// <summary>
        /// One symbol of a Huffman table (16 counts of code lengths 1 to 16, then the symbols),
        /// read a bit at a time; the codes of each length follow those of the length before.
        /// </summary>
        private static int DecodeSymbol(byte[] table, Func<int, int> readBits)
        {
            int code = 0;
            int first = 0;
            int index = 16;
            for (int length = 0; length < 16; length++)
            {
                code = code << 1 | readBits(1);
                if (code - first < table[length])
                {
                    return table[index + code - first];
                }
                index += table[length];
                first = first + table[length] << 1;
            }
            return 0;
        }

        /// <summary>
        /// Decodes Huffman-coded differences with the table passed in: 16 counts of code lengths
        /// 1 to 16, then the symbols. Each symbol is the bit length of the difference that follows.
        /// </summary>
        private class HuffmanTableBuilder
        {
            private ImageStream source;
            private DibBuffer dib;
            private CameraMetadata header;
            private byte[] table;
            private uint bitBuffer;
            private int bitCount;

            public HuffmanTableBuilder(ImageStream source, DibBuffer dib, CameraMetadata header, byte[] table)
            {
                this.source = source;
                this.dib = dib;
                this.header = header;
                this.table = table;
            }

            public void DecodeRows()
            {
                // Vertical predictors per row parity and column for the first two columns of a
                // row; horizontal predictors per column parity for the rest of the row.
                int[,] vertical = new int[2, 2];
                int[] horizontal = new int[2];
                source.Seek(header.PixelDataOffset, StreamSeekOrigin.Begin);
                for (int row = 0; row < header.SensorHeight; row++)
                {
                    ImGearArrayRef raster = dib.GetRaster(row);
                    short[] content = (short[])raster.Content;
                    for (int column = 0; column < header.SensorWidth; column++)
                    {
                        int length = DecodeSymbol(table, ReadBits);
                        int difference = length == 0 ? 0 : ReadBits(length);
                        if (length != 0 && (difference & 1 << length - 1) == 0)
                        {
                            difference -= (1 << length) - 1;
                        }
                        if (column < 2)
                        {
                            horizontal[column] = vertical[row & 1, column] += difference;
                        }
                        else
                        {
                            horizontal[column & 1] += difference;
                        }
                        content[raster.Offset + column] = (short)horizontal[column & 1];
                    }
                }
            }

            private int ReadBits(int count)
            {
                while (bitCount < count)
                {
                    bitBuffer = bitBuffer << 8 | source.ReadByte();
                    bitCount += 8;
                }
                bitCount -= count;
                return (int)(bitBuffer >> bitCount & (1u << count) - 1);
            }
        }
    }
}
