using System;
using System.Reflection;
using App.Decoding;
using ImageGear.Core;
using ImageGear.Formats;
using StringTables;
using Xunit;

namespace CameraRaw.Tests
{
	public class SonyTests
	{
		/// <summary>
		/// FindCameraInfo tests the make with a culture-sensitive IndexOf, which passes over
		/// characters of no weight at the start of the prefix; the make leaves them out so that
		/// the prefix is found at 0.
		/// </summary>
		private static string MakeStartingWith(string prefix)
		{
			string make = prefix;
			while (make.IndexOf(prefix) != 0)
				make = make.Substring(1);
			return make;
		}

		private static IGDetectData A100Tree(string make, int pixelDataOffset)
		{
			return Host.Tree((271, make), (272, StringPoolOne.DecodeEntry(1689761823)), (273, pixelDataOffset), (50740, new byte[] { 0, 0, 0, 0 }));
		}

		/// <summary>
		/// Every model name in the camera table is an empty entry, so FindCameraInfo takes any
		/// tree for the table's first camera (A100) or for none. The other groups get the context
		/// that ReadPageInfo builds after FindCameraInfo: the table's camera, the tags, the table.
		/// </summary>
		private static SonyRawFormat.SonyRawPage PageInfo(SonyRawFormat filter, CfaCatalog.CameraModel model, IGDetectData tree, ImageStream stream)
		{
			CfaCatalog.CameraInfo[] table = (CfaCatalog.CameraInfo[])typeof(SonyRawFormat).GetMethod("CreateModelTable", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(filter, null);
			SonyRawFormat.SonyRawPage info = new SonyRawFormat.SonyRawPage();
			info.CameraProperty = new CfaCatalog.CameraPropertyFactory(table).FindByModelId(model);
			info.ReadCameraTags((ImGearMetadataTree)tree.Metadata.Child, stream);
			info.CopyFromCameraProperty();
			return info;
		}

		private static ImGearRasterPage Decode(SonyRawFormat filter, SonyRawFormat.SonyRawPage info, ImageStream stream)
		{
			ImGearRasterPage page = filter.CreateSensorPage(info);
			page.DIB.AllocateImage();
			filter.DecodePage(page, stream, info);
			return page;
		}

		/// <summary>Sets count bits of value at bit position bit, least significant first.</summary>
		private static void PutBits(byte[] data, int bit, int value, int count)
		{
			for (int i = 0; i < count; i++, bit++)
				data[bit >> 3] |= (byte)((value >> i & 1) << (bit & 7));
		}

		/// <summary>A 16-byte block: max, min, their positions, then 14 differences of 7 bits.</summary>
		private static void PutBlock(byte[] data, int offset, int max, int min, int imax, int imin, int firstDifference)
		{
			int bit = offset * 8;
			PutBits(data, bit, max, 11);
			PutBits(data, bit + 11, min, 11);
			PutBits(data, bit + 22, imax, 4);
			PutBits(data, bit + 26, imin, 4);
			for (int k = 0; k < 14; k++)
				PutBits(data, bit + 30 + 7 * k, firstDifference + k, 7);
		}

		[Fact]
		public void A550GroupRowOfCompressedBlocksDecodesToTheEncodedValues()
		{
			// 32 bytes for 32x1 samples: 8 bits a sample, so compressed blocks.
			byte[] file = new byte[32];
			PutBlock(file, 0, 200, 100, 0, 1, 10);
			PutBlock(file, 16, 300, 250, 15, 14, 30);

			IGDetectData tree = Host.Tree((271, ""), (272, ""));
			((ImGearMetadataTree)tree.Metadata.Child).Children.Add(Host.Child(330,
				(256, 32), (257, 1), (262, (short)-32733), (277, (short)1), (258, (short)12), (273, 0),
				(28688, new short[] { 16380, 16380, 16380, 16380 })));
			SonyRawFormat filter = new SonyRawFormat();
			ImGearRasterPage page;
			using (ImageStream stream = ImageStream.FromBytes(file))
			{
				SonyRawFormat.SonyRawPage info = PageInfo(filter, CfaCatalog.CameraModel.SONY_DSLR_A550, tree, stream);
				info.BitsPerSample = 8;
				page = Decode(filter, info, stream);
			}

			// Block 1 fills the even columns, block 2 the odd ones; min + difference, the
			// identity curve (points 16380 >> 2 = 4095) leaves them as they are.
			int[] expected = new int[32];
			for (int i = 0; i < 16; i++)
			{
				expected[2 * i] = i == 0 ? 200 : i == 1 ? 100 : 100 + 10 + (i - 2);
				expected[2 * i + 1] = i == 15 ? 300 : i == 14 ? 250 : 250 + 30 + i;
			}
			Assert.Equal(new[] { 32, 1, 12 }, new[] { page.DIB.Width, page.DIB.Height, page.DIB.ChannelDepths[0] });
			Assert.Equal(expected, Host.Row(page, 0));
		}

		[Fact]
		public void TreeWhoseMakeDoesNotMatchIsNotDetected()
		{
			string make = MakeStartingWith(StringPoolOne.DecodeEntry(1689761822));
			IGDetectData matching = A100Tree(make, 0);
			IGDetectData other = A100Tree("x" + make, 0);
			using (ImageStream stream = ImageStream.FromBytes(new byte[8]))
			{
				Assert.True(new SonyRawFormat().DetectFormat(stream, ref matching));
				Assert.False(new SonyRawFormat().DetectFormat(stream, ref other));
			}
		}

		/// <summary>Writes bits most significant first.</summary>
		private class BitWriter
		{
			public readonly byte[] Data;
			private long bit;

			public BitWriter(byte[] data, int offset)
			{
				Data = data;
				bit = offset * 8L;
			}

			public void Put(int value, int count)
			{
				for (int i = count - 1; i >= 0; i--, bit++)
					Data[bit >> 3] |= (byte)((value >> i & 1) << (int)(7 - (bit & 7)));
			}
		}

		[Fact]
		public void A100GroupImageDecodesToItsValuesWithWhiteBalanceFromPrivateData()
		{
			// The camera table sets the sensor: 3881 x 2608.
			const int width = 3881, height = 2608;
			byte[] file = new byte[32 + (width * height * 3 + 7) / 8 + 8];
			// Private data at 0: header, block length 20, then white-balance block (R, G, G, B).
			byte[] privateData = { 0, (byte)'M', (byte)'R', (byte)'M', 0, 0, 0, 20, 0, (byte)'W', (byte)'B', (byte)'G', 0, 0, 0, 12, 0, 0, 0, 0, 2, 88, 1, 0, 1, 0, 1, 144 };
			Array.Copy(privateData, file, privateData.Length);

			// Codes of the difference bit counts: 0 -> 011, 1 -> 11, 2 -> 10, 3 -> 010, 10 -> 000000001.
			// Decoding order: column 3880 rows 0, 2, ... 2606, 1, 3, ... 2607, then column 3879.
			BitWriter bits = new BitWriter(file, 32);
			bits.Put(1, 9); bits.Put(1000, 10);     // +1000 -> 1000 at (0, 3880)
			bits.Put(2, 3); bits.Put(2, 3);         // 2 - 7 = -5 -> 995 at (2, 3880)
			bits.Put(3, 2); bits.Put(1, 1);         // +1 -> 996 at (4, 3880)
			bits.Put(1, 9); bits.Put(123, 10);      // 123 - 1023 = -900 -> 96 at (6, 3880)
			for (int k = 4; k < width * height; k++)
			{
				if (k == height / 2)
				{
					bits.Put(2, 3); bits.Put(4, 3); // +4 -> 100 at (1, 3880)
				}
				else if (k == height)
				{
					bits.Put(2, 2); bits.Put(2, 2); // +2 -> 102 at (0, 3879)
				}
				else
				{
					bits.Put(3, 3);                 // 0
				}
			}

			IGDetectData tree = A100Tree(MakeStartingWith(StringPoolOne.DecodeEntry(1689761822)), 32);
			SonyRawFormat filter = new SonyRawFormat();
			using (ImageStream stream = ImageStream.FromBytes(file))
			{
				Assert.True(filter.DetectFormat(stream, ref tree));
				CfaCatalog.ProcessingOptions options = (CfaCatalog.ProcessingOptions)filter.CreateLoadOptions();
				options.ApplyLowLevelProcessing = false;
				SonyRawFormat.SonyRawPage info = (SonyRawFormat.SonyRawPage)filter.ReadPageInfo(stream, 0, false, options, tree, new ImGearLoadOptions());
				ImGearRasterPage page = Decode(filter, info, stream);

				Assert.Equal(new double[] { 600, 256, 400 }, info.WhiteBalance);
				Assert.Equal(new[] { width, height, 12 }, new[] { page.DIB.Width, page.DIB.Height, page.DIB.ChannelDepths[0] });
				int[] row0 = Host.Row(page, 0);
				Assert.Equal(new[] { 102, 102, 1000 }, new[] { row0[0], row0[3879], row0[3880] });
				Assert.Equal(new[] { 100, 995, 996, 96, 96, 100 },
					new[] { Host.Row(page, 1)[3880], Host.Row(page, 2)[3880], Host.Row(page, 4)[3880], Host.Row(page, 6)[3880], Host.Row(page, 2606)[3880], Host.Row(page, 2607)[3880] });
				Assert.Equal(new[] { 102, 102 }, new[] { Host.Row(page, 1)[3879], Host.Row(page, 2607)[0] });
			}
		}

		[Fact]
		public void SrfImageEncryptedWithTheSonyDecryptorDecodesToItsValues()
		{
			const int pixels = 201000;
			byte[] file = new byte[pixels + 16];
			// Byte 1 at 200896: the first key 4 * 1 - 1 bytes further, at 200900.
			file[200896] = 1;
			byte[] key = { 0x12, 0x34, 0x56, 0x78 };
			Array.Copy(key, 0, file, 200900, 4);

			// The block at 164600 holds the pixel key in bytes 25..22.
			byte[] block = new byte[40];
			block[25] = 0x0B; block[24] = 0xAD; block[23] = 0xCA; block[22] = 0xFE;
			new SonyRawFormat.SonyDecryptor(0x12345678).ApplyKeystream(ref block, 10, true);
			Array.Copy(block, 0, file, 164600, 40);

			// Two rows of four big-endian samples, one keystream over both rows.
			int[] values = { 1, 2, 3, 16383, 4096, 5000, 100, 8191 };
			byte[] data = new byte[16];
			for (int i = 0; i < values.Length; i++)
			{
				data[2 * i] = (byte)(values[i] >> 8);
				data[2 * i + 1] = (byte)values[i];
			}
			new SonyRawFormat.SonyDecryptor(0x0BADCAFE).ApplyKeystream(ref data, 4, true);
			Array.Copy(data, 0, file, pixels, 16);

			IGDetectData tree = Host.Tree((256, 4), (257, 2), (273, pixels));
			SonyRawFormat filter = new SonyRawFormat();
			ImGearRasterPage page;
			using (ImageStream stream = ImageStream.FromBytes(file))
				page = Decode(filter, PageInfo(filter, CfaCatalog.CameraModel.SONY_DSC_F828, tree, stream), stream);

			Assert.Equal(new[] { 4, 2, 14 }, new[] { page.DIB.Width, page.DIB.Height, page.DIB.ChannelDepths[0] });
			Assert.Equal(new[] { 1, 2, 3, 16383 }, Host.Row(page, 0));
			Assert.Equal(new[] { 4096, 5000, 100, 8191 }, Host.Row(page, 1));
		}
	}
}
