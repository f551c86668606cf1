/*
 * Builds a camera raw metadata tree from the fields of a camera metadata context and holds the
 * small types that decoding and colour handling share. BuildMetadataTree appends leaves in a fixed
 * order: size and active area, sample layout, identification text, CFA pattern, white balance,
 * white level, baseline exposure and up to two colour matrices. ConvertWhiteBalance and
 * ConvertShortRationals turn raw numbers into the rationals those leaves need. If WhiteLevel is
 * zero, BuildMetadataTree sets it on the context as a side effect. CameraInfo records a camera's
 * geometry and levels and resolves its CFA layout through the static CfaPatternTable, and
 * PixelAverager averages raster samples by their position within a repeating tile.
 */
using ImageGear.Core;
using ImageGear.Formats;
using ImageGear.Formats.TIF;
using ImageGear.Processing;


namespace CameraRaw
{
    internal partial class CfaCatalog : FileFilter
    {
        internal abstract partial class CameraMetadata : FilterContext
        {
            /// <summary>
            /// The tree root and every leaf built below are tagged with this one metadata format,
            /// so a change here moves all of them together.
            /// </summary>
            private const ImGearMetadataFormats RawMetadataFormat = ImGearMetadataFormats.CameraRaw;

            /// <summary>
            /// Native data types used for each kind of leaf value. Width, height, active area,
            /// bits, photometric, samples per pixel, pattern size and both illuminants all use
            /// IntegerType, whatever C# type the value has.
            /// </summary>
            private const ImGearNativeDataTypes PatternType = ImGearNativeDataTypes.Byte;
            private const ImGearNativeDataTypes ColorCountType = ImGearNativeDataTypes.Short;
            private const ImGearNativeDataTypes IntegerType = ImGearNativeDataTypes.UShort;
            private const ImGearNativeDataTypes LevelType = ImGearNativeDataTypes.UInt;
            private const ImGearNativeDataTypes TextType = ImGearNativeDataTypes.Ascii;
            private const ImGearNativeDataTypes RationalType = ImGearNativeDataTypes.SRational;
            private const ImGearNativeDataTypes WhiteBalanceType = ImGearNativeDataTypes.Rational;

            /// <summary>
            /// BuildMetadataTree uses the monochrome interpretation only for the KODAK_DCS760M
            /// model and the CFA one for every other model.
            /// </summary>
            private const ImGearPhotoInterpretations CfaPhotometric = ImGearPhotoInterpretations.CFA;
            private const ImGearPhotoInterpretations MonochromePhotometric = ImGearPhotoInterpretations.BlackIsZero;

            /// <summary>
            /// Turns white balance values into rationals with a denominator of 1000000 by one of
            /// three rules. The first rule that applies wins: a recognized camera model, then four
            /// values ending in -1, then scaling against the smallest positive value.
            /// </summary>
            private ImGearRationalInt[] ConvertWhiteBalance(double[] values)
            {
                ImGearRationalInt[] result = new ImGearRationalInt[values.Length];
                // The branch depends on CameraProperty.ModelID and not on the values. For a
                // recognized model, each value is truncated and used directly as the numerator, so
                // 500000.7 becomes 500000/1000000.
                CameraModelRecord model = CameraModelInfo.Lookup(CameraProperty.ModelID);

                if (model.ModelID != CameraModel.UNKNOWN)
                {
                    for (int i = 0; i < values.Length; i++)
                    {
                        result[i].Numerator = (int)values[i];
                        result[i].Denominator = 1000000;
                    }
                    return result;
                }

                // With four values where the last is -1, the first three are scaled by a million
                // and the fourth becomes 0. For example {0.45, 1, 0.6, -1} gives 450000, 1000000,
                // 600000, 0.
                if (values.Length == 4 && values[3] == -1)
                {
                    for (int i = 0; i < values.Length; i++)
                    {
                        if (i == 3)
                            result[i].Numerator = 0;
                        else
                            result[i].Numerator = (int)(values[i] * 1000000);
                        result[i].Denominator = 1000000;
                    }
                    return result;
                }

                // The search starts from the first element, and a later element replaces the
                // minimum only if it is positive and smaller. For {2, 1, 1.5} the minimum is 1.
                double minimum = values[0];
                for (int i = 0; i < values.Length; i++)
                {
                    if (minimum > values[i] && values[i] > 0)
                        minimum = values[i];
                }

                for (int i = 0; i < values.Length; i++)
                {
                    // Each numerator is minimum / value in millionths, truncated. With {2, 1, 1.5}
                    // and minimum 1 the results are 500000, 1000000 and 666666, so the smallest
                    // value maps to exactly 1.
                    result[i].Numerator = (int)(1000000 / (values[i] / minimum));
                    result[i].Denominator = 1000000;
                }
                return result;
            }

