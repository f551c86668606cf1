/*
 * Recognizes and loads Sony camera raw files laid out as TIFF. The camera model is chosen by
 * matching IFD tags against a fixed model table. DetectFormat and ReadPageInfo both go through
 * FindCameraInfo, so a file is accepted only if it yields a known model. ReadPageInfo then builds
 * a SonyRawPage whose ReadCameraTags pulls sensor geometry, a tone curve and white balance from
 * the sub IFD and the private block; some of that data is decrypted with SonyDecryptor. Sensor
 * decoding reuses the base CFA pipeline, while thumbnails go through a TIFF-backed reader.
 */
using System;
using ImageGear.Core;
using ImageGear.Formats;
using CameraRaw;
using StringTables;

namespace App.Decoding
{
	internal sealed class SonyRawFormat : CfaCatalog
	{
		public SonyRawFormat()
		{
			Initialize();
		}

		// Some initialization
		private void Initialize()
		{
			// Names come from the string tables at run time, so they are not readable in this
			// source.
			m_ID = ImGearFormats.ARW;
			m_Name = StringPoolOne.DecodeEntry(1689761820);
			m_FullName = LazyStringTable.GetString(1689761812);
			m_DefaultExtension = LazyStringTableAlt.GetString(1689761815);
		}

		// Camera models - with RAW image dimensions and other parameters
		private CameraInfo[] CreateModelTable()
		{
			// A new array is built on every call, and FindCameraInfo calls this for every
			// detection. A model added here must also be added to the model lists in
			// FindCameraInfo, ReadPageInfo and CreateSensorPage, which repeat the same groups.
			return new CameraInfo[]
			{
				new CameraInfo(StringPoolOne.DecodeEntry(1689761823), StringTables.StringPoolOne.DecodeEntry(1689761828), CameraModel.SONY_DSLR_A100, 12, CfaLayout.GRBG_2x2, 0, 0, 2608, 3881, 0, 0, 0, 0, 0, -0.5),
				new CameraInfo(StringTables.StringPoolOne.DecodeEntry(1689761808), StringTables.LazyStringTable.GetString(1689761831), CameraModel.SONY_DSLR_A200, 12, CfaLayout.GRBG_2x2, 0, 0, 2608, 3881, 0, 0, 0, 0, 0, 0),
				new CameraInfo(StringTables.LazyStringTable.GetString(1689761800), LazyStringTableAlt.GetString(1689761828), CameraModel.SONY_DSLR_A230, 12, CfaLayout.GRBG_2x2, 0, 0, 2608, 3881, 0, 0, 0, 0, 0, 0),
				new CameraInfo(LazyStringTableAlt.GetString(1689761814), StringTables.LazyStringTableAlt.GetString(1689761825), CameraModel.SONY_DSLR_A300, 12, CfaLayout.GRBG_2x2, 0, 0, 2608, 3881, 0, 0, 0, 0, 0, 0.5),
				new CameraInfo(StringTables.LazyStringTableAlt.GetString(1689761804), LazyStringTable.GetString(1689761831), CameraModel.SONY_DSLR_A330, 12, CfaLayout.GRBG_2x2, 0, 0, 2608, 3881, 0, 0, 0, 0, 0, 0),
				new CameraInfo(LazyStringTable.GetString(1689761815), StringPoolTwo.DecodeEntryAlt(1689761831), CameraModel.SONY_DSLR_A350, 12, CfaLayout.RGGB_2x2, 0, 0, 3072, 4600, 0, 0, 0, 0, 0, 0),
				new CameraInfo(StringPoolTwo.DecodeEntryAlt(1689761802), StringPoolOne.DecodeEntry(1689761827), CameraModel.SONY_DSLR_A550, 0, CfaLayout.RGGB_2x2, 0, 0, 0, 0, 0, 0, 256, 0, 16300, 0.35),
				new CameraInfo(StringTables.LazyStringTableAlt.GetString(1689761807), LazyStringTable.GetString(1689761831), CameraModel.SONY_DSLR_A700, 0, CfaLayout.RGGB_2x2, 0, 0, 0, 0, 0, 0, 256, 0, 8192, 0.75),
				new CameraInfo(StringTables.LazyStringTable.GetString(1689761802), LazyStringTableAlt.GetString(1689761828), CameraModel.SONY_DSLR_A900, 0, CfaLayout.RGGB_2x2, 0, 0, 0, 0, 0, 0, 256, 0, 8192, -0.35),
				new CameraInfo(LazyStringTableAlt.GetString(1689761809), StringTables.LazyStringTableAlt.GetString(1689761825), CameraModel.SONY_NEX_3, 0, CfaLayout.RGGB_2x2, 0, 0, 0, 0, 0, 0, 256, 0, 8150, 0.35),
				new CameraInfo(StringTables.LazyStringTableAlt.GetString(1689761806), LazyStringTable.GetString(1689761831), CameraModel.SONY_NEX_5, 0, CfaLayout.RGGB_2x2, 0, 0, 0, 0, 0, 0, 256, 0, 8150, 0.35),
				// Non DSLR models
				new CameraInfo(LazyStringTable.GetString(1689761814), StringPoolTwo.DecodeEntryAlt(1689761831), CameraModel.SONY_DSC_R1, 16, CfaLayout.GRBG_2x2, 0, 3925, 2608, 3984, 0, 0, 512, 0, 16383, 0),
				new CameraInfo(LazyStringTableAlt.GetString(1689761808), StringTables.LazyStringTableAlt.GetString(1689761825), CameraModel.SONY_DSC_F828, 14, CfaLayout.RCGB_2x2, 2460, 3288, 2460, 3360, 0, 5, 0, 862144, 0, -0.25),
				new CameraInfo(StringTables.StringPoolOne.DecodeEntry(1689761811), StringTables.LazyStringTable.GetString(1689761831), CameraModel.SONY_DSC_V3, 14, CfaLayout.RGGB_2x2, 0, 3109, 0, 0, 0, 59, 0, 787392, 0, -0.5)
			};
		}

