namespace App.Decoding
{
    using System;
    using CameraRaw;
    using ImageGear.Core;

    using CameraMetadata = CameraRaw.CfaCatalog.CameraMetadata;

    internal sealed partial class DecoderSelector
    {
        /// <summary>
        /// Canon CIFF compressed data: bands of 8 sensor rows, each a run of 64-sample blocks of
        /// Huffman-coded differences, with an optional area of 2 low bits a sample before them.
        /// </summary>
        private class CrwCompressedDecoder
        {
            // Per table set (tag 0x1835): 16 counts of codes of length 1..16, then the symbols.
            private static readonly byte[][] FirstTables = new byte[][]
            {
                new byte[]
                {
                    0, 1, 4, 2, 3, 1, 2, 0, 0, 0, 0, 0, 0, 0, 0, 0,
                    0x04, 0x03, 0x05, 0x06, 0x02, 0x07, 0x01, 0x08, 0x09, 0x00, 0x0a, 0x0b, 0xff,
                },
                new byte[]
                {
                    0, 2, 2, 3, 1, 1, 1, 1, 2, 0, 0, 0, 0, 0, 0, 0,
                    0x03, 0x02, 0x04, 0x01, 0x05, 0x00, 0x06, 0x07, 0x09, 0x08, 0x0a, 0x0b, 0xff,
                },
                new byte[]
                {
                    0, 0, 6, 3, 1, 1, 2, 0, 0, 0, 0, 0, 0, 0, 0, 0,
                    0x06, 0x05, 0x07, 0x04, 0x08, 0x03, 0x09, 0x02, 0x00, 0x0a, 0x01, 0x0b, 0xff,
                }
            };