            /// <summary>
            /// Reads each short as a fixed-point value with four decimal places, so 12345 becomes
            /// 12345/10000 = 1.2345 and -5000 becomes -0.5. Both colour matrix leaves use this
            /// conversion.
            /// </summary>
            private ImGearRationalInt[] ConvertShortRationals(short[] values)
            {
                ImGearRationalInt[] result = new ImGearRationalInt[values.Length];
                for (int i = 0; i < values.Length; i++)
                {
                    result[i].Numerator = values[i];
                    result[i].Denominator = 10000;
                }
                return result;
            }

            /// <summary>
            /// Builds the tree fresh on each call, and leaves appear in the order they are added.
            /// If cropped is true, the active area is the whole image at origin 0,0. Otherwise it
            /// is reported as MarginLeft/MarginTop with the sensor width and height.
            /// </summary>
            public ImGearMetadataTree BuildMetadataTree(bool cropped)
            {
                ImGearPhotoInterpretations photometric = CfaPhotometric;
                if (CameraProperty.ModelID == CameraModel.KODAK_DCS760M)
                    photometric = MonochromePhotometric;

                // The ColorData tag is the root; every value below is attached as a direct child
                // with no deeper nesting.
                ImGearMetadataTree tree = new ImGearMetadataTree(RawMetadataFormat, (int)ImGearDCRAWTagIDs.ColorData);
                tree.Children.Add(new ImGearMetadataLeaf(RawMetadataFormat, (int)ImGearDCRAWTagIDs.ImageWidth, ImageWidth, IntegerType, true));
                tree.Children.Add(new ImGearMetadataLeaf(RawMetadataFormat, (int)ImGearDCRAWTagIDs.ImageHeight, ImageHeight, IntegerType, true));

                if (cropped)
                {
                    tree.Children.Add(new ImGearMetadataLeaf(RawMetadataFormat, (int)ImGearDCRAWTagIDs.ActiveAreaLeft, 0, IntegerType, true));
                    tree.Children.Add(new ImGearMetadataLeaf(RawMetadataFormat, (int)ImGearDCRAWTagIDs.ActiveAreaTop, 0, IntegerType, true));
                    tree.Children.Add(new ImGearMetadataLeaf(RawMetadataFormat, (int)ImGearDCRAWTagIDs.ActiveAreaWidth, ImageWidth, IntegerType, true));
                    tree.Children.Add(new ImGearMetadataLeaf(RawMetadataFormat, (int)ImGearDCRAWTagIDs.ActiveAreaHeight, ImageHeight, IntegerType, true));
                }
                else
                {
                    tree.Children.Add(new ImGearMetadataLeaf(RawMetadataFormat, (int)ImGearDCRAWTagIDs.ActiveAreaLeft, MarginLeft, IntegerType, true));
                    tree.Children.Add(new ImGearMetadataLeaf(RawMetadataFormat, (int)ImGearDCRAWTagIDs.ActiveAreaTop, MarginTop, IntegerType, true));
                    tree.Children.Add(new ImGearMetadataLeaf(RawMetadataFormat, (int)ImGearDCRAWTagIDs.ActiveAreaWidth, SensorWidth, IntegerType, true));
                    tree.Children.Add(new ImGearMetadataLeaf(RawMetadataFormat, (int)ImGearDCRAWTagIDs.ActiveAreaHeight, SensorHeight, IntegerType, true));
                }

                // The photometric enum is cast to int and then to short before it is stored under
                // the unsigned IntegerType.
                tree.Children.Add(new ImGearMetadataLeaf(RawMetadataFormat, (int)ImGearDCRAWTagIDs.BitsPerSample, BitsPerSample, IntegerType, true));
                tree.Children.Add(new ImGearMetadataLeaf(RawMetadataFormat, (int)ImGearDCRAWTagIDs.PhotometricInterpretation, (short)(int)photometric, IntegerType, true));
                tree.Children.Add(new ImGearMetadataLeaf(RawMetadataFormat, (int)ImGearDCRAWTagIDs.SamplesPerPixel, SamplePerPixel, IntegerType, true));
                tree.Children.Add(new ImGearMetadataLeaf(RawMetadataFormat, (int)ImGearDCRAWTagIDs.Make, Make, TextType, true));
                tree.Children.Add(new ImGearMetadataLeaf(RawMetadataFormat, (int)ImGearDCRAWTagIDs.Model, CameraProperty.Model, TextType, true));
                tree.Children.Add(new ImGearMetadataLeaf(RawMetadataFormat, (int)ImGearDCRAWTagIDs.UniqueCameraModel, UniqCameraModel, TextType, true));
                tree.Children.Add(new ImGearMetadataLeaf(RawMetadataFormat, (int)ImGearDCRAWTagIDs.DateTime, DateTime, TextType, true));

                // Pattern size, pattern bytes and colour count are written only for a defined
                // layout. The UNDEFINED table entry carries null size and pattern arrays, so these
                // leaves are skipped for it.
                if (CameraProperty.CFA.CFAID != CfaLayout.UNDEFINED)
                {
                    tree.Children.Add(new ImGearMetadataLeaf(RawMetadataFormat, (int)ImGearDCRAWTagIDs.CFARepeatPatternDim, CameraProperty.CFA.CFAPatternDim, IntegerType, true));
                    tree.Children.Add(new ImGearMetadataLeaf(RawMetadataFormat, (int)ImGearDCRAWTagIDs.CFAPattern, CameraProperty.CFA.CFAPattern, PatternType, true));
                    tree.Children.Add(new ImGearMetadataLeaf(RawMetadataFormat, (int)ImGearDCRAWTagIDs.CFAPlaneColorCount, CountCfaColors(CameraProperty), ColorCountType, true));
                }

                // AsShotNeutral is written only when white balance values exist. Without them,
                // only RawCameraMetadata instances get a fixed AsShotWhiteXY pair, and any other
                // subclass gets neither tag.
                if (WhiteBalance != null)
                {
                    tree.Children.Add(new ImGearMetadataLeaf(RawMetadataFormat, (int)ImGearDCRAWTagIDs.AsShotNeutral, ConvertWhiteBalance(WhiteBalance), WhiteBalanceType, true));
                }
                else if (this is CameraRawFormat2.RawCameraMetadata)
                {
                    // A fixed pair given in millionths, 332459/1000000 and 347453/1000000, written
                    // with the same rational type as the neutral values.
                    ImGearRationalInt[] whitePoint = new ImGearRationalInt[2];
                    whitePoint[0].Numerator = 332459;
                    whitePoint[0].Denominator = 1000000;
                    whitePoint[1].Numerator = 347453;
                    whitePoint[1].Denominator = 1000000;
                    tree.Children.Add(new ImGearMetadataLeaf(RawMetadataFormat, (int)ImGearDCRAWTagIDs.AsShotWhiteXY, whitePoint, WhiteBalanceType, true));
                }

                // A zero WhiteLevel is replaced with a value that Ⴃ.ႷႷ computes from
                // BitsPerSample. The new value is stored on the object, so later calls and readers
                // see it and do not recompute it.
                if (WhiteLevel == 0)
                    WhiteLevel = (int)Ⴃ.ႷႷ(BitsPerSample);

                tree.Children.Add(new ImGearMetadataLeaf(RawMetadataFormat, (int)ImGearDCRAWTagIDs.WhiteLevel, WhiteLevel, LevelType, true));
                // Baseline exposure is kept to hundredths, truncated toward zero, so 0.357 becomes
                // 35/100 and -1.256 becomes -125/100.
                ImGearRationalInt exposure = new ImGearRationalInt((int)(CameraProperty.BaselineExposure * 100), 100);
                tree.Children.Add(new ImGearMetadataLeaf(RawMetadataFormat, (int)ImGearDCRAWTagIDs.BaselineExposure, exposure, RationalType, true));

                // The fallback table is tried only when the primary lookup reports UNKNOWN. A
                // match from either table writes illuminant A with ColorMatrix1.
                CameraDataRecord data = CameraDataTable.GetColorMatrix(CameraProperty.ModelID);
                if (data.CameraID == CameraModel.UNKNOWN)
                    data = CameraDataTable.GetFallbackMatrix(CameraProperty.ModelID);

                if (data.CameraID != CameraModel.UNKNOWN)
                {
                    tree.Children.Add(new ImGearMetadataLeaf(RawMetadataFormat, (int)ImGearDCRAWTagIDs.CalibrationIlluminant1, (ushort)ImGearIlluminant.StandardLightA, IntegerType, true));
                    tree.Children.Add(new ImGearMetadataLeaf(RawMetadataFormat, (int)ImGearDCRAWTagIDs.ColorMatrix1, ConvertShortRationals(data.Value), RationalType, true));
                }

                // The profile lookup runs whether or not the first lookup matched. It reuses the
                // same variable and pairs any match with D65 and ColorMatrix2, so a model can get
                // neither matrix, one of them, or both.
                data = CameraDataTable.GetProfileMatrix(CameraProperty.ModelID);
                if (data.CameraID != CameraModel.UNKNOWN)
                {
                    tree.Children.Add(new ImGearMetadataLeaf(RawMetadataFormat, (int)ImGearDCRAWTagIDs.CalibrationIlluminant2, (ushort)ImGearIlluminant.D65, IntegerType, true));
                    tree.Children.Add(new ImGearMetadataLeaf(RawMetadataFormat, (int)ImGearDCRAWTagIDs.ColorMatrix2, ConvertShortRationals(data.Value), RationalType, true));
                }

                return tree;
            }
        }

