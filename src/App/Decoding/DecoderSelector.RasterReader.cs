/*
 * Reads encrypted 16-bit rows into a page raster. A first key, found at a stored word offset,
 * starts a decryptor that decrypts a 40-byte block, and bytes of that block give the seed for the
 * pixel data. Rows are then decrypted in one continuous keystream, and each big-endian sample must
 * fit in 14 bits.
 */
namespace App.Decoding 
{ 
    using ImageGear.Core;

    using CameraMetadata = CameraRaw.CfaCatalog.CameraMetadata;

    internal sealed partial class DecoderSelector
    {
        /// <summary>
        /// Encrypted rows of 16-bit samples (Sony SRF).
        /// </summary>
        private class RasterReader
        {
            private ImageStream source;
            private CameraMetadata header;

            public RasterReader(ImageStream source, CameraMetadata header)
            {
                this.source = source;
                this.header = header;
            }

            public void ReadPage(ImGearRasterPage page)
            {
                // The first key sits a stored number of words past a fixed offset
                source.Seek(200896, StreamSeekOrigin.Begin);
                // ReadByte has already moved one byte forward, hence the -1: the key lies 4 * n
                // bytes past the fixed offset.
                source.Seek(source.ReadByte() * 4 - 1, StreamSeekOrigin.Current);
                SonyRawFormat.SonyDecryptor decryptor = new SonyRawFormat.SonyDecryptor(ByteConverter.ToInt32(source.ReadBytes(4), 0, ByteOrder.BigEndian));

                // It decrypts the block holding the key of the pixel data
                source.Seek(164600, StreamSeekOrigin.Begin);
                byte[] block = source.ReadBytes(40);
                decryptor.ApplyKeystream(ref block, 10, true);
                // Bytes 22-25 of the decrypted block form the seed, with byte 25 most significant.
                decryptor.SetSeed(block[25] << 24 | block[24] << 16 | block[23] << 8 | block[22]);

                byte[] row = new byte[header.SensorWidth * 2];
                source.Seek(header.PixelDataOffset, StreamSeekOrigin.Begin);
                for (int line = 0; line < header.SensorHeight; line++)
                {
                    source.Read(row, 0, row.Length);
                    // Each row is SensorWidth/2 32-bit words; the flag is true only for row 0, so
                    // later rows continue the same keystream.
                    decryptor.ApplyKeystream(ref row, header.SensorWidth / 2, line == 0);

                    ImGearArrayRef raster = page.DIB.GetRaster(line);
                    short[] scan = (short[])raster.Content;
                    for (int column = 0; column < header.SensorWidth; column++)
                    {
                        int value = (ushort)ByteConverter.ToInt16(row, column * 2, ByteOrder.BigEndian);
                        // A sample with either of its top two bits set stops the decode with
                        // InvalidFormattedData.
                        if (value >> 14 != 0)
                            ImGearException.ThrowError(ImGearErrorCodes.InvalidFormattedData);
                        scan[raster.Offset + column] = (short)value;
                    }
                }
            }
        }
    }
}
