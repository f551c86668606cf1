/*
 * Builds the page description of a raw file from its metadata tree and its JPEG header.
 * ApplyMetadata reads TIFF tags first, because GetMakerNoteData branches on the model they set; it
 * then either derives white balance from the camera property or lets ReadRawDirectory supply the
 * strip offset, slice layout and curve. ReadFrameHeader relies on the PixelDataOffset set there:
 * it peeks at the JPEG frame header to detect sRAW, takes the geometry from it in that case, and
 * restores the stream position. AddMetadataNode rebuilds m_Metadata from the derived values.
 */
using System;

using ImageGear.Core;
using ImageGear.Formats;
using StringTables;
using App.Decoding;

namespace CameraRaw
{
	partial class CanonRawFormat
	{
		/// <summary>
		/// Slice layout from a three-value tag: the count and width of the leading slices, then the
		/// width of the last one.
		/// </summary>
		internal class SliceDescriptor {
		    public int           FirstSlicesCount;
		    public int           FirstSlicesWidth;
		    public int           LastSliceWidth;
		
		    public SliceDescriptor( int slicesCount,
		                               int sliceWidth, int lastSliceWidth ) {
		        this.FirstSlicesCount = slicesCount;
		        this.FirstSlicesWidth = sliceWidth;
		        this.LastSliceWidth   = lastSliceWidth;
		    }
		};

		internal class CanonRawPage : CfaCatalog.CameraMetadata
		{
			private const int CameraRawMetadataId = 1300;

			/**************************************************
			*						Variables				  *
			**************************************************/
			public SliceDescriptor SliceDesc;
			/// <summary>
			/// Four multipliers read from the maker note after the white balance; they stay zero
			/// when the array is too short.
			/// </summary>
			public int[] SRawMul;
			public bool IsSRaw;
			public int SRawHSampling;
			public int SRawVSampling;
			public uint UniqueID;
			public short[] Curve;
			public ImGearOrientationModes Orientation = ImGearOrientationModes.TOP_LEFT;

			public CanonRawPage()
			{
			}

			/**************************************************
			*						Processing				  *
			**************************************************/
			//Gets the camera specific values from the maker note
			private void GetMakerNoteData(ImGearMetadataTree Metadata)
			{
				// Nothing is changed when FindImageTree finds no maker-note branch.
				ImGearMetadataTree MetaBranch = FindImageTree(Metadata);
				if (MetaBranch == null)
					return;

				ImGearMetadataLeaf MetaLeaf = null;

				if (CameraProperty.ModelID == CameraModel.CANON_POWERSHOT_G9)
				{
					// For this model the white-balance record is chosen by the shot-info index
					// (words 6 and 7 of tag 4, used only for arrays of 27 to 34 words) through the
					// indx table; an index outside 0..17 uses record 0.
					int index = 0;

					MetaLeaf = FindLeaf(MetaBranch, 4);
					if (MetaLeaf != null && MetaLeaf.Data is short[])
					{
						short[] shotInfo = MetaLeaf.Data as short[];
						if (shotInfo.Length > 26 && shotInfo.Length < 35)
						{
							index = (shotInfo[6] << 16) + shotInfo[7];
						}
					}

					MetaLeaf = FindLeaf(MetaBranch, 41);
					if (MetaLeaf != null && MetaLeaf.Data is byte[])
					{
						byte[] wbData = (MetaLeaf.Data as byte[]);
						int[] indx = {0, 1, 2, 3, 4, 7, 8, 0, 0, 0, 0, 0, 0, 0, 5, 8, 9, 6};

						// Records are 32 bytes long after an 8-byte head; e.g. index 5 maps to 7,
						// which gives offset 232.
						int Offset = 8 + 32 * (index >= 0 && index < 18 ? indx[index] : 0);
						if (wbData.Length >= Offset + 8)
						{
							int[] RGGB = ArrayHelper.ReadUInt16Values(4, wbData, Offset, ByteOrder.LittleEndian);

							WhiteBalance = new double[4];
							for (int i = 0; i < 4; i++)
								WhiteBalance[i ^ (i >> 1) ^ 1] = RGGB[i];
						}
					}
				}

				MetaLeaf = FindLeaf(MetaBranch, 16);
				if (MetaLeaf != null && MetaLeaf.Data is int)
					UniqueID = MetadataValueReader.ToUInt32(MetaLeaf.Data);

				MetaLeaf = FindLeaf(MetaBranch, 129);
				if (MetaLeaf != null)
					PixelDataOffset = MetadataValueReader.ToInt32(MetaLeaf.Data);

				// Tag 16385 may overwrite the white balance set above.
				MetaLeaf = FindLeaf(MetaBranch, 16385);
				if (MetaLeaf == null || !(MetaLeaf.Data is System.Array))
					return;

				// Data that is not an int array is taken as bytes forming little-endian 16-bit
				// words; an odd last byte is dropped.
				int[] metaW = MetadataValueReader.ToInt32Array(MetaLeaf.Data);
				if (metaW == null)
				{
					byte[] metaB = MetaLeaf.Data as byte[];
					if (metaB == null)
						return;

					metaW = new int[metaB.Length / 2];
					for (int i = 0; i < (metaB.Length / 2); i++)
					{
						metaW[i] = metaB[i * 2] | (metaB[i * 2 + 1] << 8);
					}
				}

				int offset;
				// The array length picks where the four values start, and unknown lengths use 63.
				// Example: for 582 words, white balance comes from words 25-28 and SRawMul from
				// words 40-43.
				if (metaW.Length == 582)
					offset = 25;
				else if (metaW.Length == 653)
					offset = 34;
				else if (metaW.Length == 2560)
					offset = 71;
				else
					offset = 63;

				if (metaW.Length < offset + 4)
					return;

				WhiteBalance = new double[4];
				for (int i = 0; i < 4; i++, offset++)
					WhiteBalance[i ^ (i >> 1)] = metaW[offset];

				WhiteBalance = (double[])ArrayHelper.Resize(WhiteBalance, 3);

				// For this model an ascending triple is dropped, which leaves WhiteBalance null.
				if (CameraProperty.ModelID == CameraModel.CANON_EOS_1DMarkIII &&
					WhiteBalance[2] >= WhiteBalance[1] && WhiteBalance[1] >= WhiteBalance[0])
				{
					WhiteBalance = null;
				}

				SRawMul = new int[4];
				// After the loop, offset already points 4 past the start, so SRawMul begins 15
				// words after it.
				offset += 11;
				if (metaW.Length < offset + 4)
					return;

				for (int b = 0; b < 4; b++, offset++)
				{
					SRawMul[b ^ (b >> 1)] = metaW[offset];
				}
			}

