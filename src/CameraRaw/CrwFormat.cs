/*
 * Reads a CIFF-structured camera raw file. It checks the file signature, walks the CIFF directory
 * records into a metadata tree, matches the camera against a built-in descriptor table, and fills
 * a CanonMetadataDecoder with sensor size, white balance, black-level area, timestamp and
 * orientation. DetectFormat parses the records once and stores the tree in the detect data.
 * ReadPageInfo works on a clone of that tree, or rereads it, and then runs the decoder steps in a
 * fixed order, because the TIFF/EXIF mapping searches the metadata tree built just before it.
 * CiffDirectoryReader recurses through nested directories with range and depth checks. JpegPreview
 * finds the embedded JPEG record and decodes it through the library's JPEG filter for thumbnails
 * and page data.
 */
namespace CameraRaw
{
	using System;
	using App.Decoding;
	using ImageGear.Core;
	using ImageGear.Formats;
	using StringTables;

	internal sealed partial class CrwFormat : CfaCatalog
    {
        // Library enumeration values.
        private const ImGearFormats FormatCrw = (ImGearFormats)52;
        private const ImGearErrorCodes ErrorBadFileFormat = ImGearErrorCodes.InvalidFormat;
        private const ImGearCompressions CompressionJpeg = ImGearCompressions.JPEG;
        private const ImGearCompressions CompressionCrw = (ImGearCompressions)21;

        private const ImGearNativeDataTypes NativeTypeNone = ImGearNativeDataTypes.None;
        private const ImGearNativeDataTypes NativeTypeByte = ImGearNativeDataTypes.Byte;
        private const ImGearNativeDataTypes NativeTypeShort = ImGearNativeDataTypes.Short;
        private const ImGearNativeDataTypes NativeTypeUShort = ImGearNativeDataTypes.UShort;
        private const ImGearNativeDataTypes NativeTypeUInt = ImGearNativeDataTypes.UInt;
        private const ImGearNativeDataTypes NativeTypeAscii = ImGearNativeDataTypes.Ascii;
        private const ImGearNativeDataTypes NativeTypeSRational = ImGearNativeDataTypes.SRational;
        private const ImGearNativeDataTypes NativeTypeRational = ImGearNativeDataTypes.Rational;

        private const ImGearMetadataFormats MetadataFormatTiff = ImGearMetadataFormats.TaggedImageFileFormat;
        private const ImGearMetadataFormats MetadataFormatExif = ImGearMetadataFormats.EXIF;
        private const ImGearMetadataFormats MetadataFormatCrw = ImGearMetadataFormats.CameraRaw;
        /// <summary>
        /// Format ids for the CIFF subtrees. GetTreeTag reuses these numbers as tree tags, and
        /// FindSubTree and GetWhiteBalanceIndex look trees up by them, so each value must stay
        /// distinct.
        /// </summary>
        private const ImGearMetadataFormats MetadataFormatCiff = (ImGearMetadataFormats)1301;
        private const ImGearMetadataFormats MetadataFormatCiffCameraSettings = (ImGearMetadataFormats)1302;
        private const ImGearMetadataFormats MetadataFormatCiffFocalLength = (ImGearMetadataFormats)1303;
        private const ImGearMetadataFormats MetadataFormatCiffShotInfo = (ImGearMetadataFormats)1304;
        private const ImGearMetadataFormats MetadataFormatCiffAfInfo = (ImGearMetadataFormats)1305;
        private const ImGearMetadataFormats MetadataFormatCiffImageInfo = (ImGearMetadataFormats)1306;
        private const ImGearMetadataFormats MetadataFormatDcraw = (ImGearMetadataFormats)4200;

        private const ImGearCIFFTagIDs CiffImageProps = ImGearCIFFTagIDs.ImageProps;
        private const ImGearCIFFTagIDs CiffCameraObject = ImGearCIFFTagIDs.CameraObject;
        private const ImGearCIFFTagIDs CiffExifInformation = ImGearCIFFTagIDs.ExifInformation;
        private const ImGearCIFFTagIDs CiffColorSpace = ImGearCIFFTagIDs.ColorSpace;

        private const ImGearDCRAWTagIDs DcrawImageWidth = ImGearDCRAWTagIDs.ImageWidth;
        private const ImGearDCRAWTagIDs DcrawImageHeight = ImGearDCRAWTagIDs.ImageHeight;
        private const ImGearDCRAWTagIDs DcrawMake = ImGearDCRAWTagIDs.Make;
        private const ImGearDCRAWTagIDs DcrawModel = ImGearDCRAWTagIDs.Model;
        private const ImGearDCRAWTagIDs DcrawDateTime = ImGearDCRAWTagIDs.DateTime;

        private const ImGearCIFFImageInfoTagIDs ImageInfoRotation = ImGearCIFFImageInfoTagIDs.Rotation;

        private const ImGearCIFFCanonCameraSettingsTagIDs CameraSettingsFlashMode = ImGearCIFFCanonCameraSettingsTagIDs.FlashMode;
        private const ImGearCIFFCanonCameraSettingsTagIDs CameraSettingsMeteringMode = ImGearCIFFCanonCameraSettingsTagIDs.MeteringMode;
        private const ImGearCIFFCanonCameraSettingsTagIDs CameraSettingsExposureMode = ImGearCIFFCanonCameraSettingsTagIDs.ExposureMode;

        private const ImGearCIFFShotInfoTagIDs ShotInfoTargetAperture = ImGearCIFFShotInfoTagIDs.TargetAperture;
        private const ImGearCIFFShotInfoTagIDs ShotInfoTargetExposureTime = ImGearCIFFShotInfoTagIDs.TargetExposureTime;
        private const ImGearCIFFShotInfoTagIDs ShotInfoExposureCompensation = ImGearCIFFShotInfoTagIDs.ExposureCompensation;
        private const ImGearCIFFShotInfoTagIDs ShotInfoWhiteBalance = ImGearCIFFShotInfoTagIDs.WhiteBalance;
        private const ImGearCIFFShotInfoTagIDs ShotInfoFNumber = ImGearCIFFShotInfoTagIDs.FNumber;

        private const ImGearCIFFFocalLengthTagIDs FocalLengthValue = ImGearCIFFFocalLengthTagIDs.FocalLength;

        private const ImGearOrientationModes OrientationTopLeft = ImGearOrientationModes.TOP_LEFT;
        private const ImGearOrientationModes OrientationBottomRight = ImGearOrientationModes.BOTTOM_RIGHT;
        private const ImGearOrientationModes OrientationRightTop = ImGearOrientationModes.RIGHT_TOP;
        private const ImGearOrientationModes OrientationLeftBottom = ImGearOrientationModes.LEFT_BOTTOM;

        // CIFF record tags.
        private const int TagColorData = 0x0032;
        /// <summary>
        /// Tags are compared after ReadEntries clears the two flag bits (0xC000), so each value
        /// still carries its data-type bits (0x3800). For example, 0x080A gives ASCII, 0x102A gives
        /// TWOBYTE, 0x180E gives FOURBYTE and 0x2005 gives BYTEARRAY.
        /// </summary>
        private const int TagMakeModel = 0x080A;
        private const int TagFocalLength = 0x1029;
        private const int TagShotInfo = 0x102A;
        private const int TagColorInfo = 0x102C;
        private const int TagCameraSettings = 0x102D;
        private const int TagSensorInfo = 0x1031;
        private const int TagAfInfo = 0x1038;
        private const int TagWhiteBalanceTable = 0x10A9;
        private const int TagTimeStamp = 0x180E;
        private const int TagImageInfo = 0x1810;
        private const int TagDecoderTable = 0x1835;
        private const int TagRawData = 0x2005;
        private const int TagJpegImage = 0x2007;

        // Constructor.
        public CrwFormat() => RegisterFormat();

        // Service structs.
        private static CiffTypeInfo[] TypeInfos = new CiffTypeInfo[]
        {
            new CiffTypeInfo(CiffDataType.BYTE, NativeTypeByte, 1),
            new CiffTypeInfo(CiffDataType.ASCII, NativeTypeAscii, 1),
            new CiffTypeInfo(CiffDataType.TWOBYTE, NativeTypeUShort, 2),
            new CiffTypeInfo(CiffDataType.FOURBYTE, NativeTypeUInt, 4),
            new CiffTypeInfo(CiffDataType.BYTEARRAY, NativeTypeByte, 1),
            new CiffTypeInfo(CiffDataType.SUBDIRECTORY1, NativeTypeNone, 1),
            new CiffTypeInfo(CiffDataType.SUBDIRECTORY2, NativeTypeNone, 1),
        };

        // CIFF flags.
        private enum CiffEntryFlags : int
        {
            /// <summary>
            /// Only these two flag values are read; ReadEntries skips records whose top bits are
            /// 0x8000 or 0xC000. Directory (0x4000) makes ReadInlineValue read the record's own
            /// eight data bytes. ValueData makes ReadEntry follow the record's size and offset
            /// elsewhere in the block.
            /// </summary>
            ValueData = 0x0,
            Directory = 0x4000,
        }

        /// <summary>
        /// Each value equals the 0x3800 bits of a record tag. The combination 0x3800 has no member
        /// and no TypeInfos entry, so GetTypeSize returns 0 for it and such records are dropped.
        /// </summary>
        public enum CiffDataType : ushort
        {
            BYTE = 0x0,
            ASCII = 0x800,
            TWOBYTE = 0x1000,
            FOURBYTE = 0x1800,
            BYTEARRAY = 0x2000,
            SUBDIRECTORY1 = 0x2800,
            SUBDIRECTORY2 = 0x3000,
        }

        // Service class.
        private class CiffTypeInfo
        {
            // Class members.
            public CiffDataType CiffType;
            public ImGearNativeDataTypes NativeType;
            /// <summary>
            /// Byte width of one element. ReadEntry divides a record's byte size by it to get
            /// m_Count, so the subdirectory types use 1 and their count equals their byte length.
            /// </summary>
            public int Size;

            // Constructors.
            public CiffTypeInfo(CiffDataType type, ImGearNativeDataTypes nativeType, int size) => (CiffType, NativeType, Size) = (type, nativeType, size);
        }

        // Registering.
        private void RegisterFormat()
        {
            // Sets the identity fields that the base catalog reads; the names are looked up in the
            // string tables by key.
            m_ID = FormatCrw;
            m_Name = StringPoolOne.DecodeEntry(1689761809);
            m_FullName = LazyStringTable.GetString(1689761807);
            m_DefaultExtension = LazyStringTableAlt.GetString(1689761801);
        }

