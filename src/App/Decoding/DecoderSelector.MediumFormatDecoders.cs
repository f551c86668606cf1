/*
 * Fills a 16-bit raster (DibBuffer) from raw sensor data in several layouts. RawStripDecoder
 * either unscrambles plain 16-bit rows with two XOR keys and a bit mask, or decodes per-row strips
 * of variable-length deltas with its own MSB-first bit reader and then crops, scales and
 * black-corrects them. FirstPassDecoder takes the Huffman table from a JPEG header parsed by the
 * JPEG filter and decodes two interleaved channels of differences row by row. RasterPageWriter
 * copies strip-stored planes into a new raster and swaps it into the page. Each decoder keeps its
 * bit buffer in fields, so one instance decodes one image from start to end.
 */
using ImageGear.Core;
using ImageGear.Formats;
using CameraRaw;
#pragma warning disable 1591
namespace App.Decoding {
	/// <summary>Decoder class.</summary>
	internal sealed partial class DecoderSelector {
			private partial class RawStripDecoder
			{
				private ImageStream source;
				private DibBuffer dib;
				private PhaseOneFormat.PhaseOneMetadata header;
				/// <summary>
				/// Holds up to 64 bits read MSB-first from 32-bit words; bitCount counts its low
				/// bits that are still unread, and ReadBits(-1) clears both at the start of each
				/// strip.
				/// </summary>
				private ulong bitBuffer;
				private int bitCount;

				public RawStripDecoder(ImageStream source, DibBuffer dib, CfaCatalog.CameraMetadata header)
				{
					this.source = source;
					this.dib = dib;
					// The cast throws InvalidCastException when the metadata is not
					// PhaseOneMetadata.
					this.header = (PhaseOneFormat.PhaseOneMetadata)header;
				}

				#region Processing
				/// <summary>
				/// Formats 1 and 2: SensorHeight rows of SensorWidth 16-bit samples, each pair
				/// scrambled with the two keys and mixed by the format's bit mask.
				/// </summary>
				public void DecodeImage()
				{
					// Format 1 uses the first mask and every other format the second; bits set in
					// the mask keep their place in each sample, while cleared bits are traded
					// between the pair.
					int mask = header.Format == 1 ? 0x5555 : 0x1354;
					// Rows are read back to back from the very start of the stream, with nothing
					// skipped.
					source.Seek(0L, StreamSeekOrigin.Begin);
					for (int line = 0; line < header.SensorHeight; line++)
					{
						ImGearArrayRef raster = dib.GetRaster(line);
						short[] content = (short[])raster.Content;
						source.ReadInt16Array(content, raster.Offset, header.SensorWidth);
						// Only whole pairs are unscrambled; with an odd SensorWidth the last
						// sample stays as read.
						for (int column = 0; column + 1 < header.SensorWidth; column += 2)
						{
							int index = raster.Offset + column;
							int a = content[index] ^ header.KeyA;
							int b = content[index + 1] ^ header.KeyB;
							// After the keys are removed, the first sample takes a's masked bits
							// and b's unmasked bits, and the second the reverse; with mask 0x5555
							// even-numbered bits stay put and odd-numbered bits trade places.
							content[index] = (short)((a & mask) | (b & ~mask));
							content[index + 1] = (short)((b & mask) | (a & ~mask));
						}
					}
				}

