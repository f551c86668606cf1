// Stand-in for the host imaging library: pages and their pixel buffers.
using System;
using ImageGear.Formats;

namespace ImageGear.Core
{
    public class ImGearColorSpace
    {
        public ImGearColorSpace(ImGearColorSpaceIDs color)
        {
            Color = color;
        }

        public ImGearColorSpaceIDs Color { get; }
    }

    public class ImGearResolution
    {
        public ImGearResolutionUnits Units;
        public int XNumerator;
        public int XDenominator;
        public int YNumerator;
        public int YDenominator;
    }

    /// <summary>One row of a DIB: the array holding it and the index of its first element.</summary>
    public class ImGearArrayRef
    {
        public ImGearArrayRef(Array content, int offset)
        {
            Content = content;
            Offset = offset;
        }

        public Array Content { get; }

        public int Offset { get; }
    }

    /// <summary>
    /// A pixel buffer. All rows live in one array, short[] for depths over 8 bits and byte[] up to
    /// 8; a row holds Width * ChannelCount elements.
    /// </summary>
    public abstract class ImGearDIB
    {
        private Array m_Pixels;

        protected ImGearDIB(int width, int height, ImGearColorSpace colorSpace, int[] channelDepths, bool allocate)
        {
            Width = width;
            Height = height;
            ColorSpace = colorSpace;
            ChannelDepths = (int[])channelDepths.Clone();
            if (allocate)
                AllocateImage();
        }

        public int Width { get; }

        public int Height { get; }

        public ImGearColorSpace ColorSpace { get; }

        public int[] ChannelDepths { get; }

        public int ChannelCount
        {
            get { return ChannelDepths.Length; }
        }

        public ImGearResolution ImageResolution { get; set; }

        /// <summary>Allocates zeroed pixel memory for all rows.</summary>
        public void AllocateImage()
        {
            int length = Width * ChannelCount * Height;
            if (ChannelDepths[0] > 8)
                m_Pixels = new short[length];
            else
                m_Pixels = new byte[length];
        }

        public ImGearArrayRef GetRaster(int row)
        {
            return new ImGearArrayRef(m_Pixels, row * Width * ChannelCount);
        }

        /// <summary>Copies the properties other than size, colour space, depths and pixels.</summary>
        public static void CopyProperties(ImGearDIB target, ImGearDIB source)
        {
            target.ImageResolution = source.ImageResolution;
        }
    }

    public class DibBuffer : ImGearDIB
    {
        public DibBuffer(int width, int height, ImGearColorSpace colorSpace, int[] channelDepths, bool allocate)
            : base(width, height, colorSpace, channelDepths, allocate)
        {
        }

        /// <summary>The number of array elements in one row.</summary>
        public int GetRasterLength()
        {
            return Width * ChannelCount;
        }
    }

    public class ImGearPage
    {
        protected ImGearPage(ImGearDIB dib)
        {
            DIB = dib;
        }

        public ImGearDIB DIB { get; private set; }

        public ImGearOrientation Orientation { get; set; }

        public void ReplaceDIB(ImGearDIB dib)
        {
            DIB = dib;
        }
    }

    public class ImGearRasterPage : ImGearPage
    {
        /// <summary>A page whose pixel memory is allocated later with DIB.AllocateImage().</summary>
        public ImGearRasterPage(ImGearSize size, ImGearColorSpace colorSpace, int[] channelDepths)
            : this(size.Width, size.Height, colorSpace, channelDepths, false)
        {
        }

        public ImGearRasterPage(int width, int height, ImGearColorSpace colorSpace, int[] channelDepths, bool allocate)
            : base(new DibBuffer(width, height, colorSpace, channelDepths, allocate))
        {
            Metadata = new ImGearMetadataHead(ImGearMetadataFormats.TaggedImageFileFormat);
            Orientation = new ImGearOrientation(ImGearOrientationModes.TOP_LEFT);
        }

        public ImGearMetadataHead Metadata { get; }
    }
}