        // Descriptors.
        private CameraInfo[] GetCameraInfos()
        {
            // A new array is built on every call, and FindCameraInfo runs once for detection and
            // again for each page read, so an edit here affects both paths. Several entries share
            // a CameraModel id and differ only in their name strings.
            CameraInfo[] descriptor;

            descriptor = new CameraInfo[]
            {
                new CameraInfo(StringPoolOne.DecodeEntry(1689761808),
                        StringTables.StringPoolOne.DecodeEntry(1689761828),
                        CameraModel.CANON_POWERSHOT_G1,
                        10,
                        CfaLayout.GMYC_2x2,
                        1550, 2088,
                        0, 0,
                        8, 4,
                        0, 0,
                        0, -0.5),

                new CameraInfo(StringPoolTwo.DecodeEntryAlt(1689761805),
                        StringPoolOne.DecodeEntry(1689761827),
                        CameraModel.CANON_POWERSHOT_G2,
                        10,
                        CfaLayout.RGGB_2x2,
                        1720, 2312,
                        0, 0,
                        6, 12,
                        0, 0,
                        0, -0.5),

                new CameraInfo(StringTables.StringPoolOne.DecodeEntry(1689761806),
                        StringTables.LazyStringTable.GetString(1689761831),
                        CameraModel.CANON_POWERSHOT_G3,
                        12,
                        CfaLayout.RGGB_2x2,
                        1720, 2312,
                        0, 0,
                        6, 12,
                        0, 0,
                        0, -0.5),

                new CameraInfo(LazyStringTableAlt.GetString(1689761800),
                        StringTables.LazyStringTableAlt.GetString(1689761825),
                        CameraModel.CANON_POWERSHOT_S30,
                        10,
                        CfaLayout.RGGB_2x2,
                        1550, 2088,
                        0, 0,
                        8, 4,
                        0, 0,
                        0, -0.5),

                new CameraInfo(StringTables.LazyStringTable.GetString(1689761793),
                        LazyStringTableAlt.GetString(1689761828),
                        CameraModel.CANON_POWERSHOT_S40,
                        10,
                        CfaLayout.RGGB_2x2,
                        1720, 2312,
                        0, 0,
                        6, 12,
                        0, 0,
                        0, -0.5),

                new CameraInfo(StringTables.LazyStringTableAlt.GetString(1689761795),
                        LazyStringTable.GetString(1689761831),
                        CameraModel.CANON_POWERSHOT_S45,
                        12,
                        CfaLayout.RGGB_2x2,
                        1720, 2312,
                        0, 0,
                        6, 12,
                        0, 0,
                        0, -0.5),

                new CameraInfo(StringPoolTwo.DecodeEntryAlt(1689761804),
                        StringPoolOne.DecodeEntry(1689761827),
                        CameraModel.CANON_POWERSHOT_G6,
                        12,
                        CfaLayout.RGGB_2x2,
                        2328, 3112,
                        0, 0,
                        12, 44,
                        0, 0,
                        0, -0.5),

                new CameraInfo(StringTables.LazyStringTableAlt.GetString(1689761794),
                        LazyStringTable.GetString(1689761831),
                        CameraModel.CANON_POWERSHOT_S70,
                        12,
                        CfaLayout.RGGB_2x2,
                        2328, 3112,
                        0, 0,
                        12, 44,
                        0, 0,
                        0, -0.5),

                new CameraInfo(StringTables.LazyStringTable.GetString(1689761792),
                        LazyStringTableAlt.GetString(1689761828),
                        CameraModel.CANON_POWERSHOT_S50,
                        12,
                        CfaLayout.RGGB_2x2,
                        1960, 2616,
                        0, 0,
                        6, 12,
                        0, 0,
                        0, -0.5),

                new CameraInfo(StringPoolOne.DecodeEntry(1689761811),
                        StringTables.StringPoolOne.DecodeEntry(1689761828),
                        CameraModel.CANON_POWERSHOT_S60,
                        12,
                        CfaLayout.RGGB_2x2,
                        1960, 2616,
                        0, 0,
                        6, 12,
                        0, 0,
                        0, -0.5),

                new CameraInfo(LazyStringTable.GetString(1689761801),
                        StringPoolTwo.DecodeEntryAlt(1689761831),
                        CameraModel.CANON_POWERSHOT_G5,
                        12,
                        CfaLayout.RGGB_2x2,
                        1960, 2616,
                        0, 0,
                        6, 12,
                        0, 0,
                        0, -0.5),

                new CameraInfo(LazyStringTableAlt.GetString(1689761803),
                        StringTables.LazyStringTableAlt.GetString(1689761825),
                        CameraModel.CANON_POWERSHOT_A50,
                        10,
                        CfaLayout.CYMGYCGMCYGMYCMG_8x2,
                        960, 1290,
                        960, 1320,
                        0, 0,
                        0, 0,
                        0, -0.5),

                new CameraInfo(StringTables.StringPoolOne.DecodeEntry(1689761800),
                        StringTables.LazyStringTable.GetString(1689761831),
                        CameraModel.CANON_POWERSHOT_A5,
                        10,
                        CfaLayout.CYGMCYMG_4x2,
                        773, 960,
                        776, 992,
                        0, 0,
                        0, 0,
                        0, -0.5),

                new CameraInfo(StringTables.LazyStringTable.GetString(1689761805),
                        LazyStringTableAlt.GetString(1689761828),
                        CameraModel.CANON_POWERSHOT_A5Zoom,
                        10,
                        CfaLayout.CYGMCYMG_4x2,
                        773, 960,
                        776, 992,
                        0, 0,
                        0, 0,
                        0, -0.5),

                new CameraInfo(LazyStringTable.GetString(1689761800),
                        StringPoolTwo.DecodeEntryAlt(1689761831),
                        CameraModel.CANON_POWERSHOT_PRO70,
                        12,
                        CfaLayout.YCMGCYGMYCGMCYMG_8x2,
                        1024, 1552,
                        0, 0,
                        0, 0,
                        0, 0,
                        0, -0.5),

                new CameraInfo(StringPoolOne.DecodeEntry(1689761810),
                        StringTables.StringPoolOne.DecodeEntry(1689761828),
                        CameraModel.CANON_POWERSHOT_600,
                        12,
                        CfaLayout.GMCYMGCY_4x2,
                        613, 854,
                        613, 870,
                        0, 6,
                        0, 0,
                        0, -0.5),

                new CameraInfo(StringTables.StringPoolOne.DecodeEntry(1689761803),
                        StringTables.LazyStringTable.GetString(1689761831),
                        CameraModel.CANON_POWERSHOT_PRO90IS,
                        10,
                        CfaLayout.GMYC_2x2,
                        1416, 1896,
                        0, 0,
                        0, 20,
                        0, 0,
                        0, -0.5),

                new CameraInfo(StringPoolTwo.DecodeEntryAlt(1689761806),
                        StringPoolOne.DecodeEntry(1689761827),
                        CameraModel.CANON_POWERSHOT_PRO1,
                        12,
                        CfaLayout.RGGB_2x2,
                        2472, 3288,
                        0, 0,
                        6, 4,
                        0, 0,
                        0, -0.5),

                new CameraInfo(StringTables.StringPoolOne.DecodeEntry(1689761802),
                        StringTables.LazyStringTable.GetString(1689761831),
                        CameraModel.CANON_EOS_300D_DIGITAL,
                        12,
                        CfaLayout.RGGB_2x2,
                        2056, 3088,
                        0, 0,
                        12, 64,
                        0, 0,
                        4000, -0.5),

                new CameraInfo(StringPoolOne.DecodeEntry(1689761821),
                        StringTables.StringPoolOne.DecodeEntry(1689761828),
                        CameraModel.CANON_EOS_300D_DIGITAL,
                        12,
                        CfaLayout.RGGB_2x2,
                        2056, 3088,
                        0, 0,
                        12, 64,
                        0, 0,
                        4000, -0.5),

                new CameraInfo(StringPoolTwo.DecodeEntryAlt(1689761801),
                        StringPoolOne.DecodeEntry(1689761827),
                        CameraModel.CANON_EOS_300D_DIGITAL,
                        12,
                        CfaLayout.RGGB_2x2,
                        2056, 3088,
                        0, 0,
                        12, 64,
                        0, 0,
                        4000, -0.5),

                new CameraInfo(LazyStringTable.GetString(1689761802),
                        StringPoolTwo.DecodeEntryAlt(1689761831),
                        CameraModel.CANON_EOS_10D,
                        12,
                        CfaLayout.RGGB_2x2,
                        2056, 3088,
                        0, 0,
                        12, 64,
                        0, 0,
                        4000, -0.5),

                new CameraInfo(StringTables.StringPoolOne.DecodeEntry(1689761812),
                        StringTables.LazyStringTable.GetString(1689761831),
                        CameraModel.CANON_EOS_D60,
                        12,
                        CfaLayout.RGGB_2x2,
                        2056, 3088,
                        0, 0,
                        12, 64,
                        0, 0,
                        0, -0.25),

                new CameraInfo(StringTables.LazyStringTable.GetString(1689761807),
                        LazyStringTableAlt.GetString(1689761828),
                        CameraModel.CANON_EOS_D30,
                        12,
                        CfaLayout.RGGB_2x2,
                        1448, 2176,
                        0, 0,
                        6, 48,
                        0, 0,
                        0, -0.5),
            };

            return descriptor;
        }

        // Detecting.
        public static string ReadCameraModelName(ref ImGearMetadataTree tree)
        {
            // Follows ImageProps, then CameraObject, then the TagMakeModel leaf. A missing level
            // or a non-string value yields an empty string, never null, so callers can use IndexOf
            // and Substring without a null check.
            string text;
            ImGearMetadataNode node;
            ImGearMetadataLeaf leaf;
            ImGearMetadataTree tree_props, tree_camera;

            text = string.Empty;

            node = tree.Children.LookUp(CiffImageProps);

            if (node == null) return text;

            tree_props = (ImGearMetadataTree)node;

            node = tree_props.Children.LookUp(CiffCameraObject);

            if (node == null) return text;

            tree_camera = (ImGearMetadataTree)node;

            leaf = FindLeaf(tree_camera, TagMakeModel);

            if (leaf == null) return text;

            if (leaf.Data is string)
                text = (string)leaf.Data;

            return text;
        }

        /// <summary>
        /// Returns the descriptor matched by model name, or the factory's unknown descriptor.
        /// IsKnownCamera relies on that unknown descriptor carrying CameraModel.UNKNOWN.
        /// </summary>
        private CameraInfo FindCameraInfo(ImGearMetadataTree tree)
        {
            string make, model;
            CameraPropertyFactory container;
            CameraInfo descriptor;

            container = new CameraPropertyFactory(GetCameraInfos());

            make = ReadCameraModelName(ref tree);

            // An empty name, or one that does not begin with this table string, ends the search
            // with the unknown descriptor.
            if (make.IndexOf(StringTables.LazyStringTableAlt.GetString(1689761844)) != 0)
                return CameraPropertyFactory.CreateUnknown();

            // The model starts after twice the table string's length plus two characters. With a
            // string of n characters, the model is taken from index 2n+2 to the end.
            model = make.Substring(LazyStringTable.GetString(1689761845).Length * 2 + 2,
                                   make.Length - StringTables.LazyStringTable.GetString(1689761845).Length * 2 - 2);

            // When this table string appears anywhere past the first character, the whole model is
            // replaced by a fixed table string before the lookup.
            if (model.IndexOf(LazyStringTable.GetString(1689761813)) > 0)
                model = StringTables.LazyStringTable.GetString(1689761806);

            descriptor = container.FindByModel(model);

            // A ModelID of 0 from FindByModel means no entry matched, and the unknown descriptor
            // is returned instead of the empty match.
            if (descriptor.ModelID == 0)
                return CameraPropertyFactory.CreateUnknown();

            return descriptor;
        }

