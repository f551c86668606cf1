/*
 * Fills the target raster page's DIB with sensor samples read from a stream, guided by per-camera
 * metadata. The constructor stores the stream, metadata and page, then calls SelectDecoder. Some
 * routines hand the stream, DIB and metadata to a dedicated decoder object. Others first decode an
 * embedded sensor page through the JPEG filter in LoadRasterPage, then copy, slice, de-interleave
 * or colour-convert its samples into the target DIB. All routines share one stream position, so
 * each depends on a seek it makes itself or that LoadRasterPage makes.
 */
using System;
using CameraRaw;
using ImageGear.Core;
using ImageGear.Formats;
using StringTables;

namespace App.Decoding
{
	internal sealed partial class DecoderSelector
	{
		private ImageStream reader;

		private ImGearRasterPage rasterPage;

		private CfaCatalog.CameraMetadata ifd;

		public DecodeRoutine Decode;

		public DecoderSelector(ImageStream reader, CfaCatalog.CameraMetadata metadata, ImGearRasterPage page)
		{
			this.reader = reader;
			this.rasterPage = page;
			this.ifd = metadata;
			// SelectDecoder runs only after all three fields are set, so it can read any of them.
			this.SelectDecoder();
		}

		private CfaCatalog.CameraMetadata GetSensorSettings()
		{
			return this.ifd;
		}

		private DibBuffer GetDib()
		{
			// The cast requires the page's DIB to be a DibBuffer; any other DIB type throws
			// InvalidCastException.
			return (DibBuffer)this.rasterPage.DIB;
		}

		private ImGearRasterPage GetRasterPage()
		{
			return this.rasterPage;
		}

		private ImageStream GetStream()
		{
			return this.reader;
		}

		public void DecodeHuffmanRows()
		{
			byte[] table = new byte[]
			{
				0,
				2,
				3,
				1,
				1,
				1,
				1,
				1,
				1,
				2,
				0,
				0,
				0,
				0,
				0,
				0,
				3,
				4,
				2,
				5,
				1,
				6,
				0,
				7,
				8,
				9,
				10,
				11,
				12
			};
			// The literal table is passed unchanged to the builder. This method does not seek, so
			// decoding starts at the stream's current position.
			HuffmanTableBuilder builder = new HuffmanTableBuilder(this.GetStream(), this.GetDib(), this.GetSensorSettings(), table);
			builder.DecodeRows();
		}

		public void DecodeRasterPage()
		{
			new RasterReader(this.GetStream(), this.GetSensorSettings()).ReadPage(this.GetRasterPage());
		}

		public void ApplyCurveCorrection()
		{
			ImGearRasterPage sourcePage = this.LoadRasterPage();
			short[] curve;
			// Samples deeper than 12 bits are copied unchanged. Otherwise the metadata must be a
			// CanonRawPage exposing Curve, or the cast throws.
			if (this.GetSensorSettings().BitsPerSample > 12)
			{
				curve = null;
			}
			else
			{
				curve = ((CanonRawFormat.CanonRawPage)this.GetSensorSettings()).Curve;
			}
			// Both steps are integer ratios of sensor size to decoded size. Example: sensor height
			// 3000 over a decoded height of 1500 gives rowStep 2, so source row i lands on target
			// row 2i and odd target rows are not written. A decoded size larger than the sensor's
			// gives a step of 0, which divides by zero in the loop condition.
			int rowStep = this.GetSensorSettings().SensorHeight / sourcePage.DIB.Height;
			int columnStep = this.GetSensorSettings().SensorWidth / sourcePage.DIB.Width;
			int i = 0;
			while (i < this.GetSensorSettings().SensorHeight / rowStep)
			{
				ImGearArrayRef targetRow = this.GetDib().GetRaster(i * rowStep);
				short[] target = (short[])targetRow.Content;
				ImGearArrayRef sourceRow = sourcePage.DIB.GetRaster(i);
				short[] source = (short[])sourceRow.Content;
				int targetIndex = targetRow.Offset;
				int sourceIndex = sourceRow.Offset;
				// Each row is handled as two runs of SensorWidth/columnStep samples, both copied
				// in one pass. Example: width 4000 with columnStep 2 pairs index 0 with 2000,
				// index 1 with 2001, and so on.
				int secondTargetIndex = targetRow.Offset + this.GetSensorSettings().SensorWidth / columnStep;
				int secondSourceIndex = sourceRow.Offset + this.GetSensorSettings().SensorWidth / columnStep;
				int j = 0;
				while (j < this.GetSensorSettings().SensorWidth / columnStep)
				{
					// Masking with 4095 keeps the curve index within 0..4095 whatever bits sit
					// above the low twelve.
					target[targetIndex++] = ((curve == null) ? source[sourceIndex++] : curve[source[sourceIndex++] & 4095]);
					target[secondTargetIndex++] = ((curve == null) ? source[secondSourceIndex++] : curve[source[secondSourceIndex++] & 4095]);
					j++;
				}
				i++;
			}
		}

