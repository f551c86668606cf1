// Stand-in for the host imaging library: the JPEG filter, its marker parser and decoder, and the
// header context it hands out. The scans are decoded by the NuGet package JpegLibrary.
using System;
using ImageGear.Core;

namespace ImageGear.Formats
{
    /// <summary>The JPEG filter.</summary>
    public class JpegFormat : FileFilter
    {
        /// <summary>
        /// This stub filter overrides neither DetectFormat nor any save method. It therefore
        /// inherits false from detection and CanDecode, and a NotSupportedException from the saving
        /// WritePage. The library's JPEG filter, unlike this one, recognizes and saves JPEG files.
        /// </summary>
        public JpegFormat()
        {
            m_ID = ImGearFormats.JPG;
            m_Name = "JPEG";
            m_FullName = "JPEG";
            m_DefaultExtension = "jpg";
        }

        public override DecodeContext CreateLoadOptions()
        {
            return new DecodeContext();
        }

        /// <summary>
        /// Reads the JPEG headers at the current position; the stream is left at the first byte
        /// of the entropy-coded data.
        /// </summary>
        public override FilterContext CreateReader(ImageStream stream, int pageIndex, bool loadMetadata, DecodeContext options)
        {
            CameraMetadataTypes.JpegContext context = new CameraMetadataTypes.JpegContext();
            context.JPEGHeader = new JpegDecoder().ReadInfo(stream, new JpegDecoder.ReadSettings());
            return context;
        }

        /// <summary>
        /// A page of the frame's width x height with one channel of the frame's precision per
        /// component; gray for one component, RGB for three.
        /// </summary>
        public override ImGearRasterPage CreateSensorPage(FilterContext context)
        {
            JpegDecoder.FrameHeader frame = ((CameraMetadataTypes.JpegContext)context).JPEGHeader.SOF;
            int[] depths = new int[frame.Components.Length];
            for (int i = 0; i < depths.Length; i++)
                depths[i] = frame.Precision;
            // In this stub, any component count other than three gives a gray page, four included.
            // The library instead loads four-component JPEG as CMYK.
            ImGearColorSpaceIDs colorSpace = depths.Length == 3 ? ImGearColorSpaceIDs.Rgb : ImGearColorSpaceIDs.GrayScale;
            return new ImGearRasterPage(frame.Width, frame.Height, new ImGearColorSpace(colorSpace), depths, false);
        }

        public override void DecodePage(ImGearRasterPage page, ImageStream stream, FilterContext context)
        {
            JpegDecoder.Decode((DibBuffer)page.DIB, stream, ((CameraMetadataTypes.JpegContext)context).JPEGHeader);
        }
    }

    /// <summary>JPEG marker parser and scan decoder.</summary>
    public class JpegDecoder
    {
        /// <summary>
        /// Parses the markers from SOI at the current position up to and including the first
        /// scan header (markers are big-endian whatever the stream's byte order); the stream is
        /// left at the first entropy-coded byte.
        /// </summary>
        public StreamData ReadInfo(ImageStream stream, ReadSettings settings)
        {
            StreamData data = new StreamData();
            data.DHT = new HuffmanTables();
            data.DHT.DCTables = new HuffmanTable[4];
            if (stream.ReadByte() != 0xFF || stream.ReadByte() != 0xD8)
                throw new ImGearException(ImGearErrorCodes.InvalidFormat, "no JPEG start of image");
            while (true)
            {
                int marker = stream.ReadByte();
                while (marker != 0xFF)
                    marker = stream.ReadByte();
                while (marker == 0xFF)
                    marker = stream.ReadByte();
                byte[] segment = stream.ReadBytes((stream.ReadByte() << 8 | stream.ReadByte()) - 2);
                if (marker == 0xDA)
                {
                    ReadScan(data, segment);
                    return data;
                }
                if (marker == 0xC4)
                    ReadHuffmanTables(data.DHT, segment);
                else if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC8 && marker != 0xCC)
                    data.SOF = ReadFrame(marker, segment);
            }
        }