		// Find appropriate camera info object, using the TIFF header tags
		private CameraInfo FindCameraInfo(ImGearMetadataTree metadata)
		{
			// The defaults below stay in place when a tag is absent. An empty bitsPerSample then
			// fails the three-sample check, and zero dimensions fail the newer-model check.
			CameraInfo unknown = CameraPropertyFactory.CreateUnknown();
			string make = StringTables.LazyStringTableAlt.GetString(1689761825);
			string model = StringTables.StringPoolOne.DecodeEntry(1689761828);
			int height = 0;
			int width = 0;
			int byteCount = 0;
			int photometric = 0;
			int[] bitsPerSample = new int[0];
			int samplesPerPixel = 0;
			CameraPropertyFactory factory = new CameraPropertyFactory(CreateModelTable());
			ImGearMetadataLeaf leaf;

			// These numbers are the standard TIFF tags for image length, width, strip byte count,
			// make, model, photometric interpretation, bits per sample and samples per pixel. Make
			// and model are taken only when they hold strings, and bits per sample only when it
			// holds an array.
			if ((leaf = FindLeaf(metadata, 257)) != null)
				height = MetadataValueReader.ToInt32(leaf.Data);
			if ((leaf = FindLeaf(metadata, 256)) != null)
				width = MetadataValueReader.ToInt32(leaf.Data);
			if ((leaf = FindLeaf(metadata, 279)) != null)
				byteCount = MetadataValueReader.ToInt32(leaf.Data);
			if ((leaf = FindLeaf(metadata, 271)) != null && leaf.Data is String)
				make = (String)leaf.Data;
			if ((leaf = FindLeaf(metadata, 272)) != null && leaf.Data is String)
				model = (String)leaf.Data;
			if ((leaf = FindLeaf(metadata, 262)) != null)
				photometric = MetadataValueReader.ToInt32(leaf.Data);
			if ((leaf = FindLeaf(metadata, 258)) != null && leaf.Data is Array)
				bitsPerSample = MetadataValueReader.ToInt32Array(leaf.Data);
			if ((leaf = FindLeaf(metadata, 277)) != null)
				samplesPerPixel = MetadataValueReader.ToInt32(leaf.Data);

			// The lookup is by model string alone; the gates below then confirm that the other
			// tags fit that model.
			CameraInfo camera = factory.FindByModel(model);
			ImGearMetadataTree imageTree = FindImageTree(metadata);

			// Newer models keep the raw image parameters in the sub IFD
			if (camera.ModelID == CameraModel.SONY_DSLR_A700 ||
				camera.ModelID == CameraModel.SONY_DSLR_A550 ||
				camera.ModelID == CameraModel.SONY_DSLR_A900 ||
				camera.ModelID == CameraModel.SONY_NEX_3 ||
				camera.ModelID == CameraModel.SONY_NEX_5)
			{
				// For these models, values found in the sub IFD overwrite the IFD0 values before
				// the gates test them. Byte count and bits per sample are not overwritten.
				ImGearMetadataTree subIfd = metadata.Children.LookUp(ImGearTIFTagIDs.SubIFDs) as ImGearMetadataTree;
				if (subIfd != null)
				{
					if ((leaf = FindLeaf(subIfd, 257)) != null)
						height = MetadataValueReader.ToInt32(leaf.Data);
					if ((leaf = FindLeaf(subIfd, 256)) != null)
						width = MetadataValueReader.ToInt32(leaf.Data);
					if ((leaf = FindLeaf(subIfd, 262)) != null)
						photometric = MetadataValueReader.ToInt32(leaf.Data);
					if ((leaf = FindLeaf(subIfd, 277)) != null)
						samplesPerPixel = MetadataValueReader.ToInt32(leaf.Data);
				}
			}

			// A model missing from the table is rejected at once, before any make check.
			if (camera.ModelID == CameraModel.UNKNOWN)
				return unknown;

			// For DSC-F828 and DSC-V3 the data size must fit 16-bit RGB samples
			if ((camera.ModelID == CameraModel.SONY_DSC_F828 || camera.ModelID == CameraModel.SONY_DSC_V3) &&
				make.IndexOf(StringPoolOne.DecodeEntry(1689761822)) == 0 &&
				photometric == 2 &&
				bitsPerSample.Length == 3 &&
				bitsPerSample[0] == 14 &&
				samplesPerPixel == 3 &&
				imageTree != null &&
				byteCount == height * width * 2)
			{
				// Reached only with three 14-bit samples, RGB photometric 2 and a byte count of
				// two bytes per pixel. For example, height 100 and width 200 need a byteCount of
				// exactly 40000.
				return camera;
			}

			// Unlike the two models above, this gate checks neither bit depth nor byte count, only
			// that photometric and samples per pixel were absent or zero.
			if (camera.ModelID == CameraModel.SONY_DSC_R1 &&
				make.IndexOf(StringPoolOne.DecodeEntry(1689761822)) == 0 &&
				photometric == 0 &&
				samplesPerPixel == 0 &&
				imageTree != null)
			{
				return camera;
			}

			// These older models need no image tree and no size check, only the make prefix and
			// zero photometric and samples values.
			if ((camera.ModelID == CameraModel.SONY_DSLR_A100 ||
				camera.ModelID == CameraModel.SONY_DSLR_A200 ||
				camera.ModelID == CameraModel.SONY_DSLR_A230 ||
				camera.ModelID == CameraModel.SONY_DSLR_A300 ||
				camera.ModelID == CameraModel.SONY_DSLR_A330 ||
				camera.ModelID == CameraModel.SONY_DSLR_A350) &&
				make.IndexOf(StringPoolOne.DecodeEntry(1689761822)) == 0 &&
				photometric == 0 &&
				samplesPerPixel == 0)
			{
				return camera;
			}

			// IndexOf(...) == 0 means the make starts with the given string. Nonzero dimensions
			// prove that the sub IFD, or IFD0, supplied them.
			if ((camera.ModelID == CameraModel.SONY_DSLR_A700 ||
				camera.ModelID == CameraModel.SONY_DSLR_A550 ||
				camera.ModelID == CameraModel.SONY_DSLR_A900 ||
				camera.ModelID == CameraModel.SONY_NEX_3 ||
				camera.ModelID == CameraModel.SONY_NEX_5) &&
				make.IndexOf(StringTables.LazyStringTable.GetString(1689761803)) == 0 &&
				photometric == -32733 &&
				samplesPerPixel == 1 &&
				height != 0 &&
				width != 0)
			{
				return camera;
			}

			// A table match that passes no gate is still reported as unknown, so detection turns
			// it down.
			return CameraPropertyFactory.CreateUnknown();
		}

