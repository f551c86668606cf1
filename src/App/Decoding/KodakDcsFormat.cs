/*
 * Detects and describes a camera raw format whose files are TIFF containers. DetectFormat reuses
 * or reads the TIFF metadata tree, then accepts the file only when IdentifyCamera matches the make
 * and model against the table from BuildCameraTable and finds a SubIFD. ReadPageInfo identifies
 * the camera again and builds a RawPageInfo, whose constructor sets the stream's byte order before
 * any other read. ReadDirectory then pulls geometry, pixel offset, compression, tone curve and
 * white balance from the IFDs, and ReadPageInfo copies the processing flags. TiffPageReader hands
 * thumbnail and page decoding to the library's TIFF filter.
 */
using System;
using ImageGear.Formats;
using ImageGear.Core;
using CameraRaw;

namespace App.Decoding
{

/// <summary>
/// Camera raw format for Kodak DCS cameras.
/// </summary>
internal sealed partial class KodakDcsFormat : CfaCatalog
{
	public KodakDcsFormat() : base()
	{
		InitializeFormat();
	}

	/// <summary>
	/// Sets the format ID, short name, full name and default extension from the string tables; the
	/// constructor runs it so every instance carries these fields.
	/// </summary>
	private void InitializeFormat()
	{
		//set ImGear  Format's fields
		m_ID = (ImGearFormats)61;
		m_Name = StringTables.StringPoolOne.DecodeEntry(1689761898);
		m_FullName = StringTables.LazyStringTable.GetString(1689761893);
		m_DefaultExtension = StringTables.LazyStringTableAlt.GetString(1689761889);
	}

	/// <summary>
	/// Builds a new array on every call, and IdentifyCamera wraps it in a fresh factory, so each
	/// identification rebuilds the table. The first two rows share one model ID and differ only in
	/// their numeric fields.
	/// </summary>
	private CfaCatalog.CameraInfo[] BuildCameraTable ()
	{
		CfaCatalog.CameraInfo[]  cameras = new CfaCatalog.CameraInfo[]  {
            new CfaCatalog.CameraInfo(StringTables.StringPoolOne.DecodeEntry(1689761909), StringTables.StringPoolOne.DecodeEntry(1689761828), CfaCatalog.CameraModel.KODAK_P850,          12, CfaCatalog.CfaLayout.BGGR_2x2, 1950, 2608, 1950, 2608, 0, 0, 0, 76456, 0,    -0.5),
            new CfaCatalog.CameraInfo(StringTables.StringPoolOne.DecodeEntry(1689761908), StringTables.StringPoolOne.DecodeEntry(1689761828), CfaCatalog.CameraModel.KODAK_P850,          12, CfaCatalog.CfaLayout.BGGR_2x2, 2454, 3280, 2454, 3280, 0, 0, 0, 0,     0,    -1.0),
            new CfaCatalog.CameraInfo(StringTables.LazyStringTable.GetString(1689761816), StringTables.LazyStringTableAlt.GetString(1689761828), CfaCatalog.CameraModel.KODAK_DCS760C,      12, CfaCatalog.CfaLayout.GRBG_2x2, 2016, 3040, 2016, 3040, 0, 0, 0, 0,     4095, 0.82),
            new CfaCatalog.CameraInfo(StringTables.LazyStringTable.GetString(1689761819), StringTables.LazyStringTableAlt.GetString(1689761828), CfaCatalog.CameraModel.KODAK_DCS760M,      12, CfaCatalog.CfaLayout.GRBG_2x2, 2016, 3040, 2016, 3040, 0, 0, 0, 0,     3500, 0.82),
            new CfaCatalog.CameraInfo(StringTables.LazyStringTable.GetString(1689761818), StringTables.LazyStringTableAlt.GetString(1689761828), CfaCatalog.CameraModel.KODAK_DCS720X,      12, CfaCatalog.CfaLayout.GRBG_2x2, 1168, 1728, 1168, 1728, 0, 0, 0, 0,     0,    0.75),
            new CfaCatalog.CameraInfo(StringTables.LazyStringTableAlt.GetString(1689761811), StringTables.LazyStringTable.GetString(1689761831), CfaCatalog.CameraModel.KODAK_DCS_Pro_14n,  12, CfaCatalog.CfaLayout.GRBG_2x2, 3012, 4516, 3012, 4516, 0, 0, 0, 0,     3700, 0.25),
            new CfaCatalog.CameraInfo(StringTables.LazyStringTableAlt.GetString(1689761810), StringTables.LazyStringTable.GetString(1689761831), CfaCatalog.CameraModel.KODAK_DCS_Pro_14nx, 12, CfaCatalog.CfaLayout.GRBG_2x2, 2012, 3016, 2012, 3016, 0, 0, 0, 0,     3700, 0.25),
            new CfaCatalog.CameraInfo(StringTables.LazyStringTableAlt.GetString(1689761821), StringTables.LazyStringTable.GetString(1689761831), CfaCatalog.CameraModel.KODAK_DCS_Pro_SLRn, 12, CfaCatalog.CfaLayout.GRBG_2x2, 3012, 4516, 3012, 4516, 0, 0, 0, 0,     3700, 0.25),
            new CfaCatalog.CameraInfo(StringTables.LazyStringTableAlt.GetString(1689761820), StringTables.LazyStringTable.GetString(1689761831), CfaCatalog.CameraModel.KODAK_DCS_Pro_SLRc, 12, CfaCatalog.CfaLayout.GRBG_2x2, 3012, 4516, 3012, 4516, 0, 0, 0, 0,     3700, 0.25),
        };

		return cameras;
	}

