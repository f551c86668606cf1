/*
 * Opens a Canon raw file as a TIFF to read its page header and camera model, then looks for an
 * embedded JPEG through the TIFF metadata. The constructor reads the TIFF header first and then
 * hands the same stream to JPEGLoader. When the metadata lookups fail, the JPEG fields keep their
 * default values. GetCompression reports JPEG in every case.
 */
using ImageGear.Core;
using ImageGear.Formats;

namespace CameraRaw
{
	partial class CanonRawFormat
	{
		internal partial class CanonRawPageSource : IFormatReader
		{
			public FileFilter m_TIFFormat;
			public FilterContext m_TIFHeader;
			public CameraModel m_CameraModelID;

			public FileFilter m_JPGFormat;
			public FilterContext m_JPGHeader;
			public long m_JPGoffset;

			public CanonRawPageSource(ImageStream iStream)
			{
				m_TIFFormat = ImGearFileFormats.Filters.Get(ImGearFormats.TaggedImageFileFormat);
				// Rewinds so the TIFF header is read from the start, whatever the stream's
				// position was.
				iStream.Seek(0, StreamSeekOrigin.Begin);
				m_TIFHeader = m_TIFFormat.ReadPageInfo(iStream, 0, true, m_TIFFormat.CreateLoadOptions(), new IGDetectData(), new ImGearLoadOptions());
				m_CameraModelID = new CanonRawFormat().FromMetadata(m_TIFHeader.GetMetadata()).ModelID;
				JPEGLoader(iStream);
			}

			/**************************************************
			*						Processing				  *
			**************************************************/
			/* CRW is just a TIFF with JPEG thumbs and/or an uncompressed image, so we just reconstruct
			the headers and return that image
			*/
			private void JPEGLoader(ImageStream iStream)
			{
				ImGearMetadataTree Metadata = new ImGearMetadataTree(ImGearMetadataFormats.TaggedImageFileFormat, 1100);
				CanonRawFormat.AppendMetadataNodes(iStream, ref Metadata);

				// If either lookup finds nothing, the method returns early and m_JPGoffset stays
				// 0.
				ImGearMetadataNode MetaNode = CanonRawPage.FindChildByTag(Metadata, 20, 0);
				if (MetaNode == null)
					return;

				ImGearMetadataLeaf MetaLeaf = FindLeaf((ImGearMetadataTree)MetaNode, 513);
				if (MetaLeaf == null)
					return;

				// The leaf value is used as an absolute stream position for the JPEG data.
				m_JPGoffset = MetadataValueReader.ToInt32(MetaLeaf.Data);
				m_JPGFormat = ImGearFileFormats.Filters.Get(ImGearFormats.JPG); // JPEG
				// Positions the stream at the JPEG data before its reader is created.
				iStream.Seek(m_JPGoffset, StreamSeekOrigin.Begin);		
				m_JPGHeader = m_JPGFormat.CreateReader(iStream, 0, false, m_JPGFormat.CreateLoadOptions());
			}

			public override ImGearCompressions GetCompression()
			{
				return ImGearCompressions.JPEG;
			}
		}
	}
}
