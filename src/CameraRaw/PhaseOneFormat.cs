/*
 * Reads Phase One IIQ raw images, either as a bare IIQ stream that starts with a four-byte
 * signature or as IIQ header bytes stored inside a TIFF metadata folder. DetectFormat and
 * ReadPageInfo both peek at that signature without consuming it, then either parse the IIQ
 * directory straight from the stream or parse a TIFF tree and pull the IIQ bytes out of it.
 * DetectFormat leaves the parsed TIFF tree in detectData, so ReadPageInfo can reuse it instead of
 * parsing again. PhaseOneMetadata.ParseModelName walks the IIQ tag directory to fill geometry,
 * white balance, black levels and, unless only detecting, the pixel bytes; the model string it
 * returns picks an entry from the camera table. DecodePage decodes from the captured pixel bytes
 * when there are any, and the nested TIFF-backed reader serves thumbnails through the TIFF filter.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using StringTables;
using App.Decoding;
using ImageGear.Core;
using ImageGear.Formats;

namespace CameraRaw
{
    /// <summary>
    /// CFA catalog entry for Phase One backs; the base class does the actual sensor decoding from
    /// the metadata this class fills.
    /// </summary>
    internal sealed class PhaseOneFormat : CfaCatalog
    {
        /// <summary>
        /// Camera table searched by model name through CameraPropertyFactory; each entry is a
        /// 12-bit RGGB layout, and the trailing numbers differ per model and are kept as given.
        /// </summary>
        private CfaCatalog.CameraInfo[] m_Cameras =
        {
		    new CfaCatalog.CameraInfo( "H 10", "H10", CfaCatalog.CameraModel.PHASEONE_H10, 12,  CfaCatalog.CfaLayout.RGGB_2x2, 0,0,0,0,0,0,0,0, 0x7FFF,-1 ),
		    new CfaCatalog.CameraInfo( "H 20", "H20", CfaCatalog.CameraModel.PHASEONE_H20, 12,  CfaCatalog.CfaLayout.RGGB_2x2, 0,0,0,0,0,0,0,0, 0x7FFF,-1 ),
		    new CfaCatalog.CameraInfo( "H 25", "H25", CfaCatalog.CameraModel.PHASEONE_H25, 12,  CfaCatalog.CfaLayout.RGGB_2x2, 0,0,0,0,0,0,0,0, 0x7FFF,-1 ),

		    new CfaCatalog.CameraInfo( "LightPhase", "LightPhase", CfaCatalog.CameraModel.PHASEONE_LIGHTPHASE, 12,  CfaCatalog.CfaLayout.RGGB_2x2, 0,0,0,0,0,0,0,0, 0x7FFF,-1),

		    new CfaCatalog.CameraInfo( "P 20", "P20", CfaCatalog.CameraModel.PHASEONE_P20, 12,  CfaCatalog.CfaLayout.RGGB_2x2, 0,0,0,0,0,0,0,0, 0x7FFF,-1 ),
		    new CfaCatalog.CameraInfo( "P 25", "P25", CfaCatalog.CameraModel.PHASEONE_P25, 12,  CfaCatalog.CfaLayout.RGGB_2x2, 0,0,0,0,0,0,0,0, 0x7FFF,-1 ),
		    new CfaCatalog.CameraInfo( "P 30", "P30", CfaCatalog.CameraModel.PHASEONE_P30, 12,  CfaCatalog.CfaLayout.RGGB_2x2, 0,0,0,0,0,0,0,0, 0x7FFF,-1 ),

		    new CfaCatalog.CameraInfo( "P 45+", "P45Plus", CfaCatalog.CameraModel.PHASEONE_P45PLUS, 12,  CfaCatalog.CfaLayout.RGGB_2x2, 0,0,0,0,0,0,0,0, 0x7FFF,-1 ),
		    new CfaCatalog.CameraInfo( "P 40+", "P40Plus", CfaCatalog.CameraModel.PHASEONE_P40PLUS, 12,  CfaCatalog.CfaLayout.RGGB_2x2, 0,0,0,0,0,0,0,0, 0x7FFF,1 ),
		    new CfaCatalog.CameraInfo( "P 65+", "P65Plus", CfaCatalog.CameraModel.PHASEONE_P65PLUS, 12,  CfaCatalog.CfaLayout.RGGB_2x2, 0,0,0,0,0,0,0,0, 0x7FFF,0.49 )
        };

        public PhaseOneFormat()
        {
            Initialize();
        }

        /// <summary>
        /// Sets the base-class identity fields that the format registry reads; the constructor runs
        /// this once.
        /// </summary>
        private void Initialize()
        {
            m_ID                = ImageGear.Formats.ImGearFormats.PHAONEONE_RAW;
            m_Name              = "Phase One RAW";
            m_FullName          = "Phase One RAW";
            m_DefaultExtension  = "iiq";
        }

        /// <summary>
        /// Builds the page metadata, preferring a TIFF tree that DetectFormat already stored in
        /// detectData and otherwise working out from the stream whether the file is bare IIQ or
        /// TIFF-wrapped.
        /// </summary>
        public override FilterContext ReadPageInfo(ImageStream stream, int pageIndex, bool readMetadata, DecodeContext context, ImageGear.Formats.IGDetectData detectData, ImageGear.Formats.ImGearLoadOptions loadOptions)
        {
            ImageGear.Core.ImGearMetadataTree Tree = null;
            if (detectData != null && detectData.Metadata != null)
                Tree = (ImageGear.Core.ImGearMetadataTree)detectData.Metadata.Child;

            PhaseOneMetadata Metadata = null;
            if (Tree == null)
            {
                // Peeks at the first four bytes and restores the position, so whichever parser
                // runs next starts at the same offset.
                Int64 Position = stream.GetPosition();
                Int32 Signature = stream.ReadInt32();
                stream.Seek(Position, StreamSeekOrigin.Begin);

                if (Signature == 0x49494949 || Signature == 0x4D4D4D4D)
                {
                    // Plain IIQ file
                    ReadCameraInfo(stream, out Metadata, false);
                }
                else
                {
                    // IIQ data inside a TIFF file
                    MetadataValueReader Tiff = (MetadataValueReader)ImageGear.Formats.ImGearFileFormats.Filters.Get(ImageGear.Formats.ImGearFormats.TaggedImageFileFormat);
                    // The TIFF filter's tree is parsed from offset zero; a null tree means the
                    // file is neither form and loading stops with InvalidFormat.
                    Tree = Tiff.ReadMetadataTree(stream, 0L);
                    if (Tree == null)
                        ImageGear.Core.ImGearException.ThrowError(ImageGear.Core.ImGearErrorCodes.InvalidFormat, StringTables.StringPoolOne.DecodeEntry(1689761830));
                }
            }

            // On the TIFF route this replaces any metadata with what is parsed from the embedded
            // IIQ header, then overlays the standard TIFF tags.
            if (Tree != null)
            {
                ReadCameraInfo(Tree, out Metadata, false);
                Metadata?.ApplyMetadata(Tree);
            }

            // Metadata is null when the TIFF tree has no IIQ header folder, which surfaces here as
            // InvalidFormat.
            if (Metadata == null)
                ImageGear.Core.ImGearException.ThrowError(ImageGear.Core.ImGearErrorCodes.InvalidFormat, StringTables.LazyStringTableAlt.GetString(1689761831));

            // The camera table entry is copied into the metadata only after the model lookup, so a
            // white level set from the black-level tag is already in it.
            Metadata.CopyFromCameraProperty();
            Metadata.Make = StringPoolTwo.DecodeEntryAlt(1689761830);

            if (readMetadata)
            {
                // A clone is attached so later changes to the metadata tree do not touch the tree
                // held in detectData; bare IIQ files attach nothing extra.
                if (Tree != null)
                    Metadata.AddMetadataChild((ImageGear.Core.ImGearMetadataTree)Tree.Clone());
                else
                    Metadata.AddMetadataChild(null);
            }

            // Explicit cast: a context of any other type throws InvalidCastException here.
            CfaCatalog.ProcessingOptions Options = (CfaCatalog.ProcessingOptions)context;
            Metadata.ApplyLowLevelProcessing = Options.ApplyLowLevelProcessing;
            Metadata.ApplyColorSpaceConversion = Options.ApplyColorSpaceConversion;
            Metadata.ApplyToneCorrection = Options.ApplyToneCorrection;
            return Metadata;
        }

        /// <summary>
        /// Returns true only when the model found in the IIQ header matches a known camera, whether
        /// the header comes from a prepared TIFF tree, a bare IIQ stream or a freshly parsed TIFF
        /// file.
        /// </summary>
        public override bool DetectFormat(ImageStream stream, ref ImageGear.Formats.IGDetectData detectData)
        {
            if (detectData.Metadata != null && detectData.Metadata.Format == ImageGear.Formats.ImGearMetadataFormats.TaggedImageFileFormat)
                return IsPhaseOneTree((ImageGear.Core.ImGearMetadataTree)detectData.Metadata.Child);

            // Same non-consuming signature peek as in ReadPageInfo.
            Int64 Position = stream.GetPosition();
            Int32 Signature = stream.ReadInt32();
            stream.Seek(Position, StreamSeekOrigin.Begin);

            if (Signature == 0x49494949 || Signature == 0x4D4D4D4D)
                return IsPhaseOneStream(stream);

            MetadataValueReader Tiff = (MetadataValueReader)ImageGear.Formats.ImGearFileFormats.Filters.Get(ImageGear.Formats.ImGearFormats.TaggedImageFileFormat);
            // Files the TIFF filter rejects are not Phase One files.
            if (!Tiff.DetectFormat(stream, ref detectData))
                return false;

            MetadataValueReader.TiffPageInfo Page = (MetadataValueReader.TiffPageInfo)Tiff.ReadPageInfo(stream, 0, true, Tiff.CreateLoadOptions(), new ImageGear.Formats.IGDetectData(), new ImageGear.Formats.ImGearLoadOptions());
            // A TIFF page without metadata children cannot hold the IIQ folder, so detection fails
            // early.
            if (Page.GetMetadata() == null || Page.GetMetadata().Children.Count <= 0)
                return false;

            ImageGear.Core.ImGearMetadataHead Head = new ImageGear.Core.ImGearMetadataHead(ImageGear.Formats.ImGearMetadataFormats.TaggedImageFileFormat);
            // The parsed TIFF tree is stored in detectData for later use by ReadPageInfo, which
            // then avoids parsing it again.
            Head.Child = Page.GetMetadata().Clone();
            // detectData keeps this TIFF tree even when the final model check below returns false.
            detectData.Metadata = Head;
            CfaCatalog.LoadMetadata(stream, detectData, 0L);
            return IsPhaseOneTree(Page.GetMetadata());
        }

        /// <summary>
        /// Detection-only parse: skips white balance, keys, pixel bytes and the strip and black
        /// arrays, and reads only enough to name the model.
        /// </summary>
        private bool IsPhaseOneTree(ImageGear.Core.ImGearMetadataTree tree)
        {
            PhaseOneMetadata Metadata;
            return ReadCameraInfo(tree, out Metadata, true).ModelID != CfaCatalog.CameraModel.UNKNOWN;
        }

        /// <summary>
        /// Same detection-only check for a bare IIQ stream, read from its current position.
        /// </summary>
        private bool IsPhaseOneStream(ImageStream stream)
        {
            PhaseOneMetadata Metadata;
            return ReadCameraInfo(stream, out Metadata, true).ModelID != CfaCatalog.CameraModel.UNKNOWN;
        }

        /// <summary>
        /// Parses the IIQ header directly from the stream and binds the matching camera table entry
        /// to the new metadata.
        /// </summary>
        private CfaCatalog.CameraInfo ReadCameraInfo(ImageStream stream, out PhaseOneMetadata metadata, bool detectOnly)
        {
            CfaCatalog.CameraPropertyFactory Factory = new CfaCatalog.CameraPropertyFactory(m_Cameras);
            metadata = new PhaseOneMetadata();

            // An empty model string comes back when the header magic check fails and no sensor
            // height fallback applies.
            String Model = metadata.ParseModelName(stream, detectOnly);
            CfaCatalog.CameraInfo Info = Factory.FindByModel(Model);
            metadata.CameraProperty = Info;
            // WhiteLevel is nonzero only when the black-level tag was seen; for example a black
            // value of 256 gives 0xFFFC - 256 = 65276, which then overrides the table value.
            if (metadata.WhiteLevel != 0)
                metadata.CameraProperty.WhiteLevel = metadata.WhiteLevel;

            // CFA sensor data carries one sample per pixel.
            metadata.SamplePerPixel = 1;
            return Info;
        }

        /// <summary>
        /// TIFF-route counterpart of the stream overload: extracts the IIQ header bytes from the
        /// tree and parses them as an in-memory stream.
        /// </summary>
        private CfaCatalog.CameraInfo ReadCameraInfo(ImageGear.Core.ImGearMetadataTree tree, out PhaseOneMetadata metadata, bool detectOnly)
        {
            CfaCatalog.CameraPropertyFactory Factory = new CfaCatalog.CameraPropertyFactory(m_Cameras);
            // If the maker header cannot be found, this returns the unknown camera with null
            // metadata. ReadPageInfo then throws on the TIFF route.
            byte[] Data = FindHeaderData(tree);
            if (Data == null)
            {
                metadata = null;
                return CfaCatalog.CameraPropertyFactory.CreateUnknown();
            }

            metadata = new PhaseOneMetadata();
            String Model = metadata.ParseModelName(Data, detectOnly);
            CfaCatalog.CameraInfo Info = Factory.FindByModel(Model);
            metadata.CameraProperty = Info;
            if (metadata.WhiteLevel != 0)
                metadata.CameraProperty.WhiteLevel = metadata.WhiteLevel;

            // Builds the unique model key from two table strings followed by the matched model
            // name.
            metadata.UniqCameraModel = string.Concat(StringPoolOne.DecodeEntry(1689761825), StringTables.StringPoolOne.DecodeEntry(1689761825), Info.Model);
            return Info;
        }

        /// <summary>
        /// Follows folder 1100, then subfolder 1104, then leaf 1000, and returns that leaf's bytes.
        /// </summary>
        private static byte[] FindHeaderData(ImageGear.Core.ImGearMetadataTree tree)
        {
            ImageGear.Core.ImGearMetadataTree Folder = null;
            ImageGear.Core.ImGearMetadataNode Node = tree.Children.LookUp(1100);
            // If node 1100 is missing or is not a folder, Folder stays null and the method returns
            // null.
            if (Node is ImageGear.Core.ImGearMetadataTree)
            {
                Folder = (ImageGear.Core.ImGearMetadataTree)Node;
                Node = Folder.Children.LookUp(1104);
                if (!(Node is ImageGear.Core.ImGearMetadataTree))
                    return null;
                Folder = (ImageGear.Core.ImGearMetadataTree)Node;
            }

            byte[] Data = null;
            if (Folder != null)
            {
                Node = Folder.Children.LookUp(1000);
                // The as-cast yields null when the leaf holds something other than a byte array,
                // which callers treat like a missing header.
                if (Node is ImageGear.Core.ImGearMetadataLeaf)
                    Data = ((ImageGear.Core.ImGearMetadataLeaf)Node).Data as byte[];
            }
            return Data;
        }

        public override ImageGear.Core.ImGearRasterPage CreateSensorPage(FilterContext context)
        {
            ImageGear.Core.ImGearRasterPage Page = base.CreateSensorPage(context);
            // Applies the orientation decoded from IIQ tag 256, or TOP_LEFT when the tag was
            // absent.
            Page.Orientation = new ImageGear.Core.ImGearOrientation((context as PhaseOneMetadata).Orientation);
            return Page;
        }

        public override void DecodePage(ImageGear.Core.ImGearRasterPage page, ImageStream stream, FilterContext context)
        {
            PhaseOneMetadata Metadata = context as PhaseOneMetadata;
            // With no captured pixel bytes (for example after a detection-only parse, or after an
            // earlier decode released them), the base decoder reads from the original stream.
            if (Metadata.PixelData == null)
            {
                base.DecodePage(page, stream, context);
                return;
            }

            // Pixel bytes copied out of the IIQ header are decoded from their own stream, with the
            // byte order set to match the source stream.
            using (ImageStream DataStream = ImageStream.FromBytes(Metadata.PixelData))
            {
                // Releases the buffer before decoding, so a second DecodePage on the same metadata
                // falls back to the original stream.
                Metadata.PixelData = null;
                DataStream.SetByteOrder(stream.GetByteOrder());
                base.DecodePage(page, DataStream, context);
            }
        }

        /// <summary>
        /// Any exception while the TIFF filter parses the first page is swallowed and yields a null
        /// reader.
        /// </summary>
        public override IFormatReader CreateTileReader(ImageStream stream, int pageIndex, bool flag, DecodeContext context)
        {
            try
            {
                return new TiffBackedReader(stream);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the thumbnail page from the TIFF filter's first-page header rather than from IIQ
        /// data.
        /// </summary>
        public override ImageGear.Core.ImGearRasterPage ReadThumbnail(IFormatReader reader)
        {
            TiffBackedReader Reader = (TiffBackedReader)reader;
            return Reader.m_TIFFormat.CreateSensorPage(Reader.m_TIFHeader);
        }

        /// <summary>
        /// Delegates to the TIFF filter's DecodePage with the TIFF header captured when the reader
        /// was created.
        /// </summary>
        public override void WritePage(ImageGear.Core.ImGearRasterPage page, ImageStream stream, IFormatReader reader)
        {
            TiffBackedReader Reader = (TiffBackedReader)reader;
            Reader.m_TIFFormat.DecodePage(page, stream, Reader.m_TIFHeader);
        }

        //----------------------------------------------------------------
        // Reader that uses the TIFF filter
        //----------------------------------------------------------------
        internal class TiffBackedReader : IFormatReader
        {
            /// <summary>
            /// First-page TIFF header parsed by the constructor; ReadThumbnail, WritePage and
            /// GetCompression all read it.
            /// </summary>
            public FilterContext m_TIFHeader;
            public FileFilter m_TIFFormat;

            /// <summary>
            /// Rewinds to the file start because the TIFF page info must be read from the beginning
            /// regardless of where the caller left the stream.
            /// </summary>
            public TiffBackedReader(ImageStream stream)
            {
                stream.Seek(0L, StreamSeekOrigin.Begin);
                m_TIFFormat = ImageGear.Formats.ImGearFileFormats.Filters.Get(ImageGear.Formats.ImGearFormats.TaggedImageFileFormat);
                m_TIFHeader = m_TIFFormat.ReadPageInfo(stream, 0, true, m_TIFFormat.CreateLoadOptions(), new ImageGear.Formats.IGDetectData(), new ImageGear.Formats.ImGearLoadOptions());
            }

            public override ImageGear.Formats.ImGearCompressions GetCompression()
            {
                return m_TIFHeader.GetCompression();
            }
        }

        //----------------------------------------------------------------
        // Common methods for PHASEONE RAW header tags
        //----------------------------------------------------------------
        internal class PhaseOneMetadata: CfaCatalog.CameraMetadata
        {
            /// <summary>
            /// Raw sensor bytes copied from tag 271; DecodePage nulls this after use.
            /// </summary>
            public byte[] PixelData;
            public Int16 KeyA;
            public Int16 KeyB;
            public Int32 Format;
            public Int32[] StripOffsets;
            public Int32 BlackVal;
            public ImageGear.Core.ImGearOrientationModes Orientation = ImageGear.Core.ImGearOrientationModes.TOP_LEFT;
            public Int16[] Black;
            public Int32 SplitCol;

            /// <summary>
            /// Reports a fixed compression value regardless of the parsed Format field.
            /// </summary>
            public override ImageGear.Formats.ImGearCompressions GetCompression()
            {
                return ImageGear.Formats.ImGearCompressions.NIKON;
            }

            ////////////////
            // Read header
            ////////////////
            public String ParseModelName(byte[] data, bool detectOnly)
            {
                // Wraps header bytes taken from a TIFF folder so the stream parser below can read
                // them with their own offsets.
                using (ImageStream IIStream = ImageStream.FromBytes(data))
                {
                    return ParseModelName(IIStream, detectOnly);
                }
            }

            ///////////////////
            // Read IIQ header
            ///////////////////
            public String ParseModelName(ImageStream stream, bool detectOnly)
            {
                // The first 16-bit word picks the byte order, and every later read in this header
                // uses it.
                ByteOrder Bo = (stream.ReadInt16() == 18761) ? ByteOrder.LittleEndian : ByteOrder.BigEndian;
                stream.SetByteOrder(Bo);

                stream.ReadInt16();
                // The 32-bit word after the skipped one must match the expected magic in its upper
                // three bytes; otherwise there is no IIQ header and the model is empty.
                if (stream.ReadInt32() >> 8 != 0x526177) return string.Empty;

                String Model = String.Empty;

                // Go to IIQ specific header
                stream.Seek(stream.ReadInt32(), StreamSeekOrigin.Begin);
                // The next 32-bit value is an absolute offset to the tag directory, which starts
                // with an entry count and one more skipped word.
                Int32 Entries = stream.ReadInt32();
                stream.ReadInt32();

                Int32 StripOffsetsPos = -1;
                Int32 BlackPos = -1;

                Int32 Tag, Len, Value;
                Int64 Save;
                byte[] Val = new byte[4];
                // Each directory entry is four 32-bit words: tag, an unused word, length and
                // value. Save marks the next entry so that cases which seek elsewhere are undone
                // at the end of the loop.
                while (Entries-- > 0)
                {
                    Tag     = stream.ReadInt32();
                    stream.ReadInt32();
                    Len     = stream.ReadInt32();
                    Value   = stream.ReadInt32();
                    Save    = stream.GetPosition();

                    switch (Tag)
                    {
                        // Camera Orientation
                        case 256:   switch (Value & 3)
                                    {
                                        case 0:     Orientation = ImageGear.Core.ImGearOrientationModes.TOP_LEFT;
                                                    break;

                                        case 1:     Orientation = ImageGear.Core.ImGearOrientationModes.RIGHT_TOP;
                                                    break;

                                        case 2:     Orientation = ImageGear.Core.ImGearOrientationModes.LEFT_TOP;
                                                    break;

                                        default:    Orientation = ImageGear.Core.ImGearOrientationModes.BOTTOM_RIGHT;
                                                    break;
                                    }
                                    break;

                        // White Balance
                        case 263:   if (!detectOnly)
                                    {
                                        // The value is an offset to three floats in the header's
                                        // byte order.
                                        stream.Seek(Value, StreamSeekOrigin.Begin);
                                        WhiteBalance = new double[3];
                                        for (Int32 Pos = 0; Pos < 3; Pos++)
                                        {
                                            stream.Read(Val, 0, 4);
                                            WhiteBalance[Pos] = ByteConverter.ToSingle(Val, 0, stream.GetByteOrder());
                                        }
                                    }
                                    break;

                        // Sensor Width
                        case 264:   SensorWidth = Value;
                                    break;

                        // Sensor Height
                        case 265:   SensorHeight = Value;
                                    break;

                        // Margin Left
                        case 266:   MarginLeft = Value;
                                    break;

                        // Margin Top
                        case 267:   MarginTop = Value;
                                    break;

                        // Image Width
                        case 268:   ImageWidth = Value;
                                    break;

                        // Image Height
                        case 269:   ImageHeight = Value;
                                    break;

                        // Format
                        case 270:   Format = Value;
                                    break;

                        // Raw Data
                        case 271:   if (!detectOnly)
                                    {
                                        // CheckRange throws InvalidFormat before allocation if the
                                        // Len bytes at Value would run past the stream end or
                                        // either number is negative.
                                        CheckRange(stream, Value, Len);
                                        PixelData = new byte[Len];
                                        stream.Seek(Value, StreamSeekOrigin.Begin);
                                        stream.Read(PixelData, 0, Len);
                                    }
                                    break;

                        // KeyA, KeyB
                        case 274:   if (!detectOnly)
                                    {
                                        // Steps back over the value field just read, so its two
                                        // 16-bit halves become KeyA and KeyB.
                                        stream.Seek(-4, StreamSeekOrigin.Current);
                                        KeyA = stream.ReadInt16();
                                        KeyB = stream.ReadInt16();
                                    }
                                    break;

                        // Strip Offsets
                        case 540:   StripOffsetsPos = Value;
                                    break;

                        // BlackLevel
                        case 541:   BlackVal = Value;
                                    // Derives the white level from the black value; it overrides
                                    // the camera table value in ReadCameraInfo.
                                    WhiteLevel = 0xFFFC - BlackVal;
                                    break;

                        // Split Column
                        case 546:   SplitCol = Value - MarginLeft;
                                    break;

                        // Black Data
                        case 547:   BlackPos = Value;
                                    break;

                        // Model
                        case 769:   CheckRange(stream, Value, 0);
                                    stream.Seek(Value, StreamSeekOrigin.Begin);
                                    // Reads from the offset to the end of the stream, decodes it
                                    // as UTF-8, and cuts the text at the first terminator string
                                    // taken from the table.
                                    byte[] Text = stream.ReadBytes((int)(stream.GetLength() - Value));
                                    Model = Encoding.UTF8.GetString(Text, 0, Text.Length);
                                    Int32 End = Model.IndexOf(StringTables.StringPoolOne.DecodeEntry(1689761827));
                                    if (End != -1)
                                        Model = Model.Substring(0, End);
                                    break;
                    }

                    stream.Seek(Save, StreamSeekOrigin.Begin);
                }

                // Deferred reads for tags 540 and 547, skipped when only detecting.
                if (!detectOnly)
                {
                    if (StripOffsetsPos != -1)
                    {
                        // One 32-bit offset per sensor row; the length is computed as Int64 so a
                        // large height cannot overflow the range check.
                        CheckRange(stream, StripOffsetsPos, (Int64)SensorHeight * 4);
                        stream.Seek(StripOffsetsPos, StreamSeekOrigin.Begin);
                        StripOffsets = new Int32[SensorHeight];
                        stream.ReadInt32Array(StripOffsets, 0, StripOffsets.Length);
                    }

                    if (BlackPos != -1)
                    {
                        CheckRange(stream, BlackPos, (Int64)SensorHeight * 4);
                        stream.Seek(BlackPos, StreamSeekOrigin.Begin);
                        // Two 16-bit black values per sensor row, which is SensorHeight * 4 bytes,
                        // the range checked just above.
                        Black = new Int16[SensorHeight * 2];
                        stream.ReadInt16Array(Black, 0, Black.Length);
                    }
                }

                // Guess the model from the sensor height
                if (string.IsNullOrEmpty(Model))
                {
                    // When no model tag gave a name, four known sensor heights map to table model
                    // names; any other height leaves the model empty.
                    switch (SensorHeight)
                    {
                        case 2060:  Model = StringPoolOne.DecodeEntry(1689761837);
                                    break;

                        case 2682:  Model = LazyStringTableAlt.GetString(1689761824);
                                    break;

                        case 4128:  Model = StringPoolTwo.DecodeEntryAlt(1689761827);
                                    break;

                        case 5488:  Model = StringTables.LazyStringTable.GetString(1689761825);
                                    break;
                    }
                }

                return Model;
            }

            private static void CheckRange(ImageStream stream, Int64 offset, Int64 length)
            {
                // Throws InvalidFormat when the range is negative or ends past the stream length.
                if (offset < 0 || length < 0 || offset + length > stream.GetLength())
                    ImageGear.Core.ImGearException.ThrowError(ImageGear.Core.ImGearErrorCodes.InvalidFormat, StringTables.LazyStringTableAlt.GetString(1689761831));
            }
            
            ///////////////////
            // Helper Function
            ///////////////////
            public void ApplyMetadata(ImageGear.Core.ImGearMetadataTree tree)
            {
                // Overlays the standard TIFF tags from the tree onto this metadata.
                CfaCatalog.ReadTiffTags(this, tree);
            }

            ///////////////////
            // Helper Function
            ///////////////////
            public void AddMetadataChild(ImageGear.Core.ImGearMetadataTree tree)
            {
                // Replaces any earlier metadata tree with a new CameraRaw tree 1300 holding this
                // header's own tree, then the optional TIFF tree, then the black-level tree.
                m_Metadata = new ImageGear.Core.ImGearMetadataTree(ImageGear.Formats.ImGearMetadataFormats.CameraRaw, 1300);
                m_Metadata.Children.Add(BuildMetadataTree(false));

                if (tree != null)
                    m_Metadata.Children.Add(tree);

                ImageGear.Core.ImGearMetadataTree Black = BuildBlackLevelMetadata(ref BlackLevel);

                // The black-level subtree is added only when BuildBlackLevelMetadata returns one.
                if (Black == null) return;

                m_Metadata.Children.Add(Black);
            }
        }
    }
}