		// Load camera info based on TIFF header and load options
		public override FilterContext ReadPageInfo(ImageStream stream, int pageIndex, bool withMetadata, DecodeContext options, IGDetectData detectData, ImGearLoadOptions loadOptions)
		{
			// An IFD already parsed during detection is reused, which avoids a second header read.
			ImGearMetadataTree ifd = null;

			if (detectData != null && detectData.Metadata != null)
				ifd = (ImGearMetadataTree)detectData.Metadata.Child;

			if (ifd == null)
			{
				// File is still unresolved, open TIFF format and load header
				MetadataValueReader tifformat = (MetadataValueReader)ImGearFileFormats.Filters.Get(ImGearFormats.TaggedImageFileFormat);
				// The TIFF filter parses the header from stream offset 0.
				ifd = tifformat.ReadMetadataTree(stream, 0L);
			}

			// Both sources failed, so loading stops with an invalid-format error.
			if (ifd == null)
				ImGearException.ThrowError(ImGearErrorCodes.InvalidFormat, StringPoolOne.DecodeEntry(1689761835));

			SonyRawPage info = new SonyRawPage();
			// The camera must be chosen before ReadCameraTags, because that method branches on
			// CameraProperty.ModelID.
			info.CameraProperty = FindCameraInfo(ifd);
			info.ReadCameraTags(ifd, stream);

			CameraModel model = info.CameraProperty.ModelID;

			// Sensor dimensions of these models are taken from the camera table
			if (model == CameraModel.SONY_DSLR_A100 ||
				model == CameraModel.SONY_DSLR_A200 ||
				model == CameraModel.SONY_DSLR_A230 ||
				model == CameraModel.SONY_DSLR_A300 ||
				model == CameraModel.SONY_DSLR_A330 ||
				model == CameraModel.SONY_DSLR_A350)
			{
				// The IFD values set by ReadCameraTags are cleared before CopyFromCameraProperty
				// runs.
				info.SensorWidth = 0;
				info.SensorHeight = 0;
			}

			info.CopyFromCameraProperty();

			// Bits per sample follow from the size of the pixel data
			if (model == CameraModel.SONY_DSLR_A700 ||
				model == CameraModel.SONY_DSLR_A550 ||
				model == CameraModel.SONY_DSLR_A900 ||
				model == CameraModel.SONY_NEX_3 ||
				model == CameraModel.SONY_NEX_5)
			{
				// Depth is derived as the bits left after the pixel offset per sensor pixel. For
				// example, 24,000,000 remaining bytes on a 4000 by 3000 sensor give 192,000,000 /
				// 4000 / 3000 = 16.
				info.BitsPerSample = (int)(stream.GetLength() - info.PixelDataOffset) * 8 / info.SensorWidth / info.SensorHeight;
				if (info.BitsPerSample != 8)
				{
					// At any depth other than 8, the white level and the first black level are
					// halved.
					info.WhiteLevel >>= 1;
					info.BlackLevel[0] >>= 1;
				}
			}

			// Image size falls back to sensor size, and this has to run before SetBlackLevelRect,
			// which reads ImageHeight.
			if (info.ImageHeight == 0)
				info.ImageHeight = info.SensorHeight;
			if (info.ImageWidth == 0)
				info.ImageWidth = info.SensorWidth;

			info.SetBlackLevelRect();

			// The IFD is cloned so that the metadata tree does not share nodes with the detection
			// data.
			if (withMetadata)
				info.BuildMetadata((ImGearMetadataTree)ifd.Clone());

			// The options are cast without a check, so they must come from this filter's own
			// CreateLoadOptions.
			ProcessingOptions settings = (ProcessingOptions)options;
			info.ApplyLowLevelProcessing = settings.ApplyLowLevelProcessing;
			info.ApplyColorSpaceConversion = settings.ApplyColorSpaceConversion;
			info.ApplyToneCorrection = settings.ApplyToneCorrection;

			return info;
		}