        /// <summary>
        /// Decodes the JPEG that starts at the stream position into the DIB: samples unscaled,
        /// components interleaved, subsampled components repeated over their sampling block;
        /// three-component DCT frames are converted from YCbCr to RGB.
        /// </summary>
        public static void Decode(DibBuffer dib, ImageStream stream, StreamData header)
        {
            if (header.SOF.Lossless && IsSubsampled(header.SOF))
            {
                LosslessScan.Decode(dib, stream);
                return;
            }
            byte[] file = stream.ReadBytes((int)(stream.GetLength() - stream.GetPosition()));
            JpegLibrary.JpegDecoder decoder = new JpegLibrary.JpegDecoder();
            decoder.SetInput(file);
            decoder.Identify();
            decoder.SetOutputWriter(new DibWriter(dib));
            decoder.Decode();

            if (header.SOF.Lossless || dib.ChannelCount != 3)
                return;
            byte[] pixels = (byte[])dib.GetRaster(0).Content;
            for (int i = 0; i + 2 < pixels.Length; i += 3)
            {
                double y = pixels[i];
                double cb = pixels[i + 1] - 128;
                double cr = pixels[i + 2] - 128;
                pixels[i] = ToByte(y + 1.402 * cr);
                pixels[i + 1] = ToByte(y - 0.344136 * cb - 0.714136 * cr);
                pixels[i + 2] = ToByte(y + 1.772 * cb);
            }
        }

        private static byte ToByte(double value)
        {
            return (byte)ArrayMath.Clamp(0, (int)Math.Round(value), 255);
        }

        /// <summary>True when an interleaved frame has a component sampled more than once per MCU.</summary>
        private static bool IsSubsampled(FrameHeader frame)
        {
            foreach (Component component in frame.Components)
            {
                if (frame.Components.Length > 1 && (component.HorizontalSampling > 1 || component.VerticalSampling > 1))
                    return true;
            }
            return false;
        }

        /// <summary>The DC table of each component (in frame order), the predictor and the point transform.</summary>
        private static void ReadScan(StreamData data, byte[] segment)
        {
            data.ScanTables = new int[segment[0]];
            for (int i = 0; i < data.ScanTables.Length; i++)
                data.ScanTables[i] = segment[2 + i * 2] >> 4;
            data.Predictor = segment[1 + data.ScanTables.Length * 2];
            data.PointTransform = segment[3 + data.ScanTables.Length * 2] & 15;
        }

        private static FrameHeader ReadFrame(int marker, byte[] segment)
        {
            FrameHeader frame = new FrameHeader();
            frame.Lossless = marker == 0xC3 || marker == 0xC7 || marker == 0xCB || marker == 0xCF;
            frame.Precision = segment[0];
            frame.Height = segment[1] << 8 | segment[2];
            frame.Width = segment[3] << 8 | segment[4];
            frame.Components = new Component[segment[5]];
            for (int i = 0; i < frame.Components.Length; i++)
            {
                frame.Components[i] = new Component();
                frame.Components[i].HorizontalSampling = segment[7 + i * 3] >> 4;
                frame.Components[i].VerticalSampling = segment[7 + i * 3] & 15;
            }
            return frame;
        }

        private static void ReadHuffmanTables(HuffmanTables tables, byte[] segment)
        {
            int at = 0;
            while (at < segment.Length)
            {
                HuffmanTable table = new HuffmanTable();
                int classAndId = segment[at++];
                table.Lengths = new byte[16];
                Array.Copy(segment, at, table.Lengths, 0, 16);
                at += 16;
                table.Values = new byte[16][];
                for (int n = 0; n < 16; n++)
                {
                    table.Values[n] = new byte[table.Lengths[n]];
                    Array.Copy(segment, at, table.Values[n], 0, table.Lengths[n]);
                    at += table.Lengths[n];
                }
                // Only class-0 (DC) tables are kept here. AC tables are read past and dropped, so
                // DHT serves only the lossless path. The library's parser must also keep the AC
                // tables to decode DCT scans.
                if (classAndId >> 4 == 0)
                    tables.DCTables[classAndId & 3] = table;
            }
        }