				public void DecodeStrip()
				{
					// Indexed by (leading zeros - 1) * 2 + the following bit.
					int[] lengthCodes = new int[] {8,7,6,9,11,10,5,12,14,13};
					int[] predictors = new int[2];
					int[] lengths = new int[2];
					// Squares and scales 8-bit values: 0 stays 0 and 255 becomes 16383; only
					// format 5 uses it.
					short[] curve = new short[256];
					for (int index = 0; index < 256; index++)
					{
						curve[index] = (short)(index * index / 3.969 + 0.5);
					}

					// One decoded sensor row; only its image part is copied to the raster.
					short[] pixels = new short[header.SensorWidth];
					for (int line = 0; line < header.SensorHeight; line++)
					{
						ImGearArrayRef raster = dib.GetRaster(line);
						short[] content = (short[])raster.Content;
						// Each row starts at its own strip offset, so the bit buffer and both
						// predictors are reset for every row.
						source.Seek(header.StripOffsets[line], StreamSeekOrigin.Begin);
						ReadBits(-1);
						predictors[0] = predictors[1] = 0;

						for (int column = 0; column < header.SensorWidth; column++)
						{
							// SensorWidth & -8 rounds down to a multiple of 8 (e.g. 7250 gives
							// 7248); the trailing columns use length 14 and carry literal 16-bit
							// values.
							if (column >= (header.SensorWidth & -8))
							{
								lengths[0] = lengths[1] = 14;
							}
							else if ((column & 7) == 0)
							{
								// Every 8 columns each channel (even and odd columns) may get a
								// new length: k zeros (1 to 5) and one more bit select
								// lengthCodes[(k-1)*2 + bit], and a leading 1 keeps the previous
								// length. Example: bits 0,0,1,0 give k 2, index 2, length 6. The
								// ending 1 is consumed; after five zeros no ending bit is read.
								for (int channel = 0; channel < 2; channel++)
								{
									int zeros = 0;
									while (zeros < 5 && ReadBits(1) == 0)
									{
										zeros++;
									}
									if (zeros-- != 0)
									{
										lengths[channel] = lengthCodes[zeros * 2 + (int)ReadBits(1)];
									}
								}
							}

							int length = lengths[column & 1];
							// Length 14 replaces the predictor with a literal 16-bit sample
							// instead of adjusting it.
							if (length == 14)
							{
								predictors[column & 1] = (int)ReadBits(16);
							}
							else
							{
								// An n-bit code c adds c + 1 - 2^(n-1), so length 8 covers
								// -127..128: code 0 gives -127 and code 255 gives +128.
								predictors[column & 1] += (int)((long)(ReadBits(length) + 1u) - (1 << (length - 1)));
							}
							pixels[column] = (short)predictors[column & 1];

							// Only format 5 maps samples below 256 through the curve; all other
							// values pass through.
							if (header.Format == 5 && pixels[column] < 256)
							{
								pixels[column] = curve[pixels[column]];
							}
						}

						// Rows above or below the image area are decoded but discarded; stored
						// columns keep their sensor position, column + MarginLeft.
						if (line >= header.MarginTop && line - header.MarginTop < header.ImageHeight)
						{
							for (int column = 0; column < header.ImageWidth; column++)
							{
								// Samples are scaled by 4 before BlackVal is subtracted. Black,
								// when present, holds two corrections per row: one for columns
								// left of SplitCol and one for the rest. Example: sample 1000 with
								// BlackVal 200 and no Black gives 3800.
								int value = (pixels[column + header.MarginLeft] << 2) - header.BlackVal;
								if (header.Black != null)
								{
									value += header.Black[line * 2 + (column < header.SplitCol ? 0 : 1)];
								}
								// Zero or negative results are not written, so that raster
								// position keeps what it held before.
								if (value > 0)
								{
									content[raster.Offset + column + header.MarginLeft] = (short)value;
								}
							}
						}
					}
				}

				/// <summary>
				/// Returns the next count bits, most significant first, refilling with one 32-bit
				/// word when too few are buffered; -1 resets the buffer and 0 returns 0 without
				/// reading. Callers ask for at most 16 bits, so one refill always covers the
				/// request.
				/// </summary>
				private uint ReadBits(int count)
				{
					if (count == -1)
					{
						bitBuffer = 0;
						bitCount = 0;
						return 0;
					}
					if (count == 0)
					{
						return 0;
					}
					if (bitCount < count)
					{
						bitBuffer = bitBuffer << 32 | (uint)source.ReadInt32();
						bitCount += 32;
					}
					// Shifting left by 64 - bitCount drops the consumed bits, and shifting right
					// by 64 - count keeps the top count unread bits; e.g. bitCount 40 and count 8
					// return buffer bits 39..32.
					uint result = (uint)(bitBuffer << 64 - bitCount >> 64 - count);
					bitCount -= count;
					return result;
				}
				#endregion
			}

			/// <summary>
			/// Decodes two interleaved channels of JPEG-style differences, reading the entropy bits
			/// itself and using only the first DC Huffman table of the JPEG header found at
			/// PixelDataOffset.
			/// </summary>
			private class FirstPassDecoder
			{
				private const ImGearFormats JpegFilterFormat = ImGearFormats.JPG;

				private ImageStream source;
				private DibBuffer dib;
				private CfaCatalog.CameraMetadata header;
				/// <summary>
				/// Same rules as RawStripDecoder: the low bitCount bits are unread and are taken
				/// MSB-first.
				/// </summary>
				private ulong bitBuffer;
		
