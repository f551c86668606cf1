/*
 * Recognizes and reads the 3FR raw format by reusing the generic TIFF filter for both detection
 * and decoding. DetectFormat obtains a TIFF metadata tree and accepts the file only when
 * GetCameraInfo finds a listed model and the expected main-image and sub-image layout.
 * ReadPageInfo builds a RawImageInfo page header from the same tree and takes its processing
 * switches from the decode context. CreateTileReader makes a TiffRawSource that reads the TIFF
 * page header at once. ReadThumbnail and WritePage then hand that stored header back to the TIFF
 * filter.
 */
using System;
using ImageGear.Core;
using ImageGear.Formats;

namespace CameraRaw
{
    /// <summary>
    /// Represents information on a 3FR TIFF based format. This class is
    /// used by the 3FR loader.
    /// </summary>
    ///
    sealed class TiffRawFormat : CfaCatalog
    {
        public TiffRawFormat()
        {
            InitializeFormat();
        }

        void InitializeFormat()
        {
            m_ID = ImGearFormats.CAMERARAW_3FR;
            m_Name = "TIF";
            m_FullName = "Hasselblad Compressed Raw";
            m_DefaultExtension = "3FR";
        }

        /// <summary>
        /// Builds a new one-entry table on each call, which GetCameraInfo gives to
        /// CameraPropertyFactory so FindByModel can match the file's model string.
        /// </summary>
        CameraInfo[] GetCameraTable()
        {
            CameraInfo[] table =
            {
                new CameraInfo( "3FR", "IXpress 528 MP", CameraModel.MAMIYA_ZD, 12, CfaLayout.RGGB_2x2, 0, 0, 0, 0, 0, 0, 0, 0, 4000, 0d )
            };
            return table;
        }

        public override FilterContext ReadPageInfo( ImageStream stream, int pageIndex, bool loadMetadata, DecodeContext context,
            IGDetectData detectData, ImGearLoadOptions options )
        {
            // The tree attached by detection is reused when present, so the stream is parsed again
            // only when detection supplied none.
            ImGearMetadataTree tree = null;
            if ( detectData != null && detectData.Metadata != null )
                tree = (ImGearMetadataTree)detectData.Metadata.Child;

            // Without detection data the tree is read from offset 0 with the TIFF filter, and a
            // null tree raises NotSupported.
            if ( tree == null )
            {
                // Read image properties using a generic TIF reader
                MetadataValueReader reader = (MetadataValueReader)ImGearFileFormats.Filters.Get(
                    ImGearFormats.TaggedImageFileFormat );
                tree = reader.ReadMetadataTree( stream, 0L );
                if ( tree == null )
                    ImGearException.ThrowError(
                        ImGearErrorCodes.NotSupported,
                        "Not a valid 3FR file." );
            }

            RawImageInfo info = new RawImageInfo();
            // An unsupported camera does not stop the read here, because GetCameraInfo returns the
            // unknown entry rather than throwing.
            info.CameraProperty = GetCameraInfo( tree, stream );
            info.CopyFromCameraProperty();

            info.ParseMetadata( tree );
            // Metadata is built only on request, and BuildMetadata attaches the given tree under a
            // new CameraRaw root.
            if ( loadMetadata )
                info.BuildMetadata( (ImGearMetadataTree)tree.Clone() );

            // The cast requires the decode context to be a ProcessingOptions, and otherwise throws
            // InvalidCastException.
            ProcessingOptions processing = (ProcessingOptions)context;
            info.ApplyLowLevelProcessing = processing.ApplyLowLevelProcessing;
            info.ApplyColorSpaceConversion = processing.ApplyColorSpaceConversion;
            info.ApplyToneCorrection = processing.ApplyToneCorrection;
            return info;
        }

        public override ImGearRasterPage CreateSensorPage( FilterContext context )
        {
            // The base sensor page gets the orientation that ParseMetadata read, or TOP_LEFT when
            // the Orientation tag is absent.
            ImGearRasterPage page = base.CreateSensorPage( context );
            page.Orientation = new ImGearOrientation(
                ( context as RawImageInfo ).Orientation );
            return page;
        }

        /// <summary>
        /// Counts direct children tagged 330, and GetCameraInfo requires exactly three; for
        /// example, children tagged 256, 330, 330, 330 give 3.
        /// </summary>
        int CountSubImages( ImGearMetadataTree tree )
        {
            int count = 0;

            for ( int i = 0; i < tree.Children.Count; ++i )
                if ( tree.Children[i].Tag == 330 /* TIFFTAG_SUBIFD */ )
                    count++;
            return count;
        }

