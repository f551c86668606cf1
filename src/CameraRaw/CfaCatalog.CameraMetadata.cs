/*
 * Reads color calibration and exposure values from camera raw metadata trees, and holds per-camera
 * decoding settings for a raw file filter. ParseColorProfile walks the color data subtree under a
 * metadata head. It fills a ColorProfile with up to two XYZ-to-camera matrices, their illuminants
 * and the as-shot neutral, and uses defaults where tags are absent. ParseExposure reads a baseline
 * exposure value from the same kind of head. The nested CameraMetadata class keeps image geometry,
 * levels and camera identity; fields left at zero are later filled from its CameraProperty record
 * by CopyFromCameraProperty, and static helpers count distinct CFA colors and derive white balance
 * multipliers from a camera's profile matrix.
 */
namespace CameraRaw
{
    using System;
    using ImageGear.Core;
    using ImageGear.Formats;
    using ImageGear.Processing;
    using CameraRaw;

    internal partial class CfaCatalog : FileFilter
    {
        /// <summary>
        /// Aliases for the library enum values used below, so every tag lookup and every leaf built
        /// in this file names its format, tag and data type in one place.
        /// </summary>
        private const ImGearMetadataFormats RawMetadataFormat = ImGearMetadataFormats.CameraRaw;
        private const ImGearErrorCodes ColorManagementError = (ImGearErrorCodes) 38;
        private const ImGearDCRAWTagIDs ColorDataTag = ImGearDCRAWTagIDs.ColorData;
        private const ImGearDCRAWTagIDs BlackLevelGroupTag = ImGearDCRAWTagIDs.BlackLevelGroup;
        private const ImGearDCRAWTagIDs BlackLevelRepeatDimTag = ImGearDCRAWTagIDs.BlackLevelRepeatDim;
        private const ImGearDCRAWTagIDs BlackLevelTag = ImGearDCRAWTagIDs.BlackLevel;
        private const ImGearDCRAWTagIDs AsShotNeutralTag = ImGearDCRAWTagIDs.AsShotNeutral;
        private const ImGearDCRAWTagIDs Illuminant1Tag = ImGearDCRAWTagIDs.CalibrationIlluminant1;
        private const ImGearDCRAWTagIDs Illuminant2Tag = ImGearDCRAWTagIDs.CalibrationIlluminant2;
        private const ImGearDCRAWTagIDs ColorMatrix1Tag = ImGearDCRAWTagIDs.ColorMatrix1;
        private const ImGearDCRAWTagIDs ColorMatrix2Tag = ImGearDCRAWTagIDs.ColorMatrix2;
        private const ImGearDCRAWTagIDs ExposureBiasTag = ImGearDCRAWTagIDs.BaselineExposure;
        private const ImGearDCRAWTagIDs ColorMatrixCountTag = ImGearDCRAWTagIDs.CFAPlaneColorCount;
        private const ImGearIlluminant StandardLightA = ImGearIlluminant.StandardLightA;
        private const ImGearIlluminant DaylightD65 = ImGearIlluminant.D65;
        private const ImGearNativeDataTypes ShortArrayDataType = ImGearNativeDataTypes.UShort;
        private const ImGearNativeDataTypes IntArrayDataType = ImGearNativeDataTypes.UInt;

