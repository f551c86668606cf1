// Stand-in for the host imaging library: the TIFF filter, its directory reader and the
// converters of metadata leaf values.
using System;
using System.Globalization;
using System.IO;
using ImageGear.Core;
using ImageGear.Formats.TIF;

namespace ImageGear.Formats
{
    /// <summary>
    /// The TIFF filter. A directory (IFD) becomes a tree tagged with its metadata format number
    /// (20) holding one leaf per entry: SHORT/SSHORT as short, LONG/SLONG as int (arrays when
    /// the count is not 1), ASCII as string without trailing NULs, RATIONAL/SRATIONAL always as
    /// ImGearRationalInt[], BYTE/SBYTE/UNDEFINED always as byte[]. Each SubIFD (330) becomes a
    /// child tree tagged 330; the EXIF directory (34665) a child tree tagged 1100, in which the
    /// maker note (37500) becomes a tree tagged 1104 holding the raw bytes as leaf 1000 and, when
    /// the bytes start with a directory, that directory as tree 1001.
    /// </summary>
    public class MetadataValueReader : FileFilter
    {
        private const int SubIfdsTag = 330;
        private const int ExifIfdTag = 34665;
        private const int MakerNoteTag = 37500;
        private const int ExifTreeTag = 1100;
        private const int MakerNoteTreeTag = 1104;
        private const int MakerNoteDataTag = 1000;
        private const int MakerNoteIfdTag = 1001;

        public MetadataValueReader()
        {
            m_ID = ImGearFormats.TaggedImageFileFormat;
            m_Name = "TIFF";
            m_FullName = "Tagged Image File Format";
            m_DefaultExtension = "tif";
        }

        #region Leaf value converters

