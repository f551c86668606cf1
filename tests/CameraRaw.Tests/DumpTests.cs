using System;
using ImageGear.Core;
using Xunit;

namespace CameraRaw.Tests
{
	public class DumpTests
	{
		/// <summary>
		/// A zero-filled file of the given size with bytes written at an offset.
		/// </summary>
		private static byte[] Dump(int size, int offset, params byte[] bytes)
		{
			byte[] file = new byte[size];
			Array.Copy(bytes, 0, file, offset, bytes.Length);
			return file;
		}

		[Fact]
		public void PowerShotSd300DumpDecodesTenBitSamples()
		{
			// Row 1 of 3000 bytes: 1023, 0, 512, 5 as 10-bit values, most significant first, in
			// little-endian words: 0xFFC0, 0x0800, 0x0500.
			byte[] file = Dump(5298000, 3000, 0xC0, 0xFF, 0x00, 0x08, 0x00, 0x05);

			ImGearRasterPage page = Host.Load(new CameraRawFormat2(), file);

			Assert.Equal(2400, page.DIB.Width);
			Assert.Equal(1766, page.DIB.Height);
			Assert.Equal(new[] { 0, 0, 0, 0 }, Host.Row(page, 0)[..4]);
			Assert.Equal(new[] { 1023, 0, 512, 5, 0 }, Host.Row(page, 1)[..5]);
		}

		[Fact]
		public void AvtF080cDumpDecodesOneByteASample()
		{
			// Row 1 of 1024 bytes starts with 200, 7.
			byte[] file = Dump(786432, 1024, 200, 7);

			ImGearRasterPage page = Host.Load(new CameraRawFormat2(), file);

			Assert.Equal(1024, page.DIB.Width);
			Assert.Equal(768, page.DIB.Height);
			Assert.Equal(new[] { 0, 0 }, Host.Row(page, 0)[..2]);
			Assert.Equal(new[] { 200, 7, 0 }, Host.Row(page, 1)[..3]);
		}

		[Fact]
		public void AvtF510cUnpackedDumpDecodesLittleEndianWords()
		{
			// Row 1 of 2588 words starts with 0x1234, 0x0FED.
			byte[] file = Dump(10134608, 2 * 2588, 0x34, 0x12, 0xED, 0x0F);

			ImGearRasterPage page = Host.Load(new CameraRawFormat2(), file);

			Assert.Equal(2588, page.DIB.Width);
			Assert.Equal(new[] { 0, 0 }, Host.Row(page, 0)[..2]);
			Assert.Equal(new[] { 0x1234, 0x0FED, 0 }, Host.Row(page, 1)[..3]);
		}

		[Fact]
		public void CasioExP505DumpDecodesPackedTwelveBitSamples()
		{
			// Row 1 of 3852 bytes: 0xABC, 0x123 as AB C1 23; the last two of its 2568 samples,
			// 0xFFF and 1, end the row as FF F0 01.
			byte[] file = Dump(7426656, 3852, 0xAB, 0xC1, 0x23);
			Array.Copy(new byte[] { 0xFF, 0xF0, 0x01 }, 0, file, 2 * 3852 - 3, 3);

			ImGearRasterPage page = Host.Load(new CameraRawFormat2(), file);

			int[] row = Host.Row(page, 1);
			Assert.Equal(new[] { 0xABC, 0x123, 0 }, row[..3]);
			Assert.Equal(new[] { 0, 0xFFF, 1 }, row[2565..2568]);
			Assert.Equal(0, Host.Row(page, 2)[0]);
		}

		[Theory]
		[InlineData(786433)] // no camera has this size
		[InlineData(1920000)] // the AVT F-201C size, which has no camera table row
		public void OtherSizesAreNotDetected(int size)
		{
			Assert.False(Host.Detect(new CameraRawFormat2(), new byte[size]));
		}
	}
}
