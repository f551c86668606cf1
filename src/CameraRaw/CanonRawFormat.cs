/*
 * Identifies CR2 raw files by their TIFF metadata and decodes them through either a TIFF path or
 * JPEG data at an offset in the stream. DetectFormat and ReadPageInfo both pass the metadata to
 * FromMetadata. FromMetadata reads the make, the model and a few TIFF tags, matches the model
 * against the camera table from InitCameraInfo, and falls back to the unknown camera when there is
 * no match or the tags don't fit. DetectFormat leaves the TIFF metadata it reads in DetectData,
 * and ReadPageInfo reuses it before parsing the file itself. ReadThumbnail and WritePage then
 * branch on the model held by the CanonRawPageSource that CreateTileReader returns.
 */
using System;

using ImageGear.Core;
using ImageGear.Formats;
using StringTables;
using App.Decoding;

namespace CameraRaw
{
    #region CanonRawFormat

    internal sealed partial class CanonRawFormat : CfaCatalog
    {
        //----------------------------------------------
        // constructors

        public CanonRawFormat()
            : base()
        {
            // InitializeInternal runs after base() has finished, so the format identity it sets is
            // in place before any override below is called.
            InitializeInternal();
        }

        //----------------------------------------------
        // internal routines

        // initialize
        private void InitializeInternal()
        {
            // The format ID is fixed to CR2. The name, full name and default extension below are
            // looked up from the string tables by entry number rather than written inline.
            this.m_ID = ImGearFormats.CR2;
            this.m_Name = StringPoolOne.DecodeEntry(1689761801);
			this.m_FullName = LazyStringTable.GetString(1689761797);
			this.m_DefaultExtension = LazyStringTableAlt.GetString(1689761793);
		}

        //----------------------------------------------
        // internal statical data