        // Derivations.
        public override FilterContext ReadPageInfo(ImageStream stream,
                                                 int pageNumber, bool readMetadata,
                                                 DecodeContext context,
                                                 IGDetectData detectData,
                                                 ImGearLoadOptions loadOptions)
        {
            CanonMetadataDecoder header;
            ImGearMetadataTree tree = null;
            ProcessingOptions options;

            // The tree that DetectFormat stored is preferred, and a clone of it is used, because
            // ExpandColorCoefficients later edits the tree in place.
            if ((detectData != null) &&
                (detectData.Metadata != null))
                tree = (ImGearMetadataTree)detectData.Metadata.Child.Clone();

            // Without detect data, or when the detect data held no metadata, the CIFF tree is read
            // from the stream; an empty tree is treated the same as no tree.
            if (tree == null)
            {
                ImGearMetadataTree ciff = ReadCiffMetadata(stream);

                if ((ciff != null) &&
                    (ciff.Children.Count > 0))
                    tree = (ImGearMetadataTree)ciff.Clone();
            }

            // A file with no CIFF records at all is rejected with ErrorBadFileFormat.
            if (tree == null)
                ImGearException.ThrowError(ErrorBadFileFormat,
                                           LazyStringTableAlt.GetString(1689761813));

            header = new CanonMetadataDecoder();

            // CameraProperty has to be set first, because ReadCameraInfo, SetBlackLevelRect and
            // the white-balance code all branch on its ModelID.
            header.CameraProperty = FindCameraInfo(tree);

            header.ReadCameraInfo(ref tree);

            // SetBlackLevelRect reads ImageWidth, ImageHeight, SensorWidth and MarginLeft, so it
            // runs after ReadCameraInfo and CopyFromCameraProperty. ExpandColorCoefficients
            // rewrites the CIFF tree before BuildMetadataTree adds that tree to m_Metadata.
            header.SamplePerPixel = 1;
            header.CopyFromCameraProperty();
            header.SetBlackLevelRect();
            header.ExpandColorCoefficients(tree);

            // The orientation is read while the EXIF tree is built, so the tree is built for
            // every page and kept only when metadata is asked for.
            header.BuildMetadataTree(tree);
            // AddExifSubTree must follow BuildMetadataTree, because its tag mapping searches
            // m_Metadata for the subtrees that BuildMetadataTree adds.
            header.AddExifSubTree();
            if (!readMetadata)
                header.SetMetadata(null);

            // Callers pass a ProcessingOptions here; the direct cast throws InvalidCastException
            // for any other DecodeContext type.
            options = (ProcessingOptions)context;

            header.ApplyLowLevelProcessing = options.ApplyLowLevelProcessing;
            header.ApplyColorSpaceConversion = options.ApplyColorSpaceConversion;
            header.ApplyToneCorrection = options.ApplyToneCorrection;

            return header;
        }

        /// <summary>
        /// Expects the CanonMetadataDecoder returned by ReadPageInfo. Its Orientation was set while
        /// the orientation tag was mapped, and it stays TopLeft when no rotation value was found.
        /// </summary>
        public override ImGearRasterPage CreateSensorPage(FilterContext context)
        {
            ImGearRasterPage page;

            page = base.CreateSensorPage(context);

            page.Orientation = new ImGearOrientation((context as CanonMetadataDecoder).Orientation);

            return page;
        }

        private bool IsKnownCamera(ImGearMetadataTree tree)
        {
            // Runs the full name lookup again, which rebuilds the descriptor table.
            return FindCameraInfo(tree).ModelID != CameraModel.UNKNOWN;
        }

        /// <summary>
        /// Bytes 0-1 must begin with one of two byte-order markers from the string table, and bytes
        /// 6-13 must begin with the signature string. The stream is left at byte 14.
        /// </summary>
        private bool HasValidSignature(ImageStream stream)
        {
            string me_sign, ci_sign;

            stream.Seek(0L, StreamSeekOrigin.Begin);
            me_sign = AsciiText.BytesToString(2, stream.ReadBytes(2), 0);

            if ((me_sign.IndexOf(StringTables.LazyStringTable.GetString(1689761801)) != 0) &&
                (me_sign.IndexOf(StringPoolTwo.DecodeEntryAlt(1689761800)) != 0))
                return false;

            stream.Seek(6L, StreamSeekOrigin.Begin);
            ci_sign = AsciiText.BytesToString(8, stream.ReadBytes(8), 0);

            return ci_sign.IndexOf(StringTables.StringPoolOne.DecodeEntry(1689761815)) == 0;
        }

        private static ImGearNativeDataTypes GetNativeType(CiffDataType type)
        {
            // Linear search of TypeInfos; a data type without an entry maps to NativeTypeNone.
            foreach (CiffTypeInfo descriptor in TypeInfos)
            {
                if (descriptor.CiffType == type)
                    return descriptor.NativeType;
            }

            return NativeTypeNone;
        }

        private static int GetTypeSize(CiffDataType type)
        {
            // Returns 0 for a type without an entry. ReadEntry and ReadInlineValue treat 0 as
            // "skip this record", which also keeps them from dividing by zero.
            foreach (CiffTypeInfo descriptor in TypeInfos)
            {
                if (descriptor.CiffType == type)
                    return descriptor.Size;
            }

            return 0;
        }

        /// <summary>
        /// Returns the absolute file offset of the data of the first root-directory record tagged
        /// TagJpegImage, or 0 when there is none. Only the root directory is scanned, not its
        /// subdirectories.
        /// </summary>
        public static int ReadDirectorySize(ImageStream stream)
        {
            int result, header_size, directory_offset, records_count, tag_id, next_record;

            result = 0;

            stream.Seek(0L, StreamSeekOrigin.Begin);

            // The first two bytes set the byte order for every later read on this shared stream;
            // any other value falls back to little-endian.
            if (AsciiText.BytesToString(2, stream.ReadBytes(2), 0) == StringTables.LazyStringTableAlt.GetString(1689761805))
                stream.SetByteOrder(ByteOrder.BigEndian);
            else
                stream.SetByteOrder(ByteOrder.LittleEndian);

            // The int32 after the marker is the header size, which is also the base of the root
            // block. The file's last four bytes give the root directory offset relative to that
            // base. Example: a header of 26 and a trailer of 1000 put the record count at byte
            // 1026.
            header_size = stream.ReadInt32();
            stream.Seek(-4L, StreamSeekOrigin.End);
            directory_offset = stream.ReadInt32();
            stream.Seek(header_size + directory_offset, StreamSeekOrigin.Begin);

            records_count = stream.ReadInt16();

            for (int i = 0; i < records_count; i++)
            {
                // Each record is a 2-byte tag followed by 8 bytes (size, then offset), so the next
                // record starts 8 bytes past the tag. The flag bits are cleared before the tag is
                // compared.
                tag_id = stream.ReadInt16();
                tag_id &= ~0xC000;
                next_record = (int)stream.GetPosition() + 8;

                if (tag_id == TagJpegImage)
                {
                    // Skips the 4-byte size and reads the offset, which is relative to the block
                    // base; adding header_size makes it absolute.
                    stream.Seek(4L, StreamSeekOrigin.Current);
                    result = stream.ReadInt32() + header_size;
                    break;
                }

                stream.Seek(next_record, StreamSeekOrigin.Begin);
            }

            return result;
        }

        /// <summary>
        /// Uses the same header handling as ReadDirectorySize, then parses the root block starting
        /// at the header size with fromEnd true, so the block runs to the end of the file. The
        /// reader's tree is empty, not null, when any bound check fails.
        /// </summary>
        private ImGearMetadataTree ReadCiffMetadata(ImageStream stream)
        {
            CiffDirectoryReader ciff;

            stream.Seek(0L, StreamSeekOrigin.Begin);

            if (AsciiText.BytesToString(2, stream.ReadBytes(2), 0) == StringTables.StringPoolOne.DecodeEntry(1689761814))
                stream.SetByteOrder(ByteOrder.BigEndian);
            else
                stream.SetByteOrder(ByteOrder.LittleEndian);

            // Seeks to the header size read at offset 2; that position becomes the reader's base
            // offset.
            stream.Seek(stream.ReadInt32(), StreamSeekOrigin.Begin);
            ciff = new CiffDirectoryReader(stream, (int)stream.GetPosition());

            return (ImGearMetadataTree)ciff.m_Metadata.Clone();
        }

        /// <summary>
        /// The CIFF tree is stored in detectData even for an unknown camera, but only a known
        /// camera makes the result true.
        /// </summary>
        public override bool DetectFormat(ImageStream stream, ref IGDetectData detectData)
        {
            ImGearMetadataTree tree;
            ImGearMetadataHead head;

            if (HasValidSignature(stream) == false) return false;

            tree = ReadCiffMetadata(stream);

            if (tree == null) return false;

            if (tree.Children.Count <= 0) return false;

            head = new ImGearMetadataHead(MetadataFormatCrw);

            head.Child = tree;

            detectData.Metadata = head;

            return IsKnownCamera(tree);
        }

        public override IFormatReader CreateTileReader(ImageStream stream,
                                                       int pageNumber, bool readMetadata,
                                                       DecodeContext context)
        {
            JpegPreview extended;

            extended = new JpegPreview(stream);

            // A file without an embedded JPEG record gets no tile reader.
            if (extended.m_JPGOffset == 0) return null;

            return extended;
        }

        public override ImGearRasterPage ReadThumbnail(IFormatReader reader)
        {
            JpegPreview header;

            header = (JpegPreview)reader;

            // Expects the JpegPreview from CreateTileReader; a non-positive offset means there is
            // no preview to return.
            if (header.m_JPGOffset <= 0) return null;

            return header.m_JPGFormat.CreateSensorPage(header.m_JPGHeader);
        }

        public override void WritePage(ImGearRasterPage page, ImageStream stream, IFormatReader reader)
        {
            JpegPreview header;

            header = (JpegPreview)reader;

            if (header.m_JPGOffset <= 0) return;

            // Positions the stream at the JPEG data, then decodes into the page's DIB using the
            // header parsed when the preview reader was created.
            stream.Seek(header.m_JPGOffset, StreamSeekOrigin.Begin);
            JpegDecoder.Decode((DibBuffer)page.DIB,
                           stream,
                           header.m_JPGHeader.JPEGHeader);
        }

        // Embedded JPEG preview.
        internal partial class JpegPreview : IFormatReader
        {
            /// <summary>
            /// Absolute offset of the JPEG data. m_JPGFormat and m_JPGHeader stay null when it is
            /// not positive.
            /// </summary>
            public int m_JPGOffset;
            public CameraMetadataTypes.JpegContext m_JPGHeader;
            public FileFilter m_JPGFormat;

            public JpegPreview(ImageStream stream)
            {
                // Finding the offset moves the stream and resets its byte order, so the seek below
                // is needed before the JPEG filter parses the header.
                m_JPGOffset = ReadDirectorySize(stream);
                if (m_JPGOffset <= 0) return;

                m_JPGFormat = ImGearFileFormats.Filters.Get(ImGearFormats.JPG);
                stream.Seek(m_JPGOffset, StreamSeekOrigin.Begin);
                m_JPGHeader = (CameraMetadataTypes.JpegContext)m_JPGFormat.CreateReader(stream, 0, false, m_JPGFormat.CreateLoadOptions());
            }

            public override ImGearCompressions GetCompression()
            {
                return CompressionJpeg;
            }
        }

