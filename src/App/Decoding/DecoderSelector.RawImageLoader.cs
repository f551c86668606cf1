/*
 * Three more readers for raw pixel data, each seeking from the metadata's pixel data offset and
 * filling the destination buffer. RawImageLoader reads the whole sensor as 16-bit samples in one
 * call. CroppedRowReader reads only the image window inside the sensor margins, row by row.
 * CurvedDataDecoder decodes blocks of packed differences and maps each result through the page's
 * curve. The first and last write sequentially from index 0 of row 0's array, so they rely on that
 * array holding every row in order.
 */
namespace App.Decoding 
{ 
    using System;
    using System.IO;
    using ImageGear.Core;

    using CameraMetadata = CameraRaw.CfaCatalog.CameraMetadata;
    using CameraModel = CameraRaw.CfaCatalog.CameraModel;

    internal sealed partial class DecoderSelector
    {
        private class RawImageLoader
        {
            private ImageStream stream;
            private DibBuffer destination;
            private CameraMetadata metadata;

            /// <summary>
            /// Refresh parameters with given args.
            /// </summary>
            /// <param name="sourceStream">Stream holding the raw data</param>
            /// <param name="targetDib">DestReader: output for loaded image</param>
            /// <param name="cameraMetadata">RawInfo: camera relating infos</param>
            public RawImageLoader(ImageStream sourceStream, DibBuffer targetDib, CameraMetadata cameraMetadata)
            {
                this.stream = sourceStream;
                this.destination = targetDib;
                this.metadata = cameraMetadata;
            }

            /// <summary>
            /// Decode image data
            /// </summary>
            public void LoadRawPixels()
            {
                this.stream.Seek(this.metadata.PixelDataOffset, StreamSeekOrigin.Begin);
                // Only this model switches the stream to little-endian; other models read with the
                // stream's current byte order.
                if (this.metadata.CameraProperty.ModelID == CameraModel.FUJI_FINEPIX_S200EXR) 
                    this.stream.SetByteOrder(ByteOrder.LittleEndian);

                // Writes SensorWidth * SensorHeight samples from index 0 of row 0's array, without
                // using that raster's offset.
                this.stream.ReadInt16Array(((short[])this.destination.GetRaster(0).Content), 0,
                    this.metadata.SensorWidth * this.metadata.SensorHeight);
            }
        }

        private class CroppedRowReader
        {
            private ImageStream stream;
            private DibBuffer destination;
            private CameraMetadata metadata;

            public CroppedRowReader(ImageStream sourceStream, DibBuffer targetDib, CameraMetadata cameraMetadata)
            {
                stream = sourceStream;
                destination = targetDib;
                metadata = cameraMetadata;
            }