        private static CameraInfo[] InitCameraInfo()
        {
            // Each row pairs two string-table entries with a CameraModel, followed by an integer
            // field, a CfaLayout and further numeric fields in the order of the CameraInfo
            // constructor. Several models have more than one row: there are three each for
            // CANON_EOS_DIGITAL_REBEL_XTi, CANON_EOS_450D, CANON_EOS_500D and CANON_EOS_1000D, so
            // several model strings resolve to one CameraModel. Most rows use RGGB_2x2.
            // CANON_EOS_1DS, CANON_EOS_1D and CANON_EOS_D2000C use GRBG_2x2, and
            // CANON_POWERSHOT_G10 uses GBRG_2x2. A model string must appear here for
            // FactoryFindByModel in FromMetadata to match it.
            CameraInfo[] cameras = new CameraInfo[]
            {
                new CameraInfo(StringPoolOne.DecodeEntry(1689761800), 
                                       StringTables.StringPoolOne.DecodeEntry(1689761828),
                                       CameraModel.CANON_EOS_DIGITAL_REBEL_XTi,
                                       12, CfaLayout.RGGB_2x2,
                                       2602,  3906,
                                       2622,  3948,
                                       18,   42,
                                       0,   0,   0, 0.25),
                new CameraInfo(StringTables.StringPoolOne.DecodeEntry(1689761795),
                                       StringTables.LazyStringTable.GetString(1689761831),
                                       CameraModel.CANON_EOS_DIGITAL_REBEL_XTi,
                                       12, CfaLayout.RGGB_2x2,
                                       2602,  3906,
                                       2622,  3948,
                                       18,   42,
                                       0,   0,   0, 0.25),
                new CameraInfo(StringTables.LazyStringTable.GetString(1689761851),
                                       LazyStringTableAlt.GetString(1689761828),
                                       CameraModel.CANON_EOS_DIGITAL_REBEL_XTi,
                                       12, CfaLayout.RGGB_2x2,
                                       2602,  3906,
                                       2622,  3948,
                                       18,   42,
                                       0,   0,   0, 0.25),
                new CameraInfo(LazyStringTableAlt.GetString(1689761792),
                                       StringTables.LazyStringTableAlt.GetString(1689761825),
                                       CameraModel.CANON_EOS_DIGITAL_REBEL_XT,
                                       12, CfaLayout.RGGB_2x2,
                                       2314,  3474,
                                       2328,  3516,
                                       14,   42,
                                       0,   0,   0, 0.25),
                new CameraInfo(StringTables.LazyStringTableAlt.GetString(1689761851),
                                       LazyStringTable.GetString(1689761831),
                                       CameraModel.CANON_EOS_DIGITAL_REBEL_XT,
                                       12, CfaLayout.RGGB_2x2,
                                       2314,  3474,
                                       2328,  3516,
                                       14,   42,
                                       0,   0,   0, 0.25),
                new CameraInfo(LazyStringTable.GetString(1689761796),
                                       StringPoolTwo.DecodeEntryAlt(1689761831),
                                       CameraModel.CANON_EOS_350D_DIGITAL,
                                       12, CfaLayout.RGGB_2x2,
                                       2314,  3474,
                                       2328,  3516,
                                       14,   42,
                                       0,   0,   0, 0.25),
                new CameraInfo(StringPoolTwo.DecodeEntryAlt(1689761798),
                                       StringPoolOne.DecodeEntry(1689761827),
                                       CameraModel.CANON_EOS_5DMarkII,
                                       12, CfaLayout.RGGB_2x2,
                                       3753,  5634,
                                       3804,  5792,
                                       51,  158,
                                       0,   0, 15600, 0.65),
                new CameraInfo(LazyStringTable.GetString(1689761799),
                                       StringPoolTwo.DecodeEntryAlt(1689761831),
                                       CameraModel.CANON_EOS_50D,
                                       14, CfaLayout.RGGB_2x2,
                                       3177,  4770,
                                       3228,  4832,
                                       51,   62,
                                       0,   0,
                                       15500, 1.4),
                new CameraInfo(StringTables.LazyStringTableAlt.GetString(1689761797),
                                       LazyStringTable.GetString(1689761831),
                                       CameraModel.CANON_EOS_550D,
                                       14, CfaLayout.RGGB_2x2,
                                       3465,  5202,
                                       3516,  5344,
                                       51, 142,
                                       0,   0,
                                       15500, 1.4),
                new CameraInfo(StringTables.StringPoolOne.DecodeEntry(1689761794),
                                       StringTables.LazyStringTable.GetString(1689761831),
                                       CameraModel.CANON_EOS_5D,
                                       12, CfaLayout.RGGB_2x2,
                                       2920,  4386,
                                       2954,  4476,
                                       34,   90,
                                       0,   0,
                                        3700, 0.25  ),
                new CameraInfo(StringPoolOne.DecodeEntry(1689761803),
                                       StringTables.StringPoolOne.DecodeEntry(1689761828),
                                       CameraModel.CANON_EOS_7D,
                                       14, CfaLayout.RGGB_2x2,
                                       3465,  5202,
                                       3516,  5360,
                                       51, 158,
                                       0,   0,
                                       15760, 0         ),
                new CameraInfo(StringTables.LazyStringTableAlt.GetString(1689761796),
                                       LazyStringTable.GetString(1689761831),
                                       CameraModel.CANON_EOS_7D,
                                       14, CfaLayout.RGGB_2x2,
                                       3465,  5202,
                                       3516,  5360,
                                       51, 158,
                                       0,   0,
                                       15760, 0         ),
                new CameraInfo(StringTables.StringPoolOne.DecodeEntry(1689761805),
                                       StringTables.LazyStringTable.GetString(1689761831),
                                       CameraModel.CANON_EOS_1DMarkIII,
                                       16, CfaLayout.RGGB_2x2,
                                       2600,  3908,
                                       2622,  3984,
                                       20,   76,
                                       0,   0,  15100, 1.35),
                new CameraInfo(LazyStringTable.GetString(1689761798),
                                       StringPoolTwo.DecodeEntryAlt(1689761831),
                                       CameraModel.CANON_EOS_1DMarkIV,
                                       14, CfaLayout.RGGB_2x2,
                                       3273,  4916,
                                       3318,  5120,
                                       45, 142,
                                       0,   0,  15100, 0         ),
                new CameraInfo(StringPoolTwo.DecodeEntryAlt(1689761793),
                                       StringPoolOne.DecodeEntry(1689761827),
                                       CameraModel.CANON_EOS_1DsMarkIII,
                                       16, CfaLayout.RGGB_2x2,
                                       3752,  5640,
                                       3774,  5712,
                                       20,   62,
                                       0,   0,  15100, 0.35),
                new CameraInfo(LazyStringTableAlt.GetString(1689761795),
                                       StringTables.LazyStringTableAlt.GetString(1689761825),
                                       CameraModel.CANON_EOS_1DsMarkII,
                                       12, CfaLayout.RGGB_2x2,
                                       3336,  5010,
                                       3349,  5108,
                                       13,   98,
                                       0,   0,
                                       3700, 0.35),
                new CameraInfo(StringTables.LazyStringTable.GetString(1689761797),
                                       LazyStringTableAlt.GetString(1689761828),
                                       CameraModel.CANON_EOS_1DS,
                                       12, CfaLayout.GRBG_2x2,
                                       2718,  4082,
                                       0,   0,  0,  0,
                                       0,   0,
                                       3500, 0          ),
                new CameraInfo(StringPoolTwo.DecodeEntryAlt(1689761792),
                                       StringPoolOne.DecodeEntry(1689761827),
                                       CameraModel.CANON_EOS_1DMarkIIN,
                                       12, CfaLayout.RGGB_2x2,
                                       2348,  3522,
                                       2360,  3596,
                                       12,   74,
                                       0,   0,
                                       3700, 0.25  ),
                new CameraInfo(LazyStringTableAlt.GetString(1689761794),
                                       StringTables.LazyStringTableAlt.GetString(1689761825),
                                       CameraModel.CANON_EOS_1DMarkII,
                                       12, CfaLayout.RGGB_2x2,
                                       2348,  3522,
                                       2360,  3596,
                                       12,   74,
                                       0,   0,
                                       3700, 0.35  ),
                new CameraInfo(StringTables.LazyStringTable.GetString(1689761796),
                                       LazyStringTableAlt.GetString(1689761828),
                                       CameraModel.CANON_EOS_40D,
                                       12, CfaLayout.RGGB_2x2,
                                       2602,  3908,
                                       2622,  3944,
                                       18,   30,
                                       0,   0,  13600, 0         ),
                new CameraInfo(StringPoolTwo.DecodeEntryAlt(1689761795),
                                       StringPoolOne.DecodeEntry(1689761827),
                                       CameraModel.CANON_EOS_30D,
                                       12, CfaLayout.RGGB_2x2,
                                       2348,  3522,
                                       2360,  3596,
                                       12,   74,
                                       0,   0,    0, 0         ),
                new CameraInfo(LazyStringTableAlt.GetString(1689761804),
                                       StringTables.LazyStringTableAlt.GetString(1689761825),
                                       CameraModel.CANON_EOS_20D,
                                       12, CfaLayout.RGGB_2x2,
                                       2348,  3522,
                                       2360,  3596,
                                       12,   74,
                                       0,   0,    0, 0.25  ),
                new CameraInfo(StringTables.LazyStringTableAlt.GetString(1689761798),
                                       LazyStringTable.GetString(1689761831),
                                       CameraModel.CANON_EOS_20D,
                                       12, CfaLayout.RGGB_2x2,
                                       2348,  3522,
                                       2360,  3596,
                                       12,   74,
                                       0,   0,    0, 0.25  ),
                new CameraInfo(LazyStringTable.GetString(1689761794),
                                       StringPoolTwo.DecodeEntryAlt(1689761831),
                                       CameraModel.CANON_POWERSHOT_G9,
                                       12, CfaLayout.RGGB_2x2,
                                       3024, 4032,
                                       3048, 4104,
                                       12,   48,
                                       0,   0,    0,-0.6  ),
                new CameraInfo(StringTables.LazyStringTableAlt.GetString(1689761793),
                                       LazyStringTable.GetString(1689761831),
                                       CameraModel.CANON_EOS_1D,
                                       12, CfaLayout.GRBG_2x2,
                                       1662,  2496,    0,   0,   0,   0,    0,   0,
                                       3500, 0.25  ),

                new CameraInfo(StringTables.StringPoolOne.DecodeEntry(1689761807),
                                       StringTables.LazyStringTable.GetString(1689761831),
                                       CameraModel.CANON_EOS_450D,
                                       14, CfaLayout.RGGB_2x2,
                                       2856,  4290,
                                       2876,  4312,
                                       18,   22,
                                       0,   0, 16000, 1         ),
                new CameraInfo(LazyStringTable.GetString(1689761805),
                                       StringPoolTwo.DecodeEntryAlt(1689761831),
                                       CameraModel.CANON_EOS_450D,
                                       14, CfaLayout.RGGB_2x2,
                                       2856,  4290,
                                       2876,  4312,
                                       18,   22,
                                       0,   0,  16000, 0         ),
                new CameraInfo(StringTables.LazyStringTable.GetString(1689761799),
                                       LazyStringTableAlt.GetString(1689761828),
                                       CameraModel.CANON_EOS_450D,
                                       14, CfaLayout.RGGB_2x2,
                                       2856,  4290,
                                       2876,  4312,
                                       18,   22,
                                       0,   0, 16000, 0         ),
                new CameraInfo(StringPoolTwo.DecodeEntryAlt(1689761794),
                                       StringPoolOne.DecodeEntry(1689761827),
                                       CameraModel.CANON_EOS_500D,
                                       14, CfaLayout.RGGB_2x2,
                                       3178,  4770,
                                       3204,  4832,
                                       26,   62,
                                       0,   0,  13200, 0.15  ),
                new CameraInfo(LazyStringTableAlt.GetString(1689761806),
                                       StringTables.LazyStringTableAlt.GetString(1689761825),
                                       CameraModel.CANON_EOS_500D,
                                       14, CfaLayout.RGGB_2x2,
                                       3178,  4770,
                                       3204,  4832,
                                       26,   62,
                                       0,   0,  13200, 0.15  ),
                new CameraInfo(StringPoolOne.DecodeEntry(1689761814),
                                       StringTables.StringPoolOne.DecodeEntry(1689761828),
                                       CameraModel.CANON_EOS_500D,
                                       14, CfaLayout.RGGB_2x2,
                                       3178,  4770,
                                       3204,  4832,
                                       26,   62,
                                       0,   0, 13200, 0.15  ),
                new CameraInfo(StringTables.LazyStringTableAlt.GetString(1689761792),
                                       LazyStringTable.GetString(1689761831),
                                       CameraModel.CANON_EOS_1000D,
                                       12, CfaLayout.RGGB_2x2,
                                       2602,  3906,
                                       2622,  3948,
                                       18,   42,
                                       0,   0, 3600, 0.25  ),
                new CameraInfo(StringTables.StringPoolOne.DecodeEntry(1689761801),
                                       StringTables.LazyStringTable.GetString(1689761831),
                                       CameraModel.CANON_EOS_1000D,
                                       12, CfaLayout.RGGB_2x2,
                                       2602,  3906,
                                       2622,  3948,
                                       18,   42,
                                       0,   0, 3600, 0.25  ),
                new CameraInfo(LazyStringTable.GetString(1689761806),
                                       StringPoolTwo.DecodeEntryAlt(1689761831),
                                       CameraModel.CANON_EOS_1000D,
                                       12, CfaLayout.RGGB_2x2,
                                       2602,  3906,
                                       2622,  3948,
                                       18,   42,
                                       0,   0, 3600, 0.25  ),
                new CameraInfo(StringTables.LazyStringTable.GetString(1689761795),
                                       LazyStringTableAlt.GetString(1689761828),
                                       CameraModel.CANON_EOS_D2000C,
                                       12, CfaLayout.GRBG_2x2,
                                       1160,  1736,
                                       1160,  1736,
                                       0,   0,   0,   0,    0, 0.5),
                new CameraInfo(StringTables.LazyStringTable.GetString(1689761794),
                                       LazyStringTableAlt.GetString(1689761828),
                                       CameraModel.CANON_EOS_K215,
                                       14, CfaLayout.RGGB_2x2,
                                       3752,  5640,
                                       3774,  5712,
                                       20,   62,
                                       0,   0,  15100, 0.35),
                new CameraInfo(StringPoolTwo.DecodeEntryAlt(1689761807),
                                       StringPoolOne.DecodeEntry(1689761827),
                                       CameraModel.CANON_EOS_K236,
                                       12, CfaLayout.RGGB_2x2,
                                       2602,  3906,
                                       2622,  3948,
                                       18,   42,
                                       0,   0, 3650, 0.25),
                new CameraInfo(LazyStringTableAlt.GetString(1689761802),
                                       StringTables.LazyStringTableAlt.GetString(1689761825),
                                       CameraModel.CANON_POWERSHOT_G10,
                                       12, CfaLayout.GBRG_2x2,
                                       3326,  4432,
                                       3348,  4480,
                                       10,   12,
                                       0,   0,    0, -0.6 ),
                new CameraInfo(StringTables.LazyStringTable.GetString(1689761804),
                                       LazyStringTableAlt.GetString(1689761828),
                                       CameraModel.CANON_POWERSHOT_G11,
                                       12, CfaLayout.RGGB_2x2,
                                       2760, 3684,
                                       2784 , 3744,
                                       16,   8,
                                       0,   0,    0, 0         ),
                new CameraInfo(LazyStringTable.GetString(1689761803),
                                       StringPoolTwo.DecodeEntryAlt(1689761831),
                                       CameraModel.CANON_POWERSHOT_S90,
                                       12, CfaLayout.RGGB_2x2,
                                       2760,  3684,
                                       2784,  3744,
                                       16,   8,
                                       0,   0,    0, 0         ),
                new CameraInfo(StringTables.StringPoolOne.DecodeEntry(1689761813),
                                       StringTables.LazyStringTable.GetString(1689761831),
                                       CameraModel.CANON_POWERSHOT_SX1_IS,
                                       12, CfaLayout.RGGB_2x2,
                                       2760,  3960,
                                       2772,  4152,
                                       12,   192,
                                       0,   0,    0, -0.6  ),
            };

            // Every call builds and returns a new array, so each factory built in FromMetadata
            // works over its own table rather than a shared one.
            return cameras;
        }

