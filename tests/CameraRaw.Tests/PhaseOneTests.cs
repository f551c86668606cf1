using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using ImageGear.Core;
using ImageGear.Formats;
using Xunit;

namespace CameraRaw.Tests
{
	public class PhaseOneTests
	{
		/// <summary>
		/// A little-endian plain IIQ file of a 4x2 P 45+: "IIII", the signature word, the directory
		/// at 16 with entries {tag, 0, length, value}; a byte[] value is placed after the
		/// directory (the value is its offset), the model text last so that it runs to the end.
		/// </summary>
		private static byte[] Iiq(params (int tag, object value)[] entries)
		{
			List<(int tag, object value)> all = new List<(int, object)> { (264, 4), (265, 2), (268, 4), (269, 2) };
			all.AddRange(entries);
			all.Add((769, Encoding.ASCII.GetBytes("P 45+")));
			MemoryStream file = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(file);
			writer.Write(Encoding.ASCII.GetBytes("IIII"));
			writer.Write(0x52617700);
			writer.Write(16);
			writer.Write(0);
			writer.Write(all.Count);
			writer.Write(0);
			int data = 24 + all.Count * 16;
			foreach ((int tag, object value) in all)
			{
				byte[] blob = value as byte[];
				writer.Write(tag);
				writer.Write(0);
				writer.Write(blob == null ? 0 : blob.Length);
				writer.Write(blob == null ? (int)value : data);
				if (blob != null)
					data += blob.Length;
			}
			foreach ((int tag, object value) in all)
				if (value is byte[] blob)
					writer.Write(blob);
			return file.ToArray();
		}

		private static byte[] Bytes(params int[] words)
		{
			MemoryStream data = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(data);
			foreach (int word in words)
				writer.Write(word);
			return data.ToArray();
		}

		private static byte[] Shorts(params short[] values)
		{
			MemoryStream data = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(data);
			foreach (short value in values)
				writer.Write(value);
			return data.ToArray();
		}

		/// <summary>
		/// The host sequence (ReadPageInfo, CreateSensorPage, AllocateImage, DecodePage,
		/// ApplyCameraCorrection) with the camera named by hand: ParseModelName cuts the model text
		/// at StringPoolOne.DecodeEntry(1689761827), an empty entry in this build, so every model
		/// reads as "" and no file is identified. The P 45+ entry of the filter's own table is set
		/// where the header would have named it, and copied as ReadPageInfo copies it.
		/// </summary>
		private static ImGearRasterPage Load(byte[] file)
		{
			PhaseOneFormat filter = new PhaseOneFormat();
			using (ImageStream stream = ImageStream.FromBytes(file))
			{
				CfaCatalog.ProcessingOptions options = (CfaCatalog.ProcessingOptions)filter.CreateLoadOptions();
				options.ApplyLowLevelProcessing = false;
				PhaseOneFormat.PhaseOneMetadata context = (PhaseOneFormat.PhaseOneMetadata)filter.ReadPageInfo(stream, 0, false, options, new IGDetectData(), new ImGearLoadOptions());
				CfaCatalog.CameraInfo[] cameras = (CfaCatalog.CameraInfo[])typeof(PhaseOneFormat).GetField("m_Cameras", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(filter);
				context.CameraProperty = new CfaCatalog.CameraPropertyFactory(cameras).FindByModel("P 45+");
				context.CopyFromCameraProperty();
				ImGearRasterPage page = filter.CreateSensorPage(context);
				page.DIB.AllocateImage();
				filter.DecodePage(page, stream, context);
				filter.ApplyCameraCorrection(page, context);
				return page;
			}
		}

		[Fact]
		public void Format3DecodesToTheEncodedValuesWithPerRowBlackLevels()
		{
			// 4 columns (fewer than 8): every sample is a plain 16-bit field, most significant bit
			// first in the 32-bit words of each strip.
			byte[] file = Iiq(
				(270, 3),
				(271, Bytes(100 << 16 | 200, 300 << 16 | 400, 500 << 16 | 600, 700 << 16 | 800)),
				(540, Bytes(0, 8)),
				(541, 40),
				(546, 2),
				(547, Shorts(1, 2, 3, 4)));

			ImGearRasterPage page = Load(file);

			// (p << 2) - 40 + the row's black level: columns 0-1 the first, 2-3 the second.
			Assert.Equal(new[] { 4, 2, 12 }, new[] { page.DIB.Width, page.DIB.Height, page.DIB.ChannelDepths[0] });
			Assert.Equal(new[] { 361, 761, 1162, 1562 }, Host.Row(page, 0));
			Assert.Equal(new[] { 1963, 2363, 2764, 3164 }, Host.Row(page, 1));
		}

		[Fact]
		public void Format1ScrambledWithTwoKeysDecodesToTheValuesBeforeScrambling()
		{
			// Keys 0x1234 and 0x5678 (tag 274's value field), mask 0x5555: the pairs
			// 100 200, 300 400, 500 600, 700 800 mixed and scrambled by hand.
			byte[] file = Iiq(
				(270, 1),
				(271, Shorts(0x12F8, 0x5618, 0x13B0, 0x5740, 0x1168, 0x5688, 0x1000, 0x55D0)),
				(274, 0x5678 << 16 | 0x1234));

			ImGearRasterPage page = Load(file);

			Assert.Equal(new[] { 100, 200, 300, 400 }, Host.Row(page, 0));
			Assert.Equal(new[] { 500, 600, 700, 800 }, Host.Row(page, 1));
		}

		[Fact]
		public void FileThatIsNeitherPlainIiqNorTiffIsNotDetected()
		{
			// Neither "IIII" nor "MMMM" sends it to the TIFF filter, which finds no TIFF header.
			byte[] file = Iiq((270, 3));
			file[0] = (byte)'X';
			Assert.False(Host.Detect(new PhaseOneFormat(), file));
		}
	}
}