        /// <summary>
        /// Builds a ColorProfile from the metadata under head, which must be a camera raw tree
        /// holding a color data subtree; every failed check reports ColorManagementError, and the
        /// steps after each check assume it passed.
        /// </summary>
        ColorProfile ParseColorProfile(ImGearMetadataHead head)
        {
            if (head.Child.Format != RawMetadataFormat)
            {
                ImGearException.ThrowError(ColorManagementError);
            }

            var colorData = (head.Child as ImGearMetadataTree).Children.LookUp(ColorDataTag) as ImGearMetadataTree;
            if (colorData == null)
            {
                ImGearException.ThrowError(ColorManagementError);
            }

            var profile = new ColorProfile();
            // Three color planes are assumed unless the metadata gives a plane count; a count of
            // zero passes the check and yields empty matrices and an empty neutral.
            int channels = 3;
            var leaf = colorData.Children.GetLeafByTag(ColorMatrixCountTag);
            if (leaf != null)
            {
                channels = (int) leaf.Data;
                if (channels < 0)
                {
                    ImGearException.ThrowError(ColorManagementError);
                }
            }

            leaf = colorData.Children.GetLeafByTag(ColorMatrix1Tag);
            if (leaf != null)
            {
                // Both color matrices are stored row-major, one row of three XYZ coefficients per
                // color plane, so three planes need at least 9 rationals: value 5 lands at row 1,
                // column 2. Extra values are ignored.
                var values = leaf.Data as ImGearRationalInt[];
                // The product is widened to Int64 before multiplying so a large plane count cannot
                // wrap to a small or negative int and pass the length check.
                if (!HasRationalValues(values, (Int64) channels * 3))
                {
                    ImGearException.ThrowError(ColorManagementError);
                }

                profile.XYZToCam1 = new double[channels, 3];
                for (int row = 0; row < channels; row++)
                {
                    for (int column = 0; column < 3; column++)
                    {
                        profile.XYZToCam1[row, column] = values[row * 3 + column].ToDouble();
                    }
                }
            }

            leaf = colorData.Children.GetLeafByTag(Illuminant1Tag);
            if (leaf != null)
            {
                ushort illuminant = (ushort) leaf.Data;
                profile.Illuminant1 = (ImGearIlluminant) illuminant;
            }
            else
            {
                // With no calibration illuminant tag, the first matrix is taken as calibrated
                // under standard light A and the second under D65.
                profile.Illuminant1 = StandardLightA;
            }

            leaf = colorData.Children.GetLeafByTag(ColorMatrix2Tag);
            if (leaf != null)
            {
                var values = leaf.Data as ImGearRationalInt[];
                if (!HasRationalValues(values, (Int64) channels * 3))
                {
                    ImGearException.ThrowError(ColorManagementError);
                }

                profile.XYZToCam2 = new double[channels, 3];
                for (int row = 0; row < channels; row++)
                {
                    for (int column = 0; column < 3; column++)
                    {
                        profile.XYZToCam2[row, column] = values[row * 3 + column].ToDouble();
                    }
                }
            }

            leaf = colorData.Children.GetLeafByTag(Illuminant2Tag);
            if (leaf != null)
            {
                ushort illuminant = (ushort) leaf.Data;
                profile.Illuminant2 = (ImGearIlluminant) illuminant;
            }
            else
            {
                profile.Illuminant2 = DaylightD65;
            }

            leaf = colorData.Children.GetLeafByTag(AsShotNeutralTag);
            if (leaf != null)
            {
                var values = leaf.Data as ImGearRationalInt[];
                // The neutral needs one rational per color plane; with three planes, values 0 to 2
                // are read and any beyond are ignored.
                if (!HasRationalValues(values, channels))
                {
                    ImGearException.ThrowError(ColorManagementError);
                }

                profile.NeutralColor = new double[channels];
                for (int index = 0; index < channels; index++)
                {
                    profile.NeutralColor[index] = values[index].ToDouble();
                }
            }
            else
            {
                // Without an as-shot neutral tag, the neutral is an all-zero vector of the plane
                // count's length.
                profile.NeutralColor = new double[channels];
                ArrayHelper.Fill(profile.NeutralColor, 0.0);
            }

            profile.KeepLinear = false;
            return profile;
        }

        /// <summary>
        /// True only when the array exists, the required count is not negative and the array holds
        /// at least that many values, so a longer array also passes.
        /// </summary>
        private static Boolean HasRationalValues(ImGearRationalInt[] values, Int64 count)
        {
            return values != null && count >= 0 && values.Length >= count;
        }