        // CIFF directory reader.
        private class CiffDirectoryReader
        {
            /// <summary>
            /// These fields hold the record being parsed (tag, type, count, value) across
            /// ReadEntries, ReadEntry, ReadValue and CreateNode, so one record is handled
            /// completely before the next. m_BaseOffset, m_Length and m_DirectoryOffset describe
            /// the current block, and the offsets inside records are relative to m_BaseOffset.
            /// </summary>
            private int m_Tag;
            private CiffDataType m_DataType;
            private int m_Count;
            private object m_Value;
            public ImGearMetadataTree m_Metadata;
            private int m_BaseOffset;
            private int m_Length;
            private int m_DirectoryOffset;
            private int m_Depth;

            /// <summary>
            /// Directories nested deeper than this are not read, which bounds the recursion even
            /// when offsets point back at an enclosing block.
            /// </summary>
            private const int MaxDirectoryDepth = 16;

            // Constructors.
            public CiffDirectoryReader(ImageStream stream, int baseOffset)
            {
                // Root form: the block runs from baseOffset to the end of the file, and tag 0
                // gives the generic CIFF format through the default case of GetMetadataFormat.
                Read(stream, baseOffset, 0, true, 0);
            }

            /// <summary>
            /// The public form starts at depth 0; ReadSubDirectory uses the private constructor
            /// below to pass depth + 1.
            /// </summary>
            public CiffDirectoryReader(ImageStream stream, int baseOffset, int length, bool fromEnd, int tag)
                : this(stream, baseOffset, length, fromEnd, tag, 0)
            {
            }

            private CiffDirectoryReader(ImageStream stream, int baseOffset, int length, bool fromEnd, int tag, int depth)
            {
                m_Depth = depth;
                Read(stream, baseOffset, length, fromEnd, tag);
            }

            private static bool IsInsideRange(int offset, int size, int limit)
            {
                // The sum is taken as long so that offset plus size cannot wrap past int.MaxValue.
                // For example, offset 0x7FFFFFF0 with size 0x20 is rejected instead of wrapping
                // negative and passing.
                return (offset >= 0) && (size >= 0) && ((long)offset + size <= limit);
            }

            /// <summary>
            /// Reads m_Count elements from the current position in the stream's byte order: ASCII
            /// as a string, TWOBYTE as short[], FOURBYTE as int[], and BYTE or BYTEARRAY as raw
            /// bytes.
            /// </summary>
            private void ReadValue(ImageStream stream)
            {
                if (m_DataType == CiffDataType.ASCII)
                {
                    m_Value = AsciiText.BytesToString(m_Count, stream.ReadBytes(m_Count), 0);
                    return;
                }

                if (m_DataType == CiffDataType.TWOBYTE)
                {
                    short[] values = new short[m_Count];

                    m_Value = values;

                    for (int i = 0; i < m_Count; i++)
                        values[i] = stream.ReadInt16();

                    return;
                }

                if (m_DataType == CiffDataType.FOURBYTE)
                {
                    int[] values = new int[m_Count];

                    m_Value = values;

                    for (int i = 0; i < m_Count; i++)
                        values[i] = stream.ReadInt32();

                    return;
                }

                m_Value = stream.ReadBytes(m_Count);
            }

            private ImGearMetadataTree ReadSubDirectory(ImageStream stream)
            {
                // m_Value holds the absolute offset that ReadEntry stored just before this call,
                // unboxed here as int.
                int offset = (int)m_Value;
                CiffDirectoryReader directory;

                if (m_Depth >= MaxDirectoryDepth) return null;

                // The child block's length is m_Count, which equals the byte size because
                // subdirectory types have element size 1. fromEnd false makes the child read its
                // directory offset from that block's own last four bytes.
                directory = new CiffDirectoryReader(stream, offset, m_Count, false, m_Tag, m_Depth + 1);

                // Empty subdirectories are dropped, so they never appear as children.
                if ((directory.m_Metadata != null) &&
                    (directory.m_Metadata.Children.Count > 0))
                    return (ImGearMetadataTree)directory.m_Metadata.Clone();

                return null;
            }

            /// <summary>
            /// Called with the stream just past the tag. It reads size and offset, then either
            /// recurses, records a placeholder, or seeks away to read the value; ReadEntries
            /// restores the position afterwards.
            /// </summary>
            private void ReadEntry(ImageStream stream)
            {
                ImGearMetadataTree tree;
                int type_size, size, offset;

                type_size = GetTypeSize(m_DataType);

                if (type_size == 0) return;

                size = stream.ReadInt32();
                offset = stream.ReadInt32();
                // Example: a TWOBYTE record of size 10 gives m_Count 5; an odd trailing byte is
                // lost to the integer division.
                m_Count = size / type_size;

                if ((m_DataType == CiffDataType.SUBDIRECTORY1) ||
                    (m_DataType == CiffDataType.SUBDIRECTORY2))
                {
                    // A subdirectory must lie entirely before this block's directory table, which
                    // keeps it inside the block that has already been checked.
                    if (!IsInsideRange(offset, size, m_DirectoryOffset)) return;

                    m_Value = offset + m_BaseOffset;
                    tree = ReadSubDirectory(stream);

                    if (tree == null) return;

                    tree.Tag = m_Tag;
                    m_Metadata.Children.Add(tree);
                    return;
                }

                // The raw sensor data is never loaded into metadata; a leaf with value 0 only
                // marks that the record exists.
                if (m_Tag == TagRawData)
                {
                    m_Count = 0;
                    m_Metadata.Children.Add(new ImGearMetadataLeaf(MetadataFormatCiff, m_Tag, 0, GetNativeType(m_DataType), true));
                    return;
                }

                // Value data must fit within this block's length, measured from m_BaseOffset;
                // otherwise the record is skipped without adding anything.
                if (!IsInsideRange(offset, size, m_Length)) return;

                stream.Seek(offset + m_BaseOffset, StreamSeekOrigin.Begin);
                ReadValue(stream);

                // The five array tags become trees of indexed leaves, so later code can fetch an
                // entry by index, such as the white-balance setting in shot info.
                if (IsArrayTag())
                {
                    m_Metadata.Children.Add(CreateNode());
                    return;
                }

                m_Metadata.Children.Add(new ImGearMetadataLeaf(MetadataFormatCiff, m_Tag, m_Value, GetNativeType(m_DataType), true));
            }

            /// <summary>
            /// A non-array value stays a single leaf. An array of n values becomes a tree tagged
            /// with its format id, holding leaves tagged 0 to n-1; for example, a short[] of three
            /// values gives leaves 0, 1 and 2.
            /// </summary>
            private ImGearMetadataNode CreateNode()
            {
                Array values;
                ImGearMetadataFormats format;
                ImGearMetadataTree tree;

                if (!(m_Value is Array))
                    return new ImGearMetadataLeaf(MetadataFormatCiff, m_Tag, m_Value, GetNativeType(m_DataType), true);

                values = (Array)m_Value;
                format = GetMetadataFormat(m_Tag);
                tree = new ImGearMetadataTree(format, GetTreeTag(m_Tag));

                for (int i = 0; i < values.Length; i++)
                    tree.Children.Add(new ImGearMetadataLeaf(format, i, values.GetValue(i), GetNativeType(m_DataType), true));

                return tree;
            }

            private bool IsArrayTag()
            {
                return (m_Tag == TagCameraSettings) ||
                       (m_Tag == TagAfInfo) ||
                       (m_Tag == TagFocalLength) ||
                       (m_Tag == TagImageInfo) ||
                       (m_Tag == TagShotInfo);
            }

            /// <summary>
            /// An inline value fills the record's 8 data bytes at the current position, which gives
            /// 4 shorts, 2 ints, or 8 characters or bytes.
            /// </summary>
            private void ReadInlineValue(ImageStream stream)
            {
                int size = 8;
                int type_size = GetTypeSize(m_DataType);

                if (type_size == 0) return;

                m_Count = size / type_size;
                ReadValue(stream);
                m_Metadata.Children.Add(new ImGearMetadataLeaf(MetadataFormatCiff, m_Tag, m_Value, GetNativeType(m_DataType), true));
            }

            private void ReadEntries(ImageStream stream)
            {
                int next_record, records_count;
                CiffEntryFlags flags;

                records_count = stream.ReadInt16();

                // A directory that claims more than 1000 records is treated as empty.
                if (records_count > 1000) return;

                for (int i = 0; i < records_count; i++)
                {
                    m_Tag = stream.ReadInt16();
                    // Example: tag 0x5810 gives data type 0x1800 (FOURBYTE) and flags 0x4000
                    // (Directory), so two inline ints are read under tag 0x1810.
                    m_DataType = (CiffDataType)(ushort)(m_Tag & 0x3800);
                    flags = (CiffEntryFlags)(m_Tag & 0xC000);
                    m_Tag &= ~0xC000;
                    // Computed before the entry is read, so the seek below reaches the next record
                    // wherever the entry readers left the stream.
                    next_record = (int)stream.GetPosition() + 8;

                    if (flags == CiffEntryFlags.Directory)
                        ReadInlineValue(stream);
                    else if (flags == CiffEntryFlags.ValueData)
                        ReadEntry(stream);

                    stream.Seek(next_record, StreamSeekOrigin.Begin);
                }
            }

            /// <summary>
            /// The five array tags get their own formats; every other tag, including 0 for the
            /// root, stays in the generic CIFF format.
            /// </summary>
            private ImGearMetadataFormats GetMetadataFormat(int tag)
            {
                switch (tag)
                {
                    case TagAfInfo:
                        return MetadataFormatCiffAfInfo;
                    case TagShotInfo:
                        return MetadataFormatCiffShotInfo;
                    case TagCameraSettings:
                        return MetadataFormatCiffCameraSettings;
                    case TagImageInfo:
                        return MetadataFormatCiffImageInfo;
                    case TagFocalLength:
                        return MetadataFormatCiffFocalLength;
                    default:
                        return MetadataFormatCiff;
                }
            }

            /// <summary>
            /// Returns the same numbers as GetMetadataFormat cast to int, so an array tree's Tag
            /// equals its format id.
            /// </summary>
            private int GetTreeTag(int tag)
            {
                switch (tag)
                {
                    case TagAfInfo:
                        return (int)MetadataFormatCiffAfInfo;
                    case TagShotInfo:
                        return (int)MetadataFormatCiffShotInfo;
                    case TagCameraSettings:
                        return (int)MetadataFormatCiffCameraSettings;
                    case TagImageInfo:
                        return (int)MetadataFormatCiffImageInfo;
                    case TagFocalLength:
                        return (int)MetadataFormatCiffFocalLength;
                    default:
                        return (int)MetadataFormatCiff;
                }
            }

