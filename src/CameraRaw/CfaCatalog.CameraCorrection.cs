/*
 * Turns a decoded raw camera page into a corrected image in up to three stages, each switched on
 * by flags on the context cast to CameraMetadata. The low-level stage either rescales an RGB page
 * to 16-bit full range, or processes a CFA page: black levels, contrast stretch, CFA
 * interpolation, a Fuji rotate and crop, and border fixes. The colour-space and tone stages run
 * only when low-level processing is also on. The private readers fetch values from the raw
 * metadata tree and throw ColorManagementError when the root child is not in RawMetadataFormat or
 * when a required tag is absent.
 */
using ImageGear.Core;
using ImageGear.Formats;
using ImageGear.Processing;
using System;

namespace CameraRaw
{
    internal partial class CfaCatalog : FileFilter
    {
        /// <summary>
        /// The context must be a CameraMetadata, or the cast throws. The stages run in a fixed
        /// order (level scaling and interpolation, then the matrix conversion, then the LUTs), and
        /// each stage works on the pixels the one before it left.
        /// </summary>
        public override void ApplyCameraCorrection(ImGearRasterPage page, FilterContext context)
        {
            CameraMetadata camera = (CameraMetadata)context;
            // Pages from this model are returned with no stage applied, whatever the flags say.
            if (camera.CameraProperty.ModelID == CameraModel.KODAK_DCS760M)
            {
                return;
            }

            // The low-level stage branches on the page's colour space: an RGB page has no CFA
            // mosaic to interpolate, so it only gets depth and level scaling and an optional crop.
            if (camera.ApplyLowLevelProcessing)
            {
                ImGearColorSpace colorSpace = page.DIB.ColorSpace;
                if (colorSpace.Color == ImGearColorSpaceIDs.Rgb)
                {
                    ImGearRasterProcessing.ChangeChannelDepths(page, new int[] { 16, 16, 16 }, true);
                    int whiteLevel = ReadWhiteLevel(page.Metadata);
                    // The scale stretches the sensor white level to the 16-bit maximum. For
                    // example, a white level of 4095 gives 65535 / 4095 ≈ 16.0.
                    double scale = 0xFFFF / (double)whiteLevel;
                    ImGearRasterProcessing.AdjustContrast(page, scale, 0, 1);
                    // The crop keeps the top-left ImageWidth × ImageHeight region. Each of the
                    // first ImageHeight rows copies its first ImageWidth × channel-count samples
                    // into a new buffer, which then replaces the page's DIB.
                    if (camera.ImageWidth != page.DIB.Width || camera.ImageHeight != page.DIB.Height)
                    {
                        ImGearDIB croppedDib = new DibBuffer(camera.ImageWidth, camera.ImageHeight, page.DIB.ColorSpace, page.DIB.ChannelDepths, true);
                        for (int row = 0; row < camera.ImageHeight; ++row)
                        {
                            ImGearArrayRef source = page.DIB.GetRaster(row);
                            ImGearArrayRef target = croppedDib.GetRaster(row);
                            Array.Copy(source.Content, source.Offset, target.Content, target.Offset, camera.ImageWidth * croppedDib.ChannelCount);
                        }
                        page.ReplaceDIB(croppedDib);
                    }
                }
                else
                {
                    // The block read over BlackLevelRect is sized by the CFA repeat dimensions,
                    // and the tree built from it is attached under the metadata root. This happens
                    // before ReadBlackLevelPattern is called below.
                    if (!camera.BlackLevelRect.IsEmpty())
                    {
                        int[] blackLevels = ReadPixelBlock(page, camera.BlackLevelRect, camera.CameraProperty.CFA.CFAPatternDim[0], camera.CameraProperty.CFA.CFAPatternDim[1]);
                        ImGearMetadataTree blackLevelTree = camera.BuildBlackLevelMetadata(ref blackLevels);
                        if (blackLevelTree != null && blackLevelTree.Children.Count > 0)
                        {
                            ((ImGearMetadataTree)page.Metadata.Child).Children.Add(blackLevelTree);
                        }
                    }

                    ImGearRectangle activeArea;
                    // Fuji pages use the whole image as the active area. All other cameras take
                    // the area from the raw metadata tags.
                    if (camera.IsFujiCamera())
                    {
                        activeArea = new ImGearRectangle(page.DIB.Width, page.DIB.Height);
                    }
                    else
                    {
                        activeArea = ReadActiveArea(page.Metadata);
                    }

                    BlackLevelData blackLevel = ReadBlackLevelPattern(page.Metadata);
                    ImGearCameraRawProcessing.ႤႣ(page, blackLevel, activeArea);
                    int whiteLevel = ReadWhiteLevel(page.Metadata);
                    // The page becomes a single 16-bit channel only after the black pattern and
                    // white level have been read.
                    ImGearRasterProcessing.ChangeChannelDepths(page, new int[] { 16 }, true);

                    // averageBlack is the truncated integer mean of the black pattern. For
                    // example, a 2×2 pattern of 64, 64, 65, 65 sums to 258, and 258 / 4 gives 64.
                    // With no pattern it stays 0.
                    int averageBlack = 0;
                    if (blackLevel.Pattern != null)
                    {
                        for (int row = 0; row < blackLevel.Pattern.GetLength(0); ++row)
                        {
                            for (int column = 0; column < blackLevel.Pattern.GetLength(1); ++column)
                            {
                                averageBlack += blackLevel.Pattern[row, column];
                            }
                        }
                        if (averageBlack > 0)
                        {
                            averageBlack /= (blackLevel.Pattern.GetLength(0) * blackLevel.Pattern.GetLength(1));
                        }
                    }

                    int maxValue = 0xFFFF;
                    // The contrast maps the range between black and white onto 0–65535. For
                    // example, white 4095 and black 64 give 65535 / 4031 ≈ 16.26.
                    double contrast = maxValue / (double)(whiteLevel - averageBlack);
                    ImGearRasterProcessing.AdjustContrast(page, contrast, 0, 1);
                    ImGearCFAColor[,] cfaPattern = ReadCfaPattern(page.Metadata);
                    int threshold = 0;
                    // Only these two Leaf models pass a nonzero threshold (500) to the
                    // interpolator. Every other model passes 0.
                    if (camera.CameraProperty.ModelID == CameraModel.LEAF_VALEO6 || camera.CameraProperty.ModelID == CameraModel.LEAF_CMOST)
                    {
                        threshold = 500;
                    }
                    CfaInterpolator.Ⴅ(page, activeArea, cfaPattern, threshold, new OperationProgress());

                    // Fuji pages are rotated with the angle from GetNoiseLevel in Expand mode,
                    // then cropped about the centre. For example, SensorWidth 4000 and ImageWidth
                    // 3000 give left = 500.
                    if (camera.IsFujiCamera())
                    {
                        ImGearProcessing.Rotate(page, camera.GetNoiseLevel(), ImGearRotationModes.Expand, null);
                        int left = (camera.SensorWidth - camera.ImageWidth) / 2;
                        int top = (camera.SensorHeight - camera.ImageHeight) / 2;
                        ImGearProcessing.Crop(page, left, top, camera.ImageWidth, camera.ImageHeight);
                    }

                    // CopyBorderRows runs for every non-RGB page. The NIKON_D1X additionally gets
                    // PadImageBorders afterwards.
                    CopyBorderRows(page);
                    if (camera.CameraProperty.ModelID == CameraModel.NIKON_D1X)
                    {
                        PadImageBorders(page);
                    }
                }
            }

            // When the profile has no XYZToCam1 matrix, the page is left in camera colour without
            // an error.
            if (camera.ApplyColorSpaceConversion && camera.ApplyLowLevelProcessing)
            {
                ColorProfile profile = ParseColorProfile(page.Metadata);
                if (profile.XYZToCam1 != null)
                {
                    ImGearDoublePoint whitePoint = ReadWhitePoint(page.Metadata, profile);
                    // The camera-to-RGB matrix is built from both calibration matrices, their
                    // illuminants and the white point. It then drives the conversion to RGB.
                    double[,] cameraToRgb = ImGearCameraRawProcessing.CalculateCameraToRGBMatrix(profile.XYZToCam1, profile.Illuminant1, profile.XYZToCam2, profile.Illuminant2, whitePoint);
                    ImGearRasterProcessing.ConvertColorSpace(page, new ImGearColorSpace(ImGearColorSpaceIDs.Rgb), cameraToRgb);
                }
            }

            if (camera.ApplyToneCorrection && camera.ApplyLowLevelProcessing)
            {
                ExposureInfo exposure = ParseExposure(page.Metadata);
                // The tone LUT (built from shadows and exposure) and the sRGB gamma LUT are both
                // 16-bit and are concatenated once. The same combined LUT is then shared by all
                // three channels.
                ImGearLUT toneLut = ImGearCameraRawProcessing.BuildToneLUT(16, exposure.Shadows, exposure.Exposure);
                ImGearLUT gammaLut = ImGearCameraRawProcessing.BuildSRGBGammaLUT(16);
                ImGearLUT combinedLut = toneLut.Concatenate(gammaLut);
                ImGearMultichannelLUT channelLuts = new ImGearMultichannelLUT(3);
                for (int channel = 0; channel < 3; channel++)
                {
                    channelLuts[channel] = combinedLut;
                }
                ImGearRasterProcessing.TransformWithLUT(page, channelLuts);
            }
        }