        // search data block in metadata
        private CameraInfo FromMetadata(ImGearMetadataTree Metadata)
        {
            CameraInfo result;

            // Make and model start from string-table defaults. Each is replaced only when its leaf
            // exists and holds a string; a leaf with any other data type leaves the default in
            // place.
            string sMake    = StringPoolOne.DecodeEntry(1689761827);
            string sModel   = StringTables.LazyStringTableAlt.GetString(1689761825);
            // These stay 0 when the matching tag or leaf is absent, and the default case of the
            // model switch below depends on exactly that.
            int photometric = 0;
            int samplesPerPixel = 0;
            int rawValue = 0;

            // The factory and its table are rebuilt on every call. FromMetadata runs from
            // DetectFormat (through IsPureMetadata) and from ReadPageInfo, and each of those calls
            // pays for a new table.
            CameraPropertyFactory factory = new CameraPropertyFactory(InitCameraInfo());

            ImGearMetadataLeaf MetaLeaf = FindLeaf(Metadata, 271); // Camera maker tag.
            if (MetaLeaf != null && MetaLeaf.Data is string)
                sMake = (string)MetaLeaf.Data;

            MetaLeaf = FindLeaf(Metadata, 272); // Camera model tag.
            if (MetaLeaf != null && MetaLeaf.Data is string)
                sModel = (string)MetaLeaf.Data;

            // Unlike make and model, tags 262 and 277 are converted with
            // MetadataValueReader.ToInt32 whatever their stored type.
            MetaLeaf = FindLeaf(Metadata, 262); // Photometric interpretation tag.
            if (MetaLeaf != null)
                photometric = MetadataValueReader.ToInt32(MetaLeaf.Data);

            MetaLeaf = FindLeaf(Metadata, 277); // Samples per pixel tag.
            if (MetaLeaf != null)
                samplesPerPixel = MetadataValueReader.ToInt32(MetaLeaf.Data);

            // IndexOf(...) == 0 tests whether the model string starts with the table entry. If it
            // does, that prefix is stripped. If it doesn't, the make must start with a different
            // entry, or the file is rejected at once, before any table lookup.
            if (sModel.IndexOf(LazyStringTable.GetString(1689761845)) == 0)
            {
                // The start index skips the prefix and one more character: for a prefix of length
                // 5, the kept text begins at index 6 of the model string.
                sModel = sModel.Substring(StringTables.LazyStringTable.GetString(1689761845).Length + 1, sModel.Length - StringPoolOne.DecodeEntry(1689761842).Length - 1);
            }
            else if (sMake.IndexOf(LazyStringTableAlt.GetString(1689761844)) != 0)
            {
                // This is reached only when the model lacks the prefix and the make doesn't start
                // with the other entry. Neither the table lookup nor the tag 129 read happens in
                // this case.
                return CameraPropertyFactory.CreateUnknown();
            }

            // FindByModel matches the possibly stripped model string against the table. The
            // ModelID of its result is checked only after tag 129 has been read.
            result = factory.FindByModel(sModel);

            // Tag 129 is read from the image subtree returned by FindImageTree, not from the
            // top-level tree. When there is no such subtree or no such leaf, rawValue stays 0.
            ImGearMetadataTree ImageTree = FindImageTree(Metadata);
            if (ImageTree != null)
            {
                MetaLeaf = FindLeaf(ImageTree, 129);
                if (MetaLeaf != null)
                    rawValue = MetadataValueReader.ToInt32(MetaLeaf.Data);
            }

            // A model that didn't match the table gives the unknown camera, whatever the make
            // says.
            if (result.ModelID == CameraModel.UNKNOWN)
                return CameraPropertyFactory.CreateUnknown();

            // Even a matched model is rejected unless the make starts with this entry, so a
            // prefixed model string alone is not enough.
            if (sMake.IndexOf(StringTables.LazyStringTable.GetString(1689761845)) != 0)
                return CameraPropertyFactory.CreateUnknown();

            // The TIFF fields must fit the model family. CANON_EOS_1D and CANON_EOS_1DS need
            // photometric 2 (RGB in the TIFF standard), 3 samples per pixel and a positive tag 129
            // value. CANON_EOS_D2000C needs the same photometric and samples with tag 129 equal to
            // 0. Every other model needs all three values to be 0, which means the tags are absent
            // or zero. For example, a CANON_EOS_1D match with photometric 2, 3 samples and tag 129
            // equal to 0 breaks out and ends as the unknown camera.
            switch (result.ModelID)
            {
                case CameraModel.CANON_EOS_1D:
                case CameraModel.CANON_EOS_1DS:
                    if (photometric == 2 && samplesPerPixel == 3 && rawValue > 0)
                        return result;
                    break;
                case CameraModel.CANON_EOS_D2000C:
                    if (photometric == 2 && samplesPerPixel == 3 && rawValue == 0)
                        return result;
                    break;
                default:
                    if (photometric == 0 && samplesPerPixel == 0 && rawValue == 0)
                        return result;
                    break;
            }

            // Any model whose tag values don't fit its case ends here as the unknown camera.
            return CameraPropertyFactory.CreateUnknown();
        }