            /// <summary>
            /// m_Metadata is created first, so every early return below leaves an empty tree rather
            /// than null.
            /// </summary>
            private void Read(ImageStream stream, int baseOffset, int length, bool fromEnd, int tag)
            {
                ImGearMetadataFormats format;
                int tree_tag, directory_offset;
                long stream_size;

                format = GetMetadataFormat(tag);
                tree_tag = GetTreeTag(tag);
                m_BaseOffset = baseOffset;
                m_Metadata = new ImGearMetadataTree(format, tree_tag);

                // Measuring the stream size moves the stream to its end; every read after this
                // seeks explicitly.
                stream.Seek(0L, StreamSeekOrigin.End);
                stream_size = stream.GetPosition();

                if ((baseOffset < 0) || (baseOffset > stream_size)) return;

                // For the root, the length is everything after baseOffset, capped at int.MaxValue.
                if (fromEnd)
                    length = (int)Math.Min(stream_size - baseOffset, int.MaxValue);

                // Six bytes is the smallest block that can hold the 2-byte record count and the
                // 4-byte trailer.
                if ((length < 6) || ((long)baseOffset + length > stream_size)) return;

                m_Length = length;

                // The block's last four bytes hold the directory offset, relative to baseOffset.
                if (fromEnd)
                    stream.Seek(-4L, StreamSeekOrigin.End);
                else
                    stream.Seek(baseOffset + length - 4, StreamSeekOrigin.Begin);

                directory_offset = stream.ReadInt32();

                // The 2-byte count must end before the trailer. Example: with a length of 100,
                // offsets up to 94 pass.
                if ((directory_offset < 0) || ((long)directory_offset + 2 > length - 4)) return;

                m_DirectoryOffset = directory_offset;
                stream.Seek(baseOffset + directory_offset, StreamSeekOrigin.Begin);

                ReadEntries(stream);
            }
        }

        /// <summary>
        /// Holds the decoded page settings on top of CameraMetadata. ReadPageInfo fills it in a
        /// fixed order, and its m_Metadata tree is what the TIFF/EXIF mapping searches for source
        /// values.
        /// </summary>
        internal class CanonMetadataDecoder : CameraMetadata
        {
            public int DecodeTable;
            /// <summary>
            /// Defaults to TopLeft and changes only when ConvertTagValue maps an orientation value.
            /// </summary>
            public ImGearOrientationModes Orientation = OrientationTopLeft;

            // CIFF data fetching routines.
            private void ReadTimestamp(ref ImGearMetadataTree tree)
            {
                // Reads the timestamp record under ImageProps as a count of seconds. TimeStamp is
                // a FOURBYTE tag, so array data is an int[], and its element 0 unboxes as int.
                ImGearMetadataLeaf leaf;
                ImGearMetadataNode node;
                ImGearMetadataTree sub;
                long stamp;
                int datetime;

                node = tree.Children.LookUp(CiffImageProps);

                if (node == null) return;

                sub = (ImGearMetadataTree)node;

                leaf = CfaCatalog.FindLeaf(sub, TagTimeStamp);

                if (leaf == null) return;

                if (leaf.Data is Array)
                    datetime = (int)((Array)leaf.Data).GetValue(0);
                else
                    datetime = (int)leaf.Data;

                // Example: a count of 86400 adds 864,000,000,000 ticks, which is one day past the
                // starting DateTime.
                stamp = new System.DateTime(1970, 1, 1, 0, 0, 0, 0).Ticks + datetime * 10000000L;

                // The text is formatted with a format string taken from the string table.
                DateTime = new System.DateTime(stamp).ToString(LazyStringTableAlt.GetString(1689761812));
            }

            /// <summary>
            /// Uses elements 50 to 53 of the color-info short array, each XORed with the key pair,
            /// so the array needs at least 54 elements. WhiteBalance[0] is element 51 over 50, [1]
            /// is 1, and [2] is element 52 over 53.
            /// </summary>
            private void ReadPowerShotWhiteBalance(ref ImGearMetadataTree tree, short[] key)
            {
                short t_o, t_c, cp_o, cp_c;
                short[] raw_wbg;
                ImGearMetadataLeaf leaf;

                leaf = CfaCatalog.FindLeaf(tree, TagColorInfo);

                if (leaf == null) return;

                if (!(leaf.Data is Array)) return;

                // The as-cast gives null for int[] or byte[] data, which the next check treats
                // like a missing leaf.
                raw_wbg = leaf.Data as short[];

                if ((raw_wbg == null) || (raw_wbg.Length < 54)) return;

                WhiteBalance = new double[3];

                cp_o = (short)(raw_wbg[50] ^ key[0]);
                cp_c = (short)(raw_wbg[51] ^ key[1]);

                // A zero divisor here only leaves WhiteBalance[0] at 0.
                if (cp_o != 0) //Protection from division by 0
                    WhiteBalance[0] = (double)cp_c / cp_o;

                WhiteBalance[1] = 1;

                t_o = (short)(raw_wbg[52] ^ key[0]);
                t_c = (short)(raw_wbg[53] ^ key[1]);

                // A zero divisor here resets WhiteBalance to null, which lets ReadWhiteBalance
                // fall back to the color-data record.
                if (t_c == 0)
                {
                    WhiteBalance = null;
                    return;
                }

                WhiteBalance[2] = (double)t_o / t_c;
            }

            /// <summary>
            /// Picks a source by model. Three models use the white-balance table, two others use
            /// color-info entries 60 to 63, and the rest use the color-data record, which four
            /// models reach only if their color-info attempt leaves WhiteBalance null.
            /// </summary>
            private void ReadWhiteBalance(ref ImGearMetadataTree tree)
            {
                short t_o, t_c, cp_o, cp_c;
                short[] order, levels, record;
                byte[] color_data;
                int i_order;
                ImGearMetadataLeaf leaf;
                CameraModel model;

                // The XOR key pair is kept only for the four models tested below; for every other
                // model it is zeroed, and XOR with 0 leaves the values unchanged.
                order = new short[2] { 0x0410, 0x45F3 };

                if ((CameraProperty.ModelID != CameraModel.CANON_POWERSHOT_PRO1) &&
                    (CameraProperty.ModelID != CameraModel.CANON_POWERSHOT_G6) &&
                    (CameraProperty.ModelID != CameraModel.CANON_POWERSHOT_S60) &&
                    (CameraProperty.ModelID != CameraModel.CANON_POWERSHOT_S70))
                    ArrayHelper.Fill(order, (short)0);

                // The index selects which record to read in each of the sources below.
                i_order = GetWhiteBalanceIndex(ref tree);

                model = CameraProperty.ModelID;

                if ((model == CameraModel.CANON_EOS_10D) ||
                    (model == CameraModel.CANON_EOS_D60) ||
                    (model == CameraModel.CANON_EOS_300D_DIGITAL))
                {
                    leaf = CfaCatalog.FindLeaf(tree, TagWhiteBalanceTable);

                    if ((leaf == null) || !(leaf.Data is Array)) return;

                    levels = leaf.Data as short[];

                    // Entries are four shorts each, starting at index 1, so index i_order needs 5
                    // + 4*i_order elements. Example: i_order 2 copies elements 9 to 12 and needs a
                    // length of 13.
                    if ((levels == null) || (levels.Length < 5L + i_order * 4L)) return;

                    WhiteBalance = new double[3];

                    record = new short[4];
                    Array.Copy(levels,
                               1 + i_order * 4,
                               record,
                               0,
                               4);

                    // In this path WhiteBalance[0] is the first value over the second and [2] is
                    // the fourth over the third; a zero divisor leaves that entry at 0.
                    t_o = (short)(record[0] ^ order[0]);
                    t_c = (short)(record[1] ^ order[1]);

                    if (t_c != 0)
                        WhiteBalance[0] = (double)t_o / t_c;

                    WhiteBalance[1] = 1;

                    cp_o = (short)(record[2] ^ order[0]);
                    cp_c = (short)(record[3] ^ order[1]);

                    if (cp_o != 0)
                        WhiteBalance[2] = (double)cp_c / cp_o;

                    return;
                }

                if ((model == CameraModel.CANON_POWERSHOT_G1) ||
                    (model == CameraModel.CANON_POWERSHOT_PRO90IS))
                {
                    leaf = CfaCatalog.FindLeaf(tree, TagColorInfo);

                    if ((leaf == null) || !(leaf.Data is Array)) return;

                    levels = leaf.Data as short[];

                    if ((levels == null) || (levels.Length < 64)) return;

                    WhiteBalance = new double[4];

                    // j ^ 2 swaps the pairs, so elements 60, 61, 62 and 63 go to indices 2, 3, 0
                    // and 1.
                    for (int j = 0; j < 4; j++)
                        WhiteBalance[j ^ 2] = levels[60 + j];

                    return;
                }

                // These models try the color-info array first. It leaves WhiteBalance non-null
                // only on success, and the check below then keeps that result.
                if ((model == CameraModel.CANON_POWERSHOT_G2) ||
                    (model == CameraModel.CANON_POWERSHOT_G3) ||
                    (model == CameraModel.CANON_POWERSHOT_S30) ||
                    (model == CameraModel.CANON_POWERSHOT_S40))
                    ReadPowerShotWhiteBalance(ref tree, order);

                leaf = CfaCatalog.FindLeaf(tree, TagColorData);

                // Both this return and the next keep the current WhiteBalance. Note that a missing
                // color-data leaf returns before the WhiteBalance check.
                if (leaf == null) return;

                if (WhiteBalance != null) return;

                if (!(leaf.Data is Array)) return;

                color_data = leaf.Data as byte[];

                // Needs eight bytes at GetColorDataOffset() + 8*i_order. Example: offset 0x50 and
                // i_order 3 read bytes 104 to 111, so the array needs at least 112 bytes.
                if ((color_data == null) ||
                    (color_data.Length < GetColorDataOffset() + i_order * 8L + 8)) return;

                WhiteBalance = new double[3];

                // The four shorts are read little-endian whatever the stream's byte order. Here
                // WhiteBalance[0] is the second value over the first and [2] is the third over the
                // fourth, the inverse of the table path.
                record = ArrayHelper.ToInt16Array(4, color_data, GetColorDataOffset() + i_order * 8, ByteOrder.LittleEndian);

                t_o = (short)(record[0] ^ order[0]);
                t_c = (short)(record[1] ^ order[1]);

                if (t_o != 0)
                    WhiteBalance[0] = (double)t_c / t_o;

                WhiteBalance[1] = 1;

                cp_o = (short)(record[2] ^ order[0]);
                cp_c = (short)(record[3] ^ order[1]);

                if (cp_c != 0)
                    WhiteBalance[2] = (double)cp_o / cp_c;
            }

            /// <summary>
            /// Returns the byte offset of the first record in the color-data array: 0x48 for one
            /// model, 0x60 for the four listed, and 0x50 for all others.
            /// </summary>
            private int GetColorDataOffset()
            {
                int record_size;

                if (CameraProperty.ModelID == CameraModel.CANON_EOS_D30)
                    record_size = 0x48;
                else if ((CameraProperty.ModelID == CameraModel.CANON_POWERSHOT_PRO1) ||
                         (CameraProperty.ModelID == CameraModel.CANON_POWERSHOT_G6) ||
                         (CameraProperty.ModelID == CameraModel.CANON_POWERSHOT_S60) ||
                         (CameraProperty.ModelID == CameraModel.CANON_POWERSHOT_S70))
                    record_size = 0x60;
                else
                    record_size = 0x50;

                return record_size;
            }