        /// <summary>
        /// The reader looks first under BlackLevelGroupTag and falls back to ColorDataTag when
        /// either node is missing there. Values are stored row-major: with dimensions {2,2} and
        /// values [a,b,c,d], Pattern[1,0] = values[1*2+0] = c.
        /// </summary>
        private BlackLevelData ReadBlackLevelPattern(ImGearMetadataHead metadata)
        {
            BlackLevelData result = new BlackLevelData();
            if (metadata.Child.Format != RawMetadataFormat)
            {
                ImGearException.ThrowError(ColorManagementError);
            }

            ImGearMetadataNode dimensionNode = metadata.ႥႤ(new Enum[] { BlackLevelGroupTag, BlackLevelRepeatDimTag });
            ImGearMetadataNode valueNode = metadata.ႥႤ(new Enum[] { BlackLevelGroupTag, BlackLevelTag });
            if (dimensionNode == null || valueNode == null)
            {
                dimensionNode = metadata.ႥႤ(new Enum[] { ColorDataTag, BlackLevelRepeatDimTag });
                valueNode = metadata.ႥႤ(new Enum[] { ColorDataTag, BlackLevelTag });
            }
            // A result with a null Pattern comes back only when both fallback nodes are missing.
            // If exactly one is present, the null-data check below throws InvalidFormattedData.
            if (dimensionNode == null && valueNode == null)
            {
                return result;
            }

            short[] dimensions = (short[])((ImGearMetadataLeaf)dimensionNode)?.Data;
            int[] values = (int[])((ImGearMetadataLeaf)valueNode)?.Data;
            // The data must hold at least rows × columns values. Any extra values are ignored.
            if (dimensions == null || values == null || dimensions.Length < 2 || dimensions[0] < 0 || dimensions[1] < 0 || values.Length < dimensions[0] * dimensions[1])
            {
                ImGearException.ThrowError(ImGearErrorCodes.InvalidFormattedData);
            }
            result.Pattern = new int[dimensions[0], dimensions[1]];
            for (int row = 0; row < dimensions[0]; ++row)
            {
                for (int column = 0; column < dimensions[1]; ++column)
                {
                    result.Pattern[row, column] = values[row * dimensions[1] + column];
                }
            }
            return result;
        }