		public void CopySlices()
		{
			ImGearRasterPage sourcePage = this.LoadRasterPage();
			ImGearArrayRef raster = sourcePage.DIB.GetRaster(0);
			short[] source = (short[])raster.Content;
			// The descriptor lays out FirstSlicesCount slices of FirstSlicesWidth, then one final
			// slice of LastSliceWidth, placed left to right across the target.
			CanonRawFormat.SliceDescriptor slices = ((CanonRawFormat.CanonRawPage)this.GetSensorSettings()).SliceDesc;
			if (slices == null)
			{
				ImGearException.ThrowError(ImGearErrorCodes.InvalidFormat, StringTables.StringPoolOne.DecodeEntry(1689761895));
			}
			// The decoded source is read as one run in which each slice occupies SensorHeight
			// consecutive runs of width samples. sourceStart marks where the current slice begins.
			int sourceStart = 0;
			int column = 0;
			int sliceCount = slices.FirstSlicesCount + 1;
			int slice = 0;
			while (slice < sliceCount)
			{
				int width = (slice < slices.FirstSlicesCount) ? slices.FirstSlicesWidth : slices.LastSliceWidth;
				// A non-positive width, a slice reaching past SensorWidth, or a slice needing more
				// samples than the source holds raises InvalidFormat. The long casts keep these
				// sums from wrapping. Example: two slices of 1728 and a last slice of 1744 fill
				// columns 0, 1728 and 3456 up to width 5200.
				if (width <= 0 || (long)column + width > this.GetSensorSettings().SensorWidth || (long)sourceStart + (long)width * this.GetSensorSettings().SensorHeight > source.Length)
				{
					ImGearException.ThrowError(ImGearErrorCodes.InvalidFormat, StringTables.StringPoolOne.DecodeEntry(1689761895));
				}
				int sourceIndex = sourceStart;
				int row = 0;
				while (row < this.GetSensorSettings().SensorHeight)
				{
					ImGearArrayRef targetRow = this.GetDib().GetRaster(row);
					short[] target = (short[])targetRow.Content;
					int targetIndex = targetRow.Offset + column;
					Array.Copy(source, sourceIndex, target, targetIndex, width);
					sourceIndex += width;
					row++;
				}
				sourceStart += width * this.GetSensorSettings().SensorHeight;
				column += width;
				slice++;
			}
		}