        /// <summary>
        /// Returns exposure settings read from the camera raw metadata under head, and reports
        /// ColorManagementError if the format is wrong or no node comes back for the color data and
        /// baseline exposure tags.
        /// </summary>
        ExposureInfo ParseExposure(ImGearMetadataHead head)
        {
            if ((head.Child.Format != RawMetadataFormat))
            {
                ImGearException.ThrowError(ColorManagementError);
            }

            var exposureNode = head.ႥႤ(new Enum[] { ColorDataTag, ExposureBiasTag });
            if (exposureNode == null)
            {
                ImGearException.ThrowError(ColorManagementError);
            }

            var exposure = new ExposureInfo();
            // The node is cast to a leaf whose data must be a single rational; Shadows is not read
            // from metadata and is always set to 5.0.
            var data = ((ImGearMetadataLeaf) exposureNode).Data;
            exposure.Exposure = ((ImGearRationalInt) data).ToDouble();
            exposure.Shadows = 5.0;
            return exposure;
        }

        void RegisterParameters()
        {
            // Adds three control parameters, each named from a string table entry and created with
            // true as its second argument.
            m_Parameters.ႨႷ(new ImGearControlParameter(StringTables.LazyStringTable.GetString(1689761829), true));
            m_Parameters.ႨႷ(new ImGearControlParameter(StringTables.StringPoolTwo.DecodeEntryAlt(1689761828), true));
            m_Parameters.ႨႷ(new ImGearControlParameter(StringTables.LazyStringTableAlt.GetString(1689761829), true));
        }

        void ResetState()
        {
        }

        public override Boolean IsSaveSupported()
        {
            return true;
        }

        public override void WritePage(ImGearRasterPage page, ImageStream stream, Int32 pageIndex, ImGearCompressions compression, ImGearSavingModes savingMode, ImGearSaveOptions saveOptions, DecodeContext context)
        {
        }

        public override PageWriter CreateWriter(ImGearRasterPage page, DecodeContext context, ImGearCompressions compression, ImGearSaveOptions saveOptions, Boolean append)
        {
            return null;
        }

        internal abstract partial class CameraMetadata : FilterContext
        {
            /// <summary>
            /// Zero in any of these fields means not yet known, which CopyFromCameraProperty relies
            /// on when deciding what to fill from the camera record.
            /// </summary>
            public Int32 ImageHeight = 0, ImageWidth = 0, SensorHeight = 0, SensorWidth = 0, MarginTop = 0, MarginLeft = 0, BitsPerSample = 0, SamplePerPixel = 0, PixelDataOffset = 0;
            public Double[] WhiteBalance;
            public Int32[] BlackLevel;
            public Int32 WhiteLevel = 0;
            public String Make = StringTables.LazyStringTableAlt.GetString(1689761828), DateTime = StringTables.StringPoolOne.DecodeEntry(1689761828), UniqCameraModel = StringTables.StringPoolTwo.DecodeEntryAlt(1689761831);
            public ImGearRectangle BlackLevelRect = new ImGearRectangle(0, 0, 0, 0);
            public CfaCatalog.CameraInfo CameraProperty;
            public Boolean ApplyLowLevelProcessing, ApplyColorSpaceConversion, ApplyToneCorrection;
            /// <summary>
            /// Starts with an empty black level rectangle and an unknown-camera record, so the
            /// camera checks below return early or take their default paths until a real camera is
            /// assigned.
            /// </summary>
            protected CameraMetadata()
            {
                BlackLevelRect.Empty();
                CameraProperty = CfaCatalog.CameraPropertyFactory.CreateUnknown();
            }

            /// <summary>
            /// True only when the model enum name starts with a set prefix and the model is not one
            /// of the four excluded models; IndexOf returns -1 when the prefix is missing and above
            /// 0 when it appears later, so both cases return false.
            /// </summary>
            public Boolean IsFujiCamera()
            {
                String modelName = CameraProperty.ModelID.ToString();
                if (modelName.IndexOf(StringTables.StringPoolOne.DecodeEntry(1689761828)) != 0)
                {
                    return (false);
                }

                switch (CameraProperty.ModelID)
                {
                    case CfaCatalog.CameraModel.FUJI_FINEPIX_S5100:
                    case CfaCatalog.CameraModel.FUJI_FINEPIX_S200EXR:
                    case CfaCatalog.CameraModel.FUJI_FINEPIX_HS10HS11:
                    case CfaCatalog.CameraModel.FUJI_FINEPIX_S5500:
                        {
                            return (false);
                        }

                    default:
                        {
                            return (true);
                        }
                }
            }

