/*
 * Identifies Leaf MOS raw files, which carry TIFF-style tags, and builds the header that the
 * shared CFA raw pipeline decodes from. DetectFormat and ReadPageInfo both call
 * GetCameraDescription, which reads the tags and, when tag 34310 is present, walks the data
 * packets stored in its bytes to find a camera back index; a width and height test under tag 34303
 * is the fallback. ReadPageInfo then fills a MosImageInfo in a fixed order: camera description,
 * tag values, packets, then the copy from the camera property. The preview path (CreateTileReader,
 * ReadThumbnail, WritePage) repeats that header read inside MosThumbnail and decodes the JPEG
 * found at ThumbOffset inside the tag 34310 bytes.
 */
using System;

using ImageGear.Core;
using ImageGear.Formats;

using CameraRaw;
using StringTables;

namespace App.Decoding
{
    /// <summary>
    /// Reads Leaf MOS camera raw images.
    /// </summary>
    internal sealed class MosFileFormat : CfaCatalog
    {
        /// <summary>
        /// Marker that starts every data packet.
        /// </summary>
        private const int PacketTag = 0x504B5453;

        /// <summary>
        /// Model ids used for 2048 pixel images with one or more samples per pixel.
        /// </summary>
        private const CfaCatalog.CameraModel SingleSampleModelId = CfaCatalog.CameraModel.LEAF_CATCHLIGHT;
        private const CfaCatalog.CameraModel MultiSampleModelId = CfaCatalog.CameraModel.LEAF_DCB2;

        public MosFileFormat()
        {
            // Base identity fields are filled at construction, so they are already set before any
            // other member runs, including for the instance MosThumbnail creates just to read a
            // header.
            InitClass();
        }

        /// <summary>
        /// Initializes data that is used to setup the class's base members.
        /// </summary>
        private void InitClass()
        {
            m_ID = ImGearFormats.LEAF;
            m_Name = "Leaf";
            m_FullName = "LEAF camera raw image";
            m_DefaultExtension = "MOS";
        }

        /// <summary>
        /// Converts a string or byte array value to a byte array.
        /// </summary>
        /// <returns>The bytes, or null if the value is neither a string nor a byte array</returns>
        private static byte[] ToByteArray(object value)
        {
            // Any other type, including null, falls through both checks and yields null.
            byte[] result = null;

            if (value is string)
            {
                // Text is turned into bytes by AsciiText.ToBytes, so tag data stored as a string
                // and tag data stored as raw bytes are walked as the same packet bytes.
                result = AsciiText.ToBytes(value as string);
            }
            else if (value is byte[])
            {
                // The cast returns the same array instance, not a copy.
                result = (byte[]) value;
            }

            return result;
        }

        /// <summary>
        /// Initializes data that is used to setup the camera descriptions.
        /// </summary>
        private CfaCatalog.CameraInfo[] InitCameraDescriptionArray()
        {
            // A new array is built on every call and handed to a CameraPropertyFactory that
            // GetCameraDescription searches by model id; each model that FindBackModel or the size
            // fallback can return has one entry here.
            return new CfaCatalog.CameraInfo[] 
            {
                new CfaCatalog.CameraInfo("LEAF Cmost", "CMost", CfaCatalog.CameraModel.LEAF_CMOST, 16, CfaCatalog.CfaLayout.GBRG_2x2, 0, 0, 0, 0, 0, 0, 0, 0, 15000, 0.0),
                
                new CfaCatalog.CameraInfo("LEAF DCB2", "Hasselblad", CfaCatalog.CameraModel.LEAF_DCB2, 16, CfaCatalog.CfaLayout.UNDEFINED, 2028, 2022, 0, 0, 10, 16, 0, 0, 65535, 0.0),
                
                new CfaCatalog.CameraInfo("LEAF CORPORATE", "Leaf", CfaCatalog.CameraModel.LEAF_3024x1944, 16, CfaCatalog.CfaLayout.UNDEFINED, 0, 0, 0, 0, 0, 0, 0, 0, 65535, 0.0),
                
                new CfaCatalog.CameraInfo("LEAF Volare", "Mamiya", CfaCatalog.CameraModel.LEAF_VOLARE, 16, CfaCatalog.CfaLayout.UNDEFINED, 3072, 2048, 0, 0, 32,  6, 0, 0, 65535, 0.0),

                new CfaCatalog.CameraInfo("LEAF Cantare", "Leaf",     CfaCatalog.CameraModel.LEAF_CANTARE, 16, CfaCatalog.CfaLayout.UNDEFINED, 2048, 3072, 0, 0, 6, 32, 0, 0, 65535, 0.0),
                
                new CfaCatalog.CameraInfo("LEAF Catchlight", "Leaf",   CfaCatalog.CameraModel.LEAF_CATCHLIGHT, 16, CfaCatalog.CfaLayout.CATCHLIGHT_16x16, 2032, 2016, 0, 0, 8, 18, 0, 0, 16383, 0.0),

                new CfaCatalog.CameraInfo("LEAF Valeo 6", "Valeo",    CfaCatalog.CameraModel.LEAF_VALEO6, 16, CfaCatalog.CfaLayout.BGGR_2x2, 3110, 2004, 0, 0, 0, 0, 0, 0, 15000, 0.0),
                new CfaCatalog.CameraInfo("LEAF Valeo 11", "Valeo",  CfaCatalog.CameraModel.LEAF_VALEO11, 16, CfaCatalog.CfaLayout.RGGB_2x2, 2672, 4008, 0, 0, 0, 0, 0, 0, 15000, 0.0),
                new CfaCatalog.CameraInfo("LEAF Valeo 22", "Valeo",  CfaCatalog.CameraModel.LEAF_VALEO22, 16, CfaCatalog.CfaLayout.BGGR_2x2, 5344, 4008, 0, 0, 0, 0, 0, 0, 15000, 0.0),

                new CfaCatalog.CameraInfo("LEAF Valeo 17", "Leaf",    CfaCatalog.CameraModel.LEAF_VALEO17, 16, CfaCatalog.CfaLayout.GRBG_2x2, 0, 0, 0, 0, 0, 0, 0, 0, 15611, 0.0),

                new CfaCatalog.CameraInfo("LEAF AFi 7",  "Leaf",     CfaCatalog.CameraModel.LEAF_AFI_7, 16, CfaCatalog.CfaLayout.GBRG_2x2, 0, 0, 0, 0, 0, 0, 0, 0, 15000, 0.0),

                new CfaCatalog.CameraInfo("LEAF Aptus 17", "Mamiya", CfaCatalog.CameraModel.LEAF_APTUS_17, 16, CfaCatalog.CfaLayout.RGGB_2x2, 0, 0, 0, 0, 0, 0, 0, 0, 15000, 0.0),
                new CfaCatalog.CameraInfo("LEAF Aptus 22", "Mamiya", CfaCatalog.CameraModel.LEAF_APTUS_22, 16, CfaCatalog.CfaLayout.GRBG_2x2, 0, 0, 0, 0, 0, 0, 0, 0, 15000, 0.0),
                new CfaCatalog.CameraInfo("LEAF Aptus 54S", "Mamiya", CfaCatalog.CameraModel.LEAF_APTUS_54S, 16, CfaCatalog.CfaLayout.GRBG_2x2, 0, 0, 0, 0, 0, 0, 0, 0, 15000, 0.0),
                new CfaCatalog.CameraInfo("LEAF Aptus 65S", "Mamiya", CfaCatalog.CameraModel.LEAF_APTUS_65S, 16, CfaCatalog.CfaLayout.GRBG_2x2, 0, 0, 0, 0, 0, 0, 0, 0, 15000, 0.0),
                new CfaCatalog.CameraInfo("LEAF Aptus 65", "Mamiya", CfaCatalog.CameraModel.LEAF_APTUS_65, 16, CfaCatalog.CfaLayout.GBRG_2x2, 0, 0, 0, 0, 0, 0, 0, 0, 15000, 0.0),
                new CfaCatalog.CameraInfo("LEAF Aptus 75S", "Mamiya", CfaCatalog.CameraModel.LEAF_APTUS_75S, 16, CfaCatalog.CfaLayout.RGGB_2x2, 0, 0, 0, 0, 0, 0, 0, 0, 15000, -0.25),
                new CfaCatalog.CameraInfo("LEAF Aptus 75", "Mamiya", CfaCatalog.CameraModel.LEAF_APTUS_75, 16, CfaCatalog.CfaLayout.GBRG_2x2, 0, 0, 0, 0, 0, 0, 0, 0, 15000, 0.0),
            };
        }