            /// <summary>
            /// Turns the shot-info white-balance setting into a record index through per-model
            /// tables. A missing node or leaf, a negative setting, or a value past the table gives
            /// 0. Example: value 8 through type_b gives 2; through type_a, value 5 gives 1 and
            /// value 6 gives 0.
            /// </summary>
            private int GetWhiteBalanceIndex(ref ImGearMetadataTree tree)
            {
                int i_order;
                int[] type_a, ds_type_b, type_b, type_c;
                ImGearMetadataNode node;
                ImGearMetadataLeaf leaf;
                ImGearMetadataTree shot_info;
                short value;

                i_order = 0;

                type_a = new int[] { 1, 2, 3, 4, 5, 1 };
                ds_type_b = new int[] { 0, 1, 3, 4, 5, 6, 7, 0, 2, 8 };
                type_b = new int[] { 0, 1, 3, 4, 5, 6, 0, 0, 2, 8 };
                type_c = new int[] { 0, 1, 2, 9, 4, 3, 6, 7, 8, 9, 10, 0, 0, 0, 7, 0, 0, 8 };

                // Shot info is an array tree whose Tag is its format id (see GetTreeTag), so it is
                // found by that id among the direct children.
                node = tree.Children.LookUp((int)MetadataFormatCiffShotInfo);

                if (!(node is ImGearMetadataTree)) return i_order;

                shot_info = (ImGearMetadataTree)node;

                leaf = CfaCatalog.FindLeaf(shot_info, (int)ShotInfoWhiteBalance);

                if (leaf == null) return i_order;

                // Shot-info leaves come from a short[] array, so each one holds a boxed short and
                // this unboxing cast matches it.
                value = (short)leaf.Data;

                if (value < 0) return i_order;

                // One model always uses index 0. Another takes the setting as the index directly,
                // with no table and no upper bound.
                if (CameraProperty.ModelID == CameraModel.CANON_EOS_300D_DIGITAL)
                    i_order = value < ds_type_b.Length ? ds_type_b[value] : 0;
                else if (CameraProperty.ModelID == CameraModel.CANON_EOS_D30)
                    i_order = 0;
                else if (CameraProperty.ModelID == CameraModel.CANON_EOS_10D)
                    i_order = value < type_b.Length ? type_b[value] : 0;
                else if ((CameraProperty.ModelID == CameraModel.CANON_POWERSHOT_G6) ||
                         (CameraProperty.ModelID == CameraModel.CANON_POWERSHOT_S60) ||
                         (CameraProperty.ModelID == CameraModel.CANON_POWERSHOT_S70))
                    i_order = value < type_c.Length ? type_c[value] : 0;
                else if (CameraProperty.ModelID == CameraModel.CANON_POWERSHOT_PRO1)
                    i_order = value;
                else
                    i_order = value < 6 ? type_a[value] : 0;

                return i_order;
            }

            /// <summary>
            /// Works inside ImageProps, then ExifInformation. If either is missing nothing is read,
            /// not even white balance, which is taken from the same subtree.
            /// </summary>
            private void ReadSensorInfo(ref ImGearMetadataTree tree)
            {
                ImGearMetadataLeaf leaf;
                ImGearMetadataNode node;
                ImGearMetadataTree tree_props, tree_sib;

                tree_sib = null;

                node = tree.Children.LookUp(CiffImageProps);

                if (node == null) return;

                tree_props = (ImGearMetadataTree)node;

                node = tree_props.Children.LookUp(CiffExifInformation);

                if (node != null)
                    tree_sib = (ImGearMetadataTree)node;

                if (tree_sib == null) return;

                leaf = CfaCatalog.FindLeaf(tree_sib, TagDecoderTable);

                if (leaf != null)
                {
                    if (leaf.Data is Array)
                    {
                        // Only the first element of the decoder table is kept.
                        var table = MetadataValueReader.ToInt32Array(leaf.Data);

                        if ((table != null) && (table.Length > 0))
                            DecodeTable = table[0];
                    }
                    else
                        DecodeTable = MetadataValueReader.ToInt32(leaf.Data);
                }

                leaf = CfaCatalog.FindLeaf(tree_sib, TagSensorInfo);

                if ((leaf != null) && (leaf.Data is Array))
                {
                    var sensor = MetadataValueReader.ToInt32Array(leaf.Data);

                    // Sensor width and height are elements 1 and 2; an array shorter than three
                    // leaves both unchanged.
                    if ((sensor != null) && (sensor.Length > 2))
                    {
                        SensorWidth = sensor[1];
                        SensorHeight = sensor[2];
                    }
                }

                // Receives the ExifInformation subtree, so all of ReadWhiteBalance's leaf lookups
                // run inside it.
                ReadWhiteBalance(ref tree_sib);
            }

            /// <summary>
            /// Sets Make and UniqCameraModel, then reads the timestamp, sensor size and white
            /// balance. The model-specific assignments at the end run last, so for those models
            /// they replace whatever ReadSensorInfo produced.
            /// </summary>
            public void ReadCameraInfo(ref ImGearMetadataTree tree)
            {
                string value;

                Make = StringTables.StringPoolOne.DecodeEntry(1689761809);

                value = CrwFormat.ReadCameraModelName(ref tree);
                value = value.Substring(Make.Length * 2 + 2,
                                        value.Length - Make.Length * 2 - 2);

                UniqCameraModel = LazyStringTable.GetString(1689761845) +
                                  StringPoolTwo.DecodeEntryAlt(1689761803) +
                                  CameraProperty.Model;
                ReadTimestamp(ref tree);
                ReadSensorInfo(ref tree);

                if (CameraProperty.ModelID == CameraModel.CANON_EOS_D30)
                {
                    // For this model the computed balance is resized to three entries.
                    WhiteBalance = CameraMetadata.ComputeWhiteBalance(CameraProperty);
                    WhiteBalance = (double[])ArrayHelper.Resize(WhiteBalance, 3);
                }

                if ((CameraProperty.ModelID == CameraModel.CANON_POWERSHOT_600) ||
                    (CameraProperty.ModelID == CameraModel.CANON_POWERSHOT_A50) ||
                    (CameraProperty.ModelID == CameraModel.CANON_POWERSHOT_A5) ||
                    (CameraProperty.ModelID == CameraModel.CANON_POWERSHOT_PRO70))
                    WhiteBalance = CameraMetadata.ComputeWhiteBalance(CameraProperty);
            }

            /// <summary>
            /// Three models measure black level in the columns right of the image, from ImageWidth
            /// to SensorWidth over the image height. One model gets no rectangle. All others use
            /// the left strip from column 0 to MarginLeft.
            /// </summary>
            public void SetBlackLevelRect()
            {
                if ((CameraProperty.ModelID == CameraModel.CANON_POWERSHOT_600) ||
                    (CameraProperty.ModelID == CameraModel.CANON_POWERSHOT_A5) ||
                    (CameraProperty.ModelID == CameraModel.CANON_POWERSHOT_A50))
                {
                    BlackLevelRect = new ImGearRectangle(new ImGearPoint(ImageWidth, 0),
                                                         new ImGearPoint(SensorWidth, ImageHeight));
                    return;
                }

                if (CameraProperty.ModelID != CameraModel.CANON_POWERSHOT_PRO70)
                    BlackLevelRect = new ImGearRectangle(new ImGearPoint(0, 0),
                                                         new ImGearPoint(MarginLeft, ImageHeight));
            }

            /// <summary>
            /// Replaces m_Metadata with a root holding the base camera tree, then the CIFF tree,
            /// then black-level metadata when there is any. It must run before AddExifSubTree and
            /// before any FindLeafInFormat call.
            /// </summary>
            public void BuildMetadataTree(ImGearMetadataTree tree)
            {
                m_Metadata = new ImGearMetadataTree(MetadataFormatCrw, (int)MetadataFormatCrw);
                m_Metadata.Children.Add(base.BuildMetadataTree(false));
                m_Metadata.Children.Add(tree);

                var black_level = base.BuildBlackLevelMetadata(ref BlackLevel);

                if (black_level == null) return;

                m_Metadata.Children.Add(black_level);
            }

            /// <summary>
            /// Chooses the subtree by the enum type of the source tag and the leaf by its numeric
            /// value; a source of any other type finds nothing. Example: ShotInfoFNumber is an
            /// ImGearCIFFShotInfoTagIDs value, so its leaf is looked up in the shot-info tree.
            /// </summary>
            private ImGearMetadataLeaf FindSourceLeaf(object source)
            {
                int tag;
                ImGearMetadataLeaf leaf;

                tag = (int)source;
                leaf = null;

                if (source is ImGearDCRAWTagIDs)
                    leaf = FindLeafInFormat((int)MetadataFormatDcraw, tag);
                else if (source is ImGearCIFFTagIDs)
                    leaf = FindLeafInFormat((int)MetadataFormatCiff, tag);
                else if (source is ImGearCIFFCanonCameraSettingsTagIDs)
                    leaf = FindLeafInFormat((int)MetadataFormatCiffCameraSettings, tag);
                else if (source is ImGearCIFFFocalLengthTagIDs)
                    leaf = FindLeafInFormat((int)MetadataFormatCiffFocalLength, tag);
                else if (source is ImGearCIFFImageInfoTagIDs)
                    leaf = FindLeafInFormat((int)MetadataFormatCiffImageInfo, tag);
                else if (source is ImGearCIFFAFInfoTagIDs)
                    leaf = FindLeafInFormat((int)MetadataFormatCiffAfInfo, tag);
                else if (source is ImGearCIFFShotInfoTagIDs)
                    leaf = FindLeafInFormat((int)MetadataFormatCiffShotInfo, tag);

                return leaf;
            }

            /// <summary>
            /// Depth-first in child order: each child tree is checked and then searched before its
            /// later siblings, and the first match wins. Since the base tree is added to m_Metadata
            /// before the CIFF tree, a match in the base tree hides one in the CIFF tree.
            /// </summary>
            private ImGearMetadataTree FindSubTree(ImGearMetadataTree tree, int tag)
            {
                ImGearMetadataNode node;
                ImGearMetadataTree found;

                for (int i = 0; i < tree.Children.Count; i++)
                {
                    node = tree.Children[i];

                    if (!(node is ImGearMetadataTree)) continue;

                    if (node.Tag == tag)
                        return (ImGearMetadataTree)node;

                    found = FindSubTree((ImGearMetadataTree)node, tag);

                    if (found != null)
                        return found;
                }

                return null;
            }

            /// <summary>
            /// Finds the first subtree whose Tag equals the format id, then the leaf by tag inside
            /// it; returns null when either is missing.
            /// </summary>
            private ImGearMetadataLeaf FindLeafInFormat(int format, int tag)
            {
                ImGearMetadataLeaf leaf;

                leaf = null;

                var tree = FindSubTree(m_Metadata, format);

                if (tree != null)
                    leaf = CfaCatalog.FindLeaf(tree, tag);

                return leaf;
            }

            /// <summary>
            /// The destination enum type picks the TIFF or EXIF format. An int source equal to
            /// CorrespondingTagUndefined yields a fixed leaf from InitValue, and any other int adds
            /// nothing. Enum sources are not matched by "is int", so they are looked up, cloned,
            /// converted and retagged. A missing source adds nothing, so InitValue is used only for
            /// fixed entries.
            /// </summary>
            private void AddMappedTag(ImGearMetadataTree target, TagMapping mapping)
            {
                ImGearMetadataLeaf leaf, source;
                ImGearMetadataFormats format;

                leaf = null;

                if (mapping.DstTag is ImGearTIFTagIDs)
                    format = MetadataFormatTiff;
                else if (mapping.DstTag is ImGearEXIFTagIDs)
                    format = MetadataFormatExif;
                else
                    format = 0;

                if (mapping.SrcTag is int)
                {
                    if ((int)mapping.SrcTag == TagMappingTable.CorrespondingTagUndefined)
                        leaf = new ImGearMetadataLeaf(format,
                                                      (int)mapping.DstTag,
                                                      mapping.InitValue,
                                                      mapping.NativeDataType,
                                                      true);
                }
                else
                {
                    source = FindSourceLeaf(mapping.SrcTag);

                    if (source != null)
                    {
                        // The clone, not the leaf in the CIFF tree, is converted and retagged.
                        leaf = (ImGearMetadataLeaf)source.Clone();
                        ConvertTagValue(ref leaf, mapping.DstTag);
                        leaf.Tag = (int)mapping.DstTag;
                        leaf.Format = format;
                    }
                }

                if (leaf == null) return;

                target.Children.Add(leaf);
            }

