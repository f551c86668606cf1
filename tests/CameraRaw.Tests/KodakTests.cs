using System;
using App.Decoding;
using ImageGear.Core;
using ImageGear.Formats;
using StringTables;
using Xunit;

namespace CameraRaw.Tests
{
	public class KodakTests
	{
		/// <summary>
		/// A P850 tree: make and model from the accessors the filter compares, an empty first
		/// SubIFD and the raw SubIFD with the pixel data at offset 16 (0 would take the table's).
		/// </summary>
		private static IGDetectData P850Tree(string make, int width, int height, int compression, short photometric)
		{
			IGDetectData data = Host.Tree((271, make), (272, StringPoolOne.DecodeEntry(1689761909)));
			ImGearMetadataTree root = (ImGearMetadataTree)data.Metadata.Child;
			root.Children.Add(Host.Child(330));
			root.Children.Add(Host.Child(330, (256, width), (257, height), (258, (short)12), (259, compression),
				(262, photometric), (273, 16)));
			return data;
		}

		/// <summary>
		/// The file's header says its byte order; the stream is left in the other order, as a
		/// filter detecting before this one may leave it.
		/// </summary>
		private static ImGearRasterPage Load(IGDetectData tree, byte[] pixels, bool littleEndian = true)
		{
			byte[] file = new byte[16 + pixels.Length];
			file[0] = file[1] = (byte)(littleEndian ? 'I' : 'M');
			pixels.CopyTo(file, 16);
			using (ImageStream stream = ImageStream.FromBytes(file))
			{
				stream.SetByteOrder(littleEndian ? ByteOrder.BigEndian : ByteOrder.LittleEndian);
				return Host.Load(new KodakDcsFormat(), stream, tree);
			}
		}

		[Fact]
		public void CompressedCfaDecodesThroughTheIdentityCurveToTheEncodedValues()
		{
			byte[] pixels =
			{
				// row 0: a length nibble over 12 (0xF of 0xF123) makes a block of plain values,
				// six LE words 0xF123 0x0456 0x0789 0x0ABC 0x0DEF 0x0012 for eight samples
				0x23, 0xF1, 0x56, 0x04, 0x89, 0x07, 0xBC, 0x0A, 0xEF, 0x0D, 0x12, 0x00,
				// row 1: eight lengths of 4, then the codes A C F 3 8 B 9 E (least significant
				// first in the 16-bit words 0x3FCA 0xE9B8): differences 10 12 15 -12 8 11 9 14
				0x44, 0x44, 0x44, 0x44, 0x3F, 0xCA, 0xE9, 0xB8,
			};

			ImGearRasterPage page = Load(P850Tree(LazyStringTable.GetString(1689761892), 8, 2, 65000, -32733), pixels);

			Assert.Equal(new[] { 8, 2, 1, 12 }, new[] { page.DIB.Width, page.DIB.Height, page.DIB.ChannelCount, page.DIB.ChannelDepths[0] });
			// the top nibbles of words 0, 2, 4 and of 1, 3, 5, then the low 12 bits of each word
			Assert.Equal(new[] { 0xF00, 0x000, 0x123, 0x456, 0x789, 0xABC, 0xDEF, 0x012 }, Host.Row(page, 0));
			// running sums per column parity: 10 25 33 42 and 12 0 11 25
			Assert.Equal(new[] { 10, 12, 25, 0, 33, 11, 42, 25 }, Host.Row(page, 1));
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void UncompressedDataDecodesToTheValuesWritten(bool littleEndian)
		{
			byte[] pixels = littleEndian
				// 16-bit words in the file's order
				? new byte[] { 0x23, 0x01, 0x56, 0x04, 0x89, 0x07, 0xBC, 0x0A, 0xEF, 0x0D, 0x12, 0x00, 0x45, 0x03, 0xFF, 0x0F }
				// 12-bit samples packed two in three bytes, most significant first
				: new byte[] { 0x12, 0x34, 0x56, 0x78, 0x9A, 0xBC, 0xDE, 0xF0, 0x12, 0x34, 0x5F, 0xFF };

			ImGearRasterPage page = Load(P850Tree(LazyStringTable.GetString(1689761892), 4, 2, 1, -32733), pixels, littleEndian);

			Assert.Equal(new[] { 0x123, 0x456, 0x789, 0xABC }, Host.Row(page, 0));
			Assert.Equal(new[] { 0xDEF, 0x012, 0x345, 0xFFF }, Host.Row(page, 1));
		}

		[Fact]
		public void YCbCrDecodesToRgb()
		{
			// One run of 4 columns: 12 differences y00 y01 y10 y11 Cb Cr per 2x2 group,
			// 1000 100 900 50 40 80 | -50 150 50 10 -60 20; their lengths 10 7 10 6 6 7 6 8 6 4 6 5
			// as nibbles, then the codes, least significant first, in big-endian 16-bit words: one
			// word first (12 values, 12 % 8 == 4), then pairs of words.
			byte[] pixels =
			{
				0x7A, 0x6A, 0x76, 0x86, 0x46, 0x56,
				0x93, 0xE8, 0x97, 0x09, 0x68, 0x51, 0x29, 0x63, 0x40, 0xEB, 0x00, 0x01, 0x00, 0x00,
			};

			ImGearRasterPage page = Load(P850Tree(LazyStringTable.GetString(1689761892), 4, 2, 65000, 6), pixels);

			// Group 1: Cb 40, Cr 80, g = -((40 + 80 + 2) >> 2) = -30, b = 10, r = 50;
			// group 2: Cb -20, Cr 100, g = -20, b = -40, r = 80. Luma per row: 1000 1100 1050 1200
			// and 900 950 1000 1010; each pixel is Y + (r, g, b) through the identity curve.
			Assert.Equal(new[] { 4, 2, 3, 12 }, new[] { page.DIB.Width, page.DIB.Height, page.DIB.ChannelCount, page.DIB.ChannelDepths[0] });
			Assert.Equal(new[] { 1050, 970, 1010, 1150, 1070, 1110, 1130, 1030, 1010, 1280, 1180, 1160 }, Host.Row(page, 0));
			Assert.Equal(new[] { 950, 870, 910, 1000, 920, 960, 1080, 980, 960, 1090, 990, 970 }, Host.Row(page, 1));
		}

		[Fact]
		public void PreviewIsTheFirstPage()
		{
			TiffWriter.Ifd ifd0 = new TiffWriter.Ifd()
				.Add(256, (short)1).Add(257, (short)1).Add(258, new short[] { 8, 8, 8 }).Add(259, (short)1)
				.Add(262, (short)2).Add(273, new TiffWriter.Blob(new byte[] { 1, 2, 3 })).Add(277, (short)3).Add(279, 3);

			ImGearRasterPage page = Host.LoadPreview(new KodakDcsFormat(), new TiffWriter().Write(ifd0));

			Assert.Equal(1, page.DIB.Width);
			Assert.Equal(new[] { 1, 2, 3 }, Host.Row(page, 0));
		}

		[Fact]
		public void TreeWithoutKodakMakeIsNotDetected()
		{
			string make = LazyStringTable.GetString(1689761892);
			IGDetectData matching = P850Tree(make, 8, 2, 65000, -32733);
			IGDetectData other = P850Tree((char)(make[0] + 1) + make.Substring(1), 8, 2, 65000, -32733);
			using (ImageStream stream = ImageStream.FromBytes(new byte[16]))
			{
				Assert.True(new KodakDcsFormat().DetectFormat(stream, ref matching));
				Assert.False(new KodakDcsFormat().DetectFormat(stream, ref other));
			}
		}
	}
}
