/*
 * Identifies Pentax-style raw files from their TIFF metadata and builds page information, reusing
 * metadata gathered during detection when it is available. IdentifyCamera accepts a file only when
 * the make, the model and the raw layout all match; DetectFormat and ReadPageInfo both depend on
 * it. The preview path is separate: CreateTileReader opens the embedded JPEG, ReadThumbnail makes
 * its page, and WritePage decodes its pixels into that page. The sensor decoding and load-option
 * calls pass straight to the base class.
 */
using System;
using ImageGear.Core;
using ImageGear.Formats;
using CameraRaw;
using StringTables;

namespace App.Decoding
{
	internal sealed partial class RawCameraFormat : CfaCatalog
	{
		private const ImGearFormats PentaxFormatId = (ImGearFormats)56;

		private const ImGearFormats TiffFormatId = ImGearFormats.TaggedImageFileFormat;

		private const ImGearFormats JpegFormatId = ImGearFormats.JPG;

		private const ImGearMetadataFormats TiffMetadataFormat = ImGearMetadataFormats.TaggedImageFileFormat;

		private const ImGearMetadataFormats RawMetadataFormat = ImGearMetadataFormats.CameraRaw;

		private const ImGearCompressions DefaultCompression = ImGearCompressions.NONE;

		private const ImGearCompressions K10DCompression = (ImGearCompressions)2;

		private const ImGearCompressions EmbeddedCompression = ImGearCompressions.JPEG;

		private const ImGearErrorCodes FormatErrorCode = ImGearErrorCodes.InvalidFormat;

		public RawCameraFormat()
		{
			Initialize();
		}

		private void Initialize()
		{
			m_ID = PentaxFormatId;
			m_Name = "PEF";
			m_FullName = "Pentax Electronic File";
			m_DefaultExtension = "pef";
		}

		/// <summary>
		/// Rebuilt on every identification call. Rows are found by their first string, and two rows
		/// map to the K100D. The K10D row is the only one with different dimensions.
		/// </summary>
		private CfaCatalog.CameraInfo[] CreateCameraTable()
		{
			return new CfaCatalog.CameraInfo[]
			{
				new CfaCatalog.CameraInfo("ist DS", "Pentax ist DS", CfaCatalog.CameraModel.PENTAX_ISTDS, 0, CfaCatalog.CfaLayout.RGGB_2x2, 2024, 3040, 0, 0, 0, 0, 0, 0, 3950, -0.5),
				new CfaCatalog.CameraInfo("Pentax ist DS2", "Pentax *ist DS2", CfaCatalog.CameraModel.PENTAX_ISTDS2, 0, CfaCatalog.CfaLayout.RGGB_2x2, 2024, 3040, 0, 0, 0, 0, 0, 0, 3950, -0.5),
				new CfaCatalog.CameraInfo("Pentax *ist D", "Pentax *ist D", CfaCatalog.CameraModel.PENTAX_ISTDL, 0, CfaCatalog.CfaLayout.RGGB_2x2, 2024, 3040, 0, 0, 0, 0, 0, 0, 3950, -0.5),
				new CfaCatalog.CameraInfo("USM-DL2   ", "Pentax *ist DL2", CfaCatalog.CameraModel.PENTAX_ISTDL2, 0, CfaCatalog.CfaLayout.RGGB_2x2, 2024, 3040, 0, 0, 0, 0, 0, 0, 3950, -0.5),
				new CfaCatalog.CameraInfo("GX-1S    ", "Samsung GX-1S", CfaCatalog.CameraModel.SAMSUNG_GX1S, 0, CfaCatalog.CfaLayout.RGGB_2x2, 2024, 3040, 0, 0, 0, 0, 0, 0, 3950, -0.5),
				new CfaCatalog.CameraInfo("Pentax *ist", "Pentax *ist", CfaCatalog.CameraModel.PENTAX_ISTD, 0, CfaCatalog.CfaLayout.RGGB_2x2, 2024, 3040, 0, 0, 0, 0, 0, 0, 0, -0.6),
				new CfaCatalog.CameraInfo("PENTAX K100D", "Pentax K100D", CfaCatalog.CameraModel.PENTAX_K100D, 0, CfaCatalog.CfaLayout.RGGB_2x2, 2024, 3040, 0, 0, 0, 0, 0, 0, 0, -0.5),
				new CfaCatalog.CameraInfo("K100D", "Pentax K100D", CfaCatalog.CameraModel.PENTAX_K100D, 0, CfaCatalog.CfaLayout.RGGB_2x2, 2024, 3040, 0, 0, 0, 0, 0, 0, 0, -0.5),
				new CfaCatalog.CameraInfo("PENTAX K110D", "Pentax K110D", CfaCatalog.CameraModel.PENTAX_K110D, 0, CfaCatalog.CfaLayout.RGGB_2x2, 2024, 3040, 0, 0, 0, 0, 0, 0, 3950, -0.5),
				new CfaCatalog.CameraInfo("PENTAX K10D", "Pentax K10D", CfaCatalog.CameraModel.PENTAX_K10D, 0, CfaCatalog.CfaLayout.RGGB_2x2, 2616, 3896, 0, 0, 0, 0, 0, 0, 0, -0.5)
			};
		}

