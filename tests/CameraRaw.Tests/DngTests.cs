using CameraRaw;
using ImageGear.Core;
using Xunit;

namespace CameraRaw.Tests
{
	public class DngTests
	{
		private const short Cfa = unchecked((short)32803);

		/// <summary>
		/// IFD0: a 1x1 8-bit grey preview (value 77), DNGVersion unless left out, and the raw
		/// image as its SubIFD.
		/// </summary>
		private static byte[] Dng(TiffWriter.Ifd raw, bool dngVersion = true)
		{
			TiffWriter.Ifd ifd0 = new TiffWriter.Ifd()
				.Add(254, 1).Add(256, (short)1).Add(257, (short)1).Add(258, (short)8).Add(259, (short)1)
				.Add(262, (short)1).Add(273, new TiffWriter.Blob(new byte[] { 77 })).Add(277, (short)1)
				.Add(278, (short)1).Add(279, 1).Add(330, raw);
			if (dngVersion)
				ifd0.Add(50706, new byte[] { 1, 4, 0, 0 });
			return new TiffWriter().Write(ifd0);
		}

		private static byte[] Bytes16(params short[] samples)
		{
			byte[] data = new byte[samples.Length * 2];
			for (int i = 0; i < samples.Length; i++)
			{
				data[2 * i] = (byte)samples[i];
				data[2 * i + 1] = (byte)(samples[i] >> 8);
			}
			return data;
		}

		/// <summary>A 4x2 raw SubIFD, uncompressed, one strip of the given little-endian 16-bit samples.</summary>
		private static TiffWriter.Ifd Raw16(short samplesPerPixel, params short[] samples)
		{
			byte[] data = Bytes16(samples);
			short[] bits = samplesPerPixel == 1 ? null : new short[] { 16, 16 };
			return new TiffWriter.Ifd()
				.Add(254, 0).Add(256, (short)4).Add(257, (short)2).Add(258, bits != null ? (object)bits : (short)16)
				.Add(259, (short)1).Add(262, Cfa).Add(273, new TiffWriter.Blob(data)).Add(277, samplesPerPixel)
				.Add(278, (short)2).Add(279, data.Length).Add(33421, new short[] { 2, 2 }).Add(33422, new byte[] { 0, 1, 1, 2 });
		}

		[Fact]
		public void SixteenBitCfaDngDecodesToTheSamplesWritten()
		{
			byte[] file = Dng(Raw16(1, 1, 2, 300, 4095, 0x1234, 7, 0x7FFF, 0));

			ImGearRasterPage page = Host.Load(new CameraRawFormat(), file);

			Assert.Equal(4, page.DIB.Width);
			Assert.Equal(2, page.DIB.Height);
			Assert.Equal(new[] { 16 }, page.DIB.ChannelDepths);
			Assert.Equal(new[] { 1, 2, 300, 4095 }, Host.Row(page, 0));
			Assert.Equal(new[] { 0x1234, 7, 0x7FFF, 0 }, Host.Row(page, 1));
		}

		[Fact]
		public void SingleIntegerBlackLevelIsTakenAsOneValue()
		{
			// BlackLevel (50714) as one SHORT, its usual form, read with the raw samples left as they are
			ImGearRasterPage page = Host.Load(new CameraRawFormat(), Dng(Raw16(1, 1, 2, 3, 4, 5, 6, 7, 8).Add(50714, (short)64)));

			Assert.Equal(new[] { 1, 2, 3, 4 }, Host.Row(page, 0));
			Assert.Equal(new[] { 5, 6, 7, 8 }, Host.Row(page, 1));
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void UncompressedTilesAndLosslessJpegStripsDecodeThroughTheTiffFilter(bool jpeg)
		{
			// 4x2 16-bit samples 1..8: two uncompressed 2x2 tiles, or one strip holding a lossless
			// JPEG half as wide with two components, whose samples in raster order are the strip's
			TiffWriter.Ifd raw = new TiffWriter.Ifd()
				.Add(256, (short)4).Add(257, (short)2).Add(258, (short)16).Add(262, Cfa).Add(277, (short)1);
			if (jpeg)
				raw.Add(259, (short)7).Add(278, (short)2).Add(273, new TiffWriter.Blob(
					CanonRawTests.Lossless(2, 2, 16, new[] { (1, 1), (1, 1) }, (c, x, y) => 4 * y + 2 * x + c + 1)));
			else
				raw.Add(259, (short)1).Add(322, (short)2).Add(323, (short)2)
					.Add(324, new[] { new TiffWriter.Blob(Bytes16(1, 2, 5, 6)), new TiffWriter.Blob(Bytes16(3, 4, 7, 8)) });

			ImGearRasterPage page = Host.Load(new CameraRawFormat(), Dng(raw));

			Assert.Equal(new[] { 16 }, page.DIB.ChannelDepths);
			Assert.Equal(new[] { 1, 2, 3, 4 }, Host.Row(page, 0));
			Assert.Equal(new[] { 5, 6, 7, 8 }, Host.Row(page, 1));
		}

		[Fact]
		public void FujiLayoutWithTwoSamplesDecodesTheFirstSampleIntoTheTurnedPage()
		{
			// CFALayout 2, two samples a pixel: the first sample of pixel (r, c) lands at row
			// r + 1 - c / 2, column r + (c + 1) / 2 of a (2 + 2) x (4 - 1) page.
			TiffWriter.Ifd raw = Raw16(2,
				11, -1, 12, -1, 13, -1, 14, -1,
				21, -1, 22, -1, 23, -1, 24, -1).Add(50711, (short)2);

			ImGearRasterPage page = Host.Load(new CameraRawFormat(), Dng(raw));

			Assert.Equal(4, page.DIB.Width);
			Assert.Equal(3, page.DIB.Height);
			Assert.Equal(new[] { 0, 13, 14, 0 }, Host.Row(page, 0));
			Assert.Equal(new[] { 11, 12, 23, 24 }, Host.Row(page, 1));
			Assert.Equal(new[] { 0, 21, 22, 0 }, Host.Row(page, 2));
		}

		[Fact]
		public void EightBitDngDecodesThroughTheTiffFilter()
		{
			byte[] samples = { 10, 20, 30, 40, 50, 60, 70, 200 };
			TiffWriter.Ifd raw = new TiffWriter.Ifd()
				.Add(256, (short)4).Add(257, (short)2).Add(258, (short)8).Add(259, (short)1).Add(262, Cfa)
				.Add(273, new TiffWriter.Blob(samples)).Add(277, (short)1).Add(278, (short)2).Add(279, samples.Length);

			ImGearRasterPage page = Host.Load(new CameraRawFormat(), Dng(raw));

			Assert.Equal(new[] { 8 }, page.DIB.ChannelDepths);
			Assert.Equal(new[] { 10, 20, 30, 40 }, Host.Row(page, 0));
			Assert.Equal(new[] { 50, 60, 70, 200 }, Host.Row(page, 1));
		}

		[Fact]
		public void PreviewIsTheFirstPage()
		{
			ImGearRasterPage page = Host.LoadPreview(new CameraRawFormat(), Dng(Raw16(1, 1, 2, 3, 4, 5, 6, 7, 8)));

			Assert.Equal(1, page.DIB.Width);
			Assert.Equal(new[] { 77 }, Host.Row(page, 0));
		}

		[Fact]
		public void TiffWithoutDngVersionIsNotDetected()
		{
			Assert.False(Host.Detect(new CameraRawFormat(), Dng(Raw16(1, 1, 2, 3, 4, 5, 6, 7, 8), dngVersion: false)));
		}
	}
}