            private static readonly byte[][] SecondTables = new byte[][]
            {
                new byte[]
                {
                    0, 2, 2, 2, 1, 4, 2, 1, 2, 5, 1, 1, 0, 0, 0, 139,
                    0x03, 0x04, 0x02, 0x05, 0x01, 0x06, 0x07, 0x08, 0x12, 0x13, 0x11, 0x14, 0x09, 0x15, 0x22, 0x00,
                    0x21, 0x16, 0x0a, 0xf0, 0x23, 0x17, 0x24, 0x31, 0x32, 0x18, 0x19, 0x33, 0x25, 0x41, 0x34, 0x42,
                    0x35, 0x51, 0x36, 0x37, 0x38, 0x29, 0x79, 0x26, 0x1a, 0x39, 0x56, 0x57, 0x28, 0x27, 0x52, 0x55,
                    0x58, 0x43, 0x76, 0x59, 0x77, 0x54, 0x61, 0xf9, 0x71, 0x78, 0x75, 0x96, 0x97, 0x49, 0xb7, 0x53,
                    0xd7, 0x74, 0xb6, 0x98, 0x47, 0x48, 0x95, 0x69, 0x99, 0x91, 0xfa, 0xb8, 0x68, 0xb5, 0xb9, 0xd6,
                    0xf7, 0xd8, 0x67, 0x46, 0x45, 0x94, 0x89, 0xf8, 0x81, 0xd5, 0xf6, 0xb4, 0x88, 0xb1, 0x2a, 0x44,
                    0x72, 0xd9, 0x87, 0x66, 0xd4, 0xf5, 0x3a, 0xa7, 0x73, 0xa9, 0xa8, 0x86, 0x62, 0xc7, 0x65, 0xc8,
                    0xc9, 0xa1, 0xf4, 0xd1, 0xe9, 0x5a, 0x92, 0x85, 0xa6, 0xe7, 0x93, 0xe8, 0xc1, 0xc6, 0x7a, 0x64,
                    0xe1, 0x4a, 0x6a, 0xe6, 0xb3, 0xf1, 0xd3, 0xa5, 0x8a, 0xb2, 0x9a, 0xba, 0x84, 0xa4, 0x63, 0xe5,
                    0xc5, 0xf3, 0xd2, 0xc4, 0x82, 0xaa, 0xda, 0xe4, 0xf2, 0xca, 0x83, 0xa3, 0xa2, 0xc3, 0xea, 0xc2,
                    0xe2, 0xe3, 0xff, 0xff,
                },
                new byte[]
                {
                    0, 2, 2, 1, 4, 1, 4, 1, 3, 3, 1, 0, 0, 0, 0, 140,
                    0x02, 0x03, 0x01, 0x04, 0x05, 0x12, 0x11, 0x06, 0x13, 0x07, 0x08, 0x14, 0x22, 0x09, 0x21, 0x00,
                    0x23, 0x15, 0x31, 0x32, 0x0a, 0x16, 0xf0, 0x24, 0x33, 0x41, 0x42, 0x19, 0x17, 0x25, 0x18, 0x51,
                    0x34, 0x43, 0x52, 0x29, 0x35, 0x61, 0x39, 0x71, 0x62, 0x36, 0x53, 0x26, 0x38, 0x1a, 0x37, 0x81,
                    0x27, 0x91, 0x79, 0x55, 0x45, 0x28, 0x72, 0x59, 0xa1, 0xb1, 0x44, 0x69, 0x54, 0x58, 0xd1, 0xfa,
                    0x57, 0xe1, 0xf1, 0xb9, 0x49, 0x47, 0x63, 0x6a, 0xf9, 0x56, 0x46, 0xa8, 0x2a, 0x4a, 0x78, 0x99,
                    0x3a, 0x75, 0x74, 0x86, 0x65, 0xc1, 0x76, 0xb6, 0x96, 0xd6, 0x89, 0x85, 0xc9, 0xf5, 0x95, 0xb4,
                    0xc7, 0xf7, 0x8a, 0x97, 0xb8, 0x73, 0xb7, 0xd8, 0xd9, 0x87, 0xa7, 0x7a, 0x48, 0x82, 0x84, 0xea,
                    0xf4, 0xa6, 0xc5, 0x5a, 0x94, 0xa4, 0xc6, 0x92, 0xc3, 0x68, 0xb5, 0xc8, 0xe4, 0xe5, 0xe6, 0xe9,
                    0xa2, 0xa3, 0xe3, 0xc2, 0x66, 0x67, 0x93, 0xaa, 0xd4, 0xd5, 0xe7, 0xf8, 0x88, 0x9a, 0xd7, 0x77,
                    0xc4, 0x64, 0xe2, 0x98, 0xa5, 0xca, 0xda, 0xe8, 0xf3, 0xf6, 0xa9, 0xb2, 0xb3, 0xf2, 0xd2, 0x83,
                    0xba, 0xd3, 0xff, 0xff,
                },
                new byte[]
                {
                    0, 0, 6, 2, 1, 3, 3, 2, 5, 1, 2, 2, 8, 10, 0, 117,
                    0x04, 0x05, 0x03, 0x06, 0x02, 0x07, 0x01, 0x08, 0x09, 0x12, 0x13, 0x14, 0x11, 0x15, 0x0a, 0x16,
                    0x17, 0xf0, 0x00, 0x22, 0x21, 0x18, 0x23, 0x19, 0x24, 0x32, 0x31, 0x25, 0x33, 0x38, 0x37, 0x34,
                    0x35, 0x36, 0x39, 0x79, 0x57, 0x58, 0x59, 0x28, 0x56, 0x78, 0x27, 0x41, 0x29, 0x77, 0x26, 0x42,
                    0x76, 0x99, 0x1a, 0x55, 0x98, 0x97, 0xf9, 0x48, 0x54, 0x96, 0x89, 0x47, 0xb7, 0x49, 0xfa, 0x75,
                    0x68, 0xb6, 0x67, 0x69, 0xb9, 0xb8, 0xd8, 0x52, 0xd7, 0x88, 0xb5, 0x74, 0x51, 0x46, 0xd9, 0xf8,
                    0x3a, 0xd6, 0x87, 0x45, 0x7a, 0x95, 0xd5, 0xf6, 0x86, 0xb4, 0xa9, 0x94, 0x53, 0x2a, 0xa8, 0x43,
                    0xf5, 0xf7, 0xd4, 0x66, 0xa7, 0x5a, 0x44, 0x8a, 0xc9, 0xe8, 0xc8, 0xe7, 0x9a, 0x6a, 0x73, 0x4a,
                    0x61, 0xc7, 0xf4, 0xc6, 0x65, 0xe9, 0x72, 0xe6, 0x71, 0x91, 0x93, 0xa6, 0xda, 0x92, 0x85, 0x62,
                    0xf3, 0xc5, 0xb2, 0xa4, 0x84, 0xba, 0x64, 0xa5, 0xb3, 0xd2, 0x81, 0xe5, 0xd3, 0xaa, 0xc4, 0xca,
                    0xf2, 0xb1, 0xe4, 0xd1, 0x83, 0x63, 0xea, 0xc3, 0xe2, 0x82, 0xf1, 0xa3, 0xc2, 0xa1, 0xc1, 0xe3,
                    0xa2, 0xe1, 0xff, 0xff,
                }
            };

