/*
 * Test helpers that build input in memory and drive a filter through the host's calls. Host
 * replays the load sequence: it runs detection only when no detection data is given, sets the
 * low-level flag on the two known option types, and rewinds the stream before detection and before
 * page info. It also offers a preview path, a row reader and builders for TIFF-shaped detection
 * trees. TiffWriter turns an Ifd into TIFF bytes: the header, then each directory with its
 * out-of-line values, then sub-directories appended at the end, then blobs last, with every offset
 * patched into a slot recorded earlier. The output and the pending blob slots live on the instance
 * and are kept between calls, so each instance writes one file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CameraRaw;
using ImageGear.Core;
using ImageGear.Formats;

namespace CameraRaw.Tests
{
	/// <summary>
	/// Runs the host's load sequence on bytes built in a test, as the host does for a file.
	/// </summary>
	internal static class Host
	{
		/// <summary>
		/// DetectFormat (when detectData is null), CreateLoadOptions, ReadPageInfo,
		/// CreateSensorPage, AllocateImage, DecodePage; low-level processing off unless asked.
		/// </summary>
		public static ImGearRasterPage Load(FileFilter filter, byte[] file, IGDetectData detectData = null, bool lowLevel = false, bool loadMetadata = false)
		{
			// The stream is disposed when Load returns or throws, so the filter must read
			// everything it needs from it within the call.
			using (ImageStream stream = ImageStream.FromBytes(file))
			{
				return Load(filter, stream, detectData, lowLevel, loadMetadata);
			}
		}

		/// <summary>
		/// Passing detectData skips DetectFormat, so a test can feed a hand-built tree such as one
		/// from Tree(). The stream is still rewound before ReadPageInfo.
		/// </summary>
		public static ImGearRasterPage Load(FileFilter filter, ImageStream stream, IGDetectData detectData = null, bool lowLevel = false, bool loadMetadata = false)
		{
			if (detectData == null)
			{
				detectData = new IGDetectData();
				// Detection must start at offset 0 whatever position the caller's stream is in.
				stream.Seek(0, StreamSeekOrigin.Begin);
				// A failed detection throws here, so a test expecting a page fails at detection
				// rather than deeper in decoding.
				if (!filter.DetectFormat(stream, ref detectData))
					throw new InvalidOperationException("not detected");
			}
			DecodeContext options = filter.CreateLoadOptions();
			// Both checks run. Only these two option types receive lowLevel; any other options
			// object is passed on unchanged.
			if (options is CfaCatalog.ProcessingOptions processing)
				processing.ApplyLowLevelProcessing = lowLevel;
			if (options is CameraRawFormat.RawLoadOptions raw)
				raw.ApplyLowLevelProcessing = lowLevel;
			// DetectFormat moves the position, so the stream is rewound before page info is read.
			stream.Seek(0, StreamSeekOrigin.Begin);
			// Page 0, with default host load options.
			FilterContext context = filter.ReadPageInfo(stream, 0, loadMetadata, options, detectData, new ImGearLoadOptions());
			ImGearRasterPage page = filter.CreateSensorPage(context);
			// The page is sized by CreateSensorPage and its raster is allocated before DecodePage
			// and ApplyCameraCorrection receive it.
			page.DIB.AllocateImage();
			filter.DecodePage(page, stream, context);
			filter.ApplyCameraCorrection(page, context);
			return page;
		}

		public static bool Detect(FileFilter filter, byte[] file)
		{
			IGDetectData detectData = new IGDetectData();
			// Returns only the detection result; nothing is loaded.
			using (ImageStream stream = ImageStream.FromBytes(file))
				return filter.DetectFormat(stream, ref detectData);
		}

		/// <summary>
		/// Preview: CreateTileReader, ReadThumbnail, AllocateImage, WritePage.
		/// </summary>
		public static ImGearRasterPage LoadPreview(FileFilter filter, byte[] file)
		{
			using (ImageStream stream = ImageStream.FromBytes(file))
			{
				// No detection runs on this path; the reader is created for page 0 from a stream
				// at position 0, with fresh load options.
				IFormatReader reader = filter.CreateTileReader(stream, 0, false, filter.CreateLoadOptions());
				ImGearRasterPage page = filter.ReadThumbnail(reader);
				page.DIB.AllocateImage();
				filter.WritePage(page, stream, reader);
				return page;
			}
		}

		/// <summary>
		/// The samples of row y as ints.
		/// </summary>
		public static int[] Row(ImGearRasterPage page, int y)
		{
			// A row's samples start at raster.Offset within Content and run for Width ×
			// ChannelCount values. For example, width 4 with 3 channels gives 12 ints.
			ImGearArrayRef raster = page.DIB.GetRaster(y);
			int[] result = new int[page.DIB.Width * page.DIB.ChannelCount];
			for (int i = 0; i < result.Length; i++)
				result[i] = Convert.ToInt32(raster.Content.GetValue(raster.Offset + i));
			return result;
		}

		/// <summary>
		/// A detection tree as the TIFF filter makes it (format 20, tag 20) with string leaves.
		/// </summary>
		public static IGDetectData Tree(params (int tag, object value)[] leaves)
		{
			IGDetectData data = new IGDetectData();
			data.Metadata = new ImGearMetadataHead(ImGearMetadataFormats.TaggedImageFileFormat);
			// The leaves sit directly under the head's Child, so a one-tag path from Child reaches
			// each of them.
			data.Metadata.Child = Child(20, leaves);
			return data;
		}

		/// <summary>
		/// A TIFF-shaped tree with the given tag holding one leaf per value.
		/// </summary>
		public static ImGearMetadataTree Child(int tag, params (int tag, object value)[] leaves)
		{
			ImGearMetadataTree tree = new ImGearMetadataTree(ImGearMetadataFormats.TaggedImageFileFormat, tag);
			// Leaves keep the given order. Each one is marked Ascii and valid whatever the runtime
			// type of its value, so an int value is still tagged Ascii.
			foreach ((int leafTag, object value) in leaves)
				tree.Children.Add(new ImGearMetadataLeaf(ImGearMetadataFormats.TaggedImageFileFormat, leafTag, value, ImGearNativeDataTypes.Ascii, true));
			return tree;
		}
	}

	/// <summary>
	/// Writes a small TIFF: IFD0 then its entries' data, sub-directories and blobs, in either byte
	/// order. Values: string (ASCII), short/short[] (SHORT), int/int[] (LONG), byte[] (BYTE),
	/// (int, int)[] (RATIONAL), Ifd or Ifd[] (LONG offsets of sub-directories), Blob or Blob[] of
	/// two or more (LONG offsets of raw bytes placed after the directories).
	/// </summary>
	internal class TiffWriter
	{
		public class Ifd
		{
			/// <summary>
			/// Sorting by tag writes directory entries in ascending tag order, as TIFF requires.
			/// Adding an existing tag replaces its value.
			/// </summary>
			public readonly SortedDictionary<int, object> Entries = new SortedDictionary<int, object>();

			public Ifd Add(int tag, object value)
			{
				Entries[tag] = value;
				return this;
			}
		}

		public class Blob
		{
			public byte[] Data;

			public Blob(byte[] data)
			{
				Data = data;
			}
		}

		/// <summary>
		/// The byte order for every number written, including the header mark, fixed at
		/// construction.
		/// </summary>
		private readonly bool little;
		private readonly MemoryStream output = new MemoryStream();
		/// <summary>
		/// Each item is a 4-byte slot and the blob whose offset goes there. Write fills these only
		/// after all directories, so blob data always follows every directory.
		/// </summary>
		private readonly List<(long at, Blob blob)> pendingBlobs = new List<(long, Blob)>();

		public TiffWriter(bool littleEndian = true)
		{
			little = littleEndian;
		}

		public byte[] Write(Ifd root)
		{
			// TIFF header: the byte-order mark "II" or "MM", the value 42, then 8 as the offset of
			// the first directory, since the header is 8 bytes long.
			output.Write(little ? new byte[] { 0x49, 0x49 } : new byte[] { 0x4D, 0x4D });
			Put16(42);
			Put32(8);
			WriteIfd(root);
			// Blobs are appended in the order they were queued, and each offset is patched into
			// its slot.
			foreach ((long at, Blob blob) in pendingBlobs)
			{
				long offset = output.Position;
				output.Write(blob.Data);
				Patch32(at, (int)offset);
			}
			return output.ToArray();
		}

		/// <summary>
		/// Must be called with output.Position at the directory's start. The layout is a 2-byte
		/// count, 12 bytes per entry and a 4-byte next offset, followed by out-of-line values from
		/// dataAt. For example, 3 entries at position 8 give dataAt = 8 + 2 + 36 + 4 = 50.
		/// </summary>
		private void WriteIfd(Ifd ifd)
		{
			long start = output.Position;
			long dataAt = start + 2 + ifd.Entries.Count * 12 + 4;
			// Extending the stream with zeros reserves the whole directory block, so appending at
			// output.Length for sub-directories never lands inside it.
			output.SetLength(Math.Max(output.Length, dataAt));
			output.Position = start;
			Put16((short)ifd.Entries.Count);
			// Sub-directories are written only after this directory and its values are complete,
			// so their offsets are patched in afterwards.
			List<(long at, Ifd[] subs)> pendingIfds = new List<(long, Ifd[])>();
			foreach (KeyValuePair<int, object> entry in ifd.Entries)
			{
				(int type, int count, byte[] bytes) = Encode(entry.Value);
				Put16((short)entry.Key);
				Put16((short)type);
				Put32(count);
				// Position of this entry's 4-byte value or offset field, used later as the patch
				// slot.
				long valueAt = output.Position;
				if (entry.Value is Ifd || entry.Value is Ifd[])
				{
					// A single Ifd is handled as an array of one.
					Ifd[] subs = entry.Value as Ifd[] ?? new[] { (Ifd)entry.Value };
					// Placeholder, replaced with the real offset once the sub-directory has been
					// written.
					Put32(0);
					pendingIfds.Add((valueAt, subs));
				}
				else if (entry.Value is Blob blob)
				{
					// Placeholder, replaced by Write when the blob is appended after all
					// directories.
					Put32(0);
					pendingBlobs.Add((valueAt, blob));
				}
				else if (bytes.Length <= 4)
				{
					// Values of up to 4 bytes are stored inline, left-justified and zero-padded.
					// For example, a little-endian short 5 becomes 05 00 00 00.
					byte[] padded = new byte[4];
					Array.Copy(bytes, padded, bytes.Length);
					output.Write(padded);
				}
				else
				{
					// Values longer than 4 bytes go to dataAt, and the entry then receives their
					// offset. A Blob[] reaches this branch only with two or more blobs, since one
					// blob takes just 4 bytes.
					long here = output.Position;
					output.Position = dataAt;
					if (entry.Value is Blob[] blobs)
					{
						// The offset array of a Blob[] starts at the current dataAt; slot i, at
						// dataAt + 4i, is queued for patching.
						for (int i = 0; i < blobs.Length; i++)
							pendingBlobs.Add((dataAt + 4 * i, blobs[i]));
					}
					output.Write(bytes);
					// Pads to an even offset so the next value starts on a word boundary, as TIFF
					// expects for value offsets.
					if ((output.Position & 1) != 0)
						output.WriteByte(0);
					dataAt = output.Position;
					output.Position = here;
					// Recovers the start of the value from the new dataAt. For example, a 7-byte
					// string written at 50 ends at 57 and is padded to 58; 58 − 7 − 1 gives 50.
					Put32((int)(dataAt - bytes.Length - ((bytes.Length & 1) != 0 ? 1 : 0)));
				}
			}
			// A next-directory offset of 0 ends the chain, so sub-directories are reachable only
			// through their entries.
			Put32(0);
			output.Position = dataAt;
			foreach ((long at, Ifd[] subs) in pendingIfds)
			{
				int[] offsets = new int[subs.Length];
				for (int i = 0; i < subs.Length; i++)
				{
					// Each sub-directory is appended after everything written so far. A nested
					// sub-directory's own children are written before the next sibling.
					output.Position = output.Length;
					offsets[i] = (int)output.Position;
					WriteIfd(subs[i]);
				}
				// One sub-directory puts its offset straight into the entry. Several are followed
				// by an appended offset array, and the entry points to that array: subs at 100 and
				// 140 with the array at 180 leave 180 in the entry.
				if (subs.Length == 1)
				{
					Patch32(at, offsets[0]);
				}
				else
				{
					output.Position = output.Length;
					long arrayAt = output.Position;
					foreach (int offset in offsets)
						Put32(offset);
					Patch32(at, (int)arrayAt);
				}
			}
			// Leaves the position at the end, so the caller continues appending there.
			output.Position = output.Length;
		}

		/// <summary>
		/// Returns the TIFF field type (1 BYTE, 2 ASCII, 3 SHORT, 4 LONG, 5 RATIONAL), the count
		/// and the value bytes. For Ifd and Blob values, zero bytes sized 4 × count make the inline
		/// or out-of-line choice follow the offsets' real size.
		/// </summary>
		private (int type, int count, byte[] bytes) Encode(object value)
		{
			switch (value)
			{
				case string text:
					// Each character keeps only its low byte. The trailing NUL is part of the
					// count, so "abc" has count 4 and fits inline.
					byte[] ascii = new byte[text.Length + 1];
					for (int i = 0; i < text.Length; i++)
						ascii[i] = (byte)text[i];
					return (2, ascii.Length, ascii);
				case short number:
					return (3, 1, Bytes16(number));
				case short[] numbers:
					List<byte> shorts = new List<byte>();
					foreach (short n in numbers)
						shorts.AddRange(Bytes16(n));
					return (3, numbers.Length, shorts.ToArray());
				case int number:
					return (4, 1, Bytes32(number));
				case int[] numbers:
					List<byte> ints = new List<byte>();
					foreach (int n in numbers)
						ints.AddRange(Bytes32(n));
					return (4, numbers.Length, ints.ToArray());
				case byte[] data:
					return (1, data.Length, data);
				// Each rational takes 8 bytes (numerator then denominator), so rationals always go
				// out of line.
				case (int, int)[] rationals:
					List<byte> parts = new List<byte>();
					foreach ((int n, int d) in rationals)
					{
						parts.AddRange(Bytes32(n));
						parts.AddRange(Bytes32(d));
					}
					return (5, rationals.Length, parts.ToArray());
				case Ifd:
					return (4, 1, new byte[4]);
				case Ifd[] subs:
					return (4, subs.Length, new byte[4 * subs.Length]);
				case Blob:
					return (4, 1, new byte[4]);
				case Blob[] blobs:
					return (4, blobs.Length, new byte[4 * blobs.Length]);
			}
			// Any other type, null included, is rejected here.
			throw new ArgumentException("unsupported TIFF value " + value);
		}

		private byte[] Bytes16(short value)
		{
			// Little-endian writes the low byte first, big-endian the high byte first.
			return little ? new[] { (byte)value, (byte)(value >> 8) } : new[] { (byte)(value >> 8), (byte)value };
		}

		private byte[] Bytes32(int value)
		{
			return little
				? new[] { (byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24) }
				: new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
		}

		private void Put16(short value)
		{
			output.Write(Bytes16(value));
		}

		private void Put32(int value)
		{
			output.Write(Bytes32(value));
		}

		/// <summary>
		/// Writes at the given position, then restores the current one, so offsets can be patched
		/// while writing continues elsewhere.
		/// </summary>
		private void Patch32(long at, int value)
		{
			long here = output.Position;
			output.Position = at;
			Put32(value);
			output.Position = here;
		}
	}
}