		/// <summary>
		/// Returns the last child tree carrying the SubIFDs tag, or null when there is none. The
		/// first pass counts matches and the second counts down to zero. With three SubIFDs the
		/// count is 3 and drops to 2, 1 and 0, so the third is returned. Leaf nodes with the same
		/// tag are skipped in both passes, which keeps the two counts in step.
		/// </summary>
		private static ImGearMetadataTree FindLastSubIfd (
			ImGearMetadataTree ifdRoot
		)
		{
			int count;
			ImGearMetadataTree result;

			count = 0;
			result = null;
			// count SubIFDs
			foreach (ImGearMetadataNode node in ifdRoot.Children)
				if (node.Tag == 0x14A && node is ImGearMetadataTree)
					count++;
			// take the last SubIFD
			foreach (ImGearMetadataNode node in ifdRoot.Children)
				if (node.Tag == 0x14A && node is ImGearMetadataTree)
				{
					count--;
					if (count == 0)
						result = (ImGearMetadataTree) node;
				}
			return result;
		}

		/// <summary>
		/// Returns the SubIFD tree at a zero-based position among the SubIFD trees only. With
		/// SubIFDs A and B, index 1 gives B and index 2 gives null.
		/// </summary>
		private static ImGearMetadataTree FindSubIfd (
			ImGearMetadataTree ifdRoot,
			int             index
		)
		{
            int current;
			ImGearMetadataTree result;

			current = 0;
			result = null;
			foreach (ImGearMetadataNode node in ifdRoot.Children)
				if (node.Tag == 0x14A && node is ImGearMetadataTree)
				{
					if (current == index)
						return node as ImGearMetadataTree;
					current++;
				}
			return result;
		}