        /// <summary>
        /// Three decode flags, all false unless a caller sets them.
        /// </summary>
        public class ProcessingOptions : DecodeContext
        {
            public bool ApplyLowLevelProcessing;
            public bool ApplyColorSpaceConversion;
            public bool ApplyToneCorrection;
        }

        /// <summary>
        /// Holds up to two XYZ-to-camera matrices, each paired with an illuminant, plus a neutral
        /// colour. The matrix and neutral fields start as null, and KeepLinear starts as false.
        /// </summary>
        internal class ColorProfile
        {
            public double[,] XYZToCam1 = null;
            public ImGearIlluminant Illuminant1;
            public double[,] XYZToCam2 = null;
            public ImGearIlluminant Illuminant2;
            public double[] NeutralColor = null;

            public bool KeepLinear = false;
        }

        /// <summary>
        /// Sums samples by their position within a repeating tile and averages each position over
        /// the region. The sums array needs rows * columns slots, indexed as row * columns + column.
        /// </summary>
        private class PixelAverager
        {
            /// <summary>
            /// ComputeAverage divides this array in place and returns it, so after that call it
            /// holds averages rather than sums.
            /// </summary>
            private int[] sums;
            private int[] counts;
            private DibBuffer dib;
            private ImGearRectangle region;
            private int rows;
            private int columns;