        /// <summary>
        /// Walks the data packets starting at the given offset and looks for
        /// the packet that holds the index of the camera back.
        /// </summary>
        /// <param name="stream">The stream holding the packets</param>
        /// <param name="offset">The offset of the first packet</param>
        /// <returns>The camera model, or UNKNOWN if none was found</returns>
        private CfaCatalog.CameraModel FindBackModel(ImageStream stream, int offset)
        {
            // Stays UNKNOWN unless the back-index packet is found at this level or in a nested
            // one; the loop ends as soon as it changes.
            CfaCatalog.CameraModel result = CfaCatalog.CameraModel.UNKNOWN;
            // Maps the back index read from the file to a model; slots 0, 8, 10, 18 and 19 are
            // never assigned and keep the enum's default value. For example the text "12" selects
            // LEAF_APTUS_22 and "20" selects LEAF_AFI_7.
            CfaCatalog.CameraModel[] models = new CfaCatalog.CameraModel[21];
            byte[] data;

            models[1] = CfaCatalog.CameraModel.LEAF_DCB2;
            models[2] = CfaCatalog.CameraModel.LEAF_VOLARE;
            models[3] = CfaCatalog.CameraModel.LEAF_CANTARE;
            models[4] = CfaCatalog.CameraModel.LEAF_CMOST;
            models[5] = CfaCatalog.CameraModel.LEAF_VALEO6;
            models[6] = CfaCatalog.CameraModel.LEAF_VALEO11;
            models[7] = CfaCatalog.CameraModel.LEAF_VALEO22;
            models[9] = CfaCatalog.CameraModel.LEAF_VALEO17;
            models[11] = CfaCatalog.CameraModel.LEAF_APTUS_17;
            models[12] = CfaCatalog.CameraModel.LEAF_APTUS_22;
            models[13] = CfaCatalog.CameraModel.LEAF_APTUS_75;
            models[14] = CfaCatalog.CameraModel.LEAF_APTUS_65;
            models[15] = CfaCatalog.CameraModel.LEAF_APTUS_54S;
            models[16] = CfaCatalog.CameraModel.LEAF_APTUS_65S;
            models[17] = CfaCatalog.CameraModel.LEAF_APTUS_75S;
            models[20] = CfaCatalog.CameraModel.LEAF_AFI_7;

            // Offsets are absolute positions within this stream, so the caller passes 0 for the
            // start of the packet buffer and recursive calls pass the start of a packet's data.
            stream.Seek(offset, StreamSeekOrigin.Begin);

            // Each packet begins with a 52-byte header: a 4-byte marker, 4 unused bytes, a 40-byte
            // name and a 4-byte data size; a packet is only started when that whole header is
            // readable.
            while (stream.CanReadTo(stream.GetPosition() + 8L + 40L + 4L) && result == CfaCatalog.CameraModel.UNKNOWN)
            {
                int tag = stream.ReadInt32();
                // The second header word is read only to move past it.
                stream.ReadInt32();
                // Anything other than the packet marker ends the walk, which is how a recursive
                // call on plain data returns at once.
                if (tag != PacketTag)
                    break;

                data = stream.ReadBytes(40);
                int size = stream.ReadInt32();
                // A negative size ends the walk rather than seeking backwards.
                if (size < 0)
                    break;
                // Position right after the header, where the packet's data begins; the next
                // sibling packet starts size bytes later.
                int dataOffset = (int) stream.GetPosition();
                // Only as many leading bytes of the 40-byte name as the length of the string-table
                // entry take part in the comparison.
                string name = AsciiText.BytesToString(LazyStringTable.GetString(1689761903).Length, data, 0);

                // Matches when the string-pool entry starts with that name prefix.
                if (StringPoolTwo.DecodeEntryAlt(1689761816).IndexOf(name) == 0)
                {
                    data = stream.ReadBytes(size);
                    // The packet data is decimal ASCII text, and Convert.ToInt32 throws on text
                    // that is not a number. An index outside 0 to 20 leaves the result UNKNOWN,
                    // and the break stops the walk either way.
                    int index = Convert.ToInt32(AsciiText.BytesToString(data));
                    if (index >= 0 && index < models.Length)
                        result = models[index];
                    break;
                }

                // Packets may contain nested packets
                stream.Seek(dataOffset, StreamSeekOrigin.Begin);
                // The recursive call shares this stream and moves its position; a model found
                // inside ends this loop through the loop condition.
                result = FindBackModel(stream, dataOffset);
                // Moves to the next sibling packet no matter how far the recursive call read.
                stream.Seek(size + dataOffset, StreamSeekOrigin.Begin);
            }

            return result;
        }

