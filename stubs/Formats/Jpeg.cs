// Stand-in for the host imaging library: the JPEG filter, its marker parser and decoder, and the
// header context it hands out.
using System;
using ImageGear.Core;

namespace ImageGear.Formats
{
    /// <summary>The JPEG filter.</summary>
    public class JpegFormat : FileFilter
    {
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

        /// <summary>Reads the JPEG headers at the current position.</summary>
        public override FilterContext CreateReader(ImageStream stream, int pageIndex, bool loadMetadata, DecodeContext options)
        {
            throw new NotSupportedException();
        }

        public override ImGearRasterPage CreateSensorPage(FilterContext context)
        {
            throw new NotSupportedException();
        }

        public override void DecodePage(ImGearRasterPage page, ImageStream stream, FilterContext context)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>JPEG marker parser and scan decoder.</summary>
    public class JpegDecoder
    {
        /// <summary>Parses the markers at the current position up to the first scan.</summary>
        public StreamData ReadInfo(ImageStream stream, ReadSettings settings)
        {
            throw new NotSupportedException();
        }

        /// <summary>Decodes the scan at the stream position into the DIB, using the parsed headers.</summary>
        public static void Decode(DibBuffer dib, ImageStream stream, StreamData header)
        {
            throw new NotSupportedException();
        }

        public class ReadSettings
        {
        }

        /// <summary>The headers of a JPEG stream.</summary>
        public class StreamData
        {
            public FrameHeader SOF;
            public HuffmanTables DHT;
        }

        /// <summary>The start-of-frame header.</summary>
        public class FrameHeader
        {
            public int Precision;
            public int Height;
            public int Width;
            public Component[] Components;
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