            /// <summary>
            /// The page's DIB is cast to DibBuffer, so any other buffer type throws
            /// InvalidCastException. Both arrays have blockWidth * blockHeight slots, which matches
            /// rows * columns for the row-major index used in AccumulateSample.
            /// </summary>
            public PixelAverager(ImGearRasterPage page, ImGearRectangle rectangle, int blockWidth, int blockHeight)
            {
                dib = (DibBuffer)page.DIB;
                region = rectangle;
                rows = blockWidth;
                columns = blockHeight;
                sums = new int[blockWidth * blockHeight];
                counts = new int[blockWidth * blockHeight];
            }

            /// <summary>
            /// Half the tile size is used as a shift count: 2 gives a shift of 1, 4 gives 2, and 16
            /// gives 8.
            /// </summary>
            private int ColumnShift() => columns >> 1;

            private int RowShift() => rows >> 1;

            /// <summary>
            /// Clearing the low bits and subtracting leaves the remainder modulo 2^shift, and a
            /// remainder beyond the tile size is then wrapped with %. For columns 2 (shift 1), x =
            /// 5 gives 5 - 4 = 1. For rows 8 (shift 4), y = 13 gives 13, which wraps to 13 % 8 = 5.
            /// </summary>
            private void AccumulateSample(int x, int y, short value)
            {
                int row = y - (y >> RowShift() << RowShift());
                int column = x - (x >> ColumnShift() << ColumnShift());
                if (column < 0)
                    column = columns - 1;
                if (row < 0)
                    row = rows - 1;
                if (column >= columns)
                    column %= columns;
                if (row >= rows)
                    row %= rows;

                int index = row * columns + column;
                sums[index] += value;
                counts[index]++;
            }

