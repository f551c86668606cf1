using System;
using CameraRaw;
using ImageGear.Core;
using Xunit;

namespace CameraRaw.Tests
{
	public class TiffRawTests
	{
		/// <summary>
		/// IFD0: Make, Model "3FR", RGB, a 1x1 8-bit RGB preview (1, 2, 3) and the sub-images; the
		/// first is a 4x2 uncompressed CFA image of one 12-bit sample a pixel, packed two in three
		/// bytes.
		/// </summary>
		private static byte[] ThreeFr(int subImages)
		{
			byte[] packed =
			{
				0x00, 0x10, 0x02, 0xFF, 0xF8, 0x00, // 1, 2, 4095, 2048
				0x12, 0x34, 0x56, 0xAB, 0xCD, 0xEF, // 0x123, 0x456, 0xABC, 0xDEF
			};
			TiffWriter.Ifd[] subs = new TiffWriter.Ifd[subImages];
			subs[0] = new TiffWriter.Ifd()
				.Add(256, (short)4).Add(257, (short)2).Add(258, (short)12).Add(259, (short)1).Add(262, unchecked((short)32803))
				.Add(273, new TiffWriter.Blob(packed)).Add(277, (short)1).Add(279, packed.Length)
				.Add(33422, new byte[] { 0, 1, 1, 2 });
			for (int i = 1; i < subImages; i++)
				subs[i] = new TiffWriter.Ifd().Add(256, (short)1);
			TiffWriter.Ifd ifd0 = new TiffWriter.Ifd()
				.Add(256, (short)1).Add(257, (short)1).Add(258, new short[] { 8, 8, 8 }).Add(259, (short)1)
				.Add(262, (short)2).Add(271, "X").Add(272, "3FR").Add(273, new TiffWriter.Blob(new byte[] { 1, 2, 3 }))
				.Add(277, (short)3).Add(279, 3).Add(330, subs);
			return new TiffWriter().Write(ifd0);
		}

		[Fact]
		public void ThreeFrDecodesToTheTwelveBitValuesPacked()
		{
			ImGearRasterPage page = Host.Load(new TiffRawFormat(), ThreeFr(3));

			Assert.Equal(4, page.DIB.Width);
			Assert.Equal(2, page.DIB.Height);
			Assert.Equal(new[] { 12 }, page.DIB.ChannelDepths);
			Assert.Equal(new[] { 1, 2, 4095, 2048 }, Host.Row(page, 0));
			Assert.Equal(new[] { 0x123, 0x456, 0xABC, 0xDEF }, Host.Row(page, 1));
		}

		[Fact]
		public void FileCutAfterTheFirstRowKeepsThatRowAndLeavesTheRestZero()
		{
			// the packed pixels are the file's last bytes: drop the second row's six
			byte[] file = ThreeFr(3);
			Array.Resize(ref file, file.Length - 6);

			ImGearRasterPage page = Host.Load(new TiffRawFormat(), file);

			Assert.Equal(new[] { 1, 2, 4095, 2048 }, Host.Row(page, 0));
			Assert.Equal(new[] { 0, 0, 0, 0 }, Host.Row(page, 1));
		}

		[Fact]
		public void PreviewIsTheFirstPage()
		{
			ImGearRasterPage page = Host.LoadPreview(new TiffRawFormat(), ThreeFr(3));

			Assert.Equal(1, page.DIB.Width);
			Assert.Equal(new[] { 1, 2, 3 }, Host.Row(page, 0));
		}

		[Fact]
		public void FileWithTwoSubImagesIsNotDetected()
		{
			Assert.False(Host.Detect(new TiffRawFormat(), ThreeFr(2)));
		}
	}
}