            /// <summary>
            /// Replaces the raw shot-info value with the exposure that ExposureLookup picks, typed
            /// as an unsigned rational.
            /// </summary>
            private void ConvertExposure(ref ImGearMetadataLeaf leaf)
            {
                using (var calculator = new ExposureLookup(MetadataValueReader.ToInt32(leaf.Data)))
                {
                    leaf.Data = calculator.Exposure;
                    leaf.NativeType = NativeTypeRational;
                }
            }

            /// <summary>
            /// Converts CIFF values in place to EXIF and TIFF conventions. EXIF tags without a
            /// case, and TIFF tags other than Orientation, keep their value and type.
            /// </summary>
            private void ConvertTagValue(ref ImGearMetadataLeaf leaf, object dstTag)
            {
                if (dstTag is ImGearEXIFTagIDs)
                {
                    switch ((ImGearEXIFTagIDs)dstTag)
                    {
                        case ImGearEXIFTagIDs.ExposureTime:
                            ConvertExposure(ref leaf);
                            return;

                        case ImGearEXIFTagIDs.FNumber:
                            {
                                var t_10 = new ImGearRationalInt(0, 10);
                                // FNumber is 2^(value/64) stored with one decimal as n/10.
                                // Example: 192 gives 2^3 = 8, stored as 80/10; 160 gives about
                                // 5.66, stored as 57/10.
                                var exparg = System.Convert.ToDouble(MetadataValueReader.ToInt32(leaf.Data) / 64.0);

                                t_10.Numerator = System.Convert.ToInt32(Math.Round(Math.Pow(2, exparg) * 10));
                                leaf.Data = t_10;
                                leaf.NativeType = NativeTypeSRational;
                                return;
                            }

                        case ImGearEXIFTagIDs.ShutterSpeedValue:
                        case ImGearEXIFTagIDs.ApertureValue:
                            {
                                // Stored as the raw value over 32, so 160 becomes 160/32; data
                                // that is neither int nor short gives 0/32.
                                var ft = new ImGearRationalInt(0, 32);

                                if ((leaf.Data is int) || (leaf.Data is short))
                                    ft.Numerator = MetadataValueReader.ToInt32(leaf.Data);

                                leaf.Data = ft;
                                leaf.NativeType = NativeTypeSRational;
                                return;
                            }

                        case ImGearEXIFTagIDs.ExposureBiasValue:
                        case ImGearEXIFTagIDs.FocalLength:
                            // Stored as the raw value over 32; for example, 64 becomes 64/32.
                            leaf.Data = new ImGearRationalInt(MetadataValueReader.ToInt32(leaf.Data), 32);
                            leaf.NativeType = NativeTypeSRational;
                            return;

                        case ImGearEXIFTagIDs.MeteringMode:
                            // Values 1 to 5 become 3, 1, 5, 6 and 2; any other value keeps its raw
                            // number.
                            switch (MetadataValueReader.ToInt32(leaf.Data))
                            {
                                case 1:
                                    leaf.Data = 3;
                                    break;
                                case 2:
                                    leaf.Data = 1;
                                    break;
                                case 3:
                                    leaf.Data = 5;
                                    break;
                                case 4:
                                    leaf.Data = 6;
                                    break;
                                case 5:
                                    leaf.Data = 2;
                                    break;
                            }
                            return;

                        case ImGearEXIFTagIDs.Flash:
                            {
                                int flash, fired, return_light, mode, function, red_eye;
                                ImGearMetadataLeaf activity;

                                // Packs the flash bits: fired in bit 0, return light in bits 1-2,
                                // mode in bits 3-4, function in bit 5 and red-eye in bit 6. Return
                                // light and function are always 0 here. Example: raw 5 gives mode
                                // 3 and red-eye 1, so 24 + 64 = 88, or 89 when camera-settings
                                // entry 28 is positive.
                                flash = MetadataValueReader.ToInt32(leaf.Data);
                                fired = 0;
                                return_light = 0;
                                mode = 0;
                                function = 0;
                                red_eye = 0;

                                if (flash == 0)
                                    mode = 2;
                                else if ((flash == 1) || (flash == 5))
                                    mode = 3;
                                else if ((flash == 2) || (flash == 6))
                                    mode = 1;

                                if ((flash == 3) || (flash == 5) || (flash == 6))
                                    red_eye = 1;

                                activity = FindLeafInFormat((int)MetadataFormatCiffCameraSettings, 28);

                                if (activity != null)
                                    fired = MetadataValueReader.ToInt32(activity.Data) > 0 ? 1 : 0;

                                leaf.Data = fired + (return_light << 1) + (mode << 3) + (function << 5) + (red_eye << 6);
                                return;
                            }

                        case ImGearEXIFTagIDs.ColorSpace:
                            // A value of 1 stays 1; every other value becomes 0xFFFF.
                            leaf.Data = MetadataValueReader.ToInt32(leaf.Data) == 1 ? 1 : 0xFFFF;
                            return;

                        case ImGearEXIFTagIDs.ExposureMode:
                            // Values 0 to 3 and 5 become 0, and 4 and 6 become 1; others keep
                            // their raw value.
                            switch (MetadataValueReader.ToInt32(leaf.Data))
                            {
                                case 0:
                                case 1:
                                case 2:
                                case 3:
                                case 5:
                                    leaf.Data = 0;
                                    break;
                                case 4:
                                case 6:
                                    leaf.Data = 1;
                                    break;
                            }
                            return;

                        case ImGearEXIFTagIDs.WhiteBalance:
                            // A value of 0 stays 0; any other value becomes 1.
                            leaf.Data = MetadataValueReader.ToInt32(leaf.Data) == 0 ? 0 : 1;
                            return;
                    }

                    return;
                }

                if (!(dstTag is ImGearTIFTagIDs)) return;

                if ((ImGearTIFTagIDs)dstTag != ImGearTIFTagIDs.Orientation) return;

                // Accepts either 0 to 3 or the degree values 90, 180 and 270; an unlisted value
                // keeps the current Orientation. Example: 90 sets RightTop. The leaf then stores
                // that mode, and CreateSensorPage later applies the same Orientation to the page.
                switch (MetadataValueReader.ToInt32(leaf.Data))
                {
                    case 0:
                        Orientation = OrientationTopLeft;
                        break;
                    case 1:
                    case 270:
                        Orientation = OrientationLeftBottom;
                        break;
                    case 2:
                    case 180:
                        Orientation = OrientationBottomRight;
                        break;
                    case 3:
                    case 90:
                        Orientation = OrientationRightTop;
                        break;
                }

                leaf.Data = (short)Orientation;
            }

            /// <summary>
            /// Builds a TIFF tree from the TIFF entries of TagMappingTable, then an EXIF tree from
            /// the EXIF entries, sorts each one, and nests the EXIF tree inside the TIFF tree.
            /// Every source lookup searches m_Metadata, so BuildMetadataTree must have run first.
            /// </summary>
            private ImGearMetadataTree BuildExifTree()
            {
                ImGearMetadataLeaf color_space;
                ImGearMetadataTree sub, tree;

                tree = new ImGearMetadataTree(MetadataFormatTiff, (int)MetadataFormatTiff);

                foreach (TagMapping node in TagMappingTable.List)
                {
                    if (node.DstTag is ImGearTIFTagIDs)
                        AddMappedTag(tree, node);
                }

                tree.Children.Sort();

                sub = new ImGearMetadataTree(MetadataFormatExif, (int)MetadataFormatExif);

                foreach (TagMapping node in TagMappingTable.List)
                {
                    if (node.DstTag is ImGearEXIFTagIDs)
                        AddMappedTag(sub, node);
                }

                // When no color-space source was found, 0xFFFF is added so the EXIF tree always
                // carries that tag.
                color_space = (ImGearMetadataLeaf)sub.Children.LookUp(ImGearEXIFTagIDs.ColorSpace);

                if (color_space == null)
                    sub.Children.Add(new ImGearMetadataLeaf(MetadataFormatExif,
                                                            (int)ImGearEXIFTagIDs.ColorSpace,
                                                            0xFFFF,
                                                            NativeTypeShort,
                                                            true));

                if (sub.Children.Count > 0)
                {
                    sub.Children.Sort();
                    tree.Children.Add(sub);
                }

                return tree;
            }

            /// <summary>
            /// Under ImageProps and then ExifInformation, looks for a focal-length leaf holding an
            /// array of at least four values. It swaps that leaf for a tree of four UShort leaves
            /// tagged 0 to 3, and any elements past the fourth are dropped. A missing piece leaves
            /// the tree unchanged.
            /// </summary>
            public void ExpandColorCoefficients(ImGearMetadataTree root)
            {
                ImGearMetadataLeaf focal;
                ImGearMetadataTree tree, tree_focal;

                tree = FindSubTree(root, (int)CiffImageProps);

                if (tree != null)
                    tree = FindSubTree(tree, (int)CiffExifInformation);

                if (tree == null) return;

                focal = CfaCatalog.FindLeaf(tree, TagFocalLength);

                if ((focal == null) || !(focal.Data is Array)) return;

                short[] t_vals = MetadataValueReader.ToShortArray(focal.Data);

                if ((t_vals == null) || (t_vals.Length < 4)) return;

                tree_focal = new ImGearMetadataTree(MetadataFormatCiffFocalLength, (int)MetadataFormatCiffFocalLength);

                tree_focal.Children.Add(new ImGearMetadataLeaf(MetadataFormatCiffFocalLength,
                                                               0,
                                                               t_vals[0],
                                                               NativeTypeUShort,
                                                               true));
                tree_focal.Children.Add(new ImGearMetadataLeaf(MetadataFormatCiffFocalLength,
                                                               1,
                                                               t_vals[1],
                                                               NativeTypeUShort,
                                                               true));
                tree_focal.Children.Add(new ImGearMetadataLeaf(MetadataFormatCiffFocalLength,
                                                               2,
                                                               t_vals[2],
                                                               NativeTypeUShort,
                                                               true));
                tree_focal.Children.Add(new ImGearMetadataLeaf(MetadataFormatCiffFocalLength,
                                                               3,
                                                               t_vals[3],
                                                               NativeTypeUShort,
                                                               true));

                // Inserting at the saved index keeps the sibling order unchanged.
                int index = tree.Children.IndexOf(focal);

                tree.Children.Remove(focal);
                tree.Children.Insert(index, tree_focal);
            }

            /// <summary>
            /// Adds the mapped TIFF/EXIF tree as the last child of m_Metadata; BuildMetadataTree
            /// has to run first.
            /// </summary>
            public void AddExifSubTree()
            {
                ImGearMetadataTree tree;
                tree = BuildExifTree();
                m_Metadata.Children.Add(tree);
            }