            /// <summary>
            /// Only cameras that pass IsFujiCamera get a noise level of 45.0; every other camera
            /// gets 0.0.
            /// </summary>
            public Double GetNoiseLevel()
            {
                if (IsFujiCamera())
                {
                    return (45.0);
                }

                return (0.0);
            }

            /// <summary>
            /// Wraps black levels in a metadata group holding a repeat-dimension leaf and the
            /// levels leaf, or returns null when no levels are given.
            /// </summary>
            public ImGearMetadataTree BuildBlackLevelMetadata(ref Int32[] blackLevels)
            {
                ImGearMetadataTree tree;
                short[] repeatDim;
                if (blackLevels == null)
                {
                    return (null);
                }

                repeatDim = new short[2] { 1, 1 };
                // One level means a 1x1 repeat pattern; otherwise two rows are assumed with the
                // levels split across them, so 4 levels give {2, 2}, and an odd count such as 3
                // rounds down to {2, 1}.
                if (blackLevels.Length != 1)
                {
                    repeatDim[0] = 2;
                    repeatDim[1] = (Int16) (blackLevels.Length / 2);
                }

                tree = new ImGearMetadataTree(RawMetadataFormat, (Int32) BlackLevelGroupTag);
                tree.Children.Add(new ImGearMetadataLeaf(RawMetadataFormat, (Int32) BlackLevelRepeatDimTag, repeatDim, ShortArrayDataType, true));
                tree.Children.Add(new ImGearMetadataLeaf(RawMetadataFormat, (Int32) BlackLevelTag, blackLevels, IntArrayDataType, true));
                return (tree);
            }

            /// <summary>
            /// Counts the distinct color indices in the camera's CFA pattern, or returns 0 for an
            /// unknown model.
            /// </summary>
            public static Int32 CountCfaColors(CfaCatalog.CameraInfo info)
            {
                Byte[] pattern;
                Int32 index, previous, count;
                if (info.ModelID == 0)
                {
                    return 0;
                }

                // The pattern is cloned because repeated entries are overwritten with 255 as a
                // marker, and the camera record's own pattern must not change.
                pattern = (Byte[]) info.CFA.CFAPattern.Clone();
                // Each entry that repeats an earlier one is marked; for example {0, 1, 1, 2}
                // becomes {0, 1, 255, 2}, and the count below gives 3. An entry that is already
                // 255 is never counted.
                for (index = 0; index < pattern.Length; index++)
                {
                    for (previous = 0; previous < index; previous++)
                    {
                        if (pattern[previous] == pattern[index])
                        {
                            pattern[index] = 255;
                            break;
                        }
                    }
                }

                count = 0;
                for (Int32 position = 0; position < pattern.Length; position++)
                {
                    if (pattern[position] != 255)
                    {
                        count++;
                    }
                }

                return (count);
            }