        /// <summary>
        /// Determines the camera model from the tags and data packets in the file.
        /// </summary>
        /// <param name="p_Metadata">The metadata describing the tags in the file</param>
        /// <param name="p_Stream">The stream containing the file contents</param>
        /// <returns>A description of the camera</returns>
        private CfaCatalog.CameraInfo GetCameraDescription(ImGearMetadataTree p_Metadata, ImageStream p_Stream)
        {
            ImGearMetadataLeaf imgear_md;
            int photometric = 0;
            int bitsPerSample = 0;
            int samplesPerPixel = 0;
            int compression = 0;
            int width = 0;
            int height = 0;
            CfaCatalog.CameraModel model = CfaCatalog.CameraModel.UNKNOWN;

            // Files carrying a make or a model tag are not handled here
            if (FindLeaf(p_Metadata, 271) != null)
                return CfaCatalog.CameraPropertyFactory.CreateUnknown();

            if (FindLeaf(p_Metadata, 272) != null)
                return CfaCatalog.CameraPropertyFactory.CreateUnknown();

            // A missing size tag leaves width or height at 0, which still takes part in the
            // fallback tests below.
            imgear_md = FindLeaf(p_Metadata, 256);
            if (imgear_md != null)
                width = MetadataValueReader.ToInt32(imgear_md.Data);

            imgear_md = FindLeaf(p_Metadata, 257);
            if (imgear_md != null)
                height = MetadataValueReader.ToInt32(imgear_md.Data);

            imgear_md = FindLeaf(p_Metadata, 262);
            if (imgear_md != null)
                photometric = MetadataValueReader.ToInt32(imgear_md.Data);

            // Bits per sample may be stored as one value or as an array; only the first array
            // entry is used, and an empty array gives 0.
            imgear_md = FindLeaf(p_Metadata, 258);
            if (imgear_md != null)
            {
                if (imgear_md.Data is Array)
                {
                    int[] bits = MetadataValueReader.ToInt32Array(imgear_md.Data);
                    bitsPerSample = bits.Length > 0 ? bits[0] : 0;
                }
                else
                {
                    bitsPerSample = MetadataValueReader.ToInt32(imgear_md.Data);
                }
            }

            imgear_md = FindLeaf(p_Metadata, 277);
            if (imgear_md != null)
            {
                // An array-valued sample count makes the file unknown to this reader at once.
                if (imgear_md.Data is Array)
                    return CfaCatalog.CameraPropertyFactory.CreateUnknown();

                samplesPerPixel = MetadataValueReader.ToInt32(imgear_md.Data);
            }

            imgear_md = FindLeaf(p_Metadata, 259);
            if (imgear_md != null)
                compression = MetadataValueReader.ToInt32(imgear_md.Data);

            // Tag 34310 is walked only for 16-bit samples with photometric 1 or 2 and compression
            // 1, 7 or 99; any other combination goes to the fallback.
            imgear_md = FindLeaf(p_Metadata, 34310);
            if (imgear_md != null
                && (photometric == 1 || photometric == 2)
                && bitsPerSample == 16
                && (compression == 1 || compression == 99 || compression == 7))
            {
                byte[] temp_array = ToByteArray(imgear_md.Data);

                if (temp_array != null)
                {
                    // The packet buffer is read with the file's byte order so the header integers
                    // decode the same way as in the file.
                    ImageStream packetStream = ImageStream.FromBytes(temp_array);
                    packetStream.SetByteOrder(p_Stream.GetByteOrder());
                    model = FindBackModel(packetStream, 0);
                }
            }

            // The fallback runs when tag 34310 is absent or its packets gave no model, and it
            // needs tag 34303, without which the file is unknown.
            if (imgear_md == null || model == CfaCatalog.CameraModel.UNKNOWN)
            {
                imgear_md = FindLeaf(p_Metadata, 34303);
                if (imgear_md == null)
                    return CfaCatalog.CameraPropertyFactory.CreateUnknown();

                // Width OR height equals 2048 only when each is 0 or 2048 and at least one is
                // 2048: 2048 by 2048 passes, while 2048 by 1536 gives 3584 and does not. One
                // sample per pixel picks SingleSampleModelId; any other count, including 0 from a
                // missing tag, picks MultiSampleModelId.
                if ((width | height) == 2048)
                {
                    model = samplesPerPixel == 1 ? SingleSampleModelId : MultiSampleModelId;
                }
                else if (width + height == 5204)
                {
                    // Reached for any width and height that sum to 5204, so both orientations of
                    // the same size match.
                    model = CfaCatalog.CameraModel.LEAF_CANTARE;
                }
                else if (width == 3024 && height == 1944)
                {
                    // Unlike the test above, this one only matches the landscape order of the two
                    // sizes.
                    model = CfaCatalog.CameraModel.LEAF_3024x1944;
                }
            }

            // Any other size leaves the model UNKNOWN here.
            if (model == CfaCatalog.CameraModel.UNKNOWN)
                return CfaCatalog.CameraPropertyFactory.CreateUnknown();

            CfaCatalog.CameraPropertyFactory factory = new CfaCatalog.CameraPropertyFactory(InitCameraDescriptionArray());
            CfaCatalog.CameraInfo description = factory.FindByModelId(model);

            // A description whose ModelID is UNKNOWN is replaced by the standard unknown
            // description.
            if (description.ModelID == CfaCatalog.CameraModel.UNKNOWN)
                return CfaCatalog.CameraPropertyFactory.CreateUnknown();

            return description;
        }