        /// <summary>
        /// Returns the unknown entry at the first failed check: a missing model or photometric tag,
        /// non-RGB photometric, a SubIFD count other than three, no sub-image, array-valued
        /// bits-per-sample or samples-per-pixel, or no CFA pattern.
        /// </summary>
        private CameraInfo GetCameraInfo( ImGearMetadataTree tree, ImageStream stream )
        {
            // Check camera make/model first

            ImGearMetadataLeaf leaf = FindLeaf( tree, 271 /* TIFFTAG_MAKE */ );
            if ( leaf == null ) return CameraPropertyFactory.CreateUnknown();
            String make = (String)leaf.Data;
            leaf = FindLeaf( tree, 272 /* TIFFTAG_MODEL */ );
            if ( leaf == null ) return CameraPropertyFactory.CreateUnknown();
            String model = (String)leaf.Data;
            leaf = FindLeaf( tree, 262 /* TIFFTAG_PHOTOMETRIC */ );
            if ( leaf == null ) return CameraPropertyFactory.CreateUnknown();
            int photometric = MetadataValueReader.ToInt32( leaf.Data );
            if ( photometric != 2 /* TIFF_PHOTOMETRIC_RGB */ )
                return CameraPropertyFactory.CreateUnknown();
            if ( CountSubImages( tree ) != 3 ) return CameraPropertyFactory.CreateUnknown();

            ImGearMetadataTree subImage = tree.Children.GetByTag(
                ImGearTIFTagIDs.SubIFDs );
            if ( subImage == null ) return CameraPropertyFactory.CreateUnknown();

            // A tag missing from the sub-image leaves its value at 0, which the final test rejects
            // for every one of these fields.
            int width = 0, height = 0, subPhotometric = 0, samples = 0, compression = 0;

            leaf = FindLeaf( subImage, 256 /* TIFFTAG_IMAGEWIDTH */ );
            if ( leaf != null )
                width = MetadataValueReader.ToInt32( leaf.Data );
            leaf = FindLeaf( subImage, 257 /* TIFFTAG_IMAGELENGTH */ );
            if ( leaf != null )
                height = MetadataValueReader.ToInt32( leaf.Data );
            leaf = FindLeaf( subImage, 262 /* TIFFTAG_PHOTOMETRIC */ );
            if ( leaf != null )
                subPhotometric = MetadataValueReader.ToInt32( leaf.Data );
            leaf = FindLeaf( subImage, 258 /* TIFFTAG_BITSPERSAMPLE */ );
            // The bits-per-sample value, like samples-per-pixel below, must be a single value.
            if ( leaf != null && leaf.Data is Array )
                return CameraPropertyFactory.CreateUnknown();
            leaf = FindLeaf( subImage, 277 /* TIFFTAG_SAMPLESPERPIXEL */ );
            if ( leaf != null )
            {
                if ( leaf.Data is Array )
                    return CameraPropertyFactory.CreateUnknown();
                samples = MetadataValueReader.ToInt32( leaf.Data );
            }
            leaf = FindLeaf( subImage, 259 /* TIFFTAG_COMPRESSION */ );
            if ( leaf != null )
                compression = MetadataValueReader.ToInt32( leaf.Data );
            leaf = FindLeaf( subImage, 33422 /* TIFFTAG_CFAPATTERN */ );
            if ( leaf == null ) return CameraPropertyFactory.CreateUnknown();

            // Scan model database for suitable picture parameters:

            CameraPropertyFactory factory = new CameraPropertyFactory( GetCameraTable() );
            // A model string not in the table yields ModelID UNKNOWN.
            CameraInfo info = factory.FindByModel( model );

            // Every condition must hold. For example, a 100 by 80 CFA sub-image with compression 1
            // and one sample passes, while the same image with compression 7 returns the unknown
            // entry.
            if ( info.ModelID == CameraModel.UNKNOWN
                || compression != 1
                || subPhotometric != -32733 /* TIFF_PHOTOMETRIC_CFA */
                || samples != 1
                || height <= 0
                || width <= 0 )
                return CameraPropertyFactory.CreateUnknown();

            return info;
        }

        // File format properties section:

        private Boolean IsSupported(
            ImGearMetadataTree tree, ImageStream stream )
        {
            // A file counts as supported exactly when GetCameraInfo resolves a known model.
            return ( GetCameraInfo( tree, stream ).ModelID != CameraModel.UNKNOWN );
        }

        public override Boolean DetectFormat(
            ImageStream stream, ref IGDetectData detectData )
        {
            // A TIFF tree read during detection is reused. Otherwise ReadMetadata reads one, and a
            // null tree rejects the file.
            if ( detectData.Metadata != null
                && detectData.Metadata.Format == ImGearMetadataFormats.TaggedImageFileFormat )
                return IsSupported( (ImGearMetadataTree)detectData.Metadata.Child, stream );

            ImGearMetadataTree tree = ReadMetadata( stream, ref detectData );
            if ( tree != null )
                return IsSupported( tree, stream );
            return false;
        }

        // Image handling:

        public override IFormatReader CreateTileReader(
            ImageStream stream, int pageIndex, Boolean loadAll, DecodeContext context )
        {
            // TiffRawSource reads the TIFF page header when it is constructed, so the returned
            // reader is ready for ReadThumbnail and WritePage.
            return new TiffRawSource( stream );
        }

