// Stand-in for the host imaging library: format, compression and tag enumerations.
namespace ImageGear.Formats
{
    /// <summary>Filter ids.</summary>
    public enum ImGearFormats
    {
        /// <summary>
        /// Only eight filter ids are defined in this stub. The library's enumeration also names its
        /// other formats, such as PNG and BMP.
        /// </summary>
        TaggedImageFileFormat = 20,
        JPG = 46,
        CameraRaw = 80,
        CR2 = 81,
        CAMERARAW_3FR = 82,
        PHAONEONE_RAW = 83,
        ARW = 84,
        LEAF = 85
    }

    /// <summary>Formats of metadata nodes.</summary>
    public enum ImGearMetadataFormats
    {
        TaggedImageFileFormat = 20,
        EXIF = 1100,
        CameraRaw = 1300
    }

    public enum ImGearCompressions
    {
        /// <summary>
        /// Only three compressions are defined in this stub. The library's enumeration lists many
        /// more, such as LZW.
        /// </summary>
        NONE = 1,
        JPEG = 7,
        NIKON = 30
    }

    public enum ImGearSavingModes
    {
        Overwrite = 0
    }

    /// <summary>TIFF and DNG tag numbers.</summary>
    public enum ImGearTIFTagIDs
    {
        /// <summary>The tag of the tree that holds a TIFF directory (the number of its metadata format).</summary>
        EXTENSIONS = 20,
        ImageWidth = 256,
        ImageLength = 257,
        Make = 271,
        Model = 272,
        Orientation = 274,
        DateTime = 306,
        SubIFDs = 330,
        CFARepeatPatternDim = 33421,
        CFAPattern = 33422,
        CFALayout = 50711,
        CameraRawLinearizationTable = 50712,
        BlackLevelRepeatDim = 50713,
        BlackLevelPattern = 50714,
        BlackLevelDeltaH = 50715,
        BlackLevelDeltaV = 50716,
        WhiteLevel = 50717,
        DefaultScale = 50718,
        DefaultCropOrigin = 50719,
        DefaultCropSize = 50720,
        ColorMatrix1 = 50721,
        ColorMatrix2 = 50722,
        CameraCalibration1 = 50723,
        CameraCalibration2 = 50724,
        AnalogBalance = 50727,
        AsShotNeutral = 50728,
        AsShotWhiteXY = 50729,
        BayerGreenSplit = 50733,
        CalibrationIlluminant1 = 50778,
        CalibrationIlluminant2 = 50779,
        ActiveArea = 50829
    }

    /// <summary>EXIF tag numbers.</summary>
    public enum ImGearEXIFTagIDs
    {
        ExposureTime = 33434,
        FNumber = 33437,
        ExifVersion = 36864,
        DateTimeOriginal = 36867,
        DateTimeDigitized = 36868,
        ShutterSpeedValue = 37377,
        ApertureValue = 37378,
        ExposureBiasValue = 37380,
        MeteringMode = 37383,
        Flash = 37385,
        FocalLength = 37386,
        ColorSpace = 40961,
        ExposureMode = 41986,
        WhiteBalance = 41987,
        SceneCaptureType = 41990
    }

    /// <summary>Tags of the camera-raw metadata tree.</summary>
    public enum ImGearDCRAWTagIDs
    {
        ColorData = 4200,
        BlackLevelGroup = 4201,
        ImageWidth = 4202,
        ImageHeight = 4203,
        BitsPerSample = 4204,
        PhotometricInterpretation = 4205,
        SamplesPerPixel = 4206,
        UniqueCameraModel = 4207,
        Make = 4208,
        Model = 4209,
        DateTime = 4210,
        CFARepeatPatternDim = 4211,
        CFAPattern = 4212,
        BlackLevelRepeatDim = 4213,
        BlackLevel = 4214,
        AsShotNeutral = 4215,
        WhiteLevel = 4216,
        CalibrationIlluminant1 = 4217,
        CalibrationIlluminant2 = 4218,
        ColorMatrix1 = 4219,
        ColorMatrix2 = 4220,
        BaselineExposure = 4221,
        ActiveAreaLeft = 4222,
        ActiveAreaTop = 4223,
        ActiveAreaWidth = 4224,
        ActiveAreaHeight = 4225,
        CFAPlaneColorCount = 4226,
        AsShotWhiteXY = 4227
    }

    /// <summary>CIFF (CRW) record tags.</summary>
    public enum ImGearCIFFTagIDs
    {
        ColorSpace = 0x10B4,
        CameraObject = 0x2807,
        ImageProps = 0x300A,
        ExifInformation = 0x300B
    }

    /// <summary>Indexes in the CIFF ImageInfo record.</summary>
    public enum ImGearCIFFImageInfoTagIDs
    {
        Rotation = 3
    }

    /// <summary>Indexes in the CIFF CameraSettings record.</summary>
    public enum ImGearCIFFCanonCameraSettingsTagIDs
    {
        FlashMode = 4,
        MeteringMode = 17,
        ExposureMode = 20
    }

    /// <summary>Indexes in the CIFF ShotInfo record.</summary>
    public enum ImGearCIFFShotInfoTagIDs
    {
        TargetAperture = 4,
        TargetExposureTime = 5,
        ExposureCompensation = 6,
        WhiteBalance = 7,
        FNumber = 21
    }

    /// <summary>Indexes in the CIFF FocalLength record.</summary>
    public enum ImGearCIFFFocalLengthTagIDs
    {
        FocalLength = 1
    }

    /// <summary>Indexes in the CIFF AFInfo record.</summary>
    public enum ImGearCIFFAFInfoTagIDs
    {
    }
}