        /// <summary>
        /// Reads the header of the raw image.
        /// </summary>
        public override FilterContext ReadPageInfo(ImageStream p_Stream, int p_Level, bool p_ReadMetadata, DecodeContext p_Context, IGDetectData p_DetectData, ImGearLoadOptions p_LoadOptions)
        {
            // The tag tree parsed during detection is reused when present; otherwise the TIFF
            // filter parses it from the start of the stream.
            ImGearMetadataTree metadata = null;

            // Use exif tree directly from DetectData if it has one
            if (p_DetectData != null && p_DetectData.Metadata != null)
                metadata = (ImGearMetadataTree) p_DetectData.Metadata.Child;

            if (metadata == null)
            {
                // The cast requires the registered TIFF filter to be a MetadataValueReader.
                MetadataValueReader tiffFilter = (MetadataValueReader) ImGearFileFormats.Filters.Get(ImGearFormats.TaggedImageFileFormat);
                metadata = tiffFilter.ReadMetadataTree(p_Stream, 0L);

                // Without a tag tree the file cannot be treated as MOS, so reading stops with
                // FORMAT_NOT_DETECTED.
                if (metadata == null)
                    ImGearException.ThrowError(ImGearErrorCodes.FORMAT_NOT_DETECTED, "");
            }

            MosImageInfo Header = new MosImageInfo();

            // The camera description must be set first: ReadMetadataTags reads CameraProperty's
            // model id and sizes, and ParseTags rebuilds CameraProperty from its fields.
            Header.CameraProperty = GetCameraDescription(metadata, p_Stream);
            // Tag values are read before the packets, so a white balance from the packets replaces
            // the one derived from tag 34306.
            Header.ReadMetadataTags(metadata);

            // Packets are parsed whether or not they supplied the camera model, because they also
            // hold the white balance, the preview offset, the plane count and the rotation.
            ImGearMetadataLeaf packetLeaf = FindLeaf(metadata, 34310);
            if (packetLeaf != null)
            {
                byte[] content = ToByteArray(packetLeaf.Data);
                ImageStream stream = ImageStream.FromBytes(content);
                stream.SetByteOrder(p_Stream.GetByteOrder());
                Header.ParseTags(stream, 0);
            }

            // Runs after ParseTags, which may have replaced CameraProperty with a rebuilt one.
            Header.CopyFromCameraProperty();
            // Make is fixed here, since GetCameraDescription reports files with tag 271 as
            // unknown.
            Header.Make = "LEAF";

            // For Cantare images stored taller than wide, the margins and image sizes are
            // exchanged; an image width 3072 and height 2048 become width 2048 and height 3072.
            if (Header.CameraProperty.ModelID == CfaCatalog.CameraModel.LEAF_CANTARE && Header.SensorHeight > Header.SensorWidth)
            {
                // Swap MarginTop and MarginLeft and ImageWidth and ImageHeight if rotated camera
                int nSwap = Header.MarginTop;
                Header.MarginTop = Header.MarginLeft;
                Header.MarginLeft = nSwap;
                nSwap = Header.ImageHeight;
                Header.ImageHeight = Header.ImageWidth;
                Header.ImageWidth = nSwap;                        
            }

            if (p_ReadMetadata)
            {
                // A clone of the file tree is handed to BuildMetadata, which adds it as a child of
                // the header's new tree.
                Header.BuildMetadata((ImGearMetadataTree) metadata.Clone());
            }

            // p_Context must be a CfaCatalog.ProcessingOptions; any other type throws
            // InvalidCastException here.
            CfaCatalog.ProcessingOptions options = (CfaCatalog.ProcessingOptions) p_Context;
            Header.ApplyLowLevelProcessing = options.ApplyLowLevelProcessing;
            Header.ApplyColorSpaceConversion = options.ApplyColorSpaceConversion;
            Header.ApplyToneCorrection = options.ApplyToneCorrection;

            return Header;
        }

        public override ImGearRasterPage CreateSensorPage(FilterContext p_Config)
        {
            ImGearRasterPage page = base.CreateSensorPage(p_Config);
            MosImageInfo resultdata = p_Config as MosImageInfo;
            // Orientation comes from the rotation packets read in ParseTags and is TOP_LEFT when
            // none were found; p_Config must be a MosImageInfo, or resultdata is null.
            page.Orientation = new ImGearOrientation(resultdata.Orientation);
            return page;
        }

        /// <summary>
        /// Determines if the camera is supported.
        /// </summary>
        /// <param name="p_Metadata">The tree of metadata to search through.</param>
        /// <param name="p_Stream">The stream containing the file contents</param>
        /// <returns>Whether the camera is supported</returns>
        private bool CheckCameraModel(ImGearMetadataTree p_Metadata, ImageStream p_Stream)
        {
            // The full description lookup runs, including the packet walk, just to test for a
            // known model.
            return GetCameraDescription(p_Metadata, p_Stream).ModelID != CfaCatalog.CameraModel.UNKNOWN;
        }

        /// <summary>
        /// Verifys we have a supported camera raw file/description.
        /// </summary>
        public override bool DetectFormat(ImageStream p_Stream, ref IGDetectData p_DetectData)
        {
            // An EXIF tree already found during detection is checked directly; otherwise the tags
            // are read from the stream, and a stream without them is not detected.
            if (p_DetectData.Metadata != null && p_DetectData.Metadata.Format == ImGearMetadataFormats.EXIF)
                return CheckCameraModel((ImGearMetadataTree) p_DetectData.Metadata.Child, p_Stream);

            ImGearMetadataTree tree = ReadMetadata(p_Stream, ref p_DetectData);
            if (tree == null)
                return false;

            return CheckCameraModel(tree, p_Stream);
        }