        /// <summary>
        /// A leaf value as int: integer scalars as they are (unsigned 32-bit values wrap), the
        /// first element of an array, a rational as Numerator / Denominator in integer division.
        /// </summary>
        public static int ToInt32(object value)
        {
            switch (value)
            {
                case Array array:
                    return ToInt32(array.GetValue(0));
                case ImGearRationalInt rational:
                    return rational.Numerator / rational.Denominator;
                case uint number:
                    return unchecked((int)number);
                case long number:
                    return unchecked((int)number);
                case ulong number:
                    return unchecked((int)number);
                default:
                    return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
        }

        public static uint ToUInt32(object value)
        {
            return unchecked((uint)ToInt32(value));
        }

        /// <summary>
        /// A leaf value as int[]: each element converted as by ToInt32, a scalar as one element.
        /// Null for byte[] data (raw bytes, not numbers) and for null.
        /// </summary>
        public static int[] ToInt32Array(object value)
        {
            if (value == null || value is byte[])
                return null;
            Array array = value as Array;
            if (array == null)
                return new int[] { ToInt32(value) };
            int[] result = new int[array.Length];
            for (int i = 0; i < result.Length; i++)
                result[i] = ToInt32(array.GetValue(i));
            return result;
        }

        /// <summary>
        /// A leaf value as short[]: short[] data itself, other elements truncated to 16 bits, a
        /// scalar as one element. Null for byte[] data and for null.
        /// </summary>
        public static short[] ToShortArray(object value)
        {
            if (value is short[] shorts)
                return shorts;
            int[] values = ToInt32Array(value);
            if (values == null)
                return null;
            short[] result = new short[values.Length];
            for (int i = 0; i < result.Length; i++)
                result[i] = unchecked((short)values[i]);
            return result;
        }

        #endregion

        #region Filter

        public override bool DetectFormat(ImageStream stream, ref IGDetectData detectData)
        {
            return ReadHeaderMark(stream, 0);
        }

        public override DecodeContext CreateLoadOptions()
        {
            return new ႰႭႳ();
        }

        /// <summary>Reads the header of page pageIndex of the TIFF file starting at position 0.</summary>
        public override FilterContext ReadPageInfo(ImageStream stream, int pageIndex, bool loadMetadata, DecodeContext options, IGDetectData detectData, ImGearLoadOptions loadOptions)
        {
            return ReadPage(stream, 0, pageIndex, loadMetadata);
        }

        /// <summary>Reads the first page of the TIFF file starting at the current position.</summary>
        public FilterContext OpenDocument(ImageStream stream, bool loadMetadata, DecodeContext options)
        {
            return ReadPage(stream, stream.GetPosition(), 0, loadMetadata);
        }

        /// <summary>Reads the directory tree of the first page of the TIFF file at offset; null when there is no TIFF header.</summary>
        public ImGearMetadataTree ReadMetadataTree(ImageStream stream, long offset)
        {
            if (!ReadHeaderMark(stream, offset))
                return null;
            long ifdOffset = stream.ReadOffset();
            stream.Seek(offset + ifdOffset, StreamSeekOrigin.Begin);
            TiffEntryTable table = new TiffEntryTable((int)offset, ImGearMetadataFormats.TaggedImageFileFormat);
            table.ReadEntries(stream);
            return table.BuildTree(stream);
        }

        /// <summary>A page of Width x Height, one channel of BitsPerSample depth per sample.</summary>
        public override ImGearRasterPage CreateSensorPage(FilterContext context)
        {
            TiffPageInfo info = (TiffPageInfo)context;
            ImGearColorSpaceIDs colorSpace;
            if (info.SamplesPerPixel == 1)
                colorSpace = ImGearColorSpaceIDs.GrayScale;
            else if (info.SamplesPerPixel == 3)
                colorSpace = ImGearColorSpaceIDs.Rgb;
            else
                throw new ImGearException(ImGearErrorCodes.NotSupported, "TIFF with " + info.SamplesPerPixel + " samples per pixel");

            ImGearRasterPage page = new ImGearRasterPage(info.Width, info.Height, new ImGearColorSpace(colorSpace), info.BitsPerSample, false);
            page.DIB.ImageResolution = info.Resolution;
            page.Orientation = new ImGearOrientation(info.Orientation);
            page.Metadata.Child = info.GetMetadata();
            return page;
        }

        /// <summary>
        /// Decodes interleaved strips or tiles into the page: uncompressed 8-bit or 16-bit
        /// samples, or lossless JPEG (7), one JPEG a strip or tile whose samples in raster order
        /// fill the strip's or tile's samples in raster order.
        /// </summary>
        public override void DecodePage(ImGearRasterPage page, ImageStream stream, FilterContext context)
        {
            TiffPageInfo info = (TiffPageInfo)context;
            int bits = info.BitsPerSample[0];
            bool uncompressed = info.Compression == ImGearTIFFCompression.NoCompression;
            if (!uncompressed && (int)info.Compression != 7)
                throw new ImGearException(ImGearErrorCodes.NotSupportedDecoding, "TIFF compression " + (int)info.Compression);
            if (uncompressed && bits != 8 && bits != 16)
                throw new ImGearException(ImGearErrorCodes.NotSupportedDecoding, "TIFF with " + bits + " bits per sample");
            if (info.SamplesPerPixel > 1 && info.PlanarConfiguration != 1)
                throw new ImGearException(ImGearErrorCodes.NotSupportedDecoding, "planar TIFF");
            bool tiled = info.TileOffsets != null;
            int[] offsets = tiled ? info.TileOffsets : info.StripOffsets;
            if (offsets == null)
                throw new ImGearException(ImGearErrorCodes.NotSupportedDecoding, "TIFF without strips or tiles");

            stream.SetByteOrder(info.ByteOrder);
            int blockWidth = tiled ? info.TileWidth : info.Width;
            int blockHeight = tiled ? info.TileLength : info.RowsPerStrip;
            int across = (info.Width + blockWidth - 1) / blockWidth;
            int rowLength = blockWidth * info.SamplesPerPixel;
            for (int n = 0; n < offsets.Length; n++)
            {
                int left = n % across * blockWidth;
                int top = n / across * blockHeight;
                int rows = Math.Min(blockHeight, info.Height - top);
                if (rows <= 0)
                    break;
                stream.Seek(info.BaseOffset + (uint)offsets[n], StreamSeekOrigin.Begin);
                Array samples = uncompressed ? ReadSamples(stream, bits, rows * rowLength) : ReadLosslessJpeg(stream);
                int length = Math.Min(blockWidth, info.Width - left) * info.SamplesPerPixel;
                for (int row = 0; row < rows; row++)
                {
                    ImGearArrayRef raster = page.DIB.GetRaster(top + row);
                    Array.Copy(samples, row * rowLength, raster.Content, raster.Offset + left * info.SamplesPerPixel, length);
                }
            }
        }

        private static Array ReadSamples(ImageStream stream, int bits, int count)
        {
            if (bits == 16)
            {
                short[] values = new short[count];
                stream.ReadInt16Array(values, 0, count);
                return values;
            }
            byte[] bytes = stream.ReadBytes(count);
            if (bytes.Length < count)
                throw new EndOfStreamException();
            return bytes;
        }

        /// <summary>The samples of the JPEG at the stream position, in raster order.</summary>
        private static Array ReadLosslessJpeg(ImageStream stream)
        {
            long start = stream.GetPosition();
            JpegFormat jpeg = new JpegFormat();
            FilterContext header = jpeg.CreateReader(stream, 0, false, null);
            ImGearRasterPage frame = jpeg.CreateSensorPage(header);
            frame.DIB.AllocateImage();
            stream.Seek(start, StreamSeekOrigin.Begin);
            jpeg.DecodePage(frame, stream, header);
            return frame.DIB.GetRaster(0).Content;
        }

        #endregion

        private TiffPageInfo ReadPage(ImageStream stream, long headerOffset, int pageIndex, bool loadMetadata)
        {
            if (!ReadHeaderMark(stream, headerOffset))
                throw new ImGearException(ImGearErrorCodes.InvalidFormat, "no TIFF header");
            long ifdOffset = stream.ReadOffset();
            TiffEntryTable table = new TiffEntryTable((int)headerOffset, ImGearMetadataFormats.TaggedImageFileFormat);
            for (int page = 0; page <= pageIndex; page++)
            {
                if (ifdOffset == 0)
                    throw new ImGearException(ImGearErrorCodes.WrongParameter, "no TIFF page " + pageIndex);
                stream.Seek(headerOffset + ifdOffset, StreamSeekOrigin.Begin);
                table.ReadEntries(stream);
                ifdOffset = table.GetNextOffset();
            }

            TiffPageInfo info = new TiffPageInfo();
            info.BaseOffset = headerOffset;
            info.SetMetadata(table.BuildTree(stream));
            info.ႷႥ(null, stream);
            if (!loadMetadata)
                info.SetMetadata(null);
            return info;
        }

        /// <summary>Reads "II*\0" or "MM\0*" at offset and sets the stream's byte order from it.</summary>
        private static bool ReadHeaderMark(ImageStream stream, long offset)
        {
            stream.Seek(offset, StreamSeekOrigin.Begin);
            byte[] mark = stream.ReadBytes(4);
            if (mark.Length < 4)
                return false;
            if (mark[0] == 'I' && mark[1] == 'I' && mark[2] == 42 && mark[3] == 0)
            {
                stream.SetByteOrder(ByteOrder.LittleEndian);
                return true;
            }
            if (mark[0] == 'M' && mark[1] == 'M' && mark[2] == 0 && mark[3] == 42)
            {
                stream.SetByteOrder(ByteOrder.BigEndian);
                return true;
            }
            return false;
        }

        /// <summary>Load options of the TIFF filter.</summary>
        public class ႰႭႳ : DecodeContext
        {
        }

        /// <summary>The header of one TIFF page, derived from its directory tree.</summary>
        public class TiffPageInfo : FilterContext
        {
            public int Width;
            public int Height;
            public int[] BitsPerSample;
            public int SamplesPerPixel;
            public int[] StripOffsets;
            internal int[] TileOffsets;
            public ImGearTIFFCompression Compression;
            public ImGearOrientationModes Orientation;
            public ImGearResolution Resolution;

            internal int RowsPerStrip;
            internal int PlanarConfiguration;
            internal int TileWidth;
            internal int TileLength;
            internal long BaseOffset;
            internal ByteOrder ByteOrder;

            /// <summary>
            /// Derives the fields from the current metadata tree (TIFF defaults for absent tags);
            /// the stream gives the byte order of the pixel data.
            /// </summary>
            public void ႷႥ(ႰႭႳ options, ImageStream stream)
            {
                ByteOrder = stream.GetByteOrder();
                Width = ReadInt(256, 0);
                Height = ReadInt(257, 0);
                SamplesPerPixel = ReadInt(277, 1);
                int[] bits = ReadInts(258) ?? new int[] { 1 };
                BitsPerSample = new int[SamplesPerPixel];
                for (int i = 0; i < SamplesPerPixel; i++)
                    BitsPerSample[i] = bits[Math.Min(i, bits.Length - 1)];
                Compression = (ImGearTIFFCompression)ReadInt(259, 1);
                Orientation = (ImGearOrientationModes)ReadInt(274, 1);
                StripOffsets = ReadInts(273);
                RowsPerStrip = ReadInt(278, Height);
                if (RowsPerStrip <= 0 || RowsPerStrip > Height)
                    RowsPerStrip = Height;
                PlanarConfiguration = ReadInt(284, 1);
                TileWidth = ReadInt(322, 0);
                TileLength = ReadInt(323, 0);
                TileOffsets = ReadInts(324);

                Resolution = new ImGearResolution();
                Resolution.Units = (ImGearResolutionUnits)ReadInt(296, 2);
                ImGearRationalInt x = ReadRational(282);
                ImGearRationalInt y = ReadRational(283);
                Resolution.XNumerator = x.Numerator;
                Resolution.XDenominator = x.Denominator;
                Resolution.YNumerator = y.Numerator;
                Resolution.YDenominator = y.Denominator;
            }

            /// <summary>NONE for TIFF code 1, JPEG for 6 and 7, 0 for any other code.</summary>
            public override ImGearCompressions GetCompression()
            {
                switch ((int)Compression)
                {
                    case 1:
                        return ImGearCompressions.NONE;
                    case 6:
                    case 7:
                        return ImGearCompressions.JPEG;
                    default:
                        return 0;
                }
            }

            private object ReadData(int tag)
            {
                ImGearMetadataLeaf leaf = m_Metadata == null ? null : m_Metadata.Children.LookUp(tag) as ImGearMetadataLeaf;
                return leaf == null ? null : leaf.Data;
            }

            private int ReadInt(int tag, int defaultValue)
            {
                object data = ReadData(tag);
                return data == null ? defaultValue : ToInt32(data);
            }

            private int[] ReadInts(int tag)
            {
                return ToInt32Array(ReadData(tag));
            }

            private ImGearRationalInt ReadRational(int tag)
            {
                ImGearRationalInt[] values = ReadData(tag) as ImGearRationalInt[];
                return values == null || values.Length == 0 ? new ImGearRationalInt(0, 1) : values[0];
            }
        }

        /// <summary>The 8-byte TIFF file header at an offset.</summary>
        public class TiffHeader
        {
            private readonly int m_Offset;

            public TiffHeader(int offset)
            {
                m_Offset = offset;
            }

            /// <summary>
            /// Reads the byte-order mark and the number 42, and sets the stream's byte order. The
            /// stream is then at the first directory's offset.
            /// </summary>
            public void Read(ImageStream stream)
            {
                if (!ReadHeaderMark(stream, m_Offset))
                    throw new ImGearException(ImGearErrorCodes.InvalidFormat, "no TIFF header");
            }
        }

        /// <summary>One directory entry.</summary>
        public class TiffEntry
        {
            public int Tag;

            internal int Type;
            internal int Count;
            internal long ValuePosition;
            internal long ValueOffset;
        }

        /// <summary>
        /// One directory. Value offsets in the entries are taken relative to the base offset
        /// (the position of the TIFF header; negative when the stream begins after it).
        /// </summary>
        public class TiffEntryTable
        {
            private readonly int m_BaseOffset;
            private readonly ImGearMetadataFormats m_Format;
            private long m_NextOffset;

            public TiffEntryTable()
                : this(0)
            {
            }

            public TiffEntryTable(int baseOffset)
                : this(baseOffset, ImGearMetadataFormats.TaggedImageFileFormat)
            {
            }

            public TiffEntryTable(int baseOffset, ImGearMetadataFormats format)
            {
                m_BaseOffset = baseOffset;
                m_Format = format;
                Entries = new TiffEntry[0];
            }

            public TiffEntry[] Entries { get; private set; }

            /// <summary>Reads the entry count, the entries and the next directory's offset at the current position.</summary>
            public void ReadEntries(ImageStream stream)
            {
                int count = (ushort)stream.ReadInt16();
                TiffEntry[] entries = new TiffEntry[count];
                for (int i = 0; i < count; i++)
                {
                    TiffEntry entry = new TiffEntry();
                    entry.Tag = (ushort)stream.ReadInt16();
                    entry.Type = (ushort)stream.ReadInt16();
                    entry.Count = stream.ReadInt32();
                    entry.ValuePosition = stream.GetPosition();
                    entry.ValueOffset = stream.ReadOffset();
                    entries[i] = entry;
                }
                m_NextOffset = stream.ReadOffset();
                Entries = entries;
            }

            /// <summary>The next directory's offset as stored (0 at the end of the chain).</summary>
            public long GetNextOffset()
            {
                return m_NextOffset;
            }

            /// <summary>The value of entry index in the leaf shape; null for FLOAT, DOUBLE and unknown types.</summary>
            public object ReadValue(ImageStream stream, int index)
            {
                TiffEntry entry = Entries[index];
                int size = TypeSize(entry.Type);
                if (size == 0 || entry.Type == 11 || entry.Type == 12)
                    return null;
                long length = (long)size * (uint)entry.Count;
                stream.Seek(length <= 4 ? entry.ValuePosition : m_BaseOffset + entry.ValueOffset, StreamSeekOrigin.Begin);
                byte[] data = stream.ReadBytes((int)length);
                if (data.Length < length)
                    throw new EndOfStreamException();

                ByteOrder order = stream.GetByteOrder();
                int count = entry.Count;
                switch (entry.Type)
                {
                    case 2:
                        return AsciiText.BytesToString(data).TrimEnd('\0');
                    case 3:
                    case 8:
                        short[] shorts = ArrayHelper.ToInt16Array(count, data, 0, order);
                        return count == 1 ? (object)shorts[0] : shorts;
                    case 4:
                    case 9:
                    case 13:
                        int[] ints = new int[count];
                        for (int i = 0; i < count; i++)
                            ints[i] = ByteConverter.ToInt32(data, i * 4, order);
                        return count == 1 ? (object)ints[0] : ints;
                    case 5:
                    case 10:
                        ImGearRationalInt[] rationals = new ImGearRationalInt[count];
                        for (int i = 0; i < count; i++)
                            rationals[i] = new ImGearRationalInt(ByteConverter.ToInt32(data, i * 8, order), ByteConverter.ToInt32(data, i * 8 + 4, order));
                        return rationals;
                    default:
                        return data;
                }
            }

            /// <summary>
            /// The directory as a tree tagged with the format number; SubIFDs, the EXIF directory
            /// and the maker note become child trees (see MetadataValueReader).
            /// </summary>
            public ImGearMetadataTree BuildTree(ImageStream stream)
            {
                return BuildTree(stream, true);
            }

            private ImGearMetadataTree BuildTree(ImageStream stream, bool followPointers)
            {
                ImGearMetadataTree tree = new ImGearMetadataTree(m_Format, (int)m_Format);
                for (int i = 0; i < Entries.Length; i++)
                {
                    object value = ReadValue(stream, i);
                    if (value == null)
                        continue;
                    int tag = Entries[i].Tag;
                    if (followPointers && tag == SubIfdsTag)
                    {
                        foreach (int offset in ToInt32Array(value))
                            tree.Children.Add(ReadDirectory(stream, (uint)offset, ImGearMetadataFormats.TaggedImageFileFormat, SubIfdsTag));
                    }
                    else if (followPointers && tag == ExifIfdTag)
                    {
                        tree.Children.Add(ReadDirectory(stream, (uint)ToInt32(value), ImGearMetadataFormats.EXIF, ExifTreeTag));
                    }
                    else if (followPointers && tag == MakerNoteTag && value is byte[])
                    {
                        tree.Children.Add(BuildMakerNote(stream, i, (byte[])value));
                    }
                    else
                    {
                        tree.Children.Add(new ImGearMetadataLeaf(m_Format, tag, value, NativeType(Entries[i].Type), true));
                    }
                }
                return tree;
            }

            private ImGearMetadataTree ReadDirectory(ImageStream stream, long offset, ImGearMetadataFormats format, int treeTag)
            {
                stream.Seek(m_BaseOffset + offset, StreamSeekOrigin.Begin);
                TiffEntryTable table = new TiffEntryTable(m_BaseOffset, format);
                table.ReadEntries(stream);
                ImGearMetadataTree tree = table.BuildTree(stream);
                tree.Tag = treeTag;
                return tree;
            }

            /// <summary>
            /// Tree 1104: leaf 1000 with the raw bytes and, when the bytes start with a directory
            /// (at least one entry, all of known types, count, entries and next offset inside the
            /// bytes), tree 1001 with its leaves.
            /// </summary>
            private ImGearMetadataTree BuildMakerNote(ImageStream stream, int index, byte[] data)
            {
                ImGearMetadataTree tree = new ImGearMetadataTree(ImGearMetadataFormats.EXIF, MakerNoteTreeTag);
                tree.Children.Add(new ImGearMetadataLeaf(ImGearMetadataFormats.EXIF, MakerNoteDataTag, data, ImGearNativeDataTypes.Byte, true));

                ByteOrder order = stream.GetByteOrder();
                if (data.Length < 2)
                    return tree;
                int count = (ushort)ByteConverter.ToInt16(data, 0, order);
                if (count == 0 || 2 + 12 * count + 4 > data.Length)
                    return tree;
                for (int i = 0; i < count; i++)
                {
                    if (TypeSize(ByteConverter.ToInt16(data, 2 + 12 * i + 2, order)) == 0)
                        return tree;
                }

                TiffEntry entry = Entries[index];
                stream.Seek(m_BaseOffset + entry.ValueOffset, StreamSeekOrigin.Begin);
                TiffEntryTable table = new TiffEntryTable(m_BaseOffset, ImGearMetadataFormats.EXIF);
                table.ReadEntries(stream);
                ImGearMetadataTree directory = table.BuildTree(stream, false);
                directory.Tag = MakerNoteIfdTag;
                tree.Children.Add(directory);
                return tree;
            }

            private static int TypeSize(int type)
            {
                switch (type)
                {
                    case 1:
                    case 2:
                    case 6:
                    case 7:
                        return 1;
                    case 3:
                    case 8:
                        return 2;
                    case 4:
                    case 9:
                    case 11:
                    case 13:
                        return 4;
                    case 5:
                    case 10:
                    case 12:
                        return 8;
                    default:
                        return 0;
                }
            }

            private static ImGearNativeDataTypes NativeType(int type)
            {
                switch (type)
                {
                    case 2:
                        return ImGearNativeDataTypes.Ascii;
                    case 3:
                        return ImGearNativeDataTypes.UShort;
                    case 8:
                        return ImGearNativeDataTypes.Short;
                    case 4:
                    case 9:
                    case 13:
                        return ImGearNativeDataTypes.UInt;
                    case 5:
                        return ImGearNativeDataTypes.Rational;
                    case 10:
                        return ImGearNativeDataTypes.SRational;
                    default:
                        return ImGearNativeDataTypes.Byte;
                }
            }
        }
    }
}