			private void ReadBaseTags(ImGearMetadataTree Metadata)
			{
				CfaCatalog.ReadTiffTags(this, Metadata);
				// The model key is two string-pool entries followed by the model name.
				UniqCameraModel = StringPoolOne.DecodeEntry(1689761842) + StringTables.StringPoolOne.DecodeEntry(1689761825) + CameraProperty.Model;

				ImGearMetadataLeaf MetaLeaf = Metadata.Children.GetLeafByTag(ImGearTIFTagIDs.Orientation);
				if (MetaLeaf == null)
					return;

				int orientation = MetadataValueReader.ToInt32(MetaLeaf.Data);
				// Only values defined in the orientation enum are taken; any other value keeps
				// TOP_LEFT.
				if (Enum.IsDefined(typeof(ImGearOrientationModes), orientation))
					Orientation = (ImGearOrientationModes)orientation;
			}

			/// <summary>
			/// Returns the child with the given tag after passing over skip earlier matches, so
			/// skip 0 gives the first; a negative skip returns null.
			/// </summary>
			internal static ImGearMetadataNode FindChildByTag(ImGearMetadataTree Metadata, int tag, int skip)
			{
				for (int i = 0; i < Metadata.Children.Count && skip >= 0; i++)
				{
					if (Metadata.Children[i].Tag != tag)
						continue;

					if (skip == 0)
						return Metadata.Children[i];

					skip--;
				}

				return null;
			}

			private void ReadRawDirectory(ImGearMetadataTree Metadata)
			{
				// Uses the third child tagged 20 when it is a tree, and otherwise the second child
				// tagged 330.
				ImGearMetadataNode MetaNode = FindChildByTag(Metadata, 20, 2);
				if (MetaNode == null || !(MetaNode is ImGearMetadataTree))
					MetaNode = FindChildByTag(Metadata, 330, 1);

				ImGearMetadataTree MetaBranch = MetaNode as ImGearMetadataTree;
				if (MetaBranch == null)
					return;

				// Tag 273 (TIFF StripOffsets) gives the pixel data offset and replaces any value
				// taken from the maker note.
				ImGearMetadataLeaf MetaLeaf = FindLeaf(MetaBranch, 273);
				if (MetaLeaf != null)
					PixelDataOffset = MetadataValueReader.ToInt32(MetaLeaf.Data);

				MetaLeaf = FindLeaf(MetaBranch, 50752);
				if (MetaLeaf != null)
				{
					int[] sliceMetaW = MetadataValueReader.ToInt32Array(MetaLeaf.Data);
					// Only a three-value tag becomes a SliceDescriptor; otherwise SliceDesc is
					// left unchanged.
					if (sliceMetaW != null && sliceMetaW.Length == 3)
					{
						SliceDesc = new SliceDescriptor( sliceMetaW[0], sliceMetaW[1], sliceMetaW[2] );
					}
				}

				MetaLeaf = FindLeaf(MetaBranch, 291);
				if (MetaLeaf != null && MetaLeaf.Data is short[])
				{
					Curve = MetaLeaf.Data as short[];
					// Entry 200 of the curve becomes the black level when the curve has more than
					// 200 entries.
					if (Curve.Length > 200)
						CameraProperty.BlackLevelValue = Curve[200];
				}
			}