        /// <summary>
        /// Creates the reader for the embedded JPEG preview.
        /// </summary>
        /// <returns>The preview reader, or null if the file has no preview</returns>
        public override IFormatReader CreateTileReader(ImageStream p_Stream, int p_Level, bool p_ReadMetadata, DecodeContext p_Context)
        {
            // The constructor reads the whole header again, packets included, to learn
            // ThumbOffset.
            MosThumbnail thumbnail = new MosThumbnail(p_Stream);

            // ThumbOffset stays 0 when no preview packet was found, and then no preview reader is
            // offered.
            if (thumbnail.m_MOSHeader.ThumbOffset == 0)
                return null;

            return thumbnail;
        }
        
        /// <summary>
        /// Gets a preview from the camera raw file and returns it as an ImGearRasterPage.
        /// </summary>
        /// <param name="p_PreviewInfo"></param>
        /// <returns>the preview in an ImGearRasterPage</returns>
        public override ImGearRasterPage ReadThumbnail(IFormatReader p_PreviewInfo)
        {
            MosThumbnail previewReader;

            // A null argument casts to null and gives a null page; an argument of another type
            // throws InvalidCastException.
            previewReader = (MosThumbnail) p_PreviewInfo;

            if (previewReader != null)
            {
                // Builds the page from the JPEG header prepared in the MosThumbnail constructor,
                // so the page describes the preview.
                return previewReader.m_JPGFormat.CreateSensorPage(previewReader.m_JPGHeader);
            }

            return null;
        }

        /// <summary>
        /// Decodes the embedded JPEG preview into the given page.
        /// </summary>
        /// <param name="p_Page">The page that receives the preview</param>
        /// <param name="p_Stream">The stream containing the file contents</param>
        /// <param name="p_PreviewInfo">Contains the jpeg header and the jpeg codec
        /// that can be used to load the preview</param>
        public override void WritePage(ImGearRasterPage p_Page, ImageStream p_Stream, IFormatReader p_PreviewInfo)
        {
            MosThumbnail previewReader = (MosThumbnail) p_PreviewInfo;

            // ThumbOffset is a position inside the tag 34310 byte buffer, not inside the file, so
            // the buffer is rebuilt from the same tag and the JPEG decoder reads from there.
            if (previewReader.m_MOSHeader.ThumbOffset != 0)
            {
                ImGearMetadataTree md = previewReader.m_MOSHeader.GetMetadata().Children.GetByTag(ImGearTIFTagIDs.EXTENSIONS);
                ImGearMetadataLeaf imgear_md = FindLeaf(md, 34310);

                if (imgear_md != null)
                {
                    byte[] temp_array = ToByteArray(imgear_md.Data);

                    ImageStream previewStream = ImageStream.FromBytes(temp_array);

                    previewStream.SetByteOrder(p_Stream.GetByteOrder());
                    // Same seek as in the MosThumbnail constructor, so the decoder starts at the
                    // JPEG data its header was read from.
                    previewStream.Seek(previewReader.m_MOSHeader.ThumbOffset, StreamSeekOrigin.Begin);

                    previewReader.m_JPGFormat.DecodePage(p_Page, previewStream, previewReader.m_JPGHeader);
                }
            }
        }

        /// <summary>
        /// Holds the return data of a Leaf preview and its header.
        /// </summary>
        internal class MosThumbnail : IFormatReader
        {
            /// <summary>
            /// The MOS header data detected from the file.
            /// </summary>
            public MosImageInfo m_MOSHeader;

            /// <summary>
            /// The JPG data (Header information to be attached to the JPEG codec).
            /// </summary>
            public FilterContext m_JPGHeader;

            /// <summary>
            /// The JPEG codec to load the preview.
            /// </summary>
            public FileFilter m_JPGFormat;

            /// <summary>
            /// An override to return the appropriate jpeg
            /// compression associated with the Leaf Camera RAW.
            /// </summary>
            public override ImGearCompressions GetCompression()
            {
                    // Reports JPEG because this reader serves the embedded preview, not the raw
                    // data.
                    return ImGearCompressions.JPEG;
            }

            /// <summary>
            /// Reads the header of the file and prepares the JPEG codec for the preview.
            /// </summary>
            public MosThumbnail(ImageStream p_Stream)
            {
                // Rewinds so the header read starts at the beginning of the file.
                p_Stream.Seek(0L, StreamSeekOrigin.Begin);

                MosFileFormat mosFormat = new MosFileFormat();

                // Passing true for p_ReadMetadata builds the header's metadata tree that the tag
                // lookup below needs; the empty IGDetectData makes ReadPageInfo parse the tags
                // from the stream, and the options from CreateLoadOptions are the context that
                // ReadPageInfo casts to ProcessingOptions.
                m_MOSHeader = (MosImageInfo) mosFormat.ReadPageInfo(p_Stream, 0, true, mosFormat.CreateLoadOptions(), new IGDetectData(), new ImGearLoadOptions());

                p_Stream.Seek(m_MOSHeader.ThumbOffset, StreamSeekOrigin.Begin);

                // With no preview the JPEG fields stay null, and CreateTileReader checks
                // ThumbOffset before handing this object out.
                if (m_MOSHeader.ThumbOffset == 0)
                {
                    return;
                }

                // Finds tag 34310 in the EXTENSIONS child of the header's metadata tree, the same
                // lookup WritePage repeats.
                ImGearMetadataTree md = m_MOSHeader.GetMetadata().Children.GetByTag(ImGearTIFTagIDs.EXTENSIONS);
                ImGearMetadataLeaf imgear_md = CfaCatalog.FindLeaf(md, 34310);

                if (imgear_md != null)
                {
                    byte[] temp_array = ToByteArray(imgear_md.Data);

                    ImageStream previewStream = ImageStream.FromBytes(temp_array);

                    previewStream.SetByteOrder(p_Stream.GetByteOrder());

                    // seek to the start of the jpg data
                    previewStream.Seek(m_MOSHeader.ThumbOffset, StreamSeekOrigin.Begin);

                    m_JPGFormat = ImGearFileFormats.Filters.Get(ImGearFormats.JPG);

                    // The JPEG header is read once here and reused with m_JPGFormat by
                    // ReadThumbnail and WritePage.
                    m_JPGHeader = m_JPGFormat.CreateReader(previewStream, 0, false, m_JPGFormat.CreateLoadOptions());
                }
            }
        }