		/// <summary>
		/// Returns the matching camera entry, or the unknown entry when the make, the model or the
		/// raw layout does not fit. DetectFormat relies on this, so any rejection here also stops
		/// detection.
		/// </summary>
		private CfaCatalog.CameraInfo IdentifyCamera(ImGearMetadataTree tree)
		{
			// These defaults stand when a tag is missing or is not a string. The numeric values
			// stay 0, which fails the layout check below.
			string make = "Pentax";
			string model = "PENTAX ";
			int photometric = 0;
			int bitsPerSample = 0;
			int samplesPerPixel = 0;
			ImGearMetadataTree imageTree = null;
			CfaCatalog.CameraPropertyFactory factory = new CfaCatalog.CameraPropertyFactory(this.CreateCameraTable());
			ImGearMetadataLeaf leaf = CfaCatalog.FindLeaf(tree, 271);
			if (leaf != null && leaf.Data is string)
			{
				make = (string)leaf.Data;
			}
			leaf = CfaCatalog.FindLeaf(tree, 272);
			if (leaf != null && leaf.Data is string)
			{
				model = (string)leaf.Data;
			}
			leaf = CfaCatalog.FindLeaf(tree, 262);
			if (leaf != null)
			{
				photometric = MetadataValueReader.ToInt32(leaf.Data);
			}
			leaf = CfaCatalog.FindLeaf(tree, 258);
			if (leaf != null)
			{
				bitsPerSample = MetadataValueReader.ToInt32(leaf.Data);
			}
			leaf = CfaCatalog.FindLeaf(tree, 277);
			if (leaf != null)
			{
				samplesPerPixel = MetadataValueReader.ToInt32(leaf.Data);
			}
			// For the upper-case make, the model loses its first eight characters (the prefix
			// length plus one) before lookup, and a model of eight characters or fewer is
			// rejected.
			if (make.IndexOf("PENTAX") == 0)
			{
				if (model.Length <= "PENTAX ".Length + 1)
				{
					return CfaCatalog.CameraPropertyFactory.CreateUnknown();
				}
				model = model.Remove(0, "PENTAX ".Length + 1);
			}
			else if (make.IndexOf(StringPoolTwo.DecodeEntryAlt(1689761813)) != 0)
			{
				return CfaCatalog.CameraPropertyFactory.CreateUnknown();
			}
			CfaCatalog.CameraInfo camera = factory.FindByModel(model);
			imageTree = CfaCatalog.FindImageTree(tree);
			if (camera.ModelID == CfaCatalog.CameraModel.UNKNOWN)
			{
				return CfaCatalog.CameraPropertyFactory.CreateUnknown();
			}
			// Even a known model is rejected unless it has the expected photometric value, 12 bits
			// per sample, one sample per pixel and an image subtree.
			if (photometric != -32733 || bitsPerSample != 12 || samplesPerPixel != 1 || imageTree == null)
			{
				return CfaCatalog.CameraPropertyFactory.CreateUnknown();
			}
			return camera;
		}