        // search metadata directory in file
        internal static void AppendMetadataNodes(ImageStream iStream, ref ImGearMetadataTree Children)
        {
            // The TIFF header sits at offset 0, so the stream is rewound wherever the caller left
            // it. The offset read right after the header is where the first directory starts.
            iStream.Seek(0, StreamSeekOrigin.Begin);

            MetadataValueReader.TiffHeader header = new MetadataValueReader.TiffHeader(0);
            header.Read(iStream);

            long offset = iStream.ReadOffset();
            iStream.Seek(offset, StreamSeekOrigin.Begin);

            // The first directory is read only to learn where the next one begins. It is never
            // built into a tree or appended.
            MetadataValueReader.TiffEntryTable metaDir = new MetadataValueReader.TiffEntryTable(0, ImGearMetadataFormats.TaggedImageFileFormat);
            metaDir.ReadEntries(iStream);

            // The loop follows the chain of directories until the next offset is 0 or negative.
            // metaDir is reused, and each ReadEntries call replaces the offset that GetNextOffset
            // returns. With three chained directories, the second and third are appended and the
            // first is not.
            while (metaDir.GetNextOffset() > 0)
            {
                iStream.Seek(metaDir.GetNextOffset(), StreamSeekOrigin.Begin);
                metaDir.ReadEntries(iStream);

                // Each later directory is built into a tree, and its Clone() is added to
                // Children's child list. The ref parameter itself is never reassigned; only its
                // list grows.
                ImGearMetadataTree childDir = metaDir.BuildTree(iStream);
                Children.Children.Add(childDir.Clone());
            }
        }

