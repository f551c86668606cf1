// Stand-in for the host imaging library: TIFF compression codes.
namespace ImageGear.Formats.TIF
{
    public enum ImGearTIFFCompression
    {
        NoCompression = 1
    }
}
