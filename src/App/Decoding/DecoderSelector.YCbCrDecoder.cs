/*
 * Turns compressed YCbCr data into RGB output with three samples per pixel. DecodeYCbCrRows walks
 * row pairs in blocks of up to 128 columns and calls DecodeBlock to fill values with three numbers
 * per column; it then sums them into luma and chroma and maps each result through rawInfo.Curve.
 * DecodeBlock shares blockLengths and values with its caller and reads from the stream's current
 * position, so blocks must be decoded in stream order. An IOException ends decoding and keeps the
 * rows already written.
 */
namespace App.Decoding
{
    using System;
    using System.IO;
    using ImageGear.Core;

    using CameraMetadata = CameraRaw.CfaCatalog.CameraMetadata;

    internal sealed partial class DecoderSelector
    {
        /// <summary>
        /// Decodes YCbCr row pairs stored as the same blocks of variable-length differences that
        /// CurvedDataDecoder reads, into RGB samples mapped through the camera curve.
        /// </summary>
        private class CurvedYCbCrDecoder
        {
            private ImageStream stream;
            private DibBuffer destination;
            private KodakDcsFormat.RawPageInfo rawInfo;
            /// <summary>
            /// Sized for the largest block: 128 columns * 3 values.
            /// </summary>
            private byte[] blockLengths = new byte[384];
            private int[] values = new int[384];

            public CurvedYCbCrDecoder(ImageStream sourceStream, DibBuffer targetDib, CameraMetadata cameraMetadata)
            {
                stream = sourceStream;
                destination = targetDib;
                rawInfo = cameraMetadata as KodakDcsFormat.RawPageInfo;
            }

            public void DecodeYCbCrRows()
            {
                int[] luma = new int[2];
                int[] rgb = new int[3];
                int length, index, cb, cr;

                stream.Seek(rawInfo.PixelDataOffset, StreamSeekOrigin.Begin);

                try
                {
                    for (int row = 0; row < rawInfo.ImageHeight; row += 2)
                    {
                        for (int col = 0; col < rawInfo.ImageWidth; col += 128)
                        {
                            // a run of length columns holds 3 values a column: per 2x2 group
                            // four luma differences, then the Cb and Cr differences
                            length = Math.Min(128, rawInfo.ImageWidth - col);
                            DecodeBlock(length * 3);
                            // Luma and chroma are running sums that restart at 0 for every block.
                            luma[0] = luma[1] = cb = cr = 0;
                            index = 0;
                            for (int i = 0; i < length; i += 2)
                            {
                                cb += values[index + 4];
                                cr += values[index + 5];
                                // Offsets of green, blue and red from luma; e.g. cb 8 and cr 4
                                // give green -3, blue 5 and red 1.
                                rgb[1] = -((cb + cr + 2) >> 2);
                                rgb[2] = rgb[1] + cb;
                                rgb[0] = rgb[1] + cr;
                                // Each 2x2 group uses six values: two luma differences for the top
                                // row, two for the bottom row, then Cb and Cr, which is why index
                                // moves on by 2 more after these loops. Every output sample is
                                // Curve at luma + offset, clamped to 0..4095.
                                for (int j = 0; j < 2; j++)
                                {
                                    ImGearArrayRef raster = destination.GetRaster(row + j);
                                    short[] target = (short[])raster.Content;
                                    for (int k = 0; k < 2; k++)
                                    {
                                        luma[j] += values[index++];
                                        for (int c = 0; c < 3; c++)
                                            target[raster.Offset + (col + i + k) * 3 + c] =
                                                rawInfo.Curve[Math.Max(0, Math.Min(4095, luma[j] + rgb[c]))];
                                    }
                                }
                                index += 2;
                            }
                        }
                    }
                }
                catch (IOException)
                {
                }
            }

            /// <summary>
            /// Reads one block of count values: the 4-bit lengths, then the differences; a length
            /// over 12 marks a block of plain 12-bit values instead.
            /// </summary>
            private void DecodeBlock(int count)
            {
                byte value;
                int i, length, diff;
                bool rawBlock = false;
                // Saved so that a raw block can be read again from its start.
                long position = stream.GetPosition();
                long bitBuffer = 0;
                int bits = 0;
                ushort[] rawValues = new ushort[6];

                for (i = 0; i < count; i += 2)
                {
                    value = stream.ReadByte();
                    // Lengths are packed two per byte, low nibble first, and any length above 12
                    // turns the whole block into raw mode; all count/2 bytes are read either way.
                    if ((blockLengths[i] = (byte)(value & 15)) <= 12
                        && (blockLengths[i + 1] = (byte)(value >> 4)) <= 12)
                        continue;
                    rawBlock = true;
                }

                if (rawBlock)
                {
                    stream.Seek(position, StreamSeekOrigin.Begin);
                    // Raw mode: every 8 values come from six 16-bit words. The top 4 bits of words
                    // 0, 2 and 4 form value i, those of words 1, 3 and 5 form value i+1, and each
                    // word's low 12 bits give values i+2 to i+7.
                    for (i = 0; i < count; i += 8)
                    {
                        for (int j = 0; j < 6; j++)
                            rawValues[j] = (ushort)stream.ReadInt16();
                        values[i] = rawValues[0] >> 12 << 8 | rawValues[2] >> 12 << 4 | rawValues[4] >> 12;
                        values[i + 1] = rawValues[1] >> 12 << 8 | rawValues[3] >> 12 << 4 | rawValues[5] >> 12;
                        for (int j = 0; j < 6; j++)
                            values[i + 2 + j] = rawValues[j] & 4095;
                    }
                    return;
                }

                // When count is 4 more than a multiple of 8, two bytes are preloaded as a 16-bit
                // value with the first byte high; e.g. a final 4-column block has count 12.
                if (count % 8 == 4)
                {
                    value = stream.ReadByte();
                    bitBuffer = value << 8;
                    value = stream.ReadByte();
                    bitBuffer += value;
                    bits = 16;
                }

                for (i = 0; i < count; i++)
                {
                    length = blockLengths[i];
                    if (bits < length)
                    {
                        for (int j = 0; j < 32; j += 8)
                        {
                            value = stream.ReadByte();
                            // The four bytes land at bit offsets bits+8, bits, bits+24 and
                            // bits+16, so they form two big-endian 16-bit words with the first one
                            // lower; differences are then taken from the low end of the buffer.
                            bitBuffer += (long)value << (bits + (j ^ 8));
                        }
                        bits += 32;
                    }

                    // An n-bit difference with its top bit clear is negative, diff - (2^n - 1);
                    // e.g. n 4 with bits 0011 gives -12. Length 0 yields 0.
                    diff = (int)(bitBuffer & (65535 >> (16 - length)));
                    bitBuffer >>= length;
                    bits -= length;
                    if ((diff & (1 << (length - 1))) == 0)
                        diff -= (1 << length) - 1;
                    values[i] = diff;
                }
            }
        }
    }
}
