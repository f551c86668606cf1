/*
 * Decodes two sensor raw layouts into 16-bit samples in a destination raster. CompressedRowDecoder
 * reads one row at a time into a shared byte buffer and passes it to a writer chosen once in its
 * constructor. That writer is either a plain 12-bit unpacker or a block decoder whose samples go
 * through a table built from the page's curve breakpoints. CompressedDecoderSetup instead pulls
 * variable-length codes from a bit reader and fills the image column by column, keeping one
 * running sum across every sample.
 */
namespace App.Decoding 
{ 
    using System;
    using ImageGear.Core;

    using CameraMetadata = CameraRaw.CfaCatalog.CameraMetadata;

    internal sealed partial class DecoderSelector
    {
        /// <summary>
        /// Holds the row buffer, its used length and the selected writer; the writer methods read
        /// the buffer that DecodeAllRows fills just before calling them.
        /// </summary>
        private class CompressedRowDecoder
        {
            private DibBuffer destination;

            private ImageStream stream;

            private byte[] buffer;

            private int bufferLength;

            /// <summary>
            /// Filled only for the compressed layout; it is indexed with twice an 11-bit sample, so
            /// indexes stay below 4096 in a 16384-entry table.
            /// </summary>
            private short[] decodeTable;

            private SonyRawFormat.SonyRawPage decoderInfo;

            public delegate void RowWriter(short[] data, int off);

            /// <summary>
            /// Delegate function to convert specific profile
            /// </summary>
            private RowWriter rowWriter;

            public CompressedRowDecoder(ImageStream sourceStream, DibBuffer targetDib, CameraMetadata cameraMetadata)
            {
                stream = sourceStream;
                destination = targetDib;
                // The cast throws if the metadata is not a page of that type.
                decoderInfo = (SonyRawFormat.SonyRawPage)cameraMetadata;
                if (decoderInfo.BitsPerSample == 12)
                {
                    // Two 12-bit samples share three bytes, so a 4000-sample row needs 6000 bytes.
                    bufferLength = decoderInfo.SensorWidth * 3 / 2;
                    rowWriter = new RowWriter(UnpackTwelveBitRow);
                }
                else
                {
                    // A compressed row spends 16 bytes on each 16 samples, one byte per sample on
                    // average.
                    bufferLength = decoderInfo.SensorWidth;
                    rowWriter = new RowWriter(DecodeCompressedRow);
                    BuildDecodeTable();
                }
                // The last block's 16-bit read reaches one byte past the row.
                buffer = new byte[bufferLength + 1];
            }

            public void DecodeAllRows(ImGearRasterPage imgRaster)
            {
                int row = 0;
      	        ImGearArrayRef c;
                short[] newScan = null;

                // Rows are read back to back from the pixel data offset, with no gap between them.
                stream.Seek(decoderInfo.PixelDataOffset, StreamSeekOrigin.Begin);

                while (row < decoderInfo.SensorHeight)
                {
                    stream.Read(buffer, 0, bufferLength);
                    // Keeps the single padding byte after the row at zero, so the last block's
                    // overreaching read picks up 0 there.
                    ArrayHelper.Fill(buffer, bufferLength, buffer.Length - bufferLength, (byte)0);

                    c = this.destination.GetRaster(row);
                    newScan = (short[])c.Content;

                    rowWriter(newScan, c.Offset);
                    row++;
                }
            }

            /// <summary>
            /// Decodes one compressed row
            /// </summary>
            public void DecodeCompressedRow(short[] data, int off)
            {
                short[] pix = new short[16];
                int bufferOffset = 0;
                int col = 0;

                // Each pass decodes one 16-byte block of 16 samples; the loop stops once fewer
                // than 31 columns remain before the sensor width.
                while (col < decoderInfo.SensorWidth - 30)
                {
                    // The 32-bit little-endian header holds max in bits 0-10, min in bits 11-21,
                    // and the 4-bit positions of the max and min samples in bits 22-25 and 26-29.
                    int val = ByteConverter.ToInt32(buffer, bufferOffset, ByteOrder.LittleEndian);
                    int max = 2047 & val;
                    int min = 2047 & (val >> 11);
                    int imax = 15 & (val >> 22);
                    int imin = 15 & (val >> 26);

                    int sh;
                    // Picks the smallest shift that lets a 7-bit delta span max - min. For a range
                    // of 300, both 128 and 256 are at most 300 but 512 is not, so sh ends at 2 and
                    // deltas step by 4.
                    for (sh = 0; sh < 4 && (128 << sh) <= max - min; sh++)
                    {
                    }

                    // The other 14 samples follow the header as 7-bit deltas: 30 + 14*7 = 128
                    // bits, exactly the 16-byte block.
                    int bit = 30;
                    for (int i = 0; i < 16; i++)
                    {
                        if (i == imax)
                        {
                            pix[i] = (short)max;
                        }
                        else if (i == imin)
                        {
                            pix[i] = (short)min;
                        }
                        else
                        {
                            // Reads two bytes so a field crossing a byte boundary is whole. At the
                            // last delta bit is 121, which reads bytes 15 and 16 of the block.
                            short word = ByteConverter.ToInt16(buffer, bufferOffset + (bit >> 3), ByteOrder.LittleEndian);
                            pix[i] = (short)((((word >> (bit & 7)) & 127) << sh) + min);
                            // Clamped to 11 bits, which keeps the table index within range.
                            if (pix[i] > 2047)
                                pix[i] = 2047;
                            bit += 7;
                        }
                    }

                    // The 16 samples land on every second column, so one block covers one parity
                    // across 32 columns.
                    for (int i = 0; i < 16; i++, col += 2)
                        data[off + col] = (short)(decodeTable[pix[i] << 1] >> 1);

                    // After the first block col is 32 (even), so it drops 31 to 1. After the
                    // second block col is 33 (odd), so it drops 1 to 32. Each pair of blocks
                    // therefore fills 32 columns.
                    col -= (col & 1) > 0 ? 1 : 31;
                    bufferOffset += 16;
                }
            }
            
