/*
 * Decodes uncompressed packed sensor rows from the selector's stream into the selector's DIB, one
 * method per packing. Two methods unpack 10-byte groups into eight 10-bit samples from absolute
 * byte 26; the others pull samples MSB-first from little-endian 16-bit words at the current stream
 * position. Every method reads a whole row at a time, stops quietly when the stream cannot supply
 * it, and leaves the remaining rows untouched. All of them take geometry from ifd, and the stream
 * and target from GetStream and GetDib.
 */
using ImageGear.Core;

namespace App.Decoding
{
    #region DecoderSelector

    internal sealed partial class DecoderSelector
    {
        #region Constructors and Destructors

        #endregion

        #region Methods

        #region Internal Methods

        public void DecodeTenBitPacked()
        {

            // Decoding always starts at absolute byte 26, whatever the current position.
            GetStream().Seek(26, StreamSeekOrigin.Begin);

            // One row is 1120 bytes: 112 groups of 10 bytes give the 896 samples of outBuff, which
            // caps the width decoded.
            var inbuff = new byte[1120]; // Input buffer
            var outBuff = new ushort[896]; // Output buffer

            int row = 0;
            for (var cRow = 0; cRow < ifd.ImageHeight; cRow++)
            {
                if (GetStream().CanReadTo(GetStream().GetPosition() + 1120))
                {
                    inbuff = GetStream().ReadBytes(1120);
                }
                else
                {
                    break;
                }

                for (int inPtr = 0, outBuffPtr = 0; outBuffPtr < ifd.SensorWidth && outBuffPtr + 8 <= outBuff.Length && inPtr + 10 <= inbuff.Length; outBuffPtr += 8, inPtr += 10)
                {
                    // Bytes 0, 2, 3 and 4 give the high 8 bits of samples 0-3, and byte 1 gives
                    // their low 2 bits from its top pair down; bytes 5-8 give samples 4-7, and
                    // byte 9 gives their low bits from its bottom pair up. Example: byte 0 = 0x80
                    // and byte 1 = 0xC0 give sample 0 = 512 + 3 = 515.
                    outBuff[outBuffPtr] = (ushort)((inbuff[inPtr] << 2) + (inbuff[inPtr + 1] >> 6));
                    outBuff[outBuffPtr + 1] = (ushort)((inbuff[inPtr + 2] << 2) + ((inbuff[inPtr + 1] >> 4) & 0x3));
                    outBuff[outBuffPtr + 2] = (ushort)((inbuff[inPtr + 3] << 2) + ((inbuff[inPtr + 1] >> 2) & 0x3));
                    outBuff[outBuffPtr + 3] = (ushort)((inbuff[inPtr + 4] << 2) + (inbuff[inPtr + 1] & 0x3));
                    outBuff[outBuffPtr + 4] = (ushort)((inbuff[inPtr + 5] << 2) + (inbuff[inPtr + 9] & 0x3));
                    outBuff[outBuffPtr + 5] = (ushort)((inbuff[inPtr + 6] << 2) + ((inbuff[inPtr + 9] >> 2) & 0x3));
                    outBuff[outBuffPtr + 6] = (ushort)((inbuff[inPtr + 7] << 2) + ((inbuff[inPtr + 9] >> 4) & 0x3));
                    outBuff[outBuffPtr + 7] = (ushort)((inbuff[inPtr + 8] << 2) + (inbuff[inPtr + 9] >> 6));
                }

                var raster = GetDib().GetRaster(row);
                var content = (short[])raster.Content;
                for (int col = 0; col < ifd.SensorWidth && col < outBuff.Length; col++)
                {
                    content[raster.Offset + col] = (short)outBuff[col];
                }

                // Even rows are filled first, then odd ones, because row wraps to 1 after the last
                // even row; e.g. ImageHeight 6 gives 0, 2, 4, 1, 3, 5.
                if ((row += 2) >= ifd.ImageHeight)
                {
                    row = 1;
                }
            }
        }

        public void DecodeVariableBits()
        {
            int bitsPerSample = ifd.BitsPerSample;
            // Number of 16-bit words per row; e.g. width 4000 at 12 bits gives 3000 words, which
            // is 6000 bytes.
            int lineLength = ifd.SensorWidth * bitsPerSample / 16;
            var inbuff = new byte[lineLength * 2];
            int inPtr = 0;

            short[] bitbuff;
            // bitCounter and bitWindow live outside the row loop, so bits left at the end of one
            // row are used by the next row, while inPtr restarts on every row.
            int bitCounter = 0;

            uint bitWindow = 0;
            int maxValue = 0;
            // maxValue = 2^bitsPerSample - 1, e.g. 4095 for 12 bits.
            for (int i = 0; i < bitsPerSample; i++)
            {
                maxValue = maxValue * 2 + 1;
            }

            for (short row = 0; row < ifd.SensorHeight; row++)
            {
                if (GetStream().CanReadTo(GetStream().GetPosition() + lineLength * 2))
                {
                    GetStream().Read(inbuff, 0, inbuff.Length);
                    bitbuff = ArrayHelper.ToInt16Array(lineLength, inbuff, 0, ByteOrder.LittleEndian);
                    inPtr = 0;
                }

                else
                {
                    break;
                }

                var raster = GetDib().GetRaster(row);
                var content = (short[])raster.Content;
                for (var col = 0; col < ifd.SensorWidth; col++)
                {
                    // When too few bits remain, the next word is appended below them, and each
                    // sample is the top bitsPerSample bits of what is left. Example at 12 bits:
                    // sample 0 is word0 >> 4, and sample 1 joins the low 4 bits of word0 with the
                    // high 8 bits of word1.
                    if (bitCounter < bitsPerSample)
                    {
                        bitCounter += 16;
                        bitWindow = (bitWindow << 16) + (ushort)bitbuff[inPtr];
                        inPtr++;
                    }

                    bitCounter -= bitsPerSample;
                    content[raster.Offset + col] = (short)((bitWindow >> bitCounter) & maxValue);
                }
            }
        }

