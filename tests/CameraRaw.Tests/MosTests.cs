using App.Decoding;
using ImageGear.Core;
using ImageGear.Formats;
using Xunit;

namespace CameraRaw.Tests
{
	public class MosTests
	{
		/// <summary>
		/// Little-endian 16-bit samples of a width-wide sensor: rows first to first + count - 1,
		/// the sample at (row, column) being row * 1000 + column, starting at byte offset at.
		/// </summary>
		private static void PutRows(byte[] file, int at, int width, int first, int count)
		{
			for (int row = first; row < first + count; row++)
			{
				for (int column = 0; column < width; column++, at += 2)
				{
					int value = row * 1000 + column;
					file[at] = (byte)value;
					file[at + 1] = (byte)(value >> 8);
				}
			}
		}

		/// <summary>
		/// Leaf 5200 x 4 (width + height 5204: Cantare) with tiles of two rows, the second tile
		/// 8 bytes after the first; the white-balance levels give it its CFA, so the page is the
		/// whole sensor, mono 16-bit.
		/// </summary>
		[Fact]
		public void CantareSizedFileDecodesItsTiles()
		{
			int tile = 2 * 5200 * 2;
			byte[] file = new byte[16 + tile + 8 + tile];
			PutRows(file, 16, 5200, 0, 2);
			PutRows(file, 16 + tile + 8, 5200, 2, 2);
			IGDetectData tree = Host.Tree((256, 5200), (257, 4), (258, (short)16), (262, (short)1), (259, (short)1),
				(34303, new byte[] { 0 }), (34306, new short[] { 1024, 1024, 1024, 1024 }),
				(323, 2), (324, new[] { 16, 16 + tile + 8 }));

			ImGearRasterPage page = Host.Load(new MosFileFormat(), file, tree);

			Assert.Equal(5200, page.DIB.Width);
			Assert.Equal(4, page.DIB.Height);
			for (int row = 0; row < 4; row++)
			{
				int[] samples = Host.Row(page, row);
				Assert.Equal(new[] { row * 1000, row * 1000 + 1, row * 1000 + 5199 }, new[] { samples[0], samples[1], samples[5199] });
			}
		}

		/// <summary>
		/// Tag 34307, read where the decimal separator is a comma: after its first line, three rows
		/// of four numbers with a point, each row divided by its sum, the columns swapped in pairs
		/// and times 10000, fill the Catchlight colour matrix.
		/// </summary>
		[Fact]
		public void ColorMatrixTextIsReadWithAPointInAnyCulture()
		{
			string text = StringTables.LazyStringTableAlt.GetString(1689761888) + "\r0.5\t0.25\t0.125\t0.125\r1\t1\t1\t1\r2\t0\t2\t0\r";
			IGDetectData tree = Host.Tree((256, 5200), (257, 4), (258, (short)16), (262, (short)1), (259, (short)1),
				(34303, new byte[] { 0 }), (34307, text));
			MosFileFormat filter = new MosFileFormat();
			System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
			System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
			try
			{
				using (ImageStream stream = ImageStream.FromBytes(new byte[16]))
					filter.ReadPageInfo(stream, 0, false, filter.CreateLoadOptions(), tree, new ImGearLoadOptions());
			}
			finally
			{
				System.Globalization.CultureInfo.CurrentCulture = culture;
			}

			Assert.Equal(new short[] { 2500, 5000, 1250, 1250, 2500, 2500, 2500, 2500, 0, 5000, 0, 5000 },
				CameraRaw.CfaCatalog.CameraDataTable.GetColorMatrix(CameraRaw.CfaCatalog.CameraModel.LEAF_CATCHLIGHT).Value);
		}

		/// <summary>
		/// Leaf 2048 x 2048 with one sample (Catchlight): the whole sensor is read from the strip
		/// at offset 4 into its own positions; the image area starts at row 8, column 18.
		/// </summary>
		[Fact]
		public void CatchlightFileDecodesTheWholeSensor()
		{
			byte[] file = new byte[4 + 2048 * 2048 * 2];
			PutRows(file, 4, 2048, 0, 10);
			IGDetectData tree = Host.Tree((256, 2048), (257, 2048), (258, (short)16), (262, (short)1), (259, (short)1),
				(277, (short)1), (34303, new byte[] { 0 }), (273, 4));

			ImGearRasterPage page = Host.Load(new MosFileFormat(), file, tree);

			int[] row8 = Host.Row(page, 8);
			Assert.Equal(new[] { 8000, 8018, 8000 + 2047 }, new[] { row8[0], row8[18], row8[2047] });
			Assert.Equal(9001, Host.Row(page, 9)[1]);
			Assert.Equal(0, Host.Row(page, 10)[0]);
		}

		/// <summary>
		/// A Leaf TIFF (Cantare size, no make) is detected; the same file with a Make tag is not.
		/// </summary>
		[Fact]
		public void FileWithAMakeTagIsNotDetected()
		{
			TiffWriter.Ifd leaf = new TiffWriter.Ifd().Add(256, (short)5200).Add(257, (short)4).Add(258, (short)16)
				.Add(262, (short)1).Add(259, (short)1).Add(34303, new byte[] { 0 });

			Assert.True(Host.Detect(new MosFileFormat(), new TiffWriter().Write(leaf)));
			Assert.False(Host.Detect(new MosFileFormat(), new TiffWriter().Write(leaf.Add(271, "x"))));
		}
	}
}
