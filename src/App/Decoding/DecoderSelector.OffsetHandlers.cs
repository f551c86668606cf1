/*
 * Reads uncompressed 12-bit and 8-bit raw rows into the destination raster. OffsetHandlers picks
 * four delegates per camera model and sample layout in its constructor: the destination row for
 * each stored row, a seek before each row, a seek after it, and a rewrite of the row bytes before
 * unpacking. ReadRasterRows then applies them in that order for every stored row.
 * ChannelDepthConverter copies one byte per sample into byte or 16-bit rasters depending on the
 * destination's channel depth. Both loops end quietly on an IOException, leaving later rows
 * unwritten.
 */
namespace App.Decoding 
{ 
    using System;
    using System.IO;
    using ImageGear.Core;

    using CameraMetadata = CameraRaw.CfaCatalog.CameraMetadata;
    using CameraModel = CameraRaw.CfaCatalog.CameraModel;
    using CompressionMode = CameraRaw.CfaCatalog.CompressionMode;

    internal sealed partial class DecoderSelector
    {
        private partial class OffsetHandlers
        {
            /// <summary>
            /// Delegate for converting a row buffer
            /// </summary>
            public delegate void UncBufferHandler(ref Byte[] buf);

            /// <summary>
            /// Delegate for setting raw
            /// </summary>
            /// <param name="i"></param>
            /// <returns>row</returns>
            public delegate int RowHandler(int i);

            /// <summary>
            /// Delegate for setting IntermediateOffset
            /// </summary>
            /// <param name="i"></param>
            public delegate void IntermediateOffsetAction(int i);

            /// <summary>
            /// Delegate for setting PostOffset
            /// </summary>
            public delegate void PostOffsetAction();