            /// <summary>
            /// Unpacks a row of packed 12-bit samples
            /// </summary>
            public void UnpackTwelveBitRow(Int16[] scan, int off)
            {
                for (int j = 0, i = 0; i < decoderInfo.SensorWidth; i += 2)
                {
                    // Bytes 0x34, 0x12, 0xAB give 0x234 here, from the low byte plus the middle
                    // byte's low nibble. The next line gives 0xAB1, from the last byte plus the
                    // middle byte's high nibble.
                    scan[off + i]     = (Int16)((buffer[j + 1] << 8 | buffer[j]) & 0xfff);
                    scan[off + i + 1] = (Int16)((buffer[j + 2] << 4 | buffer[j + 1] >> 4) & 0xfff);
                    j += 3;
                }
            }

            /// <summary>
            /// Builds the decode table from the curve definition
            /// </summary>
            private void BuildDecodeTable()
            {
                decodeTable = new Int16[16384];
                
                // Builds a piecewise-linear curve from six breakpoints, where segment i rises by 1
                // << i per entry. With breakpoints 0 and 4, entries 1 to 4 read 1, 2, 3, 4, and
                // the next segment climbs by 2. Entries after the last breakpoint stay 0.
                for (int i = 0; i < 5; i++) 
                {
                    // A start of at least 1 keeps c - 1 a valid index, and the end is clamped to
                    // the table's last entry.
                    int start = Math.Max(decoderInfo.CurveDefTable[i] + 1, 1);
                    int end = Math.Min(decoderInfo.CurveDefTable[i + 1], decodeTable.Length - 1);
                    for (int c = start; c <= end; c++) 
                    {
                        decodeTable[c] = (Int16)(decodeTable[c - 1] + (1 << i));
                    }
                }
            }
        }

        private partial class CompressedDecoderSetup
        {
            private BitReader decoder;
            private CameraMetadata metadata;

            public CompressedDecoderSetup(ImageStream sourceStream, CameraMetadata cameraMetadata)
            {
                metadata = cameraMetadata;
                decoder = new BitReader(sourceStream);
            }

            /// <summary>
            /// Huffman codes as (length &lt;&lt; 8 | bit count of the difference), shortest last
            /// </summary>
            private static readonly int[] huffmanCodes =
            {
                0xf11, 0xf10, 0xe0f, 0xd0e, 0xc0d, 0xb0c, 0xa0b, 0x90a, 0x809,
                0x708, 0x607, 0x506, 0x405, 0x304, 0x303, 0x300, 0x202, 0x201
            };

            /// <summary>
            /// Decodes columns from the last to the first, each its even rows then its odd rows,
            /// with one running sum over the whole image
            /// </summary>
            public void DecodeColumns(DibBuffer dib)
            {
                // Builds a 15-bit lookup table in which a code of prefix length L fills 32768 >> L
                // consecutive entries. The listed lengths add up to exactly 32768 entries, so any
                // 15 peeked bits select one code.
                int[] table = new int[32768];
                int n = 0;
                foreach (int code in huffmanCodes)
                {
                    for (int i = 0; i < 32768 >> (code >> 8); i++)
                        table[n++] = code;
                }

                int sum = 0;
                for (int col = metadata.SensorWidth - 1; col >= 0; col--)
                {
                    // Even rows come first, and when row reaches the height it restarts at 1 for
                    // the odd rows; a height of 4 visits rows 0, 2, 1, 3.
                    for (int row = 0; row < metadata.SensorHeight + 1; row += 2)
                    {
                        if (row == metadata.SensorHeight)
                            row = 1;

                        // Peeks 15 bits to find the code but skips only its prefix length, leaving
                        // the difference bits unread.
                        int code = table[decoder.Peek(15)];
                        decoder.Skip(code >> 8);
                        int length = code & 255;
                        int diff = decoder.Peek(length);
                        decoder.Skip(length);
                        // A difference whose top bit is clear is negative. With length 3, raw 6
                        // stays 6 while raw 2 becomes 2 - 7 = -5.
                        if ((diff & (1 << (length - 1))) == 0)
                            diff -= (1 << length) - 1;

                        sum += diff;
                        // The sum is never reset, so every later sample depends on all earlier
                        // codes. A sum below 0 or at least 4096 stops decoding with a format
                        // error.
                        if (sum >> 12 != 0)
                            ImGearException.ThrowError(ImGearErrorCodes.InvalidFormattedData);

                        ImGearArrayRef c = dib.GetRaster(row);
                        ((short[])c.Content)[c.Offset + col] = (short)sum;
                    }
                }
            }
        }
    } 
}