		// Different from standard decoding
		public override ImGearRasterPage CreateSensorPage(FilterContext context)
		{
			SonyRawPage info = (SonyRawPage)context;

			// Decode raw only with 12 bits
			int depth = info.BitsPerSample;
			// For the newer models, the depth is forced to 12 only for the base decode and
			// restored right after. The derived value stays on the page info for later steps.
			if (info.CameraProperty.ModelID == CameraModel.SONY_DSLR_A700 ||
				info.CameraProperty.ModelID == CameraModel.SONY_DSLR_A550 ||
				info.CameraProperty.ModelID == CameraModel.SONY_DSLR_A900 ||
				info.CameraProperty.ModelID == CameraModel.SONY_NEX_3 ||
				info.CameraProperty.ModelID == CameraModel.SONY_NEX_5)
				info.BitsPerSample = 12;
			ImGearRasterPage page = base.CreateSensorPage(info);
			info.BitsPerSample = depth;

			// Copy orientation value
			page.Orientation = new ImGearOrientation(info.Orientation);

			return page;
		}

		private bool IsSonyRaw(ImGearMetadataTree header)
		{
			// Detection and loading share the same model gates, so a file that is detected also
			// gets a known model when it is loaded.
			return FindCameraInfo(header).ModelID != CameraModel.UNKNOWN;
		}

		// Detect function should be capable of recognizing the file, that is going to be loaded
		public override bool DetectFormat(ImageStream file, ref IGDetectData detectData)
		{
			// Metadata that was already parsed as TIFF is reused; otherwise ReadMetadata reads the
			// header and also fills detectData.
			if (detectData.Metadata != null && detectData.Metadata.Format == ImGearMetadataFormats.TaggedImageFileFormat)
				return IsSonyRaw((ImGearMetadataTree)detectData.Metadata.Child);

			ImGearMetadataTree metadata = ReadMetadata(file, ref detectData);

			if (metadata == null)
				return false;

			return IsSonyRaw(metadata);
		}