        /// <summary>Writes JpegLibrary's 8x8 output blocks into the rows of a DIB.</summary>
        private class DibWriter : JpegLibrary.JpegBlockOutputWriter
        {
            private readonly DibBuffer m_Dib;

            public DibWriter(DibBuffer dib)
            {
                m_Dib = dib;
            }

            public override void WriteBlock(ref short blockRef, int componentIndex, int x, int y)
            {
                Array pixels = m_Dib.GetRaster(0).Content;
                int channels = m_Dib.ChannelCount;
                for (int row = 0; row < 8 && y + row < m_Dib.Height; row++)
                {
                    int index = m_Dib.GetRaster(y + row).Offset + x * channels + componentIndex;
                    for (int column = 0; column < 8 && x + column < m_Dib.Width; column++, index += channels)
                    {
                        short value = System.Runtime.CompilerServices.Unsafe.Add(ref blockRef, row * 8 + column);
                        if (pixels is short[] shorts)
                            shorts[index] = value;
                        else
                            ((byte[])pixels)[index] = (byte)ArrayMath.Clamp(0, value, 255);
                    }
                }
            }
        }

        /// <summary>
        /// A lossless scan with subsampled components, decoded here: JpegLibrary applies the
        /// first-line and first-column predictions per MCU instead of per sample, which is wrong
        /// for components sampled more than once per MCU. One interleaved scan, no restart
        /// intervals; the samples of each component are repeated over its sampling block.
        /// </summary>
        private class LosslessScan
        {
            private byte[] m_Data;
            private int m_Position;
            private int m_Byte;
            private int m_BitsLeft;

            public static void Decode(DibBuffer dib, ImageStream stream)
            {
                StreamData header = new JpegDecoder().ReadInfo(stream, new ReadSettings());
                LosslessScan scan = new LosslessScan();
                scan.m_Data = stream.ReadBytes((int)(stream.GetLength() - stream.GetPosition()));
                FrameHeader frame = header.SOF;
                int maxH = 1, maxV = 1;
                foreach (Component component in frame.Components)
                {
                    maxH = Math.Max(maxH, component.HorizontalSampling);
                    maxV = Math.Max(maxV, component.VerticalSampling);
                }
                int mcusX = (frame.Width + maxH - 1) / maxH;
                int mcusY = (frame.Height + maxV - 1) / maxV;
                int[][] planes = new int[frame.Components.Length][];
                for (int c = 0; c < planes.Length; c++)
                    planes[c] = new int[mcusX * frame.Components[c].HorizontalSampling * mcusY * frame.Components[c].VerticalSampling];

                for (int mcuY = 0; mcuY < mcusY; mcuY++)
                {
                    for (int mcuX = 0; mcuX < mcusX; mcuX++)
                    {
                        for (int c = 0; c < planes.Length; c++)
                        {
                            int h = frame.Components[c].HorizontalSampling;
                            int v = frame.Components[c].VerticalSampling;
                            int stride = mcusX * h;
                            for (int j = 0; j < v; j++)
                            {
                                for (int i = 0; i < h; i++)
                                {
                                    int x = mcuX * h + i;
                                    int y = mcuY * v + j;
                                    int[] plane = planes[c];
                                    int ra = x > 0 ? plane[y * stride + x - 1] : 0;
                                    int rb = y > 0 ? plane[(y - 1) * stride + x] : 0;
                                    int rc = x > 0 && y > 0 ? plane[(y - 1) * stride + x - 1] : 0;
                                    int predicted;
                                    if (x == 0 && y == 0)
                                        predicted = 1 << (frame.Precision - header.PointTransform - 1);
                                    else if (y == 0)
                                        predicted = ra;
                                    else if (x == 0)
                                        predicted = rb;
                                    else
                                        predicted = Predict(header.Predictor, ra, rb, rc);
                                    plane[y * stride + x] = (predicted + scan.ReadDifference(header.DHT.DCTables[header.ScanTables[c]])) & 0xFFFF;
                                }
                            }
                        }
                    }
                }

                short[] pixels = (short[])dib.GetRaster(0).Content;
                for (int y = 0; y < frame.Height; y++)
                {
                    int index = dib.GetRaster(y).Offset;
                    for (int x = 0; x < frame.Width; x++)
                    {
                        for (int c = 0; c < planes.Length; c++)
                        {
                            int h = frame.Components[c].HorizontalSampling;
                            int v = frame.Components[c].VerticalSampling;
                            pixels[index++] = (short)(planes[c][y * v / maxV * mcusX * h + x * h / maxH] << header.PointTransform);
                        }
                    }
                }
            }