            public override ImGearCompressions GetCompression()
            {
                // Page data reports this compression, while the embedded preview reader reports
                // JPEG.
                return CompressionCrw;
            }

            // Descriptor class.
            internal class TagMappingTable
            {
                // Constants
                public const int CorrespondingTagUndefined = -1;

                // Tag lookup table.
                public static TagMapping[] List = new[]
                {
                    new TagMapping(ImGearTIFTagIDs.Make,
                            DcrawMake,
                            NativeTypeNone,
                            0),

                    new TagMapping(ImGearTIFTagIDs.Model,
                            DcrawModel,
                            NativeTypeNone,
                            0),

                    new TagMapping(ImGearEXIFTagIDs.ExifVersion,
                            CorrespondingTagUndefined,
                            NativeTypeByte,
                            new byte[] { 0x30, 0x32, 0x32, 0x30 }),

                    new TagMapping(ImGearTIFTagIDs.DateTime,
                            DcrawDateTime,
                            NativeTypeNone,
                            0),

                    new TagMapping(ImGearEXIFTagIDs.DateTimeOriginal,
                            DcrawDateTime,
                            NativeTypeAscii,
                            LazyStringTableAlt.GetString(1689761828)),

                    new TagMapping(ImGearEXIFTagIDs.DateTimeDigitized,
                            DcrawDateTime,
                            NativeTypeAscii,
                            StringPoolTwo.DecodeEntryAlt(1689761831)),

                    new TagMapping(ImGearTIFTagIDs.Orientation,
                            ImageInfoRotation,
                            NativeTypeUShort,
                            1),

                    new TagMapping(ImGearTIFTagIDs.ImageLength,
                            DcrawImageHeight,
                            NativeTypeUInt,
                            0),

                    new TagMapping(ImGearTIFTagIDs.ImageWidth,
                            DcrawImageWidth,
                            NativeTypeUInt,
                            0),

                    new TagMapping(ImGearEXIFTagIDs.ColorSpace,
                            CiffColorSpace,
                            NativeTypeUShort,
                            65535),

                    new TagMapping(ImGearEXIFTagIDs.SceneCaptureType,
                            CorrespondingTagUndefined,
                            NativeTypeUShort,
                            0),

                    new TagMapping(ImGearEXIFTagIDs.ExposureMode,
                            CameraSettingsExposureMode,
                            NativeTypeUShort,
                            0),

                    new TagMapping(ImGearEXIFTagIDs.ExposureBiasValue,
                            ShotInfoExposureCompensation,
                            NativeTypeSRational,
                            0),

                    new TagMapping(ImGearEXIFTagIDs.ExposureTime,
                            ShotInfoTargetExposureTime,
                            NativeTypeRational,
                            0),

                    new TagMapping(ImGearEXIFTagIDs.FNumber,
                            ShotInfoFNumber,
                            NativeTypeRational,
                            0),

                    new TagMapping(ImGearEXIFTagIDs.ApertureValue,
                            ShotInfoTargetAperture,
                            NativeTypeRational,
                            0),

                    new TagMapping(ImGearEXIFTagIDs.FocalLength,
                            FocalLengthValue,
                            NativeTypeRational,
                            0),

                    new TagMapping(ImGearEXIFTagIDs.Flash,
                            CameraSettingsFlashMode,
                            NativeTypeUShort,
                            0),

                    new TagMapping(ImGearEXIFTagIDs.MeteringMode,
                            CameraSettingsMeteringMode,
                            NativeTypeUShort,
                            0),

                    new TagMapping(ImGearEXIFTagIDs.WhiteBalance,
                            ShotInfoWhiteBalance,
                            NativeTypeUShort,
                            0)
                };
            }

            /// <summary>
            /// Pairs a destination TIFF or EXIF tag with a source, which is either a CIFF or
            /// MetadataFormatDcraw enum value, or CorrespondingTagUndefined with InitValue as a
            /// fixed value. NativeDataType applies only to fixed values; converted leaves keep or
            /// set their own type.
            /// </summary>
            internal struct TagMapping
            {
                public object DstTag;
                public object SrcTag;
                public ImGearNativeDataTypes NativeDataType;
                public object InitValue;

                public TagMapping(object dstTag, object srcTag, ImGearNativeDataTypes nativeDataType, object initValue) => (DstTag, SrcTag, NativeDataType, InitValue) = (dstTag, srcTag, nativeDataType, initValue);
            }

            /// <summary>
            /// Picks the entry just before the first threshold greater than the value. Example: 100
            /// first meets 101, so the previous entry (90) gives 1/8, and 0 first meets 5 and gives
            /// 10/10. Below -9999 the first entry is used, and 421 or more takes the last, 1/10000.
            /// </summary>
            internal class ExposureLookup : IDisposable
            {
                public ImGearRationalInt Exposure;

                public ExposureLookup(int value)
                {
                    for (int i = 0; i < ExposureEntryTable.List.Length; i++)
                    {
                        var rule = ExposureEntryTable.List[i];

                        if (rule.CiffExposure <= value) continue;

                        rule = i > 0 ? ExposureEntryTable.List[i - 1] : ExposureEntryTable.List[0];

                        Exposure = new ImGearRationalInt(rule.Exposure.Numerator, rule.Exposure.Denominator);

                        return;
                    }

                    var last = ExposureEntryTable.List[ExposureEntryTable.List.Length - 1];
                    Exposure = new ImGearRationalInt(last.Exposure.Numerator, last.Exposure.Denominator);
                }

                public void Dispose()
                {
                }

                // Definition class for use manager.
                internal struct ExposureEntry
                {
                    /// <summary>
                    /// The thresholds must stay in ascending order, because the lookup stops at the
                    /// first one greater than the value.
                    /// </summary>
                    public int CiffExposure;
                    public ImGearRationalInt Exposure;

                    public ExposureEntry(int ciffExposure, ImGearRationalInt exposure) => (CiffExposure, Exposure) = (ciffExposure, exposure);
                }

                // Container for the definition class.
                internal class ExposureEntryTable
                {
                    public static ExposureEntry[] List = new[]
                    {
                        new ExposureEntry(-9999, new ImGearRationalInt(600, 10)),
                        new ExposureEntry( -173, new ImGearRationalInt(300, 10)),
                        new ExposureEntry( -148, new ImGearRationalInt(200, 10)),
                        new ExposureEntry( -132, new ImGearRationalInt(150, 10)),
                        new ExposureEntry( -122, new ImGearRationalInt(130, 10)),
                        new ExposureEntry( -113, new ImGearRationalInt(100, 10)),
                        new ExposureEntry( -101, new ImGearRationalInt( 80, 10)),
                        new ExposureEntry(  -90, new ImGearRationalInt( 60, 10)),
                        new ExposureEntry(  -79, new ImGearRationalInt( 50, 10)),
                        new ExposureEntry(  -69, new ImGearRationalInt( 40, 10)),
                        new ExposureEntry(  -59, new ImGearRationalInt( 32, 10)),
                        new ExposureEntry(  -53, new ImGearRationalInt( 30, 10)),
                        new ExposureEntry(  -47, new ImGearRationalInt( 25, 10)),
                        new ExposureEntry(  -39, new ImGearRationalInt( 22, 10)),
                        new ExposureEntry(  -34, new ImGearRationalInt( 20, 10)),
                        new ExposureEntry(  -30, new ImGearRationalInt( 18, 10)),
                        new ExposureEntry(  -25, new ImGearRationalInt( 16, 10)),
                        new ExposureEntry(  -21, new ImGearRationalInt( 15, 10)),
                        new ExposureEntry(  -16, new ImGearRationalInt( 13, 10)),
                        new ExposureEntry(  -10, new ImGearRationalInt( 12, 10)),
                        new ExposureEntry(   -4, new ImGearRationalInt( 11, 10)),
                        new ExposureEntry(    0, new ImGearRationalInt( 10, 10)),
                        new ExposureEntry(    5, new ImGearRationalInt(  8, 10)),
                        new ExposureEntry(   17, new ImGearRationalInt(  6, 10)),
                        new ExposureEntry(   28, new ImGearRationalInt(  5, 10)),
                        new ExposureEntry(   37, new ImGearRationalInt(  4, 10)),
                        new ExposureEntry(   49, new ImGearRationalInt(  3, 10)),
                        new ExposureEntry(   60, new ImGearRationalInt(  1, 4 )),
                        new ExposureEntry(   69, new ImGearRationalInt(  1, 5 )),
                        new ExposureEntry(   79, new ImGearRationalInt(  1, 6 )),
                        new ExposureEntry(   90, new ImGearRationalInt(  1, 8 )),
                        new ExposureEntry(  101, new ImGearRationalInt(  1, 10)),
                        new ExposureEntry(  113, new ImGearRationalInt(  1, 13)),
                        new ExposureEntry(  122, new ImGearRationalInt(  1, 15)),
                        new ExposureEntry(  132, new ImGearRationalInt(  1, 20)),
                        new ExposureEntry(  144, new ImGearRationalInt(  1, 25)),
                        new ExposureEntry(  153, new ImGearRationalInt(  1, 30)),
                        new ExposureEntry(  164, new ImGearRationalInt(  1, 40)),
                        new ExposureEntry(  176, new ImGearRationalInt(  1, 50)),
                        new ExposureEntry(  185, new ImGearRationalInt(  1, 60)),
                        new ExposureEntry(  196, new ImGearRationalInt(  1, 80)),
                        new ExposureEntry(  208, new ImGearRationalInt(  1, 100)),
                        new ExposureEntry(  218, new ImGearRationalInt(  1, 125)),
                        new ExposureEntry(  229, new ImGearRationalInt(  1, 160)),
                        new ExposureEntry(  240, new ImGearRationalInt(  1, 200)),
                        new ExposureEntry(  250, new ImGearRationalInt(  1, 250)),
                        new ExposureEntry(  261, new ImGearRationalInt(  1, 320)),
                        new ExposureEntry(  272, new ImGearRationalInt(  1, 400)),
                        new ExposureEntry(  282, new ImGearRationalInt(  1, 500)),
                        new ExposureEntry(  293, new ImGearRationalInt(  1, 640)),
                        new ExposureEntry(  304, new ImGearRationalInt(  1, 800)),
                        new ExposureEntry(  314, new ImGearRationalInt(  1, 1000)),
                        new ExposureEntry(  325, new ImGearRationalInt(  1, 1250)),
                        new ExposureEntry(  336, new ImGearRationalInt(  1, 1600)),
                        new ExposureEntry(  346, new ImGearRationalInt(  1, 2000)),
                        new ExposureEntry(  357, new ImGearRationalInt(  1, 2500)),
                        new ExposureEntry(  368, new ImGearRationalInt(  1, 3200)),
                        new ExposureEntry(  378, new ImGearRationalInt(  1, 4000)),
                        new ExposureEntry(  389, new ImGearRationalInt(  1, 5000)),
                        new ExposureEntry(  400, new ImGearRationalInt(  1, 6400)),
                        new ExposureEntry(  410, new ImGearRationalInt(  1, 8000)),
                        new ExposureEntry(  421, new ImGearRationalInt(  1, 10000))
                    };
                }
            }
        }
    }
}