            /// <summary>
            /// The first three switch groups return early, so for those models neither the
            /// interlace test nor the byte-compaction handler below is applied. Every other model,
            /// listed or not, reaches the default path.
            /// </summary>
            public OffsetHandlers(ImageStream sourceStream, DibBuffer targetDib, CameraMetadata cameraMetadata)
            {
                this.destination = targetDib;
                this.source = sourceStream;
                this.header = cameraMetadata;

                // For these two models each row unpacks the full sensor width rather than the
                // image width.
                rowWidth = (header.CameraProperty.ModelID == CameraModel.NIKON_D100
                              || header.CameraProperty.ModelID == CameraModel.NIKON_D3) 
                              ? cameraMetadata.SensorWidth : cameraMetadata.ImageWidth;
                // The default buffer handler leaves the row bytes untouched.
                m_ProcUncBuffer = 
                    new UncBufferHandler(SkipRow);

                switch (header.CameraProperty.ModelID)
                {
                    case CameraModel.CASIO_EX_P505:
                    case CameraModel.KODAK_P850: 
                    case CameraModel.KODAK_P880:
                    case CameraModel.KODAK_DCS760C: 
                    case CameraModel.KODAK_DCS_Pro_14n:
                    case CameraModel.KODAK_DCS_Pro_14nx: 
                    case CameraModel.KODAK_DCS_Pro_SLRc:
                    case CameraModel.KODAK_DCS_Pro_SLRn: 
                    case CameraModel.KODAK_DCS720X:
                    case CameraModel.MINOLTA_DIMAGE_5D:  case CameraModel.MINOLTA_DIMAGE_7D_or_ALPHA:
                    case CameraModel.MINOLTA_DIMAGE_A1: case CameraModel.MINOLTA_DIMAGE_A2:
                    case CameraModel.MAMIYA_ZD: m_SetIntermediateOffset = 
                        new IntermediateOffsetAction(SkipIntermediateOffset); m_SetRow =
                        new RowHandler(IdentityRow); return;

                    // Same handlers as the group above, plus a skip after every row.
                    case CameraModel.CASIO_EX_P600:
                    case CameraModel.CASIO_EX_P700: 
                    case CameraModel.CASIO_EX_S100:
                    case CameraModel.CASIO_EX_Z50: 
                    case CameraModel.CASIO_EX_Z55:
                    case CameraModel.CASIO_QV_R41:
                    case CameraModel.CASIO_QV_R51: m_SetIntermediateOffset = 
                        new IntermediateOffsetAction(SkipIntermediateOffset); m_SetRow =
                        new RowHandler(IdentityRow); m_SetPostOffset =
                        new PostOffsetAction(SeekPostOffset); return;

                    // These models store rows as two halves with a jump between them; SeekBlocks
                    // makes the jump when the second half begins.
                    case CameraModel.OLYMPUS_C5050Z: 
                    case CameraModel.OLYMPUS_C740UZ:
                    case CameraModel.OLYMPUS_C770UZ:  case CameraModel.OLYMPUS_C5060WZ:
                    case CameraModel.OLYMPUS_C8080WZ: case CameraModel.OLYMPUS_C7070WZ:
                    case CameraModel.OLYMPUS_C70Z_C7000Z:
                    case CameraModel.OLYMPUS_SP350:   case CameraModel.OLYMPUS_SP500UZ:
                    case CameraModel.OLYMPUS_SP510UZ: case CameraModel.OLYMPUS_SP550UZ:
                    case CameraModel.OLYMPUS_SP560UZ: m_SetIntermediateOffset = 
                        new IntermediateOffsetAction(SeekBlocks); m_SetRow =
                        new RowHandler(ComputeInterlacedRow); return;

                    case CameraModel.CASIO_QV_2000UX:
                    case CameraModel.CASIO_QV_3000EX: case CameraModel.CASIO_QV_4000:
                    case CameraModel.CASIO_QV_5700:
                    case CameraModel.KODAK_DCS420: case CameraModel.KODAK_DCS460:
                    case CameraModel.KODAK_EOSDCS1: case CameraModel.KODAK_EOSDCS3B:
                    case CameraModel.LEAF_VALEO6:  case CameraModel.LEAF_VALEO11:
                    case CameraModel.LEAF_VALEO22: case CameraModel.LEICA_DIGILUX2:
                    case CameraModel.OLYMPUS_E3:   case CameraModel.OLYMPUS_E300:
                    case CameraModel.OLYMPUS_E330: case CameraModel.OLYMPUS_E410:
                    case CameraModel.OLYMPUS_E510:
                    default: break;
                }

                // Metadata of another type gets identity row order and no buffer rewrite.
                SampledImage sampled = header as SampledImage;

                if (sampled != null && sampled.IsInterlaced())
                {
                    m_SetRow =
                    new RowHandler(ComputeInterlacedRow);
                }
                else
                {
                    m_SetRow =
                    new RowHandler(IdentityRow);
                }

                if (sampled != null)
                {
                    if (sampled.Compression == CompressionMode.NIKONCOMPRESSION)
                    {
                        m_ProcUncBuffer =
                        new UncBufferHandler(ReorderBytes); // Uncompress for Nikon's 12 bit
                    }
                }
            }
            /// <summary>
            /// NoConvertBuffer
            /// </summary>
            /// <param name="data"></param>
            public void SkipRow(ref Byte[] data)
            {                
            }

            /// <param name="data"></param>
            public void ReorderBytes(ref Byte[] data)
            {
                // Drops every 16th byte by sliding each following 15-byte run down: bytes 16-30
                // move to 15-29, overwriting byte 15. A 256-byte row keeps 240 data bytes at the
                // front, exactly what the unpacker reads for a 160-sample row. The last 16 bytes
                // keep stale contents.
                for (int i = 0, j = 0; i < data.Length; i += 16, j += 15)
                {
                    // The count is clamped to 0..15, so a short final group copies only the bytes
                    // that exist.
                    Array.Copy(data, i, data, j, Math.Max(0, Math.Min(15, data.Length - i)));
                }
            }

