using System;
using CameraRaw;
using ImageGear.Core;
using ImageGear.Formats;
using Xunit;

namespace CameraRaw.Tests
{
	public class DevelopTests
	{
		/// <summary>
		/// A Canon PowerShot SD300 dump (found by its size, 5298000 bytes): 1766 rows of 2400
		/// ten-bit samples, most significant bit first in little-endian 16-bit words, all of them
		/// the same.
		/// </summary>
		private static byte[] Sd300Dump(int sample)
		{
			byte[] file = new byte[5298000];
			int at = 0;
			for (int row = 0; row < 1766; row++)
			{
				ulong window = 0;
				int bits = 0;
				for (int column = 0; column < 2400; column++)
				{
					window = window << 10 | (uint)sample;
					bits += 10;
					if (bits >= 16)
					{
						bits -= 16;
						ushort word = (ushort)(window >> bits);
						file[at++] = (byte)word;
						file[at++] = (byte)(word >> 8);
					}
				}
			}
			return file;
		}

		/// <summary>
		/// The host's load sequence, as Host.Load, with the metadata loaded and each processing
		/// step of ApplyCameraCorrection switched as asked.
		/// </summary>
		private static ImGearRasterPage Develop(FileFilter filter, byte[] file, IGDetectData detectData, bool colour, bool tone)
		{
			using (ImageStream stream = ImageStream.FromBytes(file))
			{
				if (detectData == null)
				{
					detectData = new IGDetectData();
					Assert.True(filter.DetectFormat(stream, ref detectData));
				}
				CfaCatalog.ProcessingOptions options = (CfaCatalog.ProcessingOptions)filter.CreateLoadOptions();
				options.ApplyLowLevelProcessing = true;
				options.ApplyColorSpaceConversion = colour;
				options.ApplyToneCorrection = tone;
				stream.Seek(0, StreamSeekOrigin.Begin);
				FilterContext context = filter.ReadPageInfo(stream, 0, true, options, detectData, new ImGearLoadOptions());
				ImGearRasterPage page = filter.CreateSensorPage(context);
				page.DIB.AllocateImage();
				filter.DecodePage(page, stream, context);
				filter.ApplyCameraCorrection(page, context);
				return page;
			}
		}

		private static object Leaf(ImGearMetadataTree tree, int tag)
		{
			return tree.Children.GetLeafByTag((ImGearDCRAWTagIDs)tag).Data;
		}

		[Fact]
		public void LowLevelProcessingTurnsAGreyDumpIntoANeutralRgbPageOfTheActiveArea()
		{
			// Every sample 279: black 31 off leaves 248, a quarter of the 992 between black and
			// white 1023, so 248 * 65535 / 992 = 16383.75, rounded 16384, in each channel.
			byte[] file = Sd300Dump(279);

			ImGearRasterPage page = Develop(new CameraRawFormat2(), file, null, false, false);

			Assert.Equal(2344, page.DIB.Width);
			Assert.Equal(1752, page.DIB.Height);
			Assert.Equal(ImGearColorSpaceIDs.Rgb, page.DIB.ColorSpace.Color);
			Assert.Equal(new[] { 16, 16, 16 }, page.DIB.ChannelDepths);
			foreach (int y in new[] { 0, 1, 875, 1751 })
				Assert.All(Host.Row(page, y), sample => Assert.Equal(16384, (ushort)sample));
		}