		public override FilterContext ReadPageInfo(ImageStream stream, int pageIndex, bool loadMetadata, DecodeContext options, IGDetectData detectData, ImGearLoadOptions loadOptions)
		{
			ImGearMetadataTree tree = null;
			// Metadata read during detection is reused; otherwise the TIFF filter reads the tree
			// from offset 0.
			if (detectData != null && detectData.Metadata != null)
			{
				tree = (ImGearMetadataTree)detectData.Metadata.Child;
			}
			if (tree == null)
			{
				MetadataValueReader tiffFilter = (MetadataValueReader)ImGearFileFormats.Filters.Get(TiffFormatId);
				tree = tiffFilter.ReadMetadataTree(stream, 0L);
			}
			if (tree == null)
			{
				ImGearException.ThrowError(FormatErrorCode, StringPoolOne.DecodeEntry(1689761835));
			}
			RawMetadataBuilder metadata = new RawMetadataBuilder();
			// The camera is identified before parsing because ReadSensorInfo, BuildMetadata and
			// GetCompression read CameraProperty. An unrecognized file gets the unknown entry
			// here, not an error.
			metadata.CameraProperty = this.IdentifyCamera(tree);
			metadata.ParseMetadata(tree);
			metadata.CopyFromCameraProperty();
			if (loadMetadata)
			{
				// The clone is attached inside the output tree, so the tree parsed above stays
				// separate from it.
				metadata.BuildMetadata((ImGearMetadataTree)tree.Clone());
			}
			// The options must be a ProcessingOptions instance; any other type makes this cast
			// throw.
			CfaCatalog.ProcessingOptions processingOptions = (CfaCatalog.ProcessingOptions)options;
			metadata.ApplyLowLevelProcessing = processingOptions.ApplyLowLevelProcessing;
			metadata.ApplyColorSpaceConversion = processingOptions.ApplyColorSpaceConversion;
			metadata.ApplyToneCorrection = processingOptions.ApplyToneCorrection;
			return metadata;
		}

		public override ImGearRasterPage CreateSensorPage(FilterContext context)
		{
			return base.CreateSensorPage(context);
		}

		private bool IsSupportedCamera(ImGearMetadataTree tree)
		{
			// Used only for detection; it runs the full identification, including the layout
			// check.
			return this.IdentifyCamera(tree).ModelID != CfaCatalog.CameraModel.UNKNOWN;
		}

		public override bool DetectFormat(ImageStream stream, ref IGDetectData detectData)
		{
			// TIFF metadata already present is checked directly, without reading the stream again.
			if (detectData.Metadata != null && detectData.Metadata.Format == TiffMetadataFormat)
			{
				return this.IsSupportedCamera((ImGearMetadataTree)detectData.Metadata.Child);
			}
			ImGearMetadataTree tree = CfaCatalog.ReadMetadata(stream, ref detectData);
			if (tree == null)
			{
				// No readable metadata means the file is not claimed.
				return false;
			}
			return this.IsSupportedCamera(tree);
		}

		public override IFormatReader CreateTileReader(ImageStream stream, int pageIndex, bool loadMetadata, DecodeContext options)
		{
			// This reads the embedded preview, not the sensor data. ReadThumbnail and WritePage
			// cast their reader back to this type.
			return new EmbeddedJpeg(stream);
		}

		public override ImGearRasterPage ReadThumbnail(IFormatReader reader)
		{
			EmbeddedJpeg embeddedJpeg = (EmbeddedJpeg)reader;
			return embeddedJpeg.m_JPGFormat.CreateSensorPage(embeddedJpeg.m_JPGHeader);
		}

		public override void WritePage(ImGearRasterPage page, ImageStream stream, IFormatReader reader)
		{
			EmbeddedJpeg embeddedJpeg = (EmbeddedJpeg)reader;
			// Returns to the preview start, since the stream may have moved after the reader
			// context was created.
			stream.Seek(embeddedJpeg.m_JPEGStartPosition, StreamSeekOrigin.Begin);
			JpegDecoder.Decode((DibBuffer)page.DIB, stream, embeddedJpeg.m_JPGHeader.JPEGHeader);
		}

		public override DecodeContext CreateLoadOptions()
		{
			return base.CreateLoadOptions();
		}

		public override int GetPageCount(ImageStream stream, DecodeContext options)
		{
			// Each file reports one page, and ReadPageInfo does not use its pageIndex.
			return 1;
		}

		public override void DecodePage(ImGearRasterPage page, ImageStream stream, FilterContext context)
		{
			base.DecodePage(page, stream, context);
		}

		public override PageWriter CreateWriter(ImGearRasterPage page, DecodeContext options, ImGearCompressions compression, ImGearSaveOptions saveOptions, bool flag)
		{
			// This format provides no page writer, and callers receive null.
			return null;
		}

		/// <summary>
		/// This overload performs no work for this format.
		/// </summary>
		public override void WritePage(ImGearRasterPage page, ImageStream stream, int pageIndex, ImGearCompressions compression, ImGearSavingModes savingMode, ImGearSaveOptions saveOptions, DecodeContext options)
		{
		}
	}
}