				private int bitCount;
		
				public FirstPassDecoder(ImageStream source, DibBuffer dib, CfaCatalog.CameraMetadata header)
				{
					this.source = source;
					this.dib = dib;
					this.header = header;
				}
		
				#region Processing
				public void DecodeImage()
				{
					FileFilter filter = ImGearFileFormats.Filters.Get(JpegFilterFormat);
					source.Seek(header.PixelDataOffset, StreamSeekOrigin.Begin);
					// Creating the reader parses the header so its Huffman tables can be taken;
					// the cast throws if the reader is not a JpegContext.
					CameraMetadataTypes.JpegContext context = (CameraMetadataTypes.JpegContext)filter.CreateReader(source, 0, false, filter.CreateLoadOptions());
					int maxLength;
					ushort[] table = this.BuildHuffmanTable(context, out maxLength);

					int[] predictors = new int[2];
					int[] lengths = new int[2];

					// Entropy-coded data is then read as little-endian 32-bit words from wherever
					// the header parse left the stream.
					source.SetByteOrder(ByteOrder.LittleEndian);
					// Starting at -MarginTop decodes the top margin rows too; raster rows are line
					// + MarginTop, and only rows with line >= 0 are written.
					int line = -header.MarginTop;

					while (line < header.ImageHeight)
					{
						ImGearArrayRef raster = this.dib.GetRaster(line + header.MarginTop);
						short[] content = (short[])raster.Content;

						// Both channel predictors restart at 32768 on every row.
						predictors[0] = predictors[1] = 32768;

						// Columns cover the full sensor width in pairs, shifted so that column 0
						// is the first image column; each pair reads both length codes before the
						// two sets of difference bits.
						for (int column = -header.MarginLeft; column < header.SensorWidth - header.MarginLeft; column += 2)
						{
							lengths[0] = (int)DecodeHuffman(maxLength, table);
							lengths[1] = (int)DecodeHuffman(maxLength, table);
							for (int channel = 0; channel < 2; channel++)
							{
								int difference = (int)DecodeHuffman(lengths[channel], null);
								// JPEG sign rule: when the top bit of an n-bit difference is
								// clear, the value is negative, diff - (2^n - 1); e.g. n 3 with
								// bits 010 gives -5. With n 0 the difference stays 0.
								if ((difference & 1 << lengths[channel] - 1) == 0)
								{
									difference -= (1 << lengths[channel]) - 1;
								}
								// A difference of 65535, reachable with a 16-bit length, is
								// replaced by -32768.
								if (difference == 65535)
								{
									difference = -32768;
								}
								predictors[channel] += difference;
								// The uint cast turns negative margin columns into large values,
								// so one comparison keeps 0 <= column + channel < ImageWidth.
								if (line >= 0 && (uint)(column + channel) < header.ImageWidth)
								{
									content[raster.Offset + column + channel + header.MarginLeft] = (short)predictors[channel];
								}
							}
						}
						line++;
					}
				}
		
				/// <summary>
				/// With a table, the count bits are only peeked: the entry's high byte gives the
				/// real code length to consume and its low byte is the returned symbol. Without a
				/// table, count bits are consumed and returned as they are.
				/// </summary>
				private uint DecodeHuffman(int count, ushort[] table)
				{
					if (count == -1)
					{
						bitBuffer = 0;
						this.bitCount = 0;
						return 0;
					}
					if (count == 0)
					{
						return 0;
					}
					if (this.bitCount < count)
					{
						bitBuffer = bitBuffer << 32 | (uint)source.ReadInt32();
						bitCount += 32;
					}
					uint value = (uint)(bitBuffer << 64 - bitCount >> 64 - count);
					if (table != null)
					{
						bitCount -= table[value] >> 8;
						return table[value] & 255u;
					}
					bitCount -= count;
					return value;
				}