		public override IFormatReader CreateTileReader(ImageStream file, int pageIndex, bool headerOnly, DecodeContext options)
		{
			// The reader parses the file as a plain TIFF so that the TIFF filter can serve
			// thumbnails and page decoding.
			return new TiffBackedReader(file);
		}

		public override ImGearRasterPage ReadThumbnail(IFormatReader reader)
		{
			TiffBackedReader tiffReader = (TiffBackedReader)reader;
			// The thumbnail is the TIFF filter's own first page, not the raw sensor data.
			return tiffReader.m_TIFFormat.CreateSensorPage(tiffReader.m_TIFHeader);
		}

		public override void WritePage(ImGearRasterPage page, ImageStream file, IFormatReader reader)
		{
			TiffBackedReader tiffReader = (TiffBackedReader)reader;
			// Despite its name, this overload fills the page by calling the TIFF filter's
			// DecodePage.
			tiffReader.m_TIFFormat.DecodePage(page, file, tiffReader.m_TIFHeader);
		}

		// Proxy methods
		public override DecodeContext CreateLoadOptions()
		{
			return base.CreateLoadOptions();
		}

		public override int GetPageCount(ImageStream file, DecodeContext options)
		{
			// Every file is treated as a single page.
			return 1;
		}

		public override void DecodePage(ImGearRasterPage page, ImageStream file, FilterContext context)
		{
			base.DecodePage(page, file, context);
		}

		public override PageWriter CreateWriter(ImGearRasterPage page, DecodeContext options, ImGearCompressions compression, ImGearSaveOptions saveOptions, bool append)
		{
			// No writer is produced, so this filter only loads files.
			return null;
		}

		public override void WritePage(ImGearRasterPage page, ImageStream file, int mode, ImGearCompressions compression, ImGearSavingModes savingMode, ImGearSaveOptions options, DecodeContext context)
		{
		}

		/// <summary>
		/// Produces a keystream from a 32-bit seed and XORs it into data in 4-byte groups. The
		/// position and buffer persist between calls, so a call with start false continues the same
		/// stream.
		/// </summary>
		internal class SonyDecryptor
		{
			// Values of the GF(2) linear recurrence
			private uint[] _buffer;
			/// <summary>
			/// Counts generated words. Indexing masks it with 0x7F, so the buffer is used as a ring
			/// of 128 words.
			/// </summary>
			private int _position;
			/// <summary>
			/// The seed is advanced during a start call, so GetSeed afterwards returns the advanced
			/// value rather than the one passed in.
			/// </summary>
			private int _seed;

			public SonyDecryptor(int seed)
			{
				_buffer = new uint[128];
				_seed = seed;
			}

			public int GetSeed()
			{
				return _seed;
			}

			public void SetSeed(int seed)
			{
				_seed = seed;
			}

			private static uint ReverseByteOrder(uint val)
			{
				// Swaps the four bytes; for example, 0x11223344 becomes 0x44332211.
				return val << 24 | (0xff00 & val) << 8 | (0xff0000 & val) >> 8 | val >> 24;
			}

			public void ApplyKeystream(ref byte[] data, int size, bool start)
			{
				int index = 0;
				if (start)
				{
					// The first four words come from repeated multiply-add steps on the seed. The
					// unchecked context lets the product wrap instead of throwing.
					for (_position = 0; _position < 4; _position++)
					{
						_seed = unchecked(_seed * 48828125 + 1);
						_buffer[_position] = (uint)_seed;
					}
					// Word 3 is shifted left one bit, and its low bit becomes the top bit of word
					// 0 XOR word 2.
					_buffer[3] = (_buffer[3] << 1) | ((_buffer[0] ^ _buffer[2]) >> 31);
					// Each of words 4 to 126 combines the XOR of the words four and two back,
					// shifted left one, with the top bit of the XOR of the words three and one
					// back. Word 127 is not filled here.
					for (_position = 4; _position < 127; _position++)
					{
						_buffer[_position] = (_buffer[_position - 4] ^ _buffer[_position - 2]) << 1 | (_buffer[_position - 3] ^ _buffer[_position - 1]) >> 31;
					}
					// The setup loops leave _position at 127, so the first generated word is
					// written into slot 127 before that slot is ever read.
					for (_position = 0; _position < 127; _position++)
					{
						_buffer[_position] = ReverseByteOrder(_buffer[_position]);
					}
				}

				// Here size counts 4-byte words, not bytes, and the loop also stops when fewer
				// than four bytes remain, so a trailing partial group is never touched.
				while (size-- > 0 && index + 4 <= data.Length)
				{
					// Each new word is the XOR of the words 1 and 65 positions ahead in the ring.
					// At position 127 these are slots 0 and 64.
					_buffer[_position & 0x7F] = _buffer[(_position + 1) & 0x7F] ^ _buffer[(_position + 65) & 0x7F];
					// The word is applied low byte first, which gives a little-endian layout
					// within each 4-byte group.
					data[index++] ^= (byte)(_buffer[_position & 0x7F] & 0xFF);
					data[index++] ^= (byte)(_buffer[_position & 0x7F] >> 8);
					data[index++] ^= (byte)(_buffer[_position & 0x7F] >> 16);
					data[index++] ^= (byte)(_buffer[_position & 0x7F] >> 24);
					_position++;
				}
			}
		}