			/// <summary>
			/// Set value of BlackLevelRect property
			/// </summary>
			public void SetBlackLevelRect()
			{
				// Both branches set the left margin strip, from MarginTop down to ImageHeight;
				// other models leave BlackLevelRect unchanged.
				switch (CameraProperty.ModelID) {
					case CameraModel.CANON_EOS_1D: {
						BlackLevelRect = new ImGearRectangle( new ImGearPoint(  0, MarginTop ), new ImGearPoint( MarginLeft, ImageHeight ) );
						break;
					}
					case CameraModel.CANON_EOS_1DS:
					case CameraModel.CANON_EOS_D2000C: {
						BlackLevelRect = new ImGearRectangle( new ImGearPoint(  0, MarginTop ), new ImGearPoint( MarginLeft, ImageHeight ) );
						break;
					}
					default:
						break;
				}
			}

			public void ApplyMetadata(ImGearMetadataTree Metadata)
			{
				ReadBaseTags(Metadata);
				GetMakerNoteData(Metadata);

				// These two models take white balance from the camera property and skip the raw
				// directory, so their PixelDataOffset comes only from the maker note and SliceDesc
				// and Curve stay unset.
				if (CameraProperty.ModelID == CameraModel.CANON_EOS_1D || CameraProperty.ModelID == CameraModel.CANON_EOS_1DS)
				{
					WhiteBalance = CfaCatalog.CameraMetadata.ComputeWhiteBalance(CameraProperty);
					WhiteBalance = (double[])ArrayHelper.Resize( WhiteBalance, 3 );	// inverse to RGBE
				}
				else
				{
					ReadRawDirectory(Metadata);
				}
			}

			public void AddMetadataNode(ImGearMetadataTree Children)
			{
				// Each call replaces m_Metadata with the generated tree, the given children and,
				// when BuildBlackLevelMetadata returns one, a black-level branch.
				m_Metadata = new ImGearMetadataTree( (ImGearMetadataFormats)CameraRawMetadataId, CameraRawMetadataId );
				m_Metadata.Children.Add( BuildMetadataTree(false) );
				m_Metadata.Children.Add(Children);

				ImGearMetadataTree MetaBranch = BuildBlackLevelMetadata(ref BlackLevel);
				if (MetaBranch != null)
				{
					m_Metadata.Children.Add(MetaBranch);
				}
			}

			public void ReadFrameHeader(ImageStream iStream)
			{
				// The caller's position is restored at the end, so the header is only peeked at.
				long offset = iStream.GetPosition();

				iStream.Seek(this.PixelDataOffset, StreamSeekOrigin.Begin);

				// Read up to the start of the image.
				JpegDecoder Reader = new JpegDecoder();

				JpegDecoder.StreamData Data = Reader.ReadInfo(iStream, new JpegDecoder.ReadSettings());
				// sRAW is recognized by three components whose first has horizontal sampling 2;
				// other files keep their existing geometry.
				IsSRaw = (Data.SOF.Components.Length == 3 && Data.SOF.Components[0].GetHorzSampling() == 2);
				if (IsSRaw)
				{
					SensorWidth = Data.SOF.Width;
					ImageWidth = Data.SOF.Width;
					SensorHeight = Data.SOF.Height;
					ImageHeight = Data.SOF.Height;

					// Two widths are trimmed, 3344 to 3272 and 3872 to 3866, while the sensor
					// width stays untrimmed.
					if (ImageWidth == 3344)
					{
						ImageWidth -= 72;
					}
					else if (ImageWidth == 3872)
					{
						ImageWidth -= 6;
					}

					MarginLeft = 0;
					MarginTop = 0;
					
					SamplePerPixel = Data.SOF.Components.Length;
					BitsPerSample = ((byte)Data.SOF.Precision);
					SRawHSampling = Data.SOF.Components[0].GetHorzSampling();
					SRawVSampling = Data.SOF.Components[0].GetVertSampling();
				}

				iStream.SetPosition(offset);
			}

			public override ImGearCompressions GetCompression()
			{
				return ImGearCompressions.JPEG;
			}
		}
	}
}