        //----------------------------------------------
        // overwrite functions

        // Support the image format.
        public override FilterContext ReadPageInfo(ImageStream iStream, int iPage, bool bLoadPageMetadata, DecodeContext rgidCodec, IGDetectData pDetectData, ImGearLoadOptions LoadOptions)
        {
            // Metadata left by DetectFormat is reused when present; its Child is the TIFF tree
            // that DetectFormat put in the head.
            ImGearMetadataTree Metadata = null;

            if (pDetectData.Metadata != null)
                Metadata = (ImGearMetadataTree)pDetectData.Metadata.Child;

            // Without detection metadata, the registered TIFF filter reads page 0 from the start
            // of the stream. Its metadata is kept only if it has at least one child.
            if (Metadata == null)
            {
                iStream.Seek(0, StreamSeekOrigin.Begin);

                MetadataValueReader cr = (MetadataValueReader)ImGearFileFormats.Filters.Get(ImGearFormats.TaggedImageFileFormat);

                MetadataValueReader.TiffPageInfo pBasePage = (MetadataValueReader.TiffPageInfo)cr.ReadPageInfo(iStream, 0, true, cr.CreateLoadOptions(), new IGDetectData(), LoadOptions);

                if (pBasePage.GetMetadata() != null && pBasePage.GetMetadata().Children.Count > 0)
                    Metadata = (ImGearMetadataTree)pBasePage.GetMetadata().Clone();
            }

            // This reports NotSupported when neither the detection data nor the TIFF reader
            // produced a metadata tree.
            if (Metadata == null)
                ImGearException.ThrowError(ImGearErrorCodes.NotSupported, StringTables.LazyStringTableAlt.GetString(1689761850));

            // The camera property is stored first. A file that doesn't match the table gets the
            // unknown camera here, and the page is still built from it.
            CanonRawPage RawPage = new CanonRawPage();

            RawPage.CameraProperty = this.FromMetadata(Metadata);

            // When the new page has no pixel data offset, the TIFF directories after the first are
            // appended to Metadata before the tree is applied to the page.
            if (RawPage.PixelDataOffset == 0)
                AppendMetadataNodes(iStream, ref Metadata);

            // The calls run in a fixed order: metadata is applied, then values are copied from the
            // camera property, then the black level rectangle is set.
            RawPage.ApplyMetadata(Metadata);
            RawPage.CopyFromCameraProperty();
            RawPage.SetBlackLevelRect();

            // The page receives Metadata.Clone() rather than the tree used above, and only when
            // page metadata was requested.
            if (bLoadPageMetadata)
                RawPage.AddMetadataNode((ImGearMetadataTree)Metadata.Clone());

            // rgidCodec must be a ProcessingOptions, or the explicit cast throws
            // InvalidCastException. Its three flags are copied onto the page so that later
            // decoding follows the caller's choices.
            ProcessingOptions Options = (ProcessingOptions)rgidCodec;
            RawPage.ApplyLowLevelProcessing = Options.ApplyLowLevelProcessing;
            RawPage.ApplyColorSpaceConversion = Options.ApplyColorSpaceConversion;
            RawPage.ApplyToneCorrection = Options.ApplyToneCorrection;

            // The frame header is read last, after metadata and options are on the page. The page
            // itself is returned as the FilterContext.
            RawPage.ReadFrameHeader(iStream);

            return RawPage;
        }