		public void ConvertSRawToRgb()
		{
			ImGearRasterPage sourcePage = this.LoadRasterPage();
			CanonRawFormat.CanonRawPage canonPage = (CanonRawFormat.CanonRawPage)this.GetSensorSettings();
			CanonRawFormat.SliceDescriptor slices = canonPage.SliceDesc;
			if (slices == null)
			{
				ImGearException.ThrowError(ImGearErrorCodes.InvalidFormat, StringTables.LazyStringTable.GetString(1689761892));
			}
			int column = 0;
			int sliceCount = slices.FirstSlicesCount + 1;
			int sourceColumn = 0;
			int sourceRowSize = (sourcePage.DIB as DibBuffer).GetRasterLength();
			int sourceRow = 0;
			int slice = 0;
			while (slice < sliceCount)
			{
				int width = (slice < slices.FirstSlicesCount) ? slices.FirstSlicesWidth : slices.LastSliceWidth;
				// One block holds SRawHSampling × SRawVSampling samples plus two more. The width *
				// 2 / samplesPerBlock step turns a slice width into output pixels. Example: H=2,
				// V=1 gives 4, so a width of 1000 becomes 500 pixels, and count is 500 ×
				// ChannelCount.
				int samplesPerBlock = canonPage.SRawHSampling * canonPage.SRawVSampling + 2;
				if (canonPage.SRawVSampling <= 0 || samplesPerBlock <= 0)
				{
					ImGearException.ThrowError(ImGearErrorCodes.InvalidFormat, StringTables.LazyStringTable.GetString(1689761892));
				}
				width = width * 2 / samplesPerBlock;
				int count = width * this.GetDib().ChannelCount;
				if (count <= 0 || (long)column + count > (long)this.GetDib().Width * this.GetDib().ChannelCount || (long)sourceColumn + count > sourceRowSize)
				{
					ImGearException.ThrowError(ImGearErrorCodes.InvalidFormat, StringTables.LazyStringTable.GetString(1689761892));
				}
				// Rows are copied in bands of SRawVSampling lines. sourceColumn advances along the
				// source row and wraps to the next band of source rows when it reaches the row
				// length, so one slice may span several source rows.
				int row = 0;
				while (row < this.GetSensorSettings().SensorHeight)
				{
					int line = 0;
					while (line < canonPage.SRawVSampling)
					{
						ImGearArrayRef sourceRaster = sourcePage.DIB.GetRaster(sourceRow + line);
						short[] source = (short[])sourceRaster.Content;
						ImGearArrayRef targetRaster = this.GetDib().GetRaster(row + line);
						short[] target = (short[])targetRaster.Content;
						int targetIndex = targetRaster.Offset + column;
						Array.Copy(source, sourceRaster.Offset + sourceColumn, target, targetIndex, count);
						line++;
					}
					sourceColumn += count;
					if (sourceColumn == sourceRowSize)
					{
						sourceColumn = 0;
						sourceRow += canonPage.SRawVSampling;
					}
					row += canonPage.SRawVSampling;
				}
				column += count;
				slice++;
			}
			int[] rgb = new int[3];
			int[] multipliers = canonPage.SRawMul;
			// bias comes from the sampling factors and is used only in the branch for UniqueID at
			// or above the threshold. Example: H=2, V=1 gives 4, which becomes (4+1)<<2 = 20, or
			// 4<<1 = 8 for the matching ID.
			short bias = (short)(canonPage.SRawHSampling + (canonPage.SRawVSampling << 1));
			if (canonPage.UniqueID != 0x80000218u)
			{
				bias = (short)((bias + 1) << 2);
			}
			else
			{
				bias <<= 1;
			}
			int y = 0;
			while (y < this.GetDib().Height)
			{
				ImGearArrayRef raster = this.GetDib().GetRaster(y);
				short[] pixels = (short[])raster.Content;
				int index = raster.Offset;
				int x = 0;
				while (x < this.GetDib().Width)
				{
					// Pixels are 3 shorts, and each pass steps over two pixels (6 shorts).
					// Channels 1 and 2 of every even pixel are sign-extended from 14 bits by
					// shifting left 2 and then arithmetically right 2. Example: 0x2000 becomes
					// -8192.
					pixels[index + 1] = (short)((short)(pixels[index + 1] << 2) >> 2);
					pixels[index + 2] = (short)((short)(pixels[index + 2] << 2) >> 2);
					x += 2;
					index += 6;
				}
				// Odd pixels take channels 1 and 2 as the mean of the even pixels on either side
				// (index-2/-1 and index+4/+5). The last odd pixel, handled after the loop, copies
				// its left neighbour. This must follow sign extension and precede conversion,
				// which reads these values.
				index = raster.Offset + 3;
				x = 1;
				while (x < this.GetDib().Width - 1)
				{
					pixels[index + 1] = (short)((pixels[index - 2] + pixels[index + 4]) / 2);
					pixels[index + 2] = (short)((pixels[index - 1] + pixels[index + 5]) / 2);
					x += 2;
					index += 6;
				}
				pixels[index + 1] = pixels[index - 2];
				pixels[index + 2] = pixels[index - 1];
				index = raster.Offset;
				x = 0;
				while (x < this.GetDib().Width)
				{
					// Below the UniqueID threshold, a fixed-point form with offset 512 is used.
					// Otherwise, channels 1 and 2 are scaled by 4 and biased, then mixed with
					// coefficients in 14-bit fixed point (>>14 divides by 16384).
					if (canonPage.UniqueID < 0x80000218u)
					{
						rgb[0] = pixels[index] + pixels[index + 2] - 512;
						rgb[2] = pixels[index] + pixels[index + 1] - 512;
						rgb[1] = ((pixels[index] << 12) - pixels[index + 1] * 778 - (pixels[index + 2] << 11) >> 12) - 512;
					}
					else
					{
						pixels[index + 1] = (short)((pixels[index + 1] << 2) + bias);
						pixels[index + 2] = (short)((pixels[index + 2] << 2) + bias);
						rgb[0] = pixels[index] + (50 * pixels[index + 1] + 22929 * pixels[index + 2] >> 14);
						rgb[1] = pixels[index] + (-5640 * pixels[index + 1] - 11751 * pixels[index + 2] >> 14);
						rgb[2] = pixels[index] + (29040 * pixels[index + 1] - 101 * pixels[index + 2] >> 14);
					}
					int channel = 0;
					while (channel < 3)
					{
						// Each channel is scaled by its multiplier in 10-bit fixed point, so 1024
						// leaves it unchanged. The result is clamped to 0..65535 before being
						// stored back.
						pixels[index + channel] = (short)ArrayMath.Clamp(0, rgb[channel] * multipliers[channel] >> 10, 65535);
						channel++;
					}
					x++;
					index += 3;
				}
				y++;
			}
		}