        /// <summary>
        /// Identify the camera, based on the evidences in the specified header
        /// </summary>
        /// <param name="ifdHeader">The TIF header of the file to examine.</param>
        /// <returns>
        /// The matching camera entry, or the unknown camera entry
        /// </returns>
		private CfaCatalog.CameraInfo IdentifyCamera (ImGearMetadataTree ifdHeader)
		{
            string                               make, model;
            ImGearMetadataTree                   rawIfd;
            ImGearMetadataLeaf                   leaf;
            CfaCatalog.CameraPropertyFactory     factory;
            CfaCatalog.CameraInfo                camera;

			// Default make and model, used when the header lacks the Make or Model tag or holds a
			// non-string value there.
			make = StringTables.StringPoolTwo.DecodeEntryAlt(1689761831);
			model = StringTables.LazyStringTableAlt.GetString(1689761828);
			factory = new CfaCatalog.CameraPropertyFactory (BuildCameraTable ());

			// Make
			leaf = FindLeaf (ifdHeader, 271);
			if (leaf != null && leaf.Data is string)
				make = (string)leaf.Data;
			// The make must contain one of two substrings. Otherwise the unknown entry is returned
			// before the model or the SubIFDs are examined.
			if (make.IndexOf (StringTables.LazyStringTable.GetString(1689761892)) < 0 &&
				make.IndexOf (StringTables.LazyStringTable.GetString(1689761895)) < 0)
				return CfaCatalog.CameraPropertyFactory.CreateUnknown();            // no entry found (UNKNOWN camera)

			// Model
			leaf = FindLeaf (ifdHeader, 272);
			if (leaf != null && leaf.Data is string)
				model = (string)leaf.Data;

			// A matching make is not enough: a file with no SubIFD is also reported as unknown,
			// and DetectFormat then rejects it.
			rawIfd = FindLastSubIfd (ifdHeader);
			if (rawIfd == null)
				return CfaCatalog.CameraPropertyFactory.CreateUnknown();

			leaf = FindLeaf (rawIfd, 262);
			if (leaf != null)
				MetadataValueReader.ToInt32 (leaf.Data);
			leaf = FindLeaf (rawIfd, 258);
			if (leaf != null)
				MetadataValueReader.ToInt32 (leaf.Data);
			leaf = FindLeaf (rawIfd, 277);
			if (leaf != null)
				MetadataValueReader.ToInt32 (leaf.Data);

			// The model string is normalized by a substring replacement before lookup, so table
			// keys must be in the replaced form.
			model = model.Replace (StringTables.StringPoolOne.DecodeEntry(1689761892), StringTables.LazyStringTable.GetString(1689761831));
			camera = factory.FindByModel(model);
			// UniqName is built from the raw make and the normalized model, then one more
			// substring is replaced in the result.
			camera.UniqName = make + model;
			camera.UniqName = camera.UniqName.Replace (StringTables.LazyStringTable.GetString(1689761894), StringTables.StringPoolTwo.DecodeEntryAlt(1689761803));
			return camera;
		}

		/// <summary>
		/// Reuses the tree found during detection when there is one. Otherwise it parses the TIFF
		/// directory at offset 0 and raises InvalidFormat if that fails.
		/// </summary>
		public override FilterContext ReadPageInfo (
			ImageStream          stream,
			int                  pageNumber,
			bool                 loadMetadata,
			DecodeContext        context,
			IGDetectData         detectData,
			ImGearLoadOptions    loadOptions
		)
		{
			ImGearMetadataTree metadata;
			RawPageInfo pageInfo;
			MetadataValueReader tiffFilter;
			CfaCatalog.ProcessingOptions options;

			metadata = null;
			if (detectData != null && detectData.Metadata != null)
				metadata = (ImGearMetadataTree)detectData.Metadata.Child;
			if (metadata == null)
			{
				tiffFilter = (MetadataValueReader)ImGearFileFormats.Filters.Get (ImGearFormats.TaggedImageFileFormat);
				metadata = tiffFilter.ReadMetadataTree (stream, 0L);
				if (metadata == null)
					ImGearException.ThrowError (ImGearErrorCodes.InvalidFormat, StringTables.StringPoolTwo.DecodeEntryAlt(1689761821));
			}

			pageInfo = new RawPageInfo (stream);
			// CameraProperty has to be set before ReadDirectory, which reads its ModelID to choose
			// the white balance path.
			pageInfo.CameraProperty = IdentifyCamera (metadata);
			pageInfo.ReadDirectory (metadata);
			pageInfo.CopyFromCameraProperty ();
			if (loadMetadata)
				pageInfo.BuildMetadata ((ImGearMetadataTree)metadata.Clone ());

			// The context must be a ProcessingOptions; any other DecodeContext makes this cast
			// throw InvalidCastException.
			options = (CfaCatalog.ProcessingOptions)context;
			pageInfo.ApplyLowLevelProcessing = options.ApplyLowLevelProcessing;
			pageInfo.ApplyColorSpaceConversion = options.ApplyColorSpaceConversion;
			pageInfo.ApplyToneCorrection = options.ApplyToneCorrection;
			return pageInfo;
		}

		public override ImGearRasterPage CreateSensorPage (
			FilterContext context
		)
		{
			return base.CreateSensorPage (context);
		}

		private bool IsSupportedCamera (
			ImGearMetadataTree metadata
		)
		{
			// Runs a full identification, table build included, and reports support for any result
			// other than UNKNOWN.
			return !(IdentifyCamera (metadata).ModelID == CfaCatalog.CameraModel.UNKNOWN);
		}