        public override ImGearRasterPage ReadThumbnail( IFormatReader reader )
        {
            // The reader must be the TiffRawSource from CreateTileReader, and the thumbnail is the
            // TIFF filter's sensor page built from its stored header.
            TiffRawSource source = (TiffRawSource)reader;
            return source.m_TIFFormat.CreateSensorPage( source.TifHeader );
        }

        public override void WritePage( ImGearRasterPage page, ImageStream stream, IFormatReader reader )
        {
            TiffRawSource source = (TiffRawSource)reader;
            // Decoding fills the given page through the TIFF filter, using the header read when
            // the reader was created.
            source.m_TIFFormat.DecodePage( page, stream, source.TifHeader );
        }

        /// <summary>
        /// Keeps the TIFF filter and the header it read, so later calls reuse them without reading
        /// the header again.
        /// </summary>
        internal class TiffRawSource : IFormatReader
        {
            public FileFilter m_TIFFormat;
            public FilterContext TifHeader;

            public TiffRawSource( ImageStream stream )
            {
                // Rewinds so the header is read from the start whatever the current position, for
                // page 0 with metadata loading on and fresh detect data and load options.
                stream.Seek( 0L, StreamSeekOrigin.Begin );
                m_TIFFormat = ImGearFileFormats.Filters.Get(
                            ImGearFormats.TaggedImageFileFormat );
                TifHeader = m_TIFFormat.ReadPageInfo( stream, 0,
                    true, m_TIFFormat.CreateLoadOptions(),
                    new IGDetectData(), new ImGearLoadOptions() );
            }

            /// <summary>
            /// Reports no compression, matching the compression value 1 that GetCameraInfo
            /// requires.
            /// </summary>
            public override ImGearCompressions GetCompression()
            {
                return ImGearCompressions.NONE;
            }
        }

		/// <summary>
		/// Represents 3FR TIFF page header.
		/// Encapsulates TIFF page header.
		/// </summary>
		internal class RawImageInfo : CameraMetadata
		{
            // TIF properties

			public ImGearOrientationModes Orientation =
				ImGearOrientationModes.TOP_LEFT;

			public RawImageInfo() {}

            public void ParseMetadata( ImGearMetadataTree tree )
            {
                // Generic TIFF tags are read first. The lines below then set orientation and
                // date/time from the main image, and size, samples and pixel offset from the
                // SubIFD tree.
                CfaCatalog.ReadTiffTags( this, tree );

                ImGearMetadataLeaf leaf = tree.Children.GetLeafByTag(
                    ImGearTIFTagIDs.Orientation );
                if ( leaf != null )
                    Orientation = (ImGearOrientationModes)
                        MetadataValueReader.ToInt32(
                        leaf.Data );

                leaf = CfaCatalog.FindLeaf( tree, 306 );
                if ( leaf != null )
                    DateTime = (String)leaf.Data;

                // Width and height are each stored twice, as image size and sensor size, so both
                // pairs start equal.
                ImGearMetadataTree subImage = tree.Children.GetByTag(
                    ImGearTIFTagIDs.SubIFDs );
                leaf = CfaCatalog.FindLeaf( subImage, 256 );
                if ( leaf != null )
                    ImageWidth = SensorWidth = MetadataValueReader.ToInt32(
                        leaf.Data );
                leaf = CfaCatalog.FindLeaf( subImage, 257 );
                if ( leaf != null )
                    ImageHeight = SensorHeight = MetadataValueReader.ToInt32(
                        leaf.Data );
                leaf = CfaCatalog.FindLeaf( subImage, 277 );
                if ( leaf != null )
                    SamplePerPixel = MetadataValueReader.ToInt32(
                        leaf.Data );

                // Tag 273 may list one offset per strip; MetadataValueReader.ToInt32 gives a single
                // number for the pixel data offset.
                leaf = CfaCatalog.FindLeaf( subImage, 273 );
                if ( leaf != null )
                    PixelDataOffset = MetadataValueReader.ToInt32(
                        leaf.Data );

                // White balance is fixed at 0, 1, 0 for the three channels instead of being read
                // from the file.
                WhiteBalance = new double [ 3 ]{ 0, 1, 0 };
            }

            /// <summary>
            /// The CameraRaw root gets, in order, the tree built from this header, the TIFF tree
            /// passed in, and black-level metadata when BuildBlackLevelMetadata returns one.
            /// </summary>
            public void BuildMetadata( ImGearMetadataTree tree )
            {
                m_Metadata = new ImGearMetadataTree(
                   ImGearMetadataFormats.CameraRaw, 1300 );

                m_Metadata.Children.Add(
                    BuildMetadataTree( false ) );

                m_Metadata.Children.Add( tree );
                ImGearMetadataTree blackLevel = BuildBlackLevelMetadata( ref BlackLevel );
                if ( blackLevel != null )
                    m_Metadata.Children.Add(
                        blackLevel );
            }

            /// <summary>
            /// As in TiffRawSource, the header reports no compression, consistent with the
            /// uncompressed sub-image that detection requires.
            /// </summary>
            public override ImGearCompressions GetCompression()
            {
                return ImGearCompressions.NONE;
            }
		}
    }
}