		public void CopyRasterRows()
		{
			// Copies SensorWidth samples per row for SensorHeight rows, so the decoded page must
			// be at least sensor-sized.
			ImGearRasterPage sourcePage = this.LoadRasterPage();
			int i = 0;
			while (i < this.GetSensorSettings().SensorHeight)
			{
				ImGearArrayRef targetRow = this.GetDib().GetRaster(i);
				short[] target = (short[])targetRow.Content;
				ImGearArrayRef sourceRow = sourcePage.DIB.GetRaster(i);
				short[] source = (short[])sourceRow.Content;
				int targetIndex = targetRow.Offset;
				int sourceIndex = sourceRow.Offset;
				int j = 0;
				while (j < this.GetSensorSettings().SensorWidth)
				{
					target[targetIndex++] = source[sourceIndex++];
					j++;
				}
				i++;
			}
		}

		public void InterleaveRows()
		{
			ImGearRasterPage sourcePage = this.LoadRasterPage();
			// The offset of raster 1 is used as the distance in samples between consecutive rows
			// within one content array. Target row 2i+1 is reached as row 2i plus targetStride.
			int targetStride = this.GetDib().GetRaster(1).Offset;
			int sourceStride = sourcePage.DIB.GetRaster(1).Offset;
			int i = 0;
			// The first pass fills the left halves of target rows 2i and 2i+1 from source row i.
			// The source's second row starts at sourceStride/2 from row i.
			while (i < this.GetSensorSettings().SensorHeight / 2)
			{
				ImGearArrayRef targetRow = this.GetDib().GetRaster(i * 2);
				short[] target = (short[])targetRow.Content;
				ImGearArrayRef sourceRow = sourcePage.DIB.GetRaster(i);
				short[] source = (short[])sourceRow.Content;
				int targetIndex = targetRow.Offset;
				int sourceIndex = sourceRow.Offset;
				int j = 0;
				while (j < this.GetSensorSettings().SensorWidth / 2)
				{
					target[targetIndex + j] = source[sourceIndex + j];
					target[targetIndex + j + targetStride] = source[sourceIndex + j + sourceStride / 2];
					j++;
				}
				i++;
			}
			i = 0;
			// The second pass reads the lower half of the source page and fills the right halves,
			// starting targetStride/2 into each target row.
			while (i < this.GetSensorSettings().SensorHeight / 2)
			{
				ImGearArrayRef targetRow = this.GetDib().GetRaster(i * 2);
				short[] target = (short[])targetRow.Content;
				ImGearArrayRef sourceRow = sourcePage.DIB.GetRaster(i + sourcePage.DIB.Height / 2);
				short[] source = (short[])sourceRow.Content;
				int targetIndex = targetRow.Offset;
				int sourceIndex = sourceRow.Offset;
				int j = 0;
				while (j < this.GetSensorSettings().SensorWidth / 2)
				{
					target[targetIndex + j + targetStride / 2] = source[sourceIndex + j];
					target[targetIndex + j + targetStride + targetStride / 2] = source[sourceIndex + j + sourceStride / 2];
					j++;
				}
				i++;
			}
		}