		/// <summary>
		/// Metadata already parsed as TIFF is used directly. Otherwise CfaCatalog.ReadMetadata
		/// reads it and may update detectData through the ref parameter, and a null tree means the
		/// format is not detected.
		/// </summary>
		public override bool DetectFormat (
			ImageStream stream,
			ref IGDetectData             detectData
		)
		{
			ImGearMetadataTree metadata;

			if (detectData.Metadata != null && detectData.Metadata.Format == ImGearMetadataFormats.TaggedImageFileFormat)
				return IsSupportedCamera ((ImGearMetadataTree)detectData.Metadata.Child);

            metadata = CfaCatalog.ReadMetadata (stream, ref detectData);
			if (metadata != null)
				return IsSupportedCamera (metadata);
			return false;
		}

		public override IFormatReader CreateTileReader (
			ImageStream stream,
			int                                 pageNumber,
			bool                      loadMetadata,
			DecodeContext            context
		)
		{
			// Ignores the page number, metadata flag and context; the reader always parses page 0
			// of the TIFF.
			return new TiffPageReader (stream);
		}

		public override ImGearRasterPage ReadThumbnail (
			IFormatReader       reader
		)
		{
			TiffPageReader pageReader;

			pageReader = ((TiffPageReader)reader);
			// The reader must be a TiffPageReader; any other IFormatReader throws
			// InvalidCastException here.
			return pageReader.m_TIFFormat.CreateSensorPage (pageReader.m_TIFHeader);
		}

		public override void WritePage (
			ImGearRasterPage       page, 
			ImageStream             stream, 
			IFormatReader       reader
		)
		{
			TiffPageReader pageReader;

			pageReader = ((TiffPageReader)reader);
			// Despite the method name, this decodes from the stream into the page, using the TIFF
			// filter and the header parsed by the reader.
			pageReader.m_TIFFormat.DecodePage (page, stream, pageReader.m_TIFHeader);
		}

		internal partial class RawPageInfo : CfaCatalog.CameraMetadata
		{
			/// <summary>
			/// True whenever the first byte of the file was not 'M'.
			/// </summary>
			public bool IsLittleEndian
			{
				get
				{ return m_ByteOrder == 1; }
			}

			/// <summary>
			/// Tone curve with 4096 entries. It holds the identity from the constructor unless
			/// ReadDirectory finds a curve in the file.
			/// </summary>
			public readonly short[] Curve;
			/// <summary>
			/// Replaced by the Compression tag (259) of the last SubIFD when that tag is present.
			/// </summary>
			public CfaCatalog.CompressionMode Compression = CfaCatalog.CompressionMode.UNCOMPRESSED; // default: no compression
			public ushort Photometric;
			public ImageStream Stream;
            private int m_ByteOrder;

			public RawPageInfo (ImageStream stream)
			{
				// The byte order is the file's own ("II" or "MM" at offset 0), whatever other
				// readers left in the stream.
				Stream = stream;
				// Seeks to 0 because the stream may be left at any position, and the first byte
				// sets the order for every later multi-byte read.
				Stream.Seek (0L, StreamSeekOrigin.Begin);
				m_ByteOrder = Stream.ReadByte () == (byte)'M' ? 0 : 1;
				Stream.SetByteOrder (IsLittleEndian ? ByteOrder.LittleEndian : ByteOrder.BigEndian);
				// The identity curve: a file without a tone curve decodes to its own values.
				Curve = new short[4096];
				for (int i = 0; i < Curve.Length; i++)
					Curve[i] = (short)i;
			}