		// Special descendant of camera metadata - containing only
		// parameters different from standard camera raw.
		internal class SonyRawPage : CameraMetadata
		{
			/// <summary>
			/// Set only when the private block carries the seed tag. Without it, the encrypted
			/// segment is skipped.
			/// </summary>
			public SonyDecryptor Decryptor;
			// Curve Point definitions + 1
			public short[] CurveDefTable;
			// Camera orientation, read from the TIFF tag
			public ImGearOrientationModes Orientation = ImGearOrientationModes.TOP_LEFT;

			// Read the encrypted private metadata from the load file
			private ImGearMetadataTree MakeMetadata(ImageStream file)
			{
				// Parses a TIFF entry table at the current stream position, so the caller must
				// have seeked there first.
				int position = (int)file.GetPosition();
				MetadataValueReader.TiffEntryTable table = new MetadataValueReader.TiffEntryTable(position, ImGearMetadataFormats.TaggedImageFileFormat);
				table.ReadEntries(file);
				ImGearMetadataTree metadatatree = table.BuildTree(file);
				ImGearMetadataLeaf value;

				if ((value = CfaCatalog.FindLeaf(metadatatree, 29217)) != null)
				{
					// The seed is the first four bytes of the tag data, read little-endian
					// regardless of the file's byte order.
					Decryptor = new SonyDecryptor(ByteConverter.ToInt32((byte[])value.Data, 0, ByteOrder.LittleEndian));
				}

				int seekpos = 0;
				int length = 0;
				if ((value = CfaCatalog.FindLeaf(metadatatree, 29184)) != null)
					seekpos = MetadataValueReader.ToInt32(value.Data);
				if ((value = CfaCatalog.FindLeaf(metadatatree, 29185)) != null)
					length = MetadataValueReader.ToInt32(value.Data);

				// The segment is read only when its offset and length both lie inside the file.
				// For example, with a file length of 1000 and a seekpos of 900, the length may be
				// at most 100.
				if (seekpos > 0 && length > 0 && Decryptor != null && seekpos < file.GetLength() && length <= file.GetLength() - seekpos)
				{
					// Load the encrypted segment, read and decrypt
					file.Seek(seekpos, StreamSeekOrigin.Begin);
					byte[] segmentdata = file.ReadBytes(length);
					// If the bytes cannot be read, the unencrypted entries alone are returned, or
					// null if there are none.
					if (segmentdata == null)
						return metadatatree.Children.Count <= 0 ? null : metadatatree;
					length = Math.Min(length, segmentdata.Length);
					// Decryption covers length / 4 words, so with length 10 only the first 8 bytes
					// are decrypted.
					Decryptor.ApplyKeystream(ref segmentdata, length / 4, true);

					// The decrypted bytes are parsed as TIFF entries in the byte order of the
					// outer file.
					ImageStream segmentStream = ImageStream.FromBuffer(segmentdata, 0, length, StreamAccess.Read);
					segmentStream.SetByteOrder(file.GetByteOrder());

					// Decrypted segment is marked with negative position
					MetadataValueReader.TiffEntryTable segmentTable = new MetadataValueReader.TiffEntryTable(-seekpos, ImGearMetadataFormats.TaggedImageFileFormat);
					segmentTable.ReadEntries(segmentStream);
					ImGearMetadataTree metasegment = segmentTable.BuildTree(segmentStream);

					if ((value = CfaCatalog.FindLeaf(metasegment, 29443)) != null)
					{
						// Read white balance
						int[] tmp = MetadataValueReader.ToInt32Array(value.Data);
						// The white balance uses the first four values of the tag.
						WhiteBalance = new double[4];

						// Change order of the first two channels
						for (int i = 0; i < 4; i++)
						{
							// The first two channels swap places: tmp[0] goes to index 1, tmp[1]
							// goes to index 0, and tmp[2] and tmp[3] stay put.
							WhiteBalance[i ^ (i < 2 ? 1 : 0)] = tmp[i];
						}
						// Trimming to three entries drops the fourth value.
						WhiteBalance = (double[])ArrayHelper.Resize(WhiteBalance, 3);
					}
					// The decrypted entries are attached as a cloned subtree of the private tree.
					metadatatree.Children.Add(metasegment.Clone());
				}

				// A private block with no entries yields null, and the caller then leaves the IFD
				// unchanged.
				if (metadatatree.Children.Count <= 0)
					return null;

				return metadatatree;
			}