		private ImGearRasterPage LoadRasterPage()
		{
			FileFilter filter = ImGearFileFormats.Filters.Get(ImGearFormats.JPG);
			// The stream is set to PixelDataOffset before the reader is created. It is rewound to
			// the same offset before DecodePage, so decoding starts at the pixel data whatever the
			// reader and page creation consumed.
			this.GetStream().Seek(this.GetSensorSettings().PixelDataOffset, StreamSeekOrigin.Begin);
			FilterContext context = filter.CreateReader(this.GetStream(), 0, false, filter.CreateLoadOptions());
			ImGearRasterPage result = filter.CreateSensorPage(context);
			this.GetStream().Seek(this.GetSensorSettings().PixelDataOffset, StreamSeekOrigin.Begin);
			// Storage is allocated before DecodePage writes into it.
			result.DIB.AllocateImage();
			filter.DecodePage(result, this.GetStream(), context);
			return result;
		}

		public void DecodeHuffmanPairs()
		{
			new FirstPassDecoder(this.GetStream(), this.GetDib(), this.GetSensorSettings()).DecodeImage();
		}

		public void DecodeKeyedRows()
		{
			new RawStripDecoder(this.GetStream(), this.GetDib(), this.GetSensorSettings()).DecodeImage();
		}

		public void DecodeCompressedStrips()
		{
			// Uses the same decoder type as DecodeKeyedRows, but calls DecodeStrip instead of
			// DecodeImage.
			new RawStripDecoder(this.GetStream(), this.GetDib(), this.GetSensorSettings()).DecodeStrip();
		}

		public void WriteRasterRows()
		{
			// Reads SensorHeight rows of SensorWidth 16-bit values from PixelDataOffset straight
			// into each raster, with no decompression.
			this.GetStream().Seek(this.GetSensorSettings().PixelDataOffset, StreamSeekOrigin.Begin);
			for (int i = 0; i < this.GetSensorSettings().SensorHeight; i++)
			{
				ImGearArrayRef raster = this.GetDib().GetRaster(i);
				short[] row = (short[])raster.Content;
				this.GetStream().ReadInt16Array(row, raster.Offset, this.GetSensorSettings().SensorWidth);
			}
		}
	}
}