            public void ReadCroppedRows()
            {                
                /*  Before read run this method, reset these index to head.                     --------------*/
                stream.Seek(metadata.PixelDataOffset, StreamSeekOrigin.Begin);
                // Skips MarginTop full rows plus MarginLeft samples, at two bytes each.
                stream.Seek(2 * (metadata.MarginTop * metadata.SensorWidth + metadata.MarginLeft), StreamSeekOrigin.Current);

                try
                {
                    for (int i = 0; i < metadata.ImageHeight; i++)
                    {
                        ImGearArrayRef c = destination.GetRaster(i);
                        Int16[] sc = (Int16[])c.Content;

                        stream.ReadInt16Array(sc, c.Offset, metadata.ImageWidth);
                        // Skips the rest of this row and the left margin of the next. With
                        // SensorWidth 4000, ImageWidth 3900 and MarginLeft 50, reading ends at
                        // column 3950, and skipping 100 samples lands on column 50 of the next
                        // row.
                        stream.Seek((metadata.SensorWidth - metadata.ImageWidth) * 2, StreamSeekOrigin.Current);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Decodes rows stored as blocks of variable-length differences and maps them through the camera curve.
        /// </summary>
        private class CurvedDataDecoder
        {
            private ImageStream stream;
            private DibBuffer destination;
            private KodakDcsFormat.RawPageInfo rawInfo;

            public CurvedDataDecoder(ImageStream sourceStream, DibBuffer targetDib, CameraMetadata cameraMetadata)
            {
                destination = targetDib;
                stream = sourceStream;
                // Null when the metadata is of another type.
                rawInfo = cameraMetadata as KodakDcsFormat.RawPageInfo;
            }

            public void DecodeCurvedRows()
            {
                int row = 0;
                byte value;
                byte[] blockLengths = new byte[256];
                ushort length, i;
                ushort bits = 0;
                ushort[] predictor = new ushort[2];
                uint rawBlock = 0;
                long position;
                long bitBuffer = 0;
                int diff;
                // Every sample goes to one running index over row 0's array, row after row.
                short[] output = destination.GetRaster(0).Content as short[];
                int outIndex = 0;
                ushort[] rawValues = new ushort[6];

                stream.Seek(rawInfo.PixelDataOffset, StreamSeekOrigin.Begin);

                try
                {
                    for (row = 0; row < rawInfo.ImageHeight; row++)
                    {
                        for (int col = 0; col < rawInfo.ImageWidth; col++)
                        {
                            // A new block starts every 256 columns and is at most 256 wide, so a
                            // 600-wide row has blocks of 256, 256 and 88.
                            if ((col & 255) == 0)
                            {
                                length = (ushort)(rawInfo.ImageWidth - col);
                                if (length > 256)
                                    length = 256;

                                position = stream.GetPosition();
                                rawBlock = 0;
                                // Each byte gives two 4-bit field lengths, low nibble first. A
                                // length over 12 marks the whole block as stored raw.
                                for (i = 0; i < length; i += 2)
                                {
                                    value = stream.ReadByte();
                                    if ((blockLengths[i] = (byte)(value & 15)) <= 12
                                        && (blockLengths[i + 1] = (byte)(value >> 4)) <= 12)
                                        continue;
                                    rawBlock = 1;
                                }

                                // Predictors and the bit buffer restart with every block.
                                predictor[0] = predictor[1] = 0;
                                bitBuffer = bits = 0;
                                // When the block width mod 8 is 4, as with 12 or 100, two more
                                // bytes are preloaded as a big-endian 16-bit value.
                                if (length % 8 == 4)
                                {
                                    value = stream.ReadByte();
                                    bitBuffer = value << 8;
                                    value = stream.ReadByte();
                                    bitBuffer += value;
                                    bits = 16;
                                }

                                // A raw block rewinds to where its length bytes began, so those
                                // bytes and any preload are read again as raw data.
                                if (rawBlock != 0)
                                    stream.Seek(position, StreamSeekOrigin.Begin);
                            }

                            if (rawBlock != 0)
                            {
                                // Raw data comes as six 16-bit words per 8 columns, read at column
                                // 0 and reused by columns 1 to 7. Columns 2 to 7 take the low 12
                                // bits of words 0 to 5. Columns 0 and 1 are built from the top
                                // nibbles of words 0, 2, 4 and 1, 3, 5, so words 0xA123, 0xB456,
                                // 0xC789 in slots 0, 2, 4 give column 0 the value 0xABC.
                                switch (col & 7)
                                {
                                    case 0:
                                        for (i = 0; i < 6; i++)
                                            rawValues[i] = (ushort)stream.ReadInt16();
                                        diff = rawValues[0] >> 12 << 8 | rawValues[2] >> 12 << 4 | rawValues[4] >> 12;
                                        break;
                                    case 1:
                                        diff = rawValues[1] >> 12 << 8 | rawValues[3] >> 12 << 4 | rawValues[5] >> 12;
                                        break;
                                    default:
                                        diff = rawValues[(col & 7) - 2] & 4095;
                                        break;
                                }
                            }
                            else
                            {
                                length = blockLengths[col & 255];
                                if (bits < length)
                                {
                                    // Adds four bytes above the bits already held, as two
                                    // big-endian 16-bit words: i ^ 8 places the bytes at offsets
                                    // 8, 0, 24 and 16.
                                    for (i = 0; i < 32; i += 8)
                                    {
                                        value = stream.ReadByte();
                                        bitBuffer += (long)value << (bits + (i ^ 8));
                                    }
                                    bits += 32;
                                }

                                // Takes the low length bits, then makes values with a clear top
                                // bit negative: length 4 with raw 3 gives 3 - 15 = -12.
                                diff = (int)(bitBuffer & (65535 >> (16 - length)));
                                bitBuffer >>= length;
                                bits -= length;
                                if ((diff & (1 << (length - 1))) == 0)
                                    diff -= (1 << length) - 1;

                                // Even and odd columns keep separate predictors, whose sums wrap
                                // as 16-bit unsigned values.
                                predictor[col & 1] += (ushort)diff;
                                diff = predictor[col & 1];
                            }

                            // The value is never negative here. It indexes the curve when below
                            // the curve's length and is stored unchanged otherwise.
                            if (diff < rawInfo.Curve.Length)
                                output[outIndex++] = rawInfo.Curve[diff];
                            else
                                output[outIndex++] = (short)diff;
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