			/// <summary>
			/// Fills this page's fields in a fixed order: the tone curve from the IFD named by tag
			/// 33424, then tags from the last SubIFD and the root, then the image geometry, and
			/// finally white balance.
			/// </summary>
			public void ReadDirectory (ImGearMetadataTree ifdRoot)
			{
				int kodakIfdOffset;
				MetadataValueReader.TiffEntryTable kodakTable;
				ImGearMetadataTree kodakIfd;
				ImGearMetadataLeaf curveLeaf;
				short[] fileCurve;
				short lastValue;
				int copied;
				short index;
				ImGearMetadataTree rawIfd, imageIfd;
				MetadataValueReader.TiffEntryTable entryTable;
				int entryIndex;
				object entryValue;
				int whiteBalanceTag;
				ImGearMetadataLeaf leaf;
				CfaCatalog.CameraModelRecord modelRecord;

				// tone curve from the private IFD
				leaf = CfaCatalog.FindLeaf (ifdRoot, 33424);
				// Only an int offset is followed; any other data type for this tag leaves the
				// identity curve in place.
				if (leaf != null && leaf.Data is int)
				{
					kodakIfdOffset = (int)leaf.Data;
					kodakTable = new MetadataValueReader.TiffEntryTable ();
					Stream.Seek (kodakIfdOffset, StreamSeekOrigin.Begin);
					kodakTable.ReadEntries (Stream);
					kodakIfd = kodakTable.BuildTree (Stream);
					curveLeaf = CfaCatalog.FindLeaf (kodakIfd, 2317);
					// A curve shorter than 4096 entries is padded with its last value. With 1000
					// entries ending in 3900, entries 0 to 999 come from the file and 1000 to 4095
					// become 3900. A longer curve is cut to 4096 entries.
					if (curveLeaf != null && curveLeaf.Data is short[] && ((short[])curveLeaf.Data).Length > 0)
					{
						fileCurve = curveLeaf.Data as short[];
						lastValue = fileCurve[fileCurve.Length - 1];
						copied = Math.Min (fileCurve.Length, Curve.Length);
						Array.Copy (fileCurve, Curve, copied);
						for (index = (short)copied; index < Curve.Length; index++)
							Curve[index] = lastValue;
					}
				}

				// The last SubIFD is taken as the raw image directory, and ReadTiffTags fills the
				// shared fields from it first.
				rawIfd = FindLastSubIfd (ifdRoot);
				if (rawIfd != null)
				{
					CfaCatalog.ReadTiffTags (this, rawIfd);

					// Compression
					leaf = CfaCatalog.FindLeaf (rawIfd, 259);
					if (leaf != null)
						Compression = (CfaCatalog.CompressionMode)MetadataValueReader.ToInt32 (leaf.Data);

					// Make
					leaf = CfaCatalog.FindLeaf (ifdRoot, 271);
					if (leaf != null)
						Make = (string)leaf.Data;

					// DateTime
					leaf = CfaCatalog.FindLeaf (ifdRoot, 306);
					if (leaf != null)
						DateTime = (string)leaf.Data;

					// When a second SubIFD exists it supplies the sensor size, which is copied to
					// the image size, along with the strip offset and the photometric value. The
					// casts need int data for StripOffsets and short data for
					// PhotometricInterpretation.
					imageIfd = FindSubIfd (ifdRoot, 1);
					if (imageIfd != null)
					{
						// ImageHeight
						leaf = CfaCatalog.FindLeaf (imageIfd, 257);
						if (leaf != null)
							SensorHeight = MetadataValueReader.ToInt32 (leaf.Data);
						// ImageWidth
						leaf = CfaCatalog.FindLeaf (imageIfd, 256);
						if (leaf != null)
							SensorWidth = MetadataValueReader.ToInt32 (leaf.Data);
						ImageWidth = SensorWidth;
						ImageHeight = SensorHeight;

						// StripOffsets
						leaf = CfaCatalog.FindLeaf (imageIfd, 273);
						if (leaf != null)
							PixelDataOffset = (int)leaf.Data;

						// PhotometricInterpretation
						leaf = CfaCatalog.FindLeaf (imageIfd, 262);
						if (leaf != null)
							Photometric = (ushort)(short)leaf.Data;
					}
					else
					{
						// Without a second SubIFD, the pixel offset is the sum of elements 4 and
						// 12 of an int array with more than 12 entries in the first SubIFD. For
						// example, 1000 and 24 give an offset of 1024.
						imageIfd = FindSubIfd (ifdRoot, 0);
						leaf = CfaCatalog.FindLeaf (imageIfd, 64772);
						if (leaf != null && leaf.Data is int[] && ((int[])leaf.Data).Length > 12)
							PixelDataOffset = ((int[])leaf.Data)[4] + ((int[])leaf.Data)[12];
					}
				}

				// The generic white balance is computed only for models the CameraModelInfo table
				// knows.
				modelRecord = CfaCatalog.CameraModelInfo.Lookup (CameraProperty.ModelID);
				if (modelRecord.ModelID != CfaCatalog.CameraModel.UNKNOWN)
					WhiteBalance = CfaCatalog.CameraMetadata.ComputeWhiteBalance (CameraProperty);

				// Only this model ID goes on to the per-file white balance below.
				if (CameraProperty.ModelID != CfaCatalog.CameraModel.KODAK_DCS760C)
					return;

				// white balance of the DCS760C
				Stream.Seek (12L, StreamSeekOrigin.Begin);
				entryTable = new MetadataValueReader.TiffEntryTable (0);
				entryTable.ReadEntries (Stream);
				entryIndex = 0;
				while (entryIndex < entryTable.Entries.GetLength (0))
				{
					if (entryTable.Entries[entryIndex].Tag == 1020)
						break;
					entryIndex++;
				}
				if (entryIndex >= entryTable.Entries.GetLength (0))
					return;
				entryValue = entryTable.ReadValue (Stream, entryIndex);
				whiteBalanceTag = (short)entryValue + 2120;

				entryIndex = 0;
				while (entryIndex < entryTable.Entries.GetLength (0))
				{
					if (entryTable.Entries[entryIndex].Tag == whiteBalanceTag)
						break;
					entryIndex++;
				}
				if (entryIndex >= entryTable.Entries.GetLength (0))
					return;
				entryValue = entryTable.ReadValue (Stream, entryIndex);
				// Needs at least three rationals and divides the first and third by the second,
				// which normalizes the middle factor to 1. The factors 2.0, 1.0 and 1.5 give {2.0,
				// 1.0, 1.5, -1}.
				if (entryValue is ImGearRationalInt[] && ((ImGearRationalInt[])entryValue).Length >= 3)
				{
					ImGearRationalInt[] factors = (ImGearRationalInt[])entryValue;
					_ = factors[1].Denominator / factors[1].Numerator;
					double redFactor = factors[0].ToDouble () / factors[1].ToDouble ();
					double blueFactor = factors[2].ToDouble () / factors[1].ToDouble ();
					WhiteBalance = new double[4] { redFactor, 1.0, blueFactor, -1 };
				}
			}