            /// <summary>
            /// Returns index as row, if raw is stored in order
            /// </summary>
            /// <param name="i"></param>
            /// <returns></returns>
            public int IdentityRow(int i) {
                return i; }
            /// <summary>
            /// Returns index as row, if raw is alternatively stored
            /// </summary>
            /// <param name="i"></param>
            /// <returns></returns>
            public int ComputeInterlacedRow(int i) {
                // The first half of the stored rows goes to even destination rows and the second
                // half to odd ones. With a height of 6, h = 0..5 gives rows 0, 2, 4, 1, 3, 5.
                return (i * 2) % header.ImageHeight + i / (header.ImageHeight / 2); }

            /// <summary>
            /// NOP
            /// </summary>
            /// <param name="desti"></param>
            public void SkipIntermediateOffset(int desti) {
            }

            /// <summary>
            /// Receives the destination row, and only rows 0 and 1 seek; the break makes the loop
            /// body run at most once. Row 0 seeks to the pixel data start. Row 1 is reached when
            /// the interlaced order begins its second half, and it seeks past the first half
            /// rounded up to a multiple of 2048. If width * height * 3 / 4 is 3000, the masked
            /// value is -4096, so the seek lands at PixelDataOffset + 4096.
            /// </summary>
            public void SeekBlocks(int orgSize)
            {
                while (orgSize < 2)
                {
                    source.Seek(header.PixelDataOffset 
                        - orgSize * ((-header.ImageWidth * header.ImageHeight * 3/4) & ~0x7ff),
                        StreamSeekOrigin.Begin);

                    break;
                }
            }

            public void SeekPostOffset()
            {
                long sensorMarginFromBottomEdge;
      	        
                // With SensorWidth 3000 and ImageWidth + MarginLeft of 1900, 2850 bytes are used
                // and 150 are skipped. A zero or negative result skips nothing.
                sensorMarginFromBottomEdge = header.SensorWidth - (header.ImageWidth + header.MarginLeft) * 3/2;
      	        if (sensorMarginFromBottomEdge > 0)
                    source.Seek(sensorMarginFromBottomEdge, StreamSeekOrigin.Current);
            }

            private int ComputePackedRowBytes
            {
                // Bytes for rowWidth 12-bit samples, rounded up: 5 samples make 60 bits, giving 7
                // + 1 = 8 bytes.
                get { return rowWidth * 3/2 + ((rowWidth * 3) % 2); }
            }

            public int ComputeBufferSize()
            { 
                int bufferOrgSize = ComputePackedRowBytes;
                SampledImage sampledImage = header as SampledImage;
                
                // These rows carry one extra byte per 15 data bytes, which ReorderBytes removes,
                // so a tenth more is read: rowWidth 160 reads 240 + 16 = 256 bytes.
                if (sampledImage != null && sampledImage.Compression == CompressionMode.NIKONCOMPRESSION)
                    bufferOrgSize += rowWidth / 10;


                return bufferOrgSize;
            }