        /// <summary>
        /// This is the class that holds the initial information
        /// about LEAF header data.  It parses the header for
        /// exif tags and other attributes that describe the raw
        /// data.
        /// </summary>
        internal class MosImageInfo : CfaCatalog.CameraMetadata
        {
            /// <summary>
            /// The orientation of the picture.
            /// </summary>
            public ImGearOrientationModes Orientation = ImGearOrientationModes.TOP_LEFT;

            /// <summary>
            /// The ThumbOffset of the picture.
            /// </summary>
            public int ThumbOffset;

            /// <summary>
            /// The compression code of the picture. 
            /// </summary>
            public int Compression;

            /// <summary>
            /// Holds every value of tag 324, while PixelDataOffset takes only the first one.
            /// </summary>
            public int[] StripOffsets;
            /// <summary>
            /// Set from tag 323, and left at 0 when that tag is missing.
            /// </summary>
            public int TileLength;

            /// <summary>
            /// The rotation of the raw data in degrees.
            /// </summary>
            private int Offset_Rotation;

            public MosImageInfo()
                : base()
            {
            }

            /// <summary>
            /// Reads the data packets of the raw data, including the white balance,
            /// the preview offset and the rotation.
            /// </summary>
            /// <param name="p_Stream">The stream holding the packets</param>
            /// <param name="p_Offset">The offset of the first packet</param>
            public void ParseTags(ImageStream p_Stream, int p_Offset)
            {
                byte[] name;
                int size;
                int dataOffset;
                string[] fields;
                // These are locals of each call, so values found at one packet level are not seen
                // by nested or outer levels, while Offset_Rotation, ThumbOffset and WhiteBalance
                // are shared across the recursion.
                double[] neutrals = new double[4];
                int planes = 0;
                int patternRotation = 0;
                int i;

                p_Stream.Seek(p_Offset, StreamSeekOrigin.Begin);

                // Same 52-byte header layout and stopping rules as FindBackModel, but this walk
                // visits every packet instead of stopping at one.
                while (p_Stream.CanReadTo(p_Stream.GetPosition() + 8L + 40L + 4L))
                {
                    int tag = p_Stream.ReadInt32();
                    p_Stream.ReadInt32();
                    if (tag != PacketTag)
                        break;

                    name = p_Stream.ReadBytes(40);
                    size = p_Stream.ReadInt32();
                    if (size < 0)
                        break;
                    dataOffset = (int) p_Stream.GetPosition();

                    // White balance
                    if (LazyStringTableAlt.GetString(1689761899).IndexOf(AsciiText.BytesToString(StringTables.LazyStringTableAlt.GetString(1689761894).Length, name, 0)) == 0)
                    {
                        // White-balance data is newline-separated decimal text read with invariant
                        // culture; with fewer than four fields the remaining entries stay 0.
                        fields = AsciiText.BytesToString(p_Stream.ReadBytes(size)).Split('\n');

                        for (i = 0; i < Math.Min(4, fields.Length); i++)
                        {
                            neutrals[i] = Convert.ToDouble(fields[i], System.Globalization.CultureInfo.InvariantCulture);
                        }

                        // Example: fields 2000, 4000, 3000 and 2500 give WhiteBalance 0.75, 1.0
                        // and 1.2, the third field divided by the second and by the fourth. A zero
                        // second or fourth field leaves WhiteBalance as it was.
                        if (neutrals[1] != 0.0 && neutrals[3] != 0.0)
                        {
                            WhiteBalance = new double[3];
                            WhiteBalance[1] = 1.0;
                            WhiteBalance[0] = neutrals[2] / neutrals[1];
                            WhiteBalance[2] = neutrals[2] / neutrals[3];
                        }
                    }

                    // Position of the embedded JPEG preview
                    if (StringTables.StringPoolOne.DecodeEntry(1689761890).IndexOf(AsciiText.BytesToString(StringTables.LazyStringTable.GetString(1689761900).Length, name, 0)) == 0)
                    {
                        // The start of this packet's data within the packet buffer, which is where
                        // the preview readers later seek.
                        ThumbOffset = (int) p_Stream.GetPosition();
                    }

                    if (StringTables.StringPoolOne.DecodeEntry(1689761901).IndexOf(AsciiText.BytesToString(StringTables.LazyStringTable.GetString(1689761903).Length, name, 0)) == 0)
                    {
                        // The plane count is the text before the first NUL byte.
                        fields = AsciiText.BytesToString(p_Stream.ReadBytes(size)).Split('\0');
                        planes = Convert.ToInt32(fields[0]);
                    }

                    if (LazyStringTable.GetString(1689761899).IndexOf(AsciiText.BytesToString(StringPoolTwo.DecodeEntryAlt(1689761892).Length, name, 0)) == 0)
                    {
                        fields = AsciiText.BytesToString(p_Stream.ReadBytes(size)).Split('\n');

                        // At least four fields are needed; the index i of a field equal to 1 maps
                        // to a rotation through i ^ (i >> 1), so 0, 1, 2 and 3 give 0, 1, 3 and 2,
                        // and a later match replaces an earlier one.
                        if (fields.Length > 3)
                        {
                            for (i = 0; i < 4; i++)
                            {
                                if (Convert.ToInt32(fields[i]) == 1)
                                    patternRotation = i ^ (i >> 1);
                            }
                        }
                    }

                    // Rotation of the raw data
                    if (LazyStringTableAlt.GetString(1689761908).IndexOf(AsciiText.BytesToString(StringTables.LazyStringTableAlt.GetString(1689761889).Length, name, 0)) == 0)
                    {
                        fields = AsciiText.BytesToString(p_Stream.ReadBytes(size)).Split('\n');
                        // An absolute value that a later matching packet can turn into a
                        // difference.
                        Offset_Rotation = Convert.ToInt32(fields[0]);
                    }

                    if (StringTables.LazyStringTable.GetString(1689761902).IndexOf(AsciiText.BytesToString(LazyStringTableAlt.GetString(1689761911).Length, name, 0)) == 0)
                    {
                        fields = AsciiText.BytesToString(p_Stream.ReadBytes(size)).Split('\n');
                        // Subtracts the value read earlier, so 90 followed by 270 leaves 180; the
                        // result depends on the two packets being met in this order.
                        Offset_Rotation = Convert.ToInt32(fields[0]) - Offset_Rotation;
                    }

                    // Packets may contain nested packets
                    ParseTags(p_Stream, dataOffset);
                    // This packet's data may already have been read; the seek puts the stream at
                    // the next sibling packet whatever the nested call consumed.
                    p_Stream.Seek(size + dataOffset, StreamSeekOrigin.Begin);
                }

                // Only a call that found a plane count of 1 at its own level derives a Bayer
                // layout.
                if (planes == 1)
                {
                    CfaCatalog.CfaLayout layout = CfaCatalog.CfaLayout.UNDEFINED;

                    // Each 90 degrees of rotation plus the pattern rotation shifts the layout one
                    // step, modulo 4: rotation 270 with pattern rotation 3 gives 6 & 3 = 2,
                    // BGGR_2x2. A negative rotation such as -90 gives -1 & 3 = 3, GBRG_2x2.
                    switch ((Offset_Rotation / 90 + patternRotation) & 3)
                    {
                        case 0:
                            layout = CfaCatalog.CfaLayout.RGGB_2x2;
                            break;
                        case 1:
                            layout = CfaCatalog.CfaLayout.GRBG_2x2;
                            break;
                        case 2:
                            layout = CfaCatalog.CfaLayout.BGGR_2x2;
                            break;
                        case 3:
                            layout = CfaCatalog.CfaLayout.GBRG_2x2;
                            break;
                    }

                    // CameraProperty is rebuilt from its own values, with the derived layout
                    // passed as the layout argument.
                    CameraProperty = new CfaCatalog.CameraInfo(CameraProperty.Model, CameraProperty.UniqName,
                                                    CameraProperty.ModelID, CameraProperty.BitsPerSample, layout,
                                                    CameraProperty.ImageHeight, CameraProperty.ImageWidth,
                                                    CameraProperty.SensorHeight, CameraProperty.SensorWidth,
                                                    CameraProperty.MarginTop, CameraProperty.MarginLeft,
                                                    CameraProperty.BlackLevelValue, CameraProperty.PixelDataOffset,
                                                    CameraProperty.WhiteLevel, CameraProperty.BaselineExposure);
                }

                // Runs at the end of every call, nested ones included; a rotation other than 0,
                // 90, 180 or 270 leaves Orientation unchanged.
                switch (Offset_Rotation)
                {
                    case 0:
                        Orientation = ImGearOrientationModes.TOP_LEFT;
                        break;
                    case 90:
                        Orientation = ImGearOrientationModes.RIGHT_TOP;
                        break;
                    case 180:
                        Orientation = ImGearOrientationModes.BOTTOM_RIGHT;
                        break;
                    case 270:
                        Orientation = ImGearOrientationModes.LEFT_BOTTOM;
                        break;
                }
            }

