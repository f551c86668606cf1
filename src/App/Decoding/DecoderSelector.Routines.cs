namespace App.Decoding
{
    using System;
    using System.IO;
    using ImageGear.Core;

    using CameraMetadata = CameraRaw.CfaCatalog.CameraMetadata;

    /// <summary>
    /// One unpack routine of DecoderSelector; SelectDecoder stores the one that fits the camera.
    /// </summary>
    internal delegate void DecodeRoutine();

    internal sealed partial class DecoderSelector
    {
        /// <summary>
        /// Multi-sample Leaf backs: rows written per channel from the strips.
        /// </summary>
        private void WriteChannelRows()
        {
            new RasterPageWriter(this.GetStream(), this.GetRasterPage(), this.GetSensorSettings()).WriteRows();
        }

        /// <summary>
        /// Packed 12-bit rows.
        /// </summary>
        private void DecodeTwelveBitPacked()
        {
            new OffsetHandlers(this.GetStream(), this.GetDib(), this.GetSensorSettings()).ReadRasterRows();
        }

        /// <summary>
        /// The whole sensor as 16-bit samples, in the sensor's own positions.
        /// </summary>
        private void LoadRawPixels()
        {
            new RawImageLoader(this.GetStream(), this.GetDib(), this.GetSensorSettings()).LoadRawPixels();
        }

        /// <summary>
        /// The image area inside the sensor margins as 16-bit samples.
        /// </summary>
        private void ReadCroppedRows()
        {
            new CroppedRowReader(this.GetStream(), this.GetDib(), this.GetSensorSettings()).ReadCroppedRows();
        }

        /// <summary>
        /// One byte a sample.
        /// </summary>
        private void DecodeByteRows()
        {
            new ChannelDepthConverter(this.GetStream(), this.GetDib(), this.GetSensorSettings()).ConvertRows();
        }

        /// <summary>
        /// Blocks of variable-length differences through the camera curve.
        /// </summary>
        private void DecodeCurvedRows()
        {
            new CurvedDataDecoder(this.GetStream(), this.GetDib(), this.GetSensorSettings()).DecodeCurvedRows();
        }

        /// <summary>
        /// YCbCr row pairs in blocks of variable-length differences, to RGB through the camera curve.
        /// </summary>
        private void DecodeYCbCrRows()
        {
            new CurvedYCbCrDecoder(this.GetStream(), this.GetDib(), this.GetSensorSettings()).DecodeYCbCrRows();
        }

        /// <summary>
        /// Rows of compressed 16-pixel blocks, or packed 12-bit rows.
        /// </summary>
        private void DecodeCompressedRows()
        {
            new CompressedRowDecoder(this.GetStream(), this.GetDib(), this.GetSensorSettings()).DecodeAllRows(this.GetRasterPage());
        }

        /// <summary>
        /// Huffman-coded differences, column by column from the last (Sony ARW version 1).
        /// </summary>
        private void DecodeHuffmanColumns()
        {
            this.GetStream().Seek(this.GetSensorSettings().PixelDataOffset, StreamSeekOrigin.Begin);
            new CompressedDecoderSetup(this.GetStream(), this.GetSensorSettings()).DecodeColumns(this.GetDib());
        }

        /// <summary>
        /// SensorHeight rows of SensorWidth unpacked samples: 16-bit samples as words in the
        /// stream's byte order, narrower ones packed most significant bit first.
        /// </summary>
        private void DecodeUnpackedRows()
        {
            CameraMetadata metadata = this.GetSensorSettings();
            ImageStream stream = this.GetStream();
            int bits = metadata.BitsPerSample;
            stream.Seek(metadata.PixelDataOffset, StreamSeekOrigin.Begin);
            try
            {
                for (int row = 0; row < metadata.SensorHeight; row++)
                {
                    ImGearArrayRef raster = this.GetDib().GetRaster(row);
                    short[] target = (short[])raster.Content;
                    if (bits == 16)
                    {
                        stream.ReadInt16Array(target, raster.Offset, metadata.SensorWidth);
                        continue;
                    }
                    uint buffer = 0;
                    int count = 0;
                    for (int column = 0; column < metadata.SensorWidth; column++)
                    {
                        while (count < bits)
                        {
                            buffer = buffer << 8 | stream.ReadByte();
                            count += 8;
                        }
                        count -= bits;
                        target[raster.Offset + column] = (short)(buffer >> count & (1u << bits) - 1);
                    }
                }
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Canon CIFF compressed data, with the table set of tag 0x1835.
        /// </summary>
        private void DecodeCrwBlocks()
        {
            new CrwCompressedDecoder(this.GetStream(), this.GetDib(), this.GetSensorSettings()).DecodeBlocks();
        }

        // The routines below serve only cameras that no filter of this plug-in recognises.
        private void DecodeE500Rows()
        {
            throw new NotSupportedException();
        }

        private void DecodeL10Rows()
        {
            throw new NotSupportedException();
        }

        private void DecodePanasonicRows()
        {
            throw new NotSupportedException();
        }

        private void DecodeE3Rows()
        {
            throw new NotSupportedException();
        }

        private void DecodeFujiRows()
        {
            throw new NotSupportedException();
        }
    }
}