            public void ReadRasterRows()
            {
                int i = 0;
                // Rows are read in sequence from here; SeekBlocks and SeekPostOffset make the only
                // jumps.
                source.Seek(header.PixelDataOffset, StreamSeekOrigin.Begin);
      	        
                int bufferSize = ComputeBufferSize();
      	        
                try
                {
                    for(int h = 0; h < header.ImageHeight; h++)
                    {
                        // The destination row for the h-th stored row; the seek before the row is
                        // keyed to this value, not to h.
                        i = m_SetRow(h);

                        ImGearArrayRef p = destination.GetRaster(i);

                        if (m_SetIntermediateOffset != null)
                            m_SetIntermediateOffset(i);
      	                
                        Byte[] buf = source.ReadBytes(bufferSize);
                        m_ProcUncBuffer(ref buf);

                        // All other models use the shared 12-bit unpacker; these three use the bit
                        // accumulator below.
                        if  (header.CameraProperty.ModelID != CameraModel.OLYMPUS_C770UZ &&
                             header.CameraProperty.ModelID != CameraModel.FUJI_FINEPIX_HS10HS11 &&
                             header.CameraProperty.ModelID != CameraModel.OLYMPUS_C740UZ)
                        {
                            BitUnpacker.UnpackTwelveBit(buf, 0, (Int16[])p.Content, p.Offset, rowWidth);
                        }
                        else
                        {
                            // Loads 32-bit little-endian words into a 64-bit accumulator and takes
                            // 12-bit samples from its high end, with reset counting the unread
                            // bits. For the first sample reset goes to -12, one word loads and
                            // reset becomes 20, and the shifts keep bits 31-20 of that word. The
                            // second sample takes bits 19-8. The third needs 4 more bits, so the
                            // next word shifts in and the sample spans the first word's low byte
                            // and the next word's top nibble.
                            int j = 0;
                            int load = 12, reset = 0, size = 32;
                            ulong curr, diff = 0;
                            for (int k=0; k<rowWidth; k++)
                            {
                                reset -= load;
                                while (reset < 0)
                                {
                                    diff <<= size;
                                    for (int l=0; l<size; l+=8)
                                    {
                                        Byte b = buf[j++];
                                        diff |= ((ulong)b) << l;
                                    }
                                    reset += size;
                                }
                                curr = (diff << (64 - load - reset)) >> (64 - load);
                                ((Int16[])p.Content)[p.Offset + k] = (Int16)curr;
                            }
                        }

                        // Runs after the row's bytes are consumed, so the skip starts right after
                        // this row's data.
                        if (m_SetPostOffset != null)
                            m_SetPostOffset();
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Reads 8-bit samples, one byte per column across the full sensor width.
        /// </summary>
        private class ChannelDepthConverter
        {
            private ImageStream stream;
            private DibBuffer destination;
            private CameraMetadata metadata;
	        
            /// <summary>
            /// Refresh parameters with given arguments.
            /// </summary>
            /// <param name="sourceStream">Stream holding the raw data.</param>
            /// <param name="targetDib">Image buffer that receives the loaded data.</param>
            /// <param name="cameraMetadata">RawInfo: Parmns about sensorsize, camera model and so on.</param>
            public ChannelDepthConverter(ImageStream sourceStream, DibBuffer targetDib, CameraMetadata cameraMetadata)
            {
                stream = sourceStream; destination = targetDib; metadata = cameraMetadata;
            }

            /// <summary>
            /// Stores a value at the given column of a raster.
            /// </summary>
            private void WriteChannelValue(ImGearArrayRef c, short wg, int dest)
            {
                // The depth decides the array type: up to 8 bits the raster holds bytes, otherwise
                // 16-bit values.
                if (destination.ChannelDepths[0] < 9)
                {
                    ((Byte[])c.Content)[c.Offset + dest] = (byte)wg;
                }
                else
                {
                    Int16[] r = (Int16[])c.Content;
                    r[c.Offset + dest] = wg;
                }
            }

            public void ConvertRows()
            {
                // Starts MarginTop rows in, where each row is SensorWidth bytes.
                stream.Seek(metadata.PixelDataOffset + metadata.SensorWidth * metadata.MarginTop, StreamSeekOrigin.Begin);
      	        
                Byte[] data = new Byte[metadata.SensorWidth];
      	        // An identity curve: every byte maps to its own value, so stored samples equal the
      	        // input bytes.
      	        short[] curve = new short[256];
      	        for (int j = 0; j < 256; j++)
                    curve[j] = (short)j;

                try
                {
                    // Reads SensorHeight rows after the skipped top margin, reusing one row
                    // buffer.
                    for (int i = 0; i < metadata.SensorHeight; i++)
                    {
                        ImGearArrayRef c = destination.GetRaster(i);
                        
                        stream.Read(data, 0, data.Length);
      	                
                        for (int j = 0; j < metadata.SensorWidth; j++) 
                            WriteChannelValue(c, curve[data[j]], j);
                    }
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
