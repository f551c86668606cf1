/*
 * Recognizes and decodes Hasselblad raw files that are TIFF containers, using the registered TIFF
 * filter for all container parsing. DetectFormat reuses a TIFF metadata tree already in the detect
 * data or parses one, caches it there, and accepts the file only when ReadCameraInfo maps its
 * model string to an entry in the camera table. ReadPageInfo takes that cached tree, or parses it
 * again, and fills a RawImageInfo with the camera entry, sensor geometry, orientation, white
 * balance and any pixel bytes embedded in the metadata. DecodePage then decodes either those
 * embedded bytes or the file stream itself. Thumbnails are read through a TiffPage reader, which
 * delegates entirely to the TIFF filter.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ImageGear.Formats;
using ImageGear.Core;
using CameraRaw;
using StringTables;

namespace App.Decoding
{	
	
	internal sealed class HasselbladFormat : CfaCatalog
	{
		private const ImGearFormats HasselbladFormatId = (ImGearFormats)70;
		private const ImGearFormats TiffFormatId = ImGearFormats.TaggedImageFileFormat;
		private const ImGearMetadataFormats TiffMetadataFormat = ImGearMetadataFormats.TaggedImageFileFormat;
		private const ImGearMetadataFormats CameraMetadataFormat = ImGearMetadataFormats.CameraRaw;
		private const ImGearErrorCodes ReadErrorCode = ImGearErrorCodes.InvalidFormat;
		private const ImGearCompressions RawDataCompression = ImGearCompressions.JPEG;
		private const ImGearOrientationModes TopLeftOrientation = ImGearOrientationModes.TOP_LEFT;
		private const ImGearTIFTagIDs SubIfdsTag = ImGearTIFTagIDs.SubIFDs;
		private const ImGearTIFTagIDs OrientationTag = ImGearTIFTagIDs.Orientation;

		/// <summary>
		/// Cameras this format recognizes; ReadCameraInfo builds a CameraPropertyFactory from this
		/// table and looks up the trimmed model string in it, and a model with no entry yields
		/// ModelID UNKNOWN.
		/// </summary>
		private CameraInfo[] m_SupportedCameras = new CameraInfo[]
		{
			new CameraInfo(StringPoolTwo.DecodeEntryAlt(1689761823),StringPoolOne.DecodeEntry(1689761827),CameraModel.HASSELBLAD_CFV,0,CfaLayout.RGGB_2x2,0,0,0,0,0,0,0,0,32767,-0.25),
      new CameraInfo(StringPoolTwo.DecodeEntryAlt(1689761822),StringPoolOne.DecodeEntry(1689761827),CameraModel.HASSELBLAD_H3D,0,CfaLayout.GRBG_2x2,5444,7248,0,0,4,7,0,0,32000,-0.25),
      new CameraInfo(StringTables.LazyStringTable.GetString(1689761894),LazyStringTableAlt.GetString(1689761828),CameraModel.HASSELBLAD_H4D,0,CfaLayout.GRBG_2x2,5502,7328,0,0,4,41,0,0,32000,-0.25),
		};
		public HasselbladFormat()
		{
			Initialize();
		}
		
		private void Initialize()
		{
			m_ID = HasselbladFormatId;
			m_Name = StringPoolOne.DecodeEntry(1689761910);
			m_FullName = LazyStringTable.GetString(1689761890);
			m_DefaultExtension = LazyStringTableAlt.GetString(1689761891);
		}

		/// <summary>
		/// Builds the per-page decode context, preferring the tree cached by DetectFormat and
		/// falling back to parsing the stream from offset 0.
		/// </summary>
		public override FilterContext ReadPageInfo(ImageStream stream, int pageIndex, bool loadMetadata, DecodeContext context, IGDetectData detectData, ImGearLoadOptions loadOptions)
		{
			ImGearMetadataTree tree = null;
			if (detectData != null && detectData.Metadata != null)
			{
				tree = (ImGearMetadataTree)detectData.Metadata.Child;
			}
			if (tree == null)
			{
				MetadataValueReader tiffFormat = (MetadataValueReader)ImGearFileFormats.Filters.Get(TiffFormatId);
				tree = tiffFormat.ReadMetadataTree(stream, 0L);
			}
			if (tree == null)
			{
				// ThrowError is reached only when neither the cached tree nor a fresh TIFF parse
				// produced a tree.
				ImGearException.ThrowError(ReadErrorCode, StringTables.StringPoolOne.DecodeEntry(1689761830));
			}
			RawImageInfo result = new RawImageInfo(stream);
			// ReadCameraInfo takes the tree by ref and may replace it with a nested TIFF tree, so
			// ParseMetadata and BuildMetadata below read that replacement, not the tree this
			// method started with.
			result.CameraProperty = ReadCameraInfo(ref tree, out result.PixelData);
			result.ParseMetadata(tree);
			// Embedded pixel bytes are decoded from a buffer that holds only those bytes, so the
			// offset taken from tag 273 in ParseMetadata is reset to 0.
			if (result.PixelData != null)
				result.PixelDataOffset = 0;
			result.CopyFromCameraProperty();
			// A zero image size falls back to the sensor size; for example, ImageWidth 0 with
			// SensorWidth 7248 gives an image width of 7248.
			if (result.ImageHeight == 0)
				result.ImageHeight = result.SensorHeight;
			if (result.ImageWidth == 0)
				result.ImageWidth = result.SensorWidth;
			if (loadMetadata)
			{
				result.BuildMetadata((ImGearMetadataTree)tree.Clone());
			}
			// The cast is a direct cast, so a context that is not a ProcessingOptions throws
			// InvalidCastException here.
			result.ApplyLowLevelProcessing = ((CfaCatalog.ProcessingOptions)context).ApplyLowLevelProcessing;
			result.ApplyColorSpaceConversion = ((CfaCatalog.ProcessingOptions)context).ApplyColorSpaceConversion;
			result.ApplyToneCorrection = ((CfaCatalog.ProcessingOptions)context).ApplyToneCorrection;
			return result;
		}
		public override bool DetectFormat(ImageStream stream, ref IGDetectData detectData)
		{
			// Fast path: metadata already parsed as TIFF by an earlier filter is checked without
			// reading the stream again.
			if (detectData.Metadata != null)
			{
				 if (detectData.Metadata.Format == TiffMetadataFormat)
				 {
					 return IsSupported((ImGearMetadataTree)detectData.Metadata.Child);
				 }
			}
			MetadataValueReader format = (MetadataValueReader)ImGearFileFormats.Filters.Get(TiffFormatId);
			if (format.DetectFormat(stream, ref detectData))
			{
				MetadataValueReader.TiffPageInfo page = (MetadataValueReader.TiffPageInfo)format.ReadPageInfo(stream, 0, true, format.CreateLoadOptions(), new IGDetectData(), new ImGearLoadOptions());
				ImGearMetadataTree pageTree = page.GetMetadata();
				// A file that parses as TIFF but yields an empty tree is rejected.
				if (pageTree != null && pageTree.Children.Count > 0)
				{
					ImGearMetadataHead meta = new ImGearMetadataHead(TiffMetadataFormat);
					meta.Child = pageTree.Clone();
					detectData.Metadata = meta;
					// The parsed tree is stored in detectData so ReadPageInfo can skip a second TIFF
					// parse.
					CfaCatalog.LoadMetadata(stream, detectData, 0L);
					return IsSupported(pageTree);
				}
			}
			return false;
		}
		/// <summary>
		/// Performs the full model lookup only to compare its result against UNKNOWN; the pixel
		/// bytes it returns are discarded.
		/// </summary>
		private bool IsSupported(ImGearMetadataTree tree)
		{
			byte[] pixelData = null;
			return ReadCameraInfo(ref tree, out pixelData).ModelID != CameraModel.UNKNOWN;
		}
		/// <summary>
		/// Resolves the camera entry from the tree's model string and also returns pixel bytes when
		/// they are embedded in the metadata.
		/// </summary>
		private CameraInfo ReadCameraInfo(ref ImGearMetadataTree tree, out byte[] pixelData)
		{
			pixelData = null;
			string model = string.Empty;
			CameraPropertyFactory factory = new CameraPropertyFactory(this.m_SupportedCameras);

			// Pixel bytes are taken from leaf 46275 only when leaf 46279 is also present;
			// otherwise pixelData stays null.
			ImGearMetadataLeaf leaf = CfaCatalog.FindLeaf(tree, 46279);
			if (leaf != null)
			{
				leaf = CfaCatalog.FindLeaf(tree, 46275);
				if (leaf != null)
				{
					pixelData = (leaf.Data as byte[]);
				}
			}
			// The byte data of leaf 50459 is parsed as its own TIFF; a non-empty result replaces
			// the caller's tree through the ref parameter.
			leaf = CfaCatalog.FindLeaf(tree, 50459);
			if (leaf != null && leaf.Data is byte[])
			{
				MetadataValueReader format = (MetadataValueReader)ImGearFileFormats.Filters.Get(TiffFormatId);
				using(ImageStream buf = ImageStream.FromBytes(leaf.Data as byte[]))
				{
					MetadataValueReader.TiffPageInfo page = (MetadataValueReader.TiffPageInfo)format.ReadPageInfo(buf, 0, true, format.CreateLoadOptions(), new IGDetectData(), new ImGearLoadOptions());
					ImGearMetadataTree pageTree = page.GetMetadata();
					if (pageTree != null && pageTree.Children.Count > 0)
					{
						tree = pageTree;
					}
				}
			}
			ImGearMetadataTree makerNoteTree = CfaCatalog.FindImageTree(tree);
			if (makerNoteTree != null)
			{
				leaf = CfaCatalog.FindLeaf(makerNoteTree, 21);
				if (leaf != null && leaf.Data is string)
				{
					model = (string)leaf.Data;
				}
			}
			// An empty or missing model string fails this prefix test, so files without a model
			// leaf are reported as unknown.
			if (!model.StartsWith(StringPoolOne.DecodeEntry(1689761905)))
			{
				return CameraPropertyFactory.CreateUnknown();
			}
			// Removes the prefix and one following character before the lookup, and only when the
			// model string is longer than those characters together.
			if (model.Length > StringTables.LazyStringTable.GetString(1689761895).Length + 1)
			{
				model = model.Remove(0, StringTables.StringPoolOne.DecodeEntry(1689761894).Length + 1);
			}
			return factory.FindByModel(model);
		}
		public override ImGearRasterPage CreateSensorPage(FilterContext context)
		{
			ImGearRasterPage sensorPage = base.CreateSensorPage(context);
			// The orientation read from the TIFF orientation tag is passed on to the sensor page;
			// it stays TOP_LEFT when the tag is absent.
			sensorPage.Orientation = new ImGearOrientation((context as RawImageInfo).Orientation);
			return sensorPage;
		}
		public override void DecodePage(ImGearRasterPage page, ImageStream stream, FilterContext context)
		{
			RawImageInfo imageInfo = context as RawImageInfo;
			// Without embedded bytes the base decoder reads the file stream directly, starting at
			// PixelDataOffset.
			if (imageInfo.PixelData == null)
			{
				base.DecodePage(page, stream, context);
			}
			else
			{
				using (ImageStream buf = ImageStream.FromBytes(imageInfo.PixelData))
				{
					// The temporary buffer gets the file's byte order so that multi-byte samples
					// are read the same way as they would be from the file.
					buf.SetByteOrder(stream.GetByteOrder());
					base.DecodePage(page, buf, context);
				}
			}
		}
		public override IFormatReader CreateTileReader(ImageStream stream, int pageIndex, bool loadMetadata, DecodeContext context)
		{
			return new TiffPage(stream);
		}
		public override ImGearRasterPage ReadThumbnail(IFormatReader reader)
		{
			TiffPage tiffPage = (TiffPage)reader;
			return tiffPage.m_TIFFormat.CreateSensorPage(tiffPage.m_TIFHeader);
		}

		public override void WritePage(ImGearRasterPage page, ImageStream stream, IFormatReader reader)
		{
			TiffPage tiffPage = (TiffPage)reader;
			tiffPage.m_TIFFormat.DecodePage(page, stream, tiffPage.m_TIFHeader);
		}

		/// <summary>
		/// Reader that keeps the TIFF filter and the page-0 context it produced, so thumbnail reads
		/// go through the TIFF filter.
		/// </summary>
		internal class TiffPage : IFormatReader
		{
			public FilterContext m_TIFHeader;
			public FileFilter m_TIFFormat;

			public TiffPage(ImageStream stream)
			{
				// Rewinds first, since the stream may already have been advanced by earlier reads.
				stream.Seek(0L, StreamSeekOrigin.Begin);
				m_TIFFormat = ImGearFileFormats.Filters.Get(TiffFormatId);
				m_TIFHeader = m_TIFFormat.ReadPageInfo(stream, 0, true, m_TIFFormat.CreateLoadOptions(), new IGDetectData(), new ImGearLoadOptions());
			}
      public override ImGearCompressions GetCompression()
			{
					return m_TIFHeader.GetCompression();
			}
		}
		/// <summary>
		/// Decode context for a Hasselblad page, adding embedded pixel bytes and orientation to the
		/// shared camera metadata.
		/// </summary>
		internal class RawImageInfo : CfaCatalog.CameraMetadata
		{
			public byte[] PixelData;
			public ImGearOrientationModes Orientation = TopLeftOrientation;

			public RawImageInfo(ImageStream stream)
			{
			}

      public override ImGearCompressions GetCompression()
			{
					return RawDataCompression;
			}

			public void ParseMetadata(ImGearMetadataTree tree)
			{
				CfaCatalog.ReadTiffTags(this, tree);
				// Sensor geometry, sample layout and the strip offset come from the SubIFDs child;
				// orientation is read from the top-level tree.
				ImGearMetadataTree subTree = tree.Children.GetByTag(SubIfdsTag);
				ImGearMetadataLeaf leaf = CfaCatalog.FindLeaf(subTree, 256);
				if (leaf != null)
				{
					SensorWidth = MetadataValueReader.ToInt32(leaf.Data);
				}
				leaf = CfaCatalog.FindLeaf(subTree, 257);
				if (leaf != null)
				{
					SensorHeight = MetadataValueReader.ToInt32(leaf.Data);
				}
				leaf = CfaCatalog.FindLeaf(subTree, 258);
				if (leaf != null)
				{
					BitsPerSample = MetadataValueReader.ToInt32(leaf.Data);
				}
				leaf = CfaCatalog.FindLeaf(subTree, 277);
				if (leaf != null)
				{
					SamplePerPixel = MetadataValueReader.ToInt32(leaf.Data);
				}
				leaf = CfaCatalog.FindLeaf(subTree, 273);
				if (leaf != null)
				{
					PixelDataOffset = MetadataValueReader.ToInt32(leaf.Data);
				}
				leaf = tree.Children.GetLeafByTag(OrientationTag);
				if (leaf != null)
				{
					Orientation = (ImGearOrientationModes)MetadataValueReader.ToInt32(leaf.Data);
				}
				leaf = CfaCatalog.FindLeaf(tree, 50728);
				ImGearRationalInt[] rationals;
				// White balance multipliers are the reciprocals of the three rationals; for
				// example, 0.5, 1.0 and 0.8 give 2.0, 1.0 and 1.25, and fewer than three values
				// leave neutral multipliers.
				if (leaf != null && (rationals = leaf.Data as ImGearRationalInt[]) != null && rationals.Length >= 3)
				{
					WhiteBalance = new double[3]
					{
						1.0 / rationals[0].ToDouble(),
						1.0 / rationals[1].ToDouble(),
						1.0 / rationals[2].ToDouble()
					};
				}
				else
				{
					WhiteBalance = new double[3] { 1.0, 1.0, 1.0 };
				}
				// Depends on CameraProperty, which ReadPageInfo assigns before calling this
				// method.
				UniqCameraModel = StringPoolOne.DecodeEntry(1689761905) + StringTables.StringPoolOne.DecodeEntry(1689761825) + CameraProperty.Model;
			}

			public void BuildMetadata(ImGearMetadataTree tree)
			{
				// Builds a CameraRaw tree whose children are the generated camera tree, the given
				// TIFF tree and, when present, a black level tree.
				m_Metadata = new ImGearMetadataTree(CameraMetadataFormat, 1300);
				m_Metadata.Children.Add(BuildMetadataTree(false));
				m_Metadata.Children.Add(tree);
				ImGearMetadataTree blackLevelTree = BuildBlackLevelMetadata(ref BlackLevel);
				if (blackLevelTree != null)
				{
					m_Metadata.Children.Add(blackLevelTree);
				}
			}
		}	
  }
}
