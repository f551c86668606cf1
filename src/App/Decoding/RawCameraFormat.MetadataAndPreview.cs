/*
 * Reads camera settings from a raw camera file's TIFF-style metadata and opens the JPEG preview
 * stored inside it. RawMetadataBuilder must have CameraProperty set first. ParseMetadata then
 * fills sizes, names and levels, and BuildMetadata assembles the output tree. EmbeddedJpeg finds
 * the preview offset and keeps a JPEG reader context for it.
 */
using System;
using ImageGear.Core;
using ImageGear.Formats;
using CameraRaw;

namespace App.Decoding
{
	internal sealed partial class RawCameraFormat : CfaCatalog
	{
		internal class RawMetadataBuilder : CfaCatalog.CameraMetadata
		{
			public RawMetadataBuilder()
			{
			}

			/// <summary>
			/// Does nothing without an image subtree. White balance is set only from a four-value
			/// entry, keeping the first, second and fourth values, so [a, b, c, d] becomes [a, b,
			/// d]. Any other count leaves WhiteBalance unchanged.
			/// </summary>
			private void ReadLevels(ImGearMetadataTree tree)
			{
				ImGearMetadataTree imageTree = CfaCatalog.FindImageTree(tree);
				if (imageTree == null)
				{
					return;
				}
				ImGearMetadataLeaf leaf = CfaCatalog.FindLeaf(imageTree, 512);
				if (leaf != null)
				{
					BlackLevel = MetadataValueReader.ToInt32Array(leaf.Data);
				}
				leaf = CfaCatalog.FindLeaf(imageTree, 513);
				if (leaf == null)
				{
					return;
				}
				int[] array = MetadataValueReader.ToInt32Array(leaf.Data);
				if (array.Length == 4)
				{
					WhiteBalance = new double[3];
					WhiteBalance[0] = Convert.ToDouble(array[0]);
					WhiteBalance[1] = Convert.ToDouble(array[1]);
					WhiteBalance[2] = Convert.ToDouble(array[3]);
				}
			}

			private void ReadSensorInfo(ImGearMetadataTree tree)
			{
				// Generic tags are read first, so the width and height found below override them
				// when present.
				CfaCatalog.ReadTiffTags(this, tree);
				ImGearMetadataLeaf leaf = CfaCatalog.FindLeaf(tree, 256);
				if (leaf != null)
				{
					base.SensorWidth = MetadataValueReader.ToInt32(leaf.Data);
				}
				leaf = CfaCatalog.FindLeaf(tree, 257);
				if (leaf != null)
				{
					base.SensorHeight = MetadataValueReader.ToInt32(leaf.Data);
				}
				// An empty unique name falls back to a name composed from fixed prefixes and the
				// reported model.
				if (base.CameraProperty.UniqName.Length == 0)
				{
					base.UniqCameraModel = "IST " + "Pentax *ist " + base.CameraProperty.Model;
					return;
				}
				base.UniqCameraModel = base.CameraProperty.UniqName;
			}

			public void ParseMetadata(ImGearMetadataTree tree)
			{
				this.ReadSensorInfo(tree);
				this.ReadLevels(tree);
			}

			public void BuildMetadata(ImGearMetadataTree tree)
			{
				// The children are the camera subtree (built with true only for the K10D), then
				// the given tree, then a black-level subtree when one is returned. The given tree
				// is attached as is.
				m_Metadata = new ImGearMetadataTree(RawMetadataFormat, 1300);
				if (base.CameraProperty.ModelID == CfaCatalog.CameraModel.PENTAX_K10D)
				{
					this.m_Metadata.Children.Add(this.BuildMetadataTree(true));
				}
				else
				{
					this.m_Metadata.Children.Add(this.BuildMetadataTree(false));
				}
				this.m_Metadata.Children.Add(tree);
				ImGearMetadataTree blackLevelTree = this.BuildBlackLevelMetadata(ref this.BlackLevel);
				if (blackLevelTree != null)
				{
					this.m_Metadata.Children.Add(blackLevelTree);
				}
			}

			public override ImGearCompressions GetCompression()
			{
					if (base.CameraProperty.ModelID == CfaCatalog.CameraModel.PENTAX_K10D)
					{
						return K10DCompression;
					}
					return DefaultCompression;
			}
		}

		internal class EmbeddedJpeg : IFormatReader
		{
			public int m_JPEGStartPosition;

			public CameraMetadataTypes.JpegContext m_JPGHeader;

			public FileFilter m_JPGFormat;

			public EmbeddedJpeg(ImageStream stream)
			{
				// Rewinds because the page info is read from the file start, using page index 1.
				stream.Seek(0L, StreamSeekOrigin.Begin);
				MetadataValueReader tiffFilter = (MetadataValueReader)ImGearFileFormats.Filters.Get(TiffFormatId);
				MetadataValueReader.TiffPageInfo pageInfo = (MetadataValueReader.TiffPageInfo)tiffFilter.ReadPageInfo(stream, 1, true, tiffFilter.CreateLoadOptions(), new IGDetectData(), new ImGearLoadOptions());
				ImGearMetadataTree previewTree = (ImGearMetadataTree)pageInfo.GetMetadata().Clone();
				ImGearMetadataLeaf leaf = CfaCatalog.FindLeaf(previewTree, 513);
				if (leaf != null)
				{
					this.m_JPEGStartPosition = MetadataValueReader.ToInt32(leaf.Data);
				}
				// Without an offset entry, the position keeps its default of 0.
				stream.Seek(this.m_JPEGStartPosition, StreamSeekOrigin.Begin);
				this.m_JPGFormat = ImGearFileFormats.Filters.Get(JpegFormatId);
				this.m_JPGHeader = (CameraMetadataTypes.JpegContext)this.m_JPGFormat.CreateReader(stream, 0, false, this.m_JPGFormat.CreateLoadOptions());
			}

			public override ImGearCompressions GetCompression()
			{
					return EmbeddedCompression;
			}
		}
	}
}