        /// <summary>
        /// PageBase must be a CanonRawPage, as ReadPageInfo returns. With any other type the
        /// as-cast yields null, and reading Orientation throws NullReferenceException. The page
        /// from the base class is kept, and only its orientation is replaced.
        /// </summary>
        public override ImGearRasterPage CreateSensorPage(FilterContext PageBase)
        {
            ImGearRasterPage RasterPage = base.CreateSensorPage(PageBase);

            RasterPage.Orientation = new ImGearOrientation((PageBase as CanonRawPage).Orientation);

            return RasterPage;
        }

        /// <summary>
        /// Returns true only when the tree resolves to a table camera that passes every check in
        /// FromMetadata; DetectFormat is its only caller.
        /// </summary>
        private bool IsPureMetadata(ImGearMetadataTree ParentTree)
        {
            return FromMetadata(ParentTree).ModelID != CameraModel.UNKNOWN;
        }

        /// <summary>
        /// When detection already produced TIFF metadata, only the camera check runs, and this
        /// method doesn't read the stream.
        /// </summary>
        public override bool DetectFormat(ImageStream iStream, ref IGDetectData DetectData)
        {       
            //Standard type
            if (DetectData.Metadata != null && 
                DetectData.Metadata.Format == ImGearMetadataFormats.TaggedImageFileFormat)
                    return this.IsPureMetadata((ImGearMetadataTree)DetectData.Metadata.Child);

            // Otherwise the registered TIFF filter must accept the stream and yield a page 0 whose
            // metadata tree has at least one child; any failure along the way returns false.
            MetadataValueReader cr = (MetadataValueReader)ImGearFileFormats.Filters.Get(ImGearFormats.TaggedImageFileFormat);
            if (!cr.DetectFormat(iStream, ref DetectData)) return false;

            MetadataValueReader.TiffPageInfo page = (MetadataValueReader.TiffPageInfo)cr.ReadPageInfo(iStream, 0, true, cr.CreateLoadOptions(), new IGDetectData(), new ImGearLoadOptions());
            if (page.GetMetadata() == null) return false;
            if (page.GetMetadata().Children.Count <= 0) return false;

            // The tree's clone is wrapped in a TIFF metadata head and stored in DetectData, where
            // ReadPageInfo later takes it from. DetectData keeps this head even when the camera
            // check below returns false.
            ImGearMetadataHead Head = new ImGearMetadataHead(ImGearMetadataFormats.TaggedImageFileFormat);
            Head.Child = page.GetMetadata().Clone();
            DetectData.Metadata = Head;

            // LoadMetadata runs with offset 0 on the updated detect data before the camera check
            // decides the result.
            LoadMetadata(iStream, DetectData, 0L);
            return this.IsPureMetadata(page.GetMetadata());
        }