        /// <summary>
        /// The white level is required: a missing tag throws, so callers always get a value read
        /// from metadata.
        /// </summary>
        private int ReadWhiteLevel(ImGearMetadataHead metadata)
        {
            if (metadata.Child.Format != RawMetadataFormat)
            {
                ImGearException.ThrowError(ColorManagementError);
            }
            ImGearMetadataNode node = metadata.ႥႤ(new Enum[] { ColorDataTag, ImGearDCRAWTagIDs.WhiteLevel });
            if (node == null)
            {
                ImGearException.ThrowError(ColorManagementError);
            }
            return (int)((ImGearMetadataLeaf)node).Data;
        }

        /// <summary>
        /// The rectangle is built from the left and top offsets plus the image size, so Right and
        /// Bottom are exclusive ends. For example, left 8 and width 4000 give Right 4008.
        /// </summary>
        private ImGearRectangle ReadActiveArea(ImGearMetadataHead metadata)
        {
            ImGearRectangle area = new ImGearRectangle();
            if (metadata.Child.Format != RawMetadataFormat)
            {
                ImGearException.ThrowError(ColorManagementError);
            }

            ImGearMetadataNode node = metadata.ႥႤ(new Enum[] { ColorDataTag, ImGearDCRAWTagIDs.ActiveAreaLeft });
            area.Left = (int)((ImGearMetadataLeaf)node).Data;
            node = metadata.ႥႤ(new Enum[] { ColorDataTag, ImGearDCRAWTagIDs.ActiveAreaTop });
            area.Top = (int)((ImGearMetadataLeaf)node).Data;
            node = metadata.ႥႤ(new Enum[] { ColorDataTag, ImGearDCRAWTagIDs.ImageWidth });
            area.Right = (int)((ImGearMetadataLeaf)node).Data + area.Left;
            node = metadata.ႥႤ(new Enum[] { ColorDataTag, ImGearDCRAWTagIDs.ImageHeight });
            area.Bottom = (int)((ImGearMetadataLeaf)node).Data + area.Top;
            return area;
        }