            private ImageStream stream;
            private DibBuffer destination;
            private CrwFormat.CanonMetadataDecoder metadata;
            private uint bitBuffer;
            private int bitCount;

            public CrwCompressedDecoder(ImageStream self, DibBuffer ret, CameraMetadata rwinfo)
            {
                stream = self;
                destination = ret;
                metadata = (CrwFormat.CanonMetadataDecoder)rwinfo;
            }

            public void DecodeBlocks()
            {
                int width = metadata.SensorWidth;
                int height = metadata.SensorHeight;
                int set = Math.Min(metadata.DecodeTable, 2);
                bool lowBits = HasLowBits();
                short[] band = new short[8 * width];
                int[] diffs = new int[64];
                int[] bases = new int[2];
                int carry = 0;
                int count = 0;

                stream.Seek(540 + (lowBits ? height * width / 4 : 0), StreamSeekOrigin.Begin);

                for (int row = 0; row < height; row += 8)
                {
                    int rows = Math.Min(8, height - row);
                    int blocks = rows * width / 64;

                    for (int block = 0; block < blocks; block++)
                    {
                        Array.Clear(diffs, 0, diffs.Length);

                        for (int i = 0; i < 64; i++)
                        {
                            int leaf = ReadSymbol(i == 0 ? FirstTables[set] : SecondTables[set]);

                            if (leaf == 0 && i > 0)
                                break;
                            if (leaf == 0xFF)
                                continue;

                            i += leaf >> 4;
                            int length = leaf & 15;

                            if (length == 0)
                                continue;

                            int diff = ReadBits(length);

                            if ((diff & 1 << length - 1) == 0)
                                diff -= (1 << length) - 1;
                            if (i < 64)
                                diffs[i] = diff;
                        }

                        diffs[0] += carry;
                        carry = diffs[0];

                        for (int i = 0; i < 64; i++)
                        {
                            if (count++ % width == 0)
                                bases[0] = bases[1] = 512;

                            band[block * 64 + i] = (short)(bases[i & 1] += diffs[i]);
                        }
                    }

                    if (lowBits)
                    {
                        long position = stream.GetPosition();

                        stream.Seek(26 + row * width / 4, StreamSeekOrigin.Begin);
                        byte[] low = stream.ReadBytes(rows * width / 4);

                        for (int i = 0; i < low.Length * 4; i++)
                            band[i] = (short)((band[i] << 2) + (low[i >> 2] >> ((i & 3) << 1) & 3));

                        stream.Seek(position, StreamSeekOrigin.Begin);
                    }

                    for (int r = 0; r < rows; r++)
                    {
                        ImGearArrayRef raster = ((ImGearDIB)destination).GetRaster(row + r);
                        Array.Copy(band, r * width, (short[])raster.Content, raster.Offset, width);
                    }
                }
            }

            /// <summary>
            /// The area of low bits is absent when the bytes from 540 up to 16 KiB hold a 0xFF and
            /// each 0xFF there is followed by 0x00, as in coded data.
            /// </summary>
            private bool HasLowBits()
            {
                bool result = true;

                stream.Seek(0, StreamSeekOrigin.Begin);
                byte[] head = stream.ReadBytes(0x4000);

                for (int i = 540; i < head.Length - 1; i++)
                {
                    if (head[i] == 0xFF)
                    {
                        if (head[i + 1] != 0)
                            return true;
                        result = false;
                    }
                }

                return result;
            }

            /// <summary>
            /// Bits most significant first; the 0x00 after each 0xFF byte is skipped.
            /// </summary>
            private int ReadBits(int count)
            {
                while (bitCount < count)
                {
                    byte value = stream.ReadByte();

                    if (value == 0xFF)
                        stream.ReadByte();

                    bitBuffer = bitBuffer << 8 | value;
                    bitCount += 8;
                }

                bitCount -= count;
                return (int)(bitBuffer >> bitCount & (1u << count) - 1);
            }

            /// <summary>
            /// One symbol of a canonical Huffman table, read a bit at a time.
            /// </summary>
            private int ReadSymbol(byte[] table)
            {
                int code = 0;
                int first = 0;
                int index = 16;

                for (int length = 0; length < 16; length++)
                {
                    code = code << 1 | ReadBits(1);

                    if (code - first < table[length])
                        return table[index + code - first];

                    index += table[length];
                    first = first + table[length] << 1;
                }

                return 0;
            }
        }
    }
}