            /// <summary>
            /// Returns per-color white balance multipliers derived from the model's profile matrix,
            /// or null when the model lookup gives model ID 0.
            /// </summary>
            public static Double[] ComputeWhiteBalance(CfaCatalog.CameraInfo info)
            {
                Double[] balance = null;
                Double[,] xyzRgb = new Double[,] { { 0.412453, 0.35758, 0.180423 }, { 0.212671, 0.71516, 0.072169 }, { 0.019334, 0.119193, 0.950227 } };
                Double[,] camRgb = new Double[4, 3];
                CfaCatalog.CameraModelRecord model = CfaCatalog.CameraModelInfo.Lookup(info.ModelID);
                CfaCatalog.CameraDataRecord data = CfaCatalog.CameraDataTable.GetProfileMatrix(info.ModelID);
                if (model.ModelID != 0)
                {
                    // Multiplies the XYZ-to-camera matrix (three values per color in data.Value)
                    // by the fixed XYZ-from-linear-sRGB matrix, giving each camera color's
                    // response to the three RGB primaries.
                    for (Int32 color = 0; color < CountCfaColors(info); color++)
                    {
                        for (Int32 column = 0; column < 3; column++)
                        {
                            for (Int32 k = 0; k < 3; k++)
                            {
                                camRgb[color, column] = camRgb[color, column] + xyzRgb[k, column] * data.Value[color * 3 + k];
                            }
                        }
                    }

                    // Each row is scaled to sum to 1; the row sum is kept inverted in the model
                    // record's WhiteBalance, so a row summing to 2.0 stores 0.5 there.
                    for (Int32 color = 0; color < CountCfaColors(info); color++)
                    {
                        Double sum = 0.0;
                        for (Int32 column = 0; column < 3; column++)
                        {
                            sum += camRgb[color, column];
                        }

                        for (Int32 column = 0; column < 3; column++)
                        {
                            camRgb[color, column] = camRgb[color, column] / sum;
                        }

                        model.WhiteBalance[color] = 1.0 / sum;
                    }

                    // The returned multipliers invert the stored values again, so that row yields
                    // 2.0; the array spans the whole WhiteBalance array, including entries past
                    // the CFA color count that this loop did not set.
                    balance = new Double[model.WhiteBalance.Length];
                    for (Int32 index = 0; index < balance.Length; index++)
                    {
                        balance[index] = 1.0 / model.WhiteBalance[index];
                    }
                }

                return balance;
            }

            /// <summary>
            /// Fills fields still at zero from the CameraProperty record, and does nothing for an
            /// unknown model; values already read from the file win, except where noted below.
            /// </summary>
            public void CopyFromCameraProperty()
            {
                if (CameraProperty.ModelID == 0)
                {
                    return;
                }

                if (ImageHeight == 0)
                {
                    ImageHeight = CameraProperty.ImageHeight;
                }

                if (ImageWidth == 0)
                {
                    ImageWidth = CameraProperty.ImageWidth;
                }

                if (SensorHeight == 0)
                {
                    SensorHeight = CameraProperty.SensorHeight;
                }

                if (SensorWidth == 0)
                {
                    SensorWidth = CameraProperty.SensorWidth;
                }

                // These fallbacks run after the image size has been filled, so a record with no
                // sensor size makes the sensor match the image size.
                if (SensorHeight == 0)
                {
                    SensorHeight = ImageHeight;
                }

                if (SensorWidth == 0)
                {
                    SensorWidth = ImageWidth;
                }

                if (MarginTop == 0)
                {
                    MarginTop = CameraProperty.MarginTop;
                }

                if (MarginLeft == 0)
                {
                    MarginLeft = CameraProperty.MarginLeft;
                }

                // BitsPerSample is overwritten whenever the record has a non-zero value, even if
                // the file already set one.
                if (CameraProperty.BitsPerSample != 0)
                {
                    BitsPerSample = CameraProperty.BitsPerSample;
                }

                // A record offset is only taken when it is positive, so a zero or negative record
                // value leaves the offset at zero.
                if (PixelDataOffset == 0 && CameraProperty.PixelDataOffset > 0)
                {
                    PixelDataOffset = CameraProperty.PixelDataOffset;
                }

                // A non-zero record black level replaces any existing levels with a single-value
                // array, which BuildBlackLevelMetadata turns into a 1x1 repeat pattern.
                if (CameraProperty.BlackLevelValue != 0)
                {
                    BlackLevel = new Int32[] { CameraProperty.BlackLevelValue };
                }

                if (WhiteLevel == 0)
                {
                    WhiteLevel = CameraProperty.WhiteLevel;
                }

                if (UniqCameraModel.Length == 0)
                {
                    UniqCameraModel = CameraProperty.UniqName;
                }
            }
        }
    }
}