        // Create a reader for the page.
        public override IFormatReader CreateTileReader(ImageStream iStream, int iPage, bool bLoadPageMetadata, DecodeContext rgidCodec)
        {
            // The page number, metadata flag and codec are not used here. The source wraps only
            // the stream, and ReadThumbnail and WritePage later read its model ID, format objects,
            // headers and JPEG offset.
            return new CanonRawPageSource(iStream);
        }

        // Get the image specified by the sub page.
        public override ImGearRasterPage ReadThumbnail(IFormatReader pImageInfoPage)
        {
            // pImageInfoPage must be the CanonRawPageSource from CreateTileReader, or the cast
            // throws InvalidCastException.
            CanonRawPageSource page = (CanonRawPageSource)pImageInfoPage;
            ImGearRasterPage ImGearPage = null;

            // The three models that FromMetadata accepts only with photometric 2 and 3 samples use
            // the TIFF format and header. Every other model uses the JPEG format and header.
            switch (page.m_CameraModelID)
            {
                case CameraModel.CANON_EOS_1D:
                case CameraModel.CANON_EOS_1DS:
                case CameraModel.CANON_EOS_D2000C:
                    ImGearPage = page.m_TIFFormat.CreateSensorPage(page.m_TIFHeader);
                    break;
                default:
                    ImGearPage = page.m_JPGFormat.CreateSensorPage(page.m_JPGHeader);
                    break;
            }

            return ImGearPage;
        }