		[Fact]
		public void ColourAndToneTakeACatchlightPageThroughTheMatrixOfItsTag34307()
		{
			// Leaf Catchlight, 2048 x 2048 16-bit samples from offset 4, the 16 x 16 pattern counted
			// from the sensor's corner; the image is the 2016 x 2032 area at (18, 8). Raw 4096 on
			// colour 0, 8192 on the others; no black, white 16383: 16385 and 32770.
			byte[] pattern = CfaCatalog.CfaPatternTable.FindPattern(CfaCatalog.CfaLayout.CATCHLIGHT_16x16).CFAPattern;
			byte[] file = new byte[4 + 2048 * 2048 * 2];
			for (int y = 0; y < 2048; y++)
			{
				for (int x = 0; x < 2048; x++)
				{
					int at = 4 + (y * 2048 + x) * 2;
					int value = pattern[y % 16 * 16 + x % 16] == 0 ? 4096 : 8192;
					file[at] = (byte)value;
					file[at + 1] = (byte)(value >> 8);
				}
			}
			// Each row sums to 1 (the reader swaps column pairs); read as a 4 x 3 XYZ-to-camera
			// matrix the twelve values are rows X, Y, Z and nothing for colour 3.
			string matrix = StringTables.LazyStringTableAlt.GetString(1689761888) + "\r0\t1\t0\t0\r0\t1\t0\t0\r0\t1\t0\t0\r";
			// Levels 512, 1024, 1024, 1024: the neutral is (0.5, 1, 1, 1), so the white is XYZ
			// (0.5, 1, 1) and the camera's (16385, 32770, 32770) is that white at 32770, sRGB
			// (32770, 32770, 32770). Tone, shadows cut at 5 %: (32770 - 3276.75) * 65535 / 62258.25
			// = 31045.5, 31046; sRGB curve 1.055 * (31046 / 65535) ^ (1 / 2.4) - 0.055 = 0.71780,
			// 47040.
			IGDetectData tree = Host.Tree((256, 2048), (257, 2048), (258, (short)16), (262, (short)1), (259, (short)1),
				(277, (short)1), (34303, new byte[] { 0 }), (273, 4),
				(34306, new short[] { 512, 1024, 1024, 1024 }), (34307, matrix));

			ImGearRasterPage page = Develop(new App.Decoding.MosFileFormat(), file, tree, true, true);

			Assert.Equal(2016, page.DIB.Width);
			Assert.Equal(2032, page.DIB.Height);
			Assert.Equal(ImGearColorSpaceIDs.Rgb, page.DIB.ColorSpace.Color);
			Assert.Equal(new[] { 16, 16, 16 }, page.DIB.ChannelDepths);
			Assert.All(Host.Row(page, 1000), sample => Assert.Equal(47040, (ushort)sample));
		}

		/// <summary>
		/// The dump filter's context for a made-up 10-bit RGGB camera with no black in its table,
		/// the metadata built and low-level processing on.
		/// </summary>
		private static CameraRawFormat2.RawCameraMetadata DumpContext(int samplesPerPixel, int imageWidth, int imageHeight, int sensorWidth, int sensorHeight,
			int marginLeft, int marginTop, int whiteLevel, ImGearRectangle blackLevelRect)
		{
			CameraRawFormat2.RawCameraMetadata context = new CameraRawFormat2.RawCameraMetadata();
			context.CameraProperty = new CfaCatalog.CameraInfo(string.Empty, string.Empty, CfaCatalog.CameraModel.CANON_POWERSHOT_A610, 10,
				CfaCatalog.CfaLayout.RGGB_2x2, imageHeight, imageWidth, sensorHeight, sensorWidth, marginTop, marginLeft, 0, 0, whiteLevel, 0);
			context.CopyFromCameraProperty();
			context.SamplePerPixel = samplesPerPixel;
			context.BlackLevelRect = blackLevelRect;
			context.ApplyLowLevelProcessing = true;
			context.BuildMetadata();
			return context;
		}

