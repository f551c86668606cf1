// Stand-in for the host imaging library: the image processing calls used after decoding.
using System;
using ImageGear.Core;

namespace ImageGear.Processing
{
    public enum ImGearRotationModes
    {
        /// <summary>The canvas grows to hold the whole rotated image.</summary>
        Expand = 0
    }

    /// <summary>Progress sink of a long operation.</summary>
    public class OperationProgress
    {
    }

    /// <summary>A black-level pattern repeated over the image, plus per-column and per-row deltas.</summary>
    public class BlackLevelData
    {
        public int[,] Pattern;
        public int[] DeltaH;
        public int[] DeltaV;
    }

    public static class ImGearRasterProcessing
    {
        /// <summary>Converts the page to the given channel depths.</summary>
        public static void ChangeChannelDepths(ImGearRasterPage page, int[] channelDepths, bool scale)
        {
            throw new NotSupportedException();
        }

        /// <summary>Multiplies the samples by the factor.</summary>
        public static void AdjustContrast(ImGearRasterPage page, double factor, int first, int second)
        {
            throw new NotSupportedException();
        }

        /// <summary>Applies the 3x3 matrix and sets the target colour space.</summary>
        public static void ConvertColorSpace(ImGearRasterPage page, ImGearColorSpace colorSpace, double[,] matrix)
        {
            throw new NotSupportedException();
        }

        public static void TransformWithLUT(ImGearRasterPage page, ImGearMultichannelLUT lut)
        {
            throw new NotSupportedException();
        }
    }

    public static class ImGearProcessing
    {
        public static void Rotate(ImGearRasterPage page, double angle, ImGearRotationModes mode, object options)
        {
            throw new NotSupportedException();
        }

        public static void Crop(ImGearRasterPage page, int left, int top, int width, int height)
        {
            throw new NotSupportedException();
        }
    }

    public static class ImGearCameraRawProcessing
    {
        /// <summary>Subtracts the black level inside the area.</summary>
        public static void ႤႣ(ImGearRasterPage page, BlackLevelData blackLevel, ImGearRectangle area)
        {
            throw new NotSupportedException();
        }

        public static ImGearDoublePoint CalculateWhitePoint(double[,] xyzToCamera1, ImGearIlluminant illuminant1, double[,] xyzToCamera2, ImGearIlluminant illuminant2, double[] neutral)
        {
            throw new NotSupportedException();
        }

        public static double[,] CalculateCameraToRGBMatrix(double[,] xyzToCamera1, ImGearIlluminant illuminant1, double[,] xyzToCamera2, ImGearIlluminant illuminant2, ImGearDoublePoint whitePoint)
        {
            throw new NotSupportedException();
        }

        public static ImGearLUT BuildToneLUT(int bits, double shadows, double exposure)
        {
            throw new NotSupportedException();
        }

        public static ImGearLUT BuildSRGBGammaLUT(int bits)
        {
            throw new NotSupportedException();
        }
    }

    public static class CfaInterpolator
    {
        /// <summary>Demosaics the CFA page inside the area.</summary>
        public static void Ⴅ(ImGearRasterPage page, ImGearRectangle area, ImGearCFAColor[,] pattern, int threshold, OperationProgress progress)
        {
            throw new NotSupportedException();
        }
    }
}