            /// <summary>
            /// Goes over the region row by row, with Top and Left inclusive and Bottom and Right
            /// exclusive, and adds each sample to its tile slot. Each slot is then divided by its
            /// count using integer division, which truncates.
            /// </summary>
            public int[] ComputeAverage()
            {
                if (sums == null)
                    return sums;

                // accumulate the samples of the region
                for (int y = region.Top; y < region.Bottom; y++)
                {
                    // Each row is read as a short array, so the raster must hold 16-bit samples or
                    // the cast throws. The sample index is Offset plus the absolute column, so x
                    // is a column of the whole row and not of the region.
                    ImGearArrayRef raster = dib.GetRaster(y);
                    short[] samples = (short[])raster.Content;
                    for (int x = region.Left; x < region.Right; x++)
                        AccumulateSample(x, y, samples[raster.Offset + x]);
                }

                // average the accumulated data
                for (int i = 0; i < sums.Length; i++)
                    sums[i] /= counts[i];

                // finally, return the computed channel data
                return sums;
            }
        }

        /// <summary>
        /// Shadows starts at 0, and Exposure keeps the default double value until it is assigned.
        /// </summary>
        internal class ExposureInfo
        {
            public double Exposure;
            public double Shadows = 0;
        }

        /// <summary>
        /// Value record of one camera's model names, bit depth, image and sensor sizes, margins,
        /// black and white levels and pixel data offset. The CFA layout is stored as the pattern
        /// record it resolves to.
        /// </summary>
        public struct CameraInfo
        {
            public string Model;
            public string UniqName;
            public CameraModel ModelID;
            public int BitsPerSample;
            public CfaPattern CFA;
            public int ImageHeight;
            public int ImageWidth;
            public int SensorHeight;
            public int SensorWidth;
            public int MarginTop;
            public int MarginLeft;
            public int BlackLevelValue;
            public int PixelDataOffset;
            public int WhiteLevel;
            public double BaselineExposure;

            public CameraInfo(
                string model,
                string uniqName,
                CameraModel modelId,
                int bitsPerSample,
                CfaLayout cfa,
                int imageHeight,
                int imageWidth,
                int sensorHeight,
                int sensorWidth,
                int marginTop,
                int marginLeft,
                int blackLevelValue,
                int pixelDataOffset,
                int whiteLevel,
                double baselineExposure)
            {
                Model = model;
                UniqName = uniqName;
                ModelID = modelId;
                BitsPerSample = bitsPerSample;
                ImageHeight = imageHeight;
                ImageWidth = imageWidth;
                SensorHeight = sensorHeight;
                SensorWidth = sensorWidth;
                MarginTop = marginTop;
                MarginLeft = marginLeft;
                BlackLevelValue = blackLevelValue;
                PixelDataOffset = pixelDataOffset;
                WhiteLevel = whiteLevel;
                BaselineExposure = baselineExposure;
                // Only the layout is passed in; the size and pattern come from the static table.
                // The lookup runs last, after every other field is set.
                CFA = CfaPatternTable.FindPattern(cfa);
            }
        }