            private static int Predict(int predictor, int ra, int rb, int rc)
            {
                switch (predictor)
                {
                    case 2:
                        return rb;
                    case 3:
                        return rc;
                    case 4:
                        return ra + rb - rc;
                    case 5:
                        return ra + ((rb - rc) >> 1);
                    case 6:
                        return rb + ((ra - rc) >> 1);
                    case 7:
                        return (ra + rb) >> 1;
                    default:
                        return ra;
                }
            }

            /// <summary>One Huffman-coded category and its extra bits, as a signed difference.</summary>
            private int ReadDifference(HuffmanTable table)
            {
                int code = ReadBit();
                int first = 0;
                int length = 0;
                while (code - first >= table.Lengths[length])
                {
                    first = (first + table.Lengths[length]) << 1;
                    code = code << 1 | ReadBit();
                    length++;
                }
                int category = table.Values[length][code - first];
                if (category == 0)
                    return 0;
                if (category == 16)
                    return 32768;
                int bits = 0;
                for (int i = 0; i < category; i++)
                    bits = bits << 1 | ReadBit();
                return bits < 1 << (category - 1) ? bits - (1 << category) + 1 : bits;
            }

            /// <summary>The next bit of the entropy-coded data; stuffed zero bytes are skipped, zeros after a marker.</summary>
            private int ReadBit()
            {
                if (m_BitsLeft == 0)
                {
                    m_Byte = 0;
                    if (m_Position < m_Data.Length && (m_Data[m_Position] != 0xFF || m_Data[m_Position + 1] == 0))
                    {
                        m_Byte = m_Data[m_Position];
                        m_Position += m_Byte == 0xFF ? 2 : 1;
                    }
                    m_BitsLeft = 8;
                }
                m_BitsLeft--;
                return m_Byte >> m_BitsLeft & 1;
            }
        }

        public class ReadSettings
        {
        }

        /// <summary>The headers of a JPEG stream.</summary>
        public class StreamData
        {
            public FrameHeader SOF;
            public HuffmanTables DHT;

            internal int[] ScanTables;
            internal int Predictor;
            internal int PointTransform;
        }

        /// <summary>The start-of-frame header.</summary>
        public class FrameHeader
        {
            public int Precision;
            public int Height;
            public int Width;
            public Component[] Components;

            /// <summary>True for the lossless processes (SOF3, 7, 11, 15).</summary>
            internal bool Lossless;
        }

        public class Component
        {
            internal int HorizontalSampling { get; set; }
            internal int VerticalSampling { get; set; }

            public int GetHorzSampling()
            {
                return HorizontalSampling;
            }

            public int GetVertSampling()
            {
                return VerticalSampling;
            }
        }

        /// <summary>The Huffman tables defined so far, by table id.</summary>
        public class HuffmanTables
        {
            public HuffmanTable[] DCTables;
        }

        /// <summary>
        /// One Huffman table: Lengths[n] codes of length n + 1; Values[n] their symbols.
        /// </summary>
        public class HuffmanTable
        {
            public byte[] Lengths;
            public byte[][] Values;
        }
    }

    public static class CameraMetadataTypes
    {
        /// <summary>The header context the JPEG filter hands out.</summary>
        public class JpegContext : FilterContext
        {
            public JpegDecoder.StreamData JPEGHeader;

            public override ImGearCompressions GetCompression()
            {
                return ImGearCompressions.JPEG;
            }
        }
    }
}