        // Save the raster page into the IStream with the specifying image format.
        public override void WritePage(ImGearRasterPage iPage, ImageStream iStream, IFormatReader pImageInfoPage)
        {
            // Fills iPage from the stream, with the same model split as ReadThumbnail; the cast
            // has the same requirement.
            CanonRawPageSource page = (CanonRawPageSource)pImageInfoPage;

            switch (page.m_CameraModelID)
            {
                case CameraModel.CANON_EOS_1D:
                case CameraModel.CANON_EOS_1DS:
                case CameraModel.CANON_EOS_D2000C:
                    // The TIFF branch hands iPage, the stream and the TIFF header to the TIFF
                    // format object, with no seek here.
                    page.m_TIFFormat.DecodePage(iPage, iStream, page.m_TIFHeader);
                    break;
                default:
                    // The JPEG branch seeks to the stored JPEG offset first, so decoding starts at
                    // the JPEG data rather than where the last read stopped. m_JPGHeader must be a
                    // JpegContext, and iPage's DIB must be a DibBuffer, or the casts throw.
                    iStream.Seek(page.m_JPGoffset, StreamSeekOrigin.Begin);
                    JpegDecoder.Decode((DibBuffer)iPage.DIB, iStream, ((CameraMetadataTypes.JpegContext)page.m_JPGHeader).JPEGHeader);
                    break;
            }
        }
    }

    #endregion
}
