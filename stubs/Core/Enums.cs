// Stand-in for the host imaging library: enumerations of the image model.
namespace ImageGear.Core
{
    /// <summary>The TIFF Orientation codes.</summary>
    public enum ImGearOrientationModes
    {
        TOP_LEFT = 1,
        TOP_RIGHT = 2,
        BOTTOM_RIGHT = 3,
        BOTTOM_LEFT = 4,
        LEFT_TOP = 5,
        RIGHT_TOP = 6,
        RIGHT_BOTTOM = 7,
        LEFT_BOTTOM = 8
    }

    public enum ImGearColorSpaceIDs
    {
        Rgb = 1,
        GrayScale = 2
    }

    /// <summary>The colour codes of a DNG CFAPattern.</summary>
    public enum ImGearCFAColor
    {
        Red = 0,
        Green = 1,
        Blue = 2,
        Cyan = 3,
        Magenta = 4,
        Yellow = 5
    }

    /// <summary>The EXIF LightSource codes.</summary>
    public enum ImGearIlluminant
    {
        Unknown = 0,
        StandardLightA = 17,
        D65 = 21
    }

    /// <summary>The type of a metadata leaf's value.</summary>
    public enum ImGearNativeDataTypes
    {
        None = 0,
        Byte = 2,
        Short = 3,
        UShort = 4,
        UInt = 6,
        Ascii = 8,
        SRational = 9,
        Rational = 10
    }

    /// <summary>TIFF PhotometricInterpretation values, as 16-bit signed numbers.</summary>
    public enum ImGearPhotoInterpretations
    {
        CFA = -32733,
        BlackIsZero = 1
    }

    /// <summary>TIFF ResolutionUnit values.</summary>
    public enum ImGearResolutionUnits
    {
        UnknownUnit = 1
    }
}