            /// <summary>
            /// Parses/sets the metadata stored in this header
            /// </summary>
            /// <param name="p_TiffMetadata">The metadata contained in the file</param>
            public void ReadMetadataTags(ImGearMetadataTree p_TiffMetadata)
            {
                ImGearMetadataLeaf imgear_md;

                // The shared tags are read first, so the assignments below take precedence for the
                // same fields.
                CfaCatalog.ReadTiffTags(this, p_TiffMetadata);

                imgear_md = CfaCatalog.FindLeaf(p_TiffMetadata, 256);
                if (imgear_md != null)
                {
                    // Tag 256 sets both the sensor and the image width; the image width may be
                    // replaced at the end by the camera table's value.
                    SensorWidth = ImageWidth = MetadataValueReader.ToInt32(imgear_md.Data);
                }

                imgear_md = CfaCatalog.FindLeaf(p_TiffMetadata, 257);
                if (imgear_md != null)
                {
                    SensorHeight = ImageHeight = MetadataValueReader.ToInt32(imgear_md.Data);
                }

                imgear_md = CfaCatalog.FindLeaf(p_TiffMetadata, 323);
                if (imgear_md != null)
                {
                    TileLength = MetadataValueReader.ToInt32(imgear_md.Data);
                }

                imgear_md = CfaCatalog.FindLeaf(p_TiffMetadata, 324);
                if (imgear_md != null)
                {
                    PixelDataOffset = MetadataValueReader.ToInt32(imgear_md.Data);
                    StripOffsets = MetadataValueReader.ToInt32Array(imgear_md.Data);
                }

                imgear_md = CfaCatalog.FindLeaf(p_TiffMetadata, 259);
                if (imgear_md != null)
                {
                    Compression = MetadataValueReader.ToInt32(imgear_md.Data);
                }

                imgear_md = CfaCatalog.FindLeaf(p_TiffMetadata, 34307);
                if (imgear_md != null)
                {
                    // The tag data is only used when it is a string that starts with the
                    // string-table prefix.
                    string rawstr = imgear_md.Data as string;

                    if (rawstr.StartsWith(StringTables.LazyStringTableAlt.GetString(1689761888)))
                    {
                        double[,] matrix = new double[3, 4];

                        // The numbers start after the first carriage return.
                        rawstr = rawstr.Substring(rawstr.IndexOf('\r') + 1);

                        for (int row = 0; row < 3; row++)
                        {
                            double sum = 0.0;

                            for (int col = 0; col < 4; col++)
                            {
                                // Each of the 12 numbers must be followed by a carriage return or
                                // a tab.
                                int pos = rawstr.IndexOfAny(new char[]{'\r','\t'});

                                // Columns are stored in pair-swapped order: col ^ 1 maps 0, 1, 2,
                                // 3 to 1, 0, 3, 2.
                                matrix[row, col ^ 1] = System.Double.Parse(rawstr.Substring(0, pos), System.Globalization.CultureInfo.InvariantCulture);

                                // The row sum lets each row be scaled to a total of 1: a row read
                                // as 1, 2, 3, 4 is stored as 2, 1, 4, 3 and becomes 0.2, 0.1, 0.4,
                                // 0.3.
                                sum += matrix[row, col ^ 1];

                                rawstr = rawstr.Substring(pos + 1);
                            }

                            // normalize the row
                            for (int col = 0; col < 4; col++)
                                matrix[row, col] /= sum;
                        }

                        short[] values = new short[12];
                        int index = 0;

                        for (int row = 0; row < 3; row++)
                        {
                            for (int col = 0; col < 4; col++)
                            {
                                // Each value is scaled by 10000, truncated toward zero and clamped
                                // to the short range, so 0.2 becomes 2000.
                                int value = (int) (matrix[row, col] * 10000.0);
                                values[index++] = (short) Math.Max(-32768, Math.Min(32767, value));
                            }
                        }

                        // Both the color matrix and the profile matrix records for LEAF_CATCHLIGHT
                        // receive the same values, whatever model the file is; the copy takes the
                        // record's length, which must not exceed 12.
                        CfaCatalog.CameraDataRecord record = CfaCatalog.CameraDataTable.GetColorMatrix(CfaCatalog.CameraModel.LEAF_CATCHLIGHT);
                        Array.Copy(values, record.Value, record.Value.Length);

                        record = CfaCatalog.CameraDataTable.GetProfileMatrix(CfaCatalog.CameraModel.LEAF_CATCHLIGHT);
                        Array.Copy(values, record.Value, record.Value.Length);
                    }
                }

                imgear_md = CfaCatalog.FindLeaf(p_TiffMetadata, 34306);
                // Tag 34306 must be an array holding at least four levels.
                if (imgear_md != null && imgear_md.Data is Array)
                {
                    short[] levels = MetadataValueReader.ToShortArray(imgear_md.Data);
                    double[] multipliers = new double[4];

                    for (int i = 0; i < 4; i++)
                    {
                        // Each level becomes 4096 divided by it, stored pair-swapped: levels 1024,
                        // 2048, 512 and 4096 give multipliers 2, 4, 1 and 8. A zero level gives
                        // infinity in double division.
                        multipliers[i ^ 1] = 4096.0 / levels[i];
                    }

                    // Catchlight gets four gains that undo the swap, 4, 2, 8 and 1 in the example,
                    // matching the order of the levels.
                    if (CameraProperty.ModelID == CfaCatalog.CameraModel.LEAF_CATCHLIGHT)
                    {
                        WhiteBalance = new double[4];
                        WhiteBalance[0] = multipliers[1];
                        WhiteBalance[1] = multipliers[0];
                        WhiteBalance[2] = multipliers[3];
                        WhiteBalance[3] = multipliers[2];
                    }
                    else
                    {
                        // Other models get three gains from multipliers 0, 1 and 3, which is 2, 4
                        // and 8 in the example.
                        WhiteBalance = new double[3];
                        WhiteBalance[0] = multipliers[0];
                        WhiteBalance[1] = multipliers[1];
                        WhiteBalance[2] = multipliers[3];
                    }

                    if (CameraProperty.ModelID == CfaCatalog.CameraModel.LEAF_CANTARE)
                    {
                        // Cantare's CFA follows the image orientation, RGGB_2x2 when wider than
                        // tall and GRBG_2x2 otherwise; this runs only when tag 34306 is an array.
                        CameraProperty.CFA = CfaCatalog.CfaPatternTable.FindPattern(ImageWidth > ImageHeight ? CfaCatalog.CfaLayout.RGGB_2x2 : CfaCatalog.CfaLayout.GRBG_2x2);
                    }
                }

                if (CameraProperty.CFA.CFAID == CfaCatalog.CfaLayout.UNDEFINED)
                {
                    // The sample count is only read when the camera has no CFA layout.
                    imgear_md = CfaCatalog.FindLeaf(p_TiffMetadata, 277);
                    if (imgear_md != null)
                    {
                        SamplePerPixel = MetadataValueReader.ToInt32(imgear_md.Data);
                    }
                }

                // A nonzero size in the camera table replaces the tag value for the image, while
                // SensorWidth and SensorHeight keep the tag values.
                if (CameraProperty.ImageWidth != 0)
                {
                    ImageWidth = CameraProperty.ImageWidth;
                }

                if (CameraProperty.ImageHeight != 0)
                {
                    ImageHeight = CameraProperty.ImageHeight;
                }
            }

            /// <summary>
            /// Builds the metadata tree of the image from the given file metadata.
            /// </summary>
            public void BuildMetadata(ImGearMetadataTree p_Metadata)
            {
                // The new tree holds, in order, a header subtree, the file's tag tree and, when
                // one is built, a black-level group.
                m_Metadata = new ImGearMetadataTree(ImGearMetadataFormats.CameraRaw, 1300);
                // Add a header file
                m_Metadata.Children.Add(BuildMetadataTree(false));

                m_Metadata.Children.Add(p_Metadata);
                // BlackLevel is passed by reference, so building the group may change it.
                ImGearMetadataTree blackLevelGroup = BuildBlackLevelMetadata(ref BlackLevel);
                if (blackLevelGroup != null)
                {
                    m_Metadata.Children.Add(blackLevelGroup);
                }
            }

            /// <summary>
            /// The compression of the image.
            /// </summary>
            public override ImGearCompressions GetCompression()
            {
                    // The raw data is reported as uncompressed regardless of the Compression field
                    // read from the tags.
                    return ImGearCompressions.NONE;
            }
        }
    }
}