        public void DecodeTenBitRows()
        {
            // Same reader as DecodeVariableBits with a fixed 10 bits and mask 1023; e.g. width
            // 1600 gives 1000 words per row.
            int lineLength = ifd.SensorWidth * 10 / 16;


            var inbuff = new byte[lineLength * 2];

            short[] bitbuff;
            var inPtr = 0;
            int bitCounter = 0;

            uint bitWindow = 0;
            int row;
            short val;
            for (row = 0; row < ifd.SensorHeight; row++)
            {
                if (GetStream().CanReadTo(GetStream().GetPosition() + lineLength * 2))
                {
                    GetStream().Read(inbuff, 0, inbuff.Length);
                    bitbuff = ArrayHelper.ToInt16Array(lineLength, inbuff, 0, ByteOrder.LittleEndian);
                    inPtr = 0;
                }

                else
                {
                    break;
                }

                var raster = GetDib().GetRaster(row);
                var content = (short[])raster.Content;
                for (int col = 0; col < ifd.SensorWidth; col++)
                {
                    if (bitCounter < 10)
                    {
                        bitCounter += 16;
                        bitWindow = (bitWindow << 16) + (ushort)bitbuff[inPtr];
                        inPtr++;
                    }

                    bitCounter -= 10;
                    val = (short)((bitWindow >> bitCounter) & 1023);
                    content[raster.Offset + col] = val;
                }
            }
        }

        /// <summary>
        /// Each 10-byte group is five little-endian 16-bit words read MSB-first, which is why every
        /// sample pairs byte 1 with byte 0, byte 3 with byte 2, and so on.
        /// </summary>
        public void DecodeTenBitInterleaved()
        {
            // Bytes per row; e.g. width 1552 gives 1940.
            int dataRow = ifd.SensorWidth * 10 / 8;
            var inbuff = new byte[1940];

            var bitBuff = new ushort[1552];

            GetStream().Seek(26, StreamSeekOrigin.Begin);

            int rowNumber = 0;
            for (int cRow = 0; cRow < ifd.ImageHeight; cRow++)
            {
                if (GetStream().CanReadTo(GetStream().GetPosition() + dataRow))
                {
                    inbuff = GetStream().ReadBytes(dataRow);
                }

                else
                {
                    break;
                }

                // Some shifts leave extra high bits in a sample; the 1023 mask applied while
                // copying keeps only the 10 wanted bits.
                for (int inPtr = 0, outPtr = 0; outPtr < ifd.SensorWidth && outPtr + 8 <= bitBuff.Length && inPtr + 10 <= inbuff.Length; outPtr += 8, inPtr += 10)
                {
                    bitBuff[outPtr] = (ushort)((inbuff[inPtr + 1] << 2) + (inbuff[inPtr] >> 6));
                    bitBuff[outPtr + 1] = (ushort)((inbuff[inPtr] << 4) + (inbuff[inPtr + 3] >> 4));
                    bitBuff[outPtr + 2] = (ushort)((inbuff[inPtr + 3] << 6) + (inbuff[inPtr + 2] >> 2));
                    bitBuff[outPtr + 3] = (ushort)((inbuff[inPtr + 2] << 8) + inbuff[inPtr + 5]);
                    bitBuff[outPtr + 4] = (ushort)((inbuff[inPtr + 4] << 2) + (inbuff[inPtr + 7] >> 6));
                    bitBuff[outPtr + 5] = (ushort)((inbuff[inPtr + 7] << 4) + (inbuff[inPtr + 6] >> 4));
                    bitBuff[outPtr + 6] = (ushort)((inbuff[inPtr + 6] << 6) + (inbuff[inPtr + 9] >> 2));
                    bitBuff[outPtr + 7] = (ushort)((inbuff[inPtr + 9] << 8) + inbuff[inPtr + 8]);
                }

                var raster = GetDib().GetRaster(rowNumber);
                var content = (short[])raster.Content;
                // At most 1552 samples per row are copied, the size of bitBuff.
                for (var col = 0; col < ifd.SensorWidth && col < bitBuff.Length; col++)
                {
                    content[raster.Offset + col] = (short)(bitBuff[col] & 1023);
                }

                // Unlike DecodeTenBitPacked, rows are stored in order.
                rowNumber++;
            }
        }

        #endregion

        #endregion
    }

    #endregion
}