			// Read private info, referenced by the DNG private data tag
			private void ReadSonyPrivateData(ImGearMetadataTree ifd, ImageStream file)
			{
				// Tag 50740 holds the offset of the private block.
				ImGearMetadataLeaf leaf = CfaCatalog.FindLeaf(ifd, 50740);
				if (leaf == null)
					return;

				// The offset is the first four bytes of the tag data, read little-endian.
				int offset = ByteConverter.ToInt32((byte[])leaf.Data, 0, ByteOrder.LittleEndian);
				file.Seek(offset, StreamSeekOrigin.Begin);

				// The A100 stores white balance directly at the offset, so it skips the entry
				// table and decryption entirely.
				if (CameraProperty.ModelID == CameraModel.SONY_DSLR_A100)
				{
					RawReaders.WhiteBalanceReader reader = new RawReaders.WhiteBalanceReader();
					reader.Read(file, file.GetPosition());
					if (reader.WhiteBalance != null)
					{
						WhiteBalance = new double[3];
						Array.Copy(reader.WhiteBalance, 0, WhiteBalance, 0, 3);
					}
					return;
				}

				// MakeMetadata reads from the position just seeked to.
				ImGearMetadataTree privateTree = MakeMetadata(file);
				if (privateTree == null || privateTree.Children.Count <= 0)
					return;

				// The parsed tree takes over the tag number and replaces the raw leaf in the IFD,
				// so the metadata built later shows the parsed entries.
				privateTree.Tag = 50740;
				ifd.Children.Remove(leaf);
				ifd.Children.Add(privateTree.Clone());

				// A second white balance read happens only when tag 29264 holds an array of
				// shorts.
				leaf = CfaCatalog.FindLeaf(privateTree, 29264);
				if (leaf == null || !(leaf.Data is Array))
					return;

				Array values = (Array)leaf.Data;
				if (!(values.GetValue(0) is short))
					return;

				// This reads from wherever MakeMetadata left the stream, not from the private
				// block offset.
				RawReaders.WhiteBalanceReader dataReader = new RawReaders.WhiteBalanceReader();
				dataReader.Read(file, file.GetPosition());
				if (dataReader.WhiteBalance != null)
				{
					WhiteBalance = new double[3];
					Array.Copy(dataReader.WhiteBalance, 0, WhiteBalance, 0, 3);
				}
			}

			public void SetBlackLevelRect()
			{
				// For DSC-V3 the rectangle runs from column 9 to MarginLeft. For DSC-F828 it
				// starts at column 0. Other models keep whatever rectangle they already had.
				if (CameraProperty.ModelID == CameraModel.SONY_DSC_V3)
				{
					BlackLevelRect = new ImGearRectangle(new ImGearPoint(9, 0), new ImGearPoint(MarginLeft, ImageHeight));
					return;
				}

				if (CameraProperty.ModelID == CameraModel.SONY_DSC_F828)
				{
					BlackLevelRect = new ImGearRectangle(new ImGearPoint(0, 0), new ImGearPoint(MarginLeft, ImageHeight));
				}
			}