				/// <summary>
				/// Builds a direct lookup of 2^maxLength entries: lengths[k] counts codes of k+1
				/// bits and values[k] holds their symbols. Codes are taken in canonical order, and
				/// each b-bit code fills 2^(maxLength-b) consecutive entries, so every
				/// maxLength-bit peek that starts with that code finds it. Example: with maxLength
				/// 3, a 2-bit code fills two entries and a 3-bit code one.
				/// </summary>
				private ushort[] BuildHuffmanTable(CameraMetadataTypes.JpegContext context, out int maxLength)
				{
					byte[] lengths = context.JPEGHeader.DHT.DCTables[0].Lengths;
					byte[][] values = context.JPEGHeader.DHT.DCTables[0].Values;

					// maxLength becomes the longest code length in use; when every count is zero
					// it ends at 1.
					maxLength = lengths.Length - 1;
					while (maxLength > 0 && lengths[maxLength] == 0)
					{
						maxLength--;
					}
					maxLength++;

					ushort[] table = new ushort[1 << maxLength];
					int position = 1;
					for (int bits = 1; bits <= maxLength; bits++)
					{
						for (int symbol = 0; symbol < lengths[bits - 1]; symbol++)
						{
							for (int repeat = 0; repeat < 1 << maxLength - bits; repeat++)
							{
								// Counts that would fill more than 2^maxLength entries stop at the
								// end of the table.
								if (position <= 1 << maxLength)
								{
									table[position - 1] = (ushort)(bits << 8 | values[bits - 1][symbol]);
									position++;
								}
							}
						}
					}
					return table;
				}

				#endregion

			}
			/// <summary>
			/// Copies uncompressed 16-bit rows, stored in strips of TileLength rows, into a new
			/// raster that then replaces the page DIB.
			/// </summary>
			private class RasterPageWriter
			{
				private ImageStream source;
				private ImGearRasterPage page;
				private DibBuffer dib;
                private MosFileFormat.MosImageInfo header;
                public RasterPageWriter(ImageStream source, ImGearRasterPage page, CfaCatalog.CameraMetadata metadata)
				{
					this.source = source;
					this.page = page;
					dib = (DibBuffer)this.page.DIB;
                    header = (MosFileFormat.MosImageInfo)metadata;
                }

				public void WriteRows()
				{
					int samples, top, left, height, width;
					ImGearDIB target;
					samples = header.SamplePerPixel;
					top = header.MarginTop;
					left = header.MarginLeft;
					height = header.ImageHeight;
					width = header.ImageWidth;
					// With a known CFA layout the whole sensor is kept as one 16-bit gray channel
					// with no margins cropped; otherwise the image area is cut out using the page
					// DIB's color space and depths.
					if (header.CameraProperty.CFA.CFAID != CfaCatalog.CfaLayout.UNDEFINED)
					{
					samples=1;
					top=left=0;
					height=header.SensorHeight;
					width=header.SensorWidth;
					target=new DibBuffer(width,height, new ImGearColorSpace(ImGearColorSpaceIDs.GrayScale), new int[]{16}, true);
					}
					else target=new DibBuffer(width,height, dib.ColorSpace, dib.ChannelDepths, true);

					int strip = 0;
					short[] row = new short[header.SensorWidth];
					// Channels are stored one plane after another, and strip numbering runs on
					// across planes.
					for (int channel=0; channel<samples; channel++)
					{
						for (int line=0; line<header.SensorHeight; line++)
						{
							// A new strip starts every TileLength rows, counted from row 0 of each
							// plane; rows within a strip are contiguous.
							if (line % header.TileLength==0)
							source.Seek(header.StripOffsets[strip++], StreamSeekOrigin.Begin);
							source.ReadInt16Array(row, 0, row.Length);
							// Every sensor row is read so that the position advances, but only
							// rows in the crop window are copied.
							if (line >= top && line < height + top)
							{
								ImGearArrayRef raster=target.GetRaster(line - top);
								short[] content=(short[])raster.Content;
								for (int column=0; column<width; column++)
								{
									// Planar input becomes interleaved: channel c of column x goes
									// to x * samples + c.
									content[raster.Offset + column*samples + channel]=row[column + left];
								}
							}
						}
					}
					// The DIB taken in the constructor supplies only the color space and depths
					// for the new raster.
					page.ReplaceDIB(target);
				}
			}
			private partial class OffsetHandlers
			{
				private int rowWidth;
				private ImageStream source;
				private DibBuffer destination;
				private CfaCatalog.CameraMetadata header;

        public PostOffsetAction m_SetPostOffset;
        public IntermediateOffsetAction m_SetIntermediateOffset;
        public RowHandler m_SetRow;
        public UncBufferHandler m_ProcUncBuffer;
			}
	}
}