		[Fact]
		public void BlackLevelMeasuredInTheRectangleIsTakenOffEachCellOfThePattern()
		{
			// A 10 x 6 sensor, the image 6 x 4 at (2, 1), the two left columns the black-level
			// rectangle. Black 10, 20 / 30, 40 by pattern cell (mean 25), white 280: 255 above the
			// mean black scales by 65535 / 255 = 257. Red 100, green 200 and blue 255 above their
			// cell's black give 25700, 51400 and 65535.
			int[,] black = { { 10, 20 }, { 30, 40 } };
			int[,] signal = { { 100, 200 }, { 200, 255 } };
			CameraRawFormat2 filter = new CameraRawFormat2();
			CameraRawFormat2.RawCameraMetadata context = DumpContext(1, 6, 4, 10, 6, 2, 1, 280, new ImGearRectangle(0, 1, 2, 5));
			ImGearRasterPage page = filter.CreateSensorPage(context);
			page.DIB.AllocateImage();
			for (int y = 0; y < 6; y++)
			{
				ImGearArrayRef raster = page.DIB.GetRaster(y);
				for (int x = 0; x < 10; x++)
					((short[])raster.Content)[raster.Offset + x] = (short)(black[y % 2, x % 2] + (x < 2 ? 0 : signal[y % 2, x % 2]));
			}

			filter.ApplyCameraCorrection(page, context);

			Assert.Equal(6, page.DIB.Width);
			Assert.Equal(4, page.DIB.Height);
			for (int y = 0; y < 4; y++)
			{
				int[] row = Array.ConvertAll(Host.Row(page, y), sample => (int)(ushort)sample);
				for (int x = 0; x < 6; x++)
					Assert.Equal(new[] { 25700, 51400, 65535 }, row[(x * 3)..(x * 3 + 3)]);
			}
		}

		[Fact]
		public void AnRgbPageIsScaledToTheWhiteLevelAndCutToTheImage()
		{
			// Three 10-bit samples a pixel on a 5 x 3 sensor, image 4 x 2, white 257: the factor
			// 65535 / 257 = 255 takes (1, 2, 3) to (255, 510, 765), and the page is cut at the top
			// left to 4 x 2.
			CameraRawFormat2 filter = new CameraRawFormat2();
			CameraRawFormat2.RawCameraMetadata context = DumpContext(3, 4, 2, 5, 3, 0, 0, 257, new ImGearRectangle(0, 0, 0, 0));
			ImGearRasterPage page = filter.CreateSensorPage(context);
			page.DIB.AllocateImage();
			short[] samples = (short[])page.DIB.GetRaster(0).Content;
			for (int i = 0; i < samples.Length; i++)
				samples[i] = (short)(i % 3 + 1);

			filter.ApplyCameraCorrection(page, context);

			Assert.Equal(4, page.DIB.Width);
			Assert.Equal(2, page.DIB.Height);
			Assert.Equal(new[] { 16, 16, 16 }, page.DIB.ChannelDepths);
			for (int y = 0; y < 2; y++)
				Assert.Equal(new[] { 255, 510, 765, 255, 510, 765, 255, 510, 765, 255, 510, 765 }, Host.Row(page, y));
		}

		[Fact]
		public void TheMetadataTreeOfADecodedPageHoldsItsCamera()
		{
			byte[] file = Sd300Dump(0);

			ImGearRasterPage page = Host.Load(new CameraRawFormat2(), file, loadMetadata: true);

			Assert.Equal(1300, (int)page.Metadata.Child.Format);
			ImGearMetadataTree camera = (ImGearMetadataTree)((ImGearMetadataTree)page.Metadata.Child).Children.LookUp((ImGearDCRAWTagIDs)4200);
			Assert.Equal(2344, Leaf(camera, 4202));
			Assert.Equal(1752, Leaf(camera, 4203));
			Assert.Equal(12, Leaf(camera, 4222));
			Assert.Equal(12, Leaf(camera, 4223));
			Assert.Equal(2400, Leaf(camera, 4224));
			Assert.Equal(1766, Leaf(camera, 4225));
			Assert.Equal(10, Leaf(camera, 4204));
			Assert.Equal(1023, Leaf(camera, 4216));
			Assert.Equal(new short[] { 2, 2 }, Leaf(camera, 4211));
			Assert.Equal(new byte[] { 0, 1, 1, 2 }, Leaf(camera, 4212));
			Assert.Equal(3, Leaf(camera, 4226));
		}
	}
}