        public partial class CfaPatternTable
        {
            /// <summary>
            /// Each entry pairs a layout with a two-element size and a pattern byte array whose
            /// length is the product of that size: 2x2 gives 4 bytes, 4x2 gives 8, 8x2 gives 16 and
            /// 16x16 gives 256. The final UNDEFINED entry has null for both. The declared length of
            /// 12 must match the number of initializers or the code does not compile.
            /// </summary>
            private static CfaPattern[] cfaPatterns = new CfaPattern[12]
            {
                new CfaPattern(
                    CfaLayout.GRGB,
                    new short[] {2, 2},
                    new byte[]
                        {2, 1,
                         1, 0}),
                new CfaPattern(
                    CfaLayout.RGGB,
                    new short[] {2, 2},
                    new byte[]
                        {1, 2,
                         0, 1}),
                new CfaPattern(
                    CfaLayout.BGGR,
                    new short[] {2, 2},
                    new byte[]
                        {1, 0,
                         2, 1}),
                new CfaPattern(
                    CfaLayout.GBRG,
                    new short[] {2, 2},
                    new byte[]
                        {0, 1,
                         1, 2}),
                new CfaPattern(
                    CfaLayout.YMCG,
                    new short[] {2, 2},
                    new byte[]
                        {1, 4,
                         5, 3}),
                new CfaPattern(
                    CfaLayout.GRSG,
                    new short[] {2, 2},
                    new byte[]
                        {0, 3,
                         1, 2}),
                new CfaPattern(
                    CfaLayout.EXR,
                    new short[] {8, 2},
                    new byte[]
                        {5, 3, 4, 1, 3, 5, 1, 4,
                         5, 3, 1, 4, 3, 5, 4, 1}),
                new CfaPattern(
                    CfaLayout.EXR2X2,
                    new short[] {8, 2},
                    new byte[]
                        {3, 5, 4, 1, 5, 3, 1, 4,
                         3, 5, 1, 4, 5, 3, 4, 1}),
                new CfaPattern(
                    CfaLayout.CRWS,
                    new short[] {4, 2},
                    new byte[]
                        {3, 5, 1, 4,
                         3, 5, 4, 1}),
                new CfaPattern(
                    CfaLayout.CGWS,
                    new short[] {4, 2},
                    new byte[]
                        {1, 4, 3, 5,
                         4, 1, 3, 5}),
                new CfaPattern(
                    CfaLayout.FPIC,
                    new short[] {16, 16},
                    new byte[]
                        {2, 1, 1, 3, 2, 3, 2, 0, 3, 2, 3, 0, 1, 2, 1, 0,
                         0, 3, 0, 2, 0, 1, 3, 1, 0, 1, 1, 2, 0, 3, 3, 2,
                         2, 3, 3, 2, 3, 1, 1, 3, 3, 1, 2, 1, 2, 0, 0, 3,
                         0, 1, 0, 1, 0, 2, 0, 2, 2, 0, 3, 0, 1, 3, 2, 1,
                         3, 1, 1, 2, 0, 1, 0, 2, 1, 3, 1, 3, 0, 1, 3, 0,
                         2, 0, 0, 3, 3, 2, 3, 1, 2, 0, 2, 0, 3, 2, 2, 1,
                         2, 3, 3, 1, 2, 1, 2, 1, 2, 1, 1, 2, 3, 0, 0, 1,
                         1, 0, 0, 2, 3, 0, 0, 3, 0, 3, 0, 3, 2, 1, 2, 3,
                         2, 3, 3, 1, 1, 2, 1, 0, 3, 2, 3, 0, 2, 3, 1, 3,
                         1, 0, 2, 0, 3, 0, 3, 2, 0, 1, 1, 2, 0, 1, 0, 2,
                         0, 1, 1, 3, 3, 2, 2, 1, 1, 3, 3, 0, 2, 1, 3, 2,
                         2, 3, 2, 0, 0, 1, 3, 0, 2, 0, 1, 2, 3, 0, 1, 0,
                         1, 3, 1, 2, 3, 2, 3, 2, 0, 2, 0, 1, 1, 0, 3, 0,
                         0, 2, 0, 3, 1, 0, 0, 1, 1, 3, 3, 2, 3, 2, 2, 1,
                         2, 1, 3, 2, 3, 1, 2, 1, 0, 3, 0, 2, 0, 2, 0, 2,
                         0, 3, 1, 0, 0, 2, 0, 3, 2, 1, 3, 1, 1, 3, 1, 3}),
                new CfaPattern(CfaLayout.UNDEFINED, null, null)
            };
        }
    }
}