			// Load camera profile from TIFF tags and private metadata
			public void ReadCameraTags(ImGearMetadataTree ifd, ImageStream file)
			{
				ImGearMetadataLeaf leaf;

				// Perform TIFF processing
				CfaCatalog.ReadTiffTags(this, ifd);

				// Process orientation
				if ((leaf = ifd.Children.GetLeafByTag(ImGearTIFTagIDs.Orientation)) != null)
					Orientation = (ImGearOrientationModes)MetadataValueReader.ToInt32(leaf.Data);

				// Sensor dimensions
				if ((leaf = CfaCatalog.FindLeaf(ifd, 256)) != null)
					SensorWidth = MetadataValueReader.ToInt32(leaf.Data);

				// IFD0 dimensions are read first, and ReadRawSubIfd below may overwrite them.
				if ((leaf = CfaCatalog.FindLeaf(ifd, 257)) != null)
					SensorHeight = MetadataValueReader.ToInt32(leaf.Data);

				// DSC-F828 and DSC-V3 take neither the sub IFD nor the private data path.
				if (CameraProperty.ModelID != CameraModel.SONY_DSC_F828 && CameraProperty.ModelID != CameraModel.SONY_DSC_V3)
				{
					// Get raw image sub IFD or the offset of the raw data
					ImGearMetadataNode node = ifd.Children.LookUp(ImGearTIFTagIDs.SubIFDs);
					// A parsed sub IFD supplies the full raw geometry. A bare leaf is taken as the
					// pixel data offset itself.
					if (node is ImGearMetadataTree)
						ReadRawSubIfd((ImGearMetadataTree)node);
					else if (node is ImGearMetadataLeaf)
						PixelDataOffset = MetadataValueReader.ToInt32(((ImGearMetadataLeaf)node).Data);

					ReadSonyPrivateData(ifd, file);
				}

				// The unique model string is two string-table parts followed by the table's model
				// name.
				UniqCameraModel = StringTables.StringPoolOne.DecodeEntry(1689761810) + StringTables.LazyStringTable.GetString(1689761837) + CameraProperty.Model;
			}

			private void ReadRawSubIfd(ImGearMetadataTree ifd)
			{
				ImGearMetadataLeaf leaf;

				// Each dimension sets the sensor and image values together, so both start out
				// equal.
				if ((leaf = CfaCatalog.FindLeaf(ifd, 257)) != null)
					SensorHeight = ImageHeight = MetadataValueReader.ToInt32(leaf.Data);

				if ((leaf = CfaCatalog.FindLeaf(ifd, 256)) != null)
					SensorWidth = ImageWidth = MetadataValueReader.ToInt32(leaf.Data);

				if ((leaf = CfaCatalog.FindLeaf(ifd, 277)) != null)
					SamplePerPixel = MetadataValueReader.ToInt32(leaf.Data);

				if ((leaf = CfaCatalog.FindLeaf(ifd, 258)) != null)
					BitsPerSample = MetadataValueReader.ToInt32(leaf.Data);

				if ((leaf = CfaCatalog.FindLeaf(ifd, 273)) != null)
					PixelDataOffset = MetadataValueReader.ToInt32(leaf.Data);

				// Tone curve points
				if ((leaf = CfaCatalog.FindLeaf(ifd, 28688)) != null)
				{
					// Tone curve: index 0 stays 0 and index 5 is fixed at 4095. Indices 1 to 4
					// take the first four points shifted right by two and masked to 12 bits, so a
					// point of 8000 becomes 2000. Points past the fourth are ignored.
					int[] points = MetadataValueReader.ToInt32Array(leaf.Data);
					CurveDefTable = new short[6];
					for (int i = 0; i < points.Length && i + 1 < CurveDefTable.Length - 1; i++)
					{
						CurveDefTable[i + 1] = (short)(points[i] >> 2 & 4095);
					}
					CurveDefTable[5] = 4095;
				}
			}

			// Make general RAW metadata, containing TIFF and camera private info
			public void BuildMetadata(ImGearMetadataTree srcInfo)
			{
				// The root holds, in order, the generic camera tree, the source IFD and, when
				// present, the black level tree.
				m_Metadata = new ImGearMetadataTree(ImGearMetadataFormats.CameraRaw, 1300);
				m_Metadata.Children.Add(BuildMetadataTree(false));
				m_Metadata.Children.Add(srcInfo);

				ImGearMetadataTree metablack = BuildBlackLevelMetadata(ref BlackLevel);
				if (metablack != null)
					m_Metadata.Children.Add(metablack);
			}

			public override ImGearCompressions GetCompression()
			{
				return ImGearCompressions.NONE;
			}
		}

		internal class TiffBackedReader : IFormatReader
		{
			/// <summary>
			/// Holds the TIFF filter's page info for page 0, which later thumbnail and decode calls
			/// pass back to that same filter.
			/// </summary>
			public FilterContext m_TIFHeader;
			public FileFilter m_TIFFormat;

			public TiffBackedReader(ImageStream file)
			{
				m_TIFFormat = ImGearFileFormats.Filters.Get(ImGearFormats.TaggedImageFileFormat);
				// The header is parsed once here, without metadata, using default TIFF load
				// options.
				m_TIFHeader = m_TIFFormat.ReadPageInfo(file, 0, false, m_TIFFormat.CreateLoadOptions(), new IGDetectData(), new ImGearLoadOptions());
			}

			public override ImGearCompressions GetCompression()
			{
				// Compression is whatever the TIFF header reports, while SonyRawPage always
				// reports none.
				return m_TIFHeader.GetCompression();
			}
		}
	}
}