			/// <summary>
			/// Builds a CameraRaw root whose children are this page's own tree, then the given TIFF
			/// tree, then a black level node when BuildBlackLevelMetadata returns one.
			/// </summary>
			public void BuildMetadata (ImGearMetadataTree metadata)
			{
				ImGearMetadataTree blackLevelNode;

				m_Metadata = new ImGearMetadataTree (ImGearMetadataFormats.CameraRaw, 1300);
				m_Metadata.Children.Add (BuildMetadataTree (false));
				m_Metadata.Children.Add (metadata);
				blackLevelNode = BuildBlackLevelMetadata (ref BlackLevel);
				if (blackLevelNode != null)
					m_Metadata.Children.Add (blackLevelNode);
			}

			/// <summary>
			/// Uncompressed data maps to one of two codes depending on the file's byte order. Every
			/// other Compression value maps to the same single code.
			/// </summary>
			public override ImGearCompressions GetCompression()
			{
					ImGearCompressions compression;

					compression = ((ImGearCompressions)0);
					if (Compression == CfaCatalog.CompressionMode.UNCOMPRESSED)
					{
						if (IsLittleEndian)
							compression = (ImGearCompressions)2;
						else
							compression = ImGearCompressions.NONE;
					}
					else
					{
						compression = (ImGearCompressions)22;
					}
					return compression;
			}
		}

		internal partial class TiffPageReader : IFormatReader
		{
			/// <summary>
			/// Page info of TIFF page 0, parsed by m_TIFFormat in the constructor; ReadThumbnail,
			/// WritePage and GetCompression all use it.
			/// </summary>
			public FilterContext m_TIFHeader;
			public FileFilter m_TIFFormat;
			public bool readable;

			public TiffPageReader (ImageStream stream)
			{
				m_TIFFormat = ImGearFileFormats.Filters.Get (ImGearFormats.TaggedImageFileFormat);
				// Rewinds to the start so the TIFF filter parses the header from offset 0, using
				// new load options and empty detection data.
				stream.Seek (0L, StreamSeekOrigin.Begin);
				m_TIFHeader = m_TIFFormat.ReadPageInfo (stream, 0, false, m_TIFFormat.CreateLoadOptions (), new IGDetectData (), new ImGearLoadOptions ());
			}

			public override ImGearCompressions GetCompression()
			{
					// Reports the compression of the TIFF page, not of the raw data described by
					// RawPageInfo.
					return m_TIFHeader.GetCompression();
			}
		}
	}
}