        /// <summary>
        /// The CFA repeat dimensions are read first and size the array. The CFAPattern bytes are
        /// then read row-major and cast to ImGearCFAColor values.
        /// </summary>
        private ImGearCFAColor[,] ReadCfaPattern(ImGearMetadataHead metadata)
        {
            if (metadata.Child.Format != RawMetadataFormat)
            {
                ImGearException.ThrowError(ColorManagementError);
            }

            ImGearMetadataNode node = metadata.ႥႤ(new Enum[] { ColorDataTag, ImGearDCRAWTagIDs.CFARepeatPatternDim });
            if (node == null)
            {
                ImGearException.ThrowError(ColorManagementError);
            }

            short[] dimensions = ((ImGearMetadataLeaf)node).Data as short[];
            // Negative or missing dimensions throw InvalidFormattedData. So does a pattern shorter
            // than rows × columns, checked below.
            if (dimensions == null || dimensions.Length < 2 || dimensions[0] < 0 || dimensions[1] < 0)
            {
                ImGearException.ThrowError(ImGearErrorCodes.InvalidFormattedData);
            }
            int rows = dimensions[0];
            int columns = dimensions[1];
            ImGearCFAColor[,] colors = new ImGearCFAColor[rows, columns];

            node = metadata.ႥႤ(new Enum[] { ColorDataTag, ImGearDCRAWTagIDs.CFAPattern });
            if (node == null)
            {
                ImGearException.ThrowError(ColorManagementError);
            }

            byte[] pattern = ((ImGearMetadataLeaf)node).Data as byte[];
            if (pattern == null || pattern.Length < rows * columns)
            {
                ImGearException.ThrowError(ImGearErrorCodes.InvalidFormattedData);
            }
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    colors[row, column] = (ImGearCFAColor)pattern[row * columns + column];
                }
            }
            return colors;
        }

        /// <summary>
        /// The ColorDataTag subtree is looked up directly under the root. A missing subtree throws
        /// ColorManagementError.
        /// </summary>
        private ImGearDoublePoint ReadWhitePoint(ImGearMetadataHead metadata, ColorProfile profile)
        {
            if (metadata.Child.Format != RawMetadataFormat)
            {
                ImGearException.ThrowError(ColorManagementError);
            }

            ImGearMetadataTree rawTree = ((ImGearMetadataTree)metadata.Child).Children.LookUp(ColorDataTag) as ImGearMetadataTree;
            if (rawTree == null)
            {
                ImGearException.ThrowError(ColorManagementError);
            }

            ImGearMetadataLeaf neutralNode = rawTree.Children.GetLeafByTag(ImGearDCRAWTagIDs.AsShotWhiteXY);
            // If the file records no as-shot white xy, the white point is computed from the
            // profile's matrices, illuminants and NeutralColor.
            if (neutralNode == null)
            {
                return ImGearCameraRawProcessing.CalculateWhitePoint(profile.XYZToCam1, profile.Illuminant1, profile.XYZToCam2, profile.Illuminant2, profile.NeutralColor);
            }
            else
            {
                ImGearRationalInt[] ratios = neutralNode.Data as ImGearRationalInt[];
                // Each coordinate is a rational numerator over denominator. For example,
                // 3127/10000 gives x = 0.3127.
                return new ImGearDoublePoint((double)ratios[0].Numerator / ratios[0].Denominator, (double)ratios[1].Numerator / ratios[1].Denominator);
            }
        }
    }
}
