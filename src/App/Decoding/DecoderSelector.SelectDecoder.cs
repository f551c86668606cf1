/*
 * Chooses the raw-pixel decoding routine for an image by switching on the camera model id from the
 * sensor settings, and stores it as a DecodeRoutine delegate in Decode. Many models map straight
 * to one routine. Others cast the settings (or the ifd field) to a format-specific type and test a
 * flag or value to choose between two or three routines. No pixels are decoded here: callers
 * invoke the stored delegate afterwards, so Decode should be read only after SelectDecoder has
 * run. One branch also changes the shared reader's byte order, and some models leave Decode
 * untouched.
 */
namespace App.Decoding
{
    using CameraRaw;
    using ImageGear.Core;
    using CameraModel = CameraRaw.CfaCatalog.CameraModel;
    using CompressionMode = CameraRaw.CfaCatalog.CompressionMode;

    internal sealed partial class DecoderSelector
    {
        /// <summary>
        /// Every path assigns Decode at most once and then leaves the method, and no code follows
        /// the switch, so break and return behave the same in every case. There is no default
        /// branch. A repeat call overwrites Decode only for models that assign a routine.
        /// GetSensorSettings is called again in each branch rather than cached. Each cast below
        /// relies on the settings object having the type that fits the model id.
        /// </summary>
        private void SelectDecoder()
        {
            // The model id is the only key for the first choice. A mismatch between model and
            // settings type surfaces only in the branches that cast, and only when that model is
            // seen.
            CameraModel model = GetSensorSettings().CameraProperty.ModelID;
            switch (model)
            {
                // IMACON uses LoadRawPixels. The same routine serves Hasselblad pages with pixel
                // data, the Casio QV-4000, Nikon files above 12 bits, Fuji S200EXR, Leaf
                // Catchlight and the unpacked AVT models.
                case CameraModel.IMACON:
                    Decode = new DecodeRoutine(LoadRawPixels);
                    break;
                // These earlier Panasonic bodies share DecodeUnpackedRows with Pentax, Leaf Valeo,
                // Olympus E1/E10/E20/E400, Minolta DiMAGE 5/7 and several other groups. The newer
                // Panasonic group further down uses DecodePanasonicRows instead.
                case CameraModel.PANASONIC_DMC_FZ30:
                case CameraModel.PANASONIC_DMC_FZ50:
                case CameraModel.PANASONIC_DMC_L1:
                case CameraModel.PANASONIC_DMC_LX1:
                case CameraModel.PANASONIC_DMC_LX2:
                    Decode = new DecodeRoutine(DecodeUnpackedRows);
                    break;
                case CameraModel.OLYMPUS_E300:
                case CameraModel.OLYMPUS_E330:
                    // The result of ႠႳ() alone decides here: true keeps the unpacked routine, and
                    // false selects DecodeE500Rows, which the E500 and Panasonic FZ8/FZ18 use with
                    // no test. If the settings are not a RawImage, the as cast gives null and the
                    // call throws NullReferenceException.
                    if ((GetSensorSettings() as RawImage).ႠႳ())
                    {
                        Decode = new DecodeRoutine(DecodeUnpackedRows);
                        return;
                    }
                    Decode = new DecodeRoutine(DecodeE500Rows);
                    break;
                // These Canon models all use DecodeCrwBlocks, with no further check of the
                // settings.
                case CameraModel.CANON_EOS_10D:
                case CameraModel.CANON_EOS_D30:
                case CameraModel.CANON_EOS_D60:
                case CameraModel.CANON_POWERSHOT_G1:
                case CameraModel.CANON_POWERSHOT_G2:
                case CameraModel.CANON_POWERSHOT_G3:
                case CameraModel.CANON_POWERSHOT_G5:
                case CameraModel.CANON_POWERSHOT_G6:
                case CameraModel.CANON_POWERSHOT_PRO1:
                case CameraModel.CANON_POWERSHOT_PRO90IS:
                case CameraModel.CANON_POWERSHOT_S30:
                case CameraModel.CANON_POWERSHOT_S40:
                case CameraModel.CANON_POWERSHOT_S45:
                case CameraModel.CANON_POWERSHOT_S50:
                case CameraModel.CANON_POWERSHOT_S60:
                case CameraModel.CANON_POWERSHOT_S70:
                case CameraModel.CANON_EOS_300D_DIGITAL:
                    Decode = new DecodeRoutine(DecodeCrwBlocks);
                    break;
                case CameraModel.CANON_EOS_1DMarkIII:
                    // An sRAW page is converted straight to RGB. Otherwise the 1D Mark III uses
                    // InterleaveRows, the same routine as the 5D/30D group below. The direct cast
                    // throws InvalidCastException when the settings are not a CanonRawPage.
                    if (((CanonRawFormat.CanonRawPage)this.GetSensorSettings()).IsSRaw)
                    {
                        Decode = new DecodeRoutine(ConvertSRawToRgb);
                        return;
                    }
                    Decode = new DecodeRoutine(InterleaveRows);
                    return;
                // DecodeTwelveBitPacked is also chosen for the Fuji HS10/HS11, Nikon files of 12
                // bits or fewer, big-endian uncompressed Kodak pages and the Olympus/Casio/Mamiya
                // group.
                case CameraModel.MINOLTA_DIMAGE_A1:
                case CameraModel.MINOLTA_DIMAGE_A2:
                case CameraModel.MINOLTA_DIMAGE_5D:
                case CameraModel.MINOLTA_DIMAGE_7D_or_ALPHA:
                    Decode = new DecodeRoutine(DecodeTwelveBitPacked);
                    return;
                case CameraModel.PENTAX_ISTDS:
                case CameraModel.PENTAX_ISTDS2:
                case CameraModel.PENTAX_ISTDL2:
                case CameraModel.PENTAX_K100D:
                case CameraModel.PENTAX_K110D:
                case CameraModel.SAMSUNG_GX1S:
                case CameraModel.PENTAX_ISTDL:
                    Decode = new DecodeRoutine(DecodeUnpackedRows);
                    break;
                // The L10 is the only model mapped to DecodeL10Rows.
                case CameraModel.PANASONIC_DMC_L10:
                    Decode = new DecodeRoutine(DecodeL10Rows);
                    return;
                // These newer Sony bodies use DecodeCompressedRows. The older A100–A350 line is
                // handled separately with DecodeHuffmanColumns.
                case CameraModel.SONY_DSLR_A550:
                case CameraModel.SONY_DSLR_A900:
                case CameraModel.SONY_NEX_3:
                case CameraModel.SONY_NEX_5:
                case CameraModel.SONY_DSLR_A700:
                    Decode = new DecodeRoutine(DecodeCompressedRows);
                    break;
                case CameraModel.PANASONIC_DMC_FX150:
                case CameraModel.PANASONIC_DMC_FZ28:
                case CameraModel.PANASONIC_DMC_FZ35:
                case CameraModel.PANASONIC_DMC_FZ38:
                case CameraModel.PANASONIC_DMC_G1:
                case CameraModel.PANASONIC_DMC_GH1:
                case CameraModel.PANASONIC_DMC_G2:
                case CameraModel.PANASONIC_DMC_LX3:
                    Decode = new DecodeRoutine(DecodePanasonicRows);
                    return;
                // These PowerShot models use DecodeVariableBits. Other PowerShot groups use the
                // ten-bit routines or DecodeCrwBlocks.
                case CameraModel.CANON_POWERSHOT_A470:
                case CameraModel.CANON_POWERSHOT_A530:
                case CameraModel.CANON_POWERSHOT_A650:
                case CameraModel.CANON_POWERSHOT_SD300:
                case CameraModel.CANON_POWERSHOT_SX110IS:
                    Decode = new DecodeRoutine(DecodeVariableBits);
                    return;
                case CameraModel.LEAF_APTUS_17:
                case CameraModel.LEAF_APTUS_22:
                case CameraModel.LEAF_APTUS_54S:
                case CameraModel.LEAF_APTUS_65:
                case CameraModel.LEAF_APTUS_65S:
                case CameraModel.LEAF_APTUS_75:
                case CameraModel.LEAF_APTUS_75S:
                case CameraModel.LEAF_AFI_7:
                    // Unlike every other branch, this one reads the ifd field rather than
                    // GetSensorSettings, so ifd must already hold a MosImageInfo. Any other type
                    // makes mosInfo null, and the next line then throws NullReferenceException.
                    MosFileFormat.MosImageInfo mosInfo = ifd as MosFileFormat.MosImageInfo;
                    // Compression values 0 and 1 both select DecodeUnpackedRows. Any other value,
                    // such as 2, selects CopyRasterRows.
                    if (mosInfo.Compression == 0 || mosInfo.Compression == 1)
                    {
                        Decode = new DecodeRoutine(DecodeUnpackedRows);
                        return;
                    }
                    Decode = new DecodeRoutine(CopyRasterRows);
                    return;
                case CameraModel.FUJI_FINEPIX_HS10HS11:
                    Decode = new DecodeRoutine(DecodeTwelveBitPacked);
                    return;
                case CameraModel.HASSELBLAD_CFV:
                case CameraModel.HASSELBLAD_H3D:
                case CameraModel.HASSELBLAD_H4D:
                    // A null PixelData selects DecodeHuffmanPairs. A non-null PixelData selects the
                    // same routine used for IMACON and several others. The "as" cast assumes
                    // Hasselblad settings, because any other type would throw
                    // NullReferenceException on this line.
                    if ((this.GetSensorSettings() as HasselbladFormat.RawImageInfo).PixelData == null)
                    {
                        Decode = new DecodeRoutine(DecodeHuffmanPairs);
                        return;
                    }
                    Decode = new DecodeRoutine(LoadRawPixels);
                    break;
                case CameraModel.CASIO_QV_4000:
                    // The reader is switched to big-endian before the delegate is stored, so that
                    // order is in force when LoadRawPixels later reads through it. Nothing here
                    // restores the previous order, so it stays set on the shared reader.
                    reader.SetByteOrder(ByteOrder.BigEndian);
                    Decode = new DecodeRoutine(LoadRawPixels);
                    return;
                // DecodeRasterPage is chosen only for these two Sony models.
                case CameraModel.SONY_DSC_F828:
                case CameraModel.SONY_DSC_V3:
                    Decode = new DecodeRoutine(DecodeRasterPage);
                    return;
                case CameraModel.OLYMPUS_E1:
                case CameraModel.OLYMPUS_E10:
                case CameraModel.OLYMPUS_E20:
                case CameraModel.OLYMPUS_E400:
                    Decode = new DecodeRoutine(DecodeUnpackedRows);
                    return;
                // These AVT models use DecodeByteRows. AVT_F_510C_unpacked and AVT_F_810C go to
                // LoadRawPixels instead, and AVT_F_201C gets no routine.
                case CameraModel.AVT_F_080C:
                case CameraModel.AVT_F_145C:
                case CameraModel.AVT_F_510C:
                    Decode = new DecodeRoutine(DecodeByteRows);
                    break;
                case CameraModel.PHASEONE_H10:
                case CameraModel.PHASEONE_H20:
                case CameraModel.PHASEONE_H25:
                case CameraModel.PHASEONE_LIGHTPHASE:
                case CameraModel.PHASEONE_P20:
                case CameraModel.PHASEONE_P25:
                case CameraModel.PHASEONE_P30:
                case CameraModel.PHASEONE_P40PLUS:
                case CameraModel.PHASEONE_P45PLUS:
                case CameraModel.PHASEONE_P65PLUS:
                    // Format values of 3 and above, such as 3 or 4, use DecodeCompressedStrips. Anything
                    // below 3, including 0 or a negative value, uses DecodeKeyedRows. The direct
                    // cast throws InvalidCastException if the settings are not PhaseOneMetadata.
                    if (((PhaseOneFormat.PhaseOneMetadata)GetSensorSettings()).Format >= 3)
                    {
                        Decode = new DecodeRoutine(DecodeCompressedStrips);
                        return;
                    }
                    Decode = new DecodeRoutine(DecodeKeyedRows);
                    return;
                case CameraModel.SONY_DSC_R1:
                    Decode = new DecodeRoutine(DecodeUnpackedRows);
                    return;
                case CameraModel.LEAF_VALEO6:
                case CameraModel.LEAF_VALEO11:
                case CameraModel.LEAF_VALEO22:
                case CameraModel.LEAF_VALEO17:
                case CameraModel.LEAF_CMOST:
                    Decode = new DecodeRoutine(DecodeUnpackedRows);
                    break;
                case CameraModel.CANON_EOS_1DMarkIV:
                case CameraModel.CANON_EOS_1DsMarkII:
                case CameraModel.CANON_EOS_7D:
                case CameraModel.CANON_EOS_5DMarkII:
                case CameraModel.CANON_EOS_50D:
                case CameraModel.CANON_EOS_550D:
                case CameraModel.CANON_EOS_1DsMarkIII:
                case CameraModel.CANON_EOS_40D:
                case CameraModel.CANON_POWERSHOT_G9:
                case CameraModel.CANON_EOS_450D:
                case CameraModel.CANON_EOS_500D:
                case CameraModel.CANON_EOS_1000D:
                case CameraModel.CANON_EOS_K215:
                case CameraModel.CANON_EOS_K236:
                case CameraModel.CANON_POWERSHOT_G10:
                case CameraModel.CANON_POWERSHOT_G11:
                case CameraModel.CANON_POWERSHOT_S90:
                case CameraModel.CANON_POWERSHOT_SX1_IS:
                    // This is the same sRAW test as the 1D Mark III case, with the same cast
                    // behaviour. Here a non-sRAW page uses CopySlices rather than InterleaveRows.
                    if (((CanonRawFormat.CanonRawPage)this.GetSensorSettings()).IsSRaw)
                    {
                        Decode = new DecodeRoutine(ConvertSRawToRgb);
                        return;
                    }
                    Decode = new DecodeRoutine(CopySlices);
                    break;
                case CameraModel.MINOLTA_DIMAGE_5:
                case CameraModel.MINOLTA_DIMAGE_7:
                case CameraModel.MINOLTA_DIMAGE_7Hi:
                    Decode = new DecodeRoutine(DecodeUnpackedRows);
                    return;
                // ApplyCurveCorrection is used only by these three early Canon models.
                case CameraModel.CANON_EOS_1D:
                case CameraModel.CANON_EOS_1DS:
                case CameraModel.CANON_EOS_D2000C:
                    Decode = new DecodeRoutine(ApplyCurveCorrection);
                    break;
                case CameraModel.NIKON_D1:
                case CameraModel.NIKON_D1H:
                case CameraModel.NIKON_D1X:
                case CameraModel.NIKON_D100:
                case CameraModel.NIKON_D2H:
                case CameraModel.NIKON_D200:
                case CameraModel.NIKON_E5000:
                case CameraModel.NIKON_E5400:
                case CameraModel.NIKON_E5700:
                case CameraModel.NIKON_E8700:
                case CameraModel.NIKON_E8800:
                case CameraModel.NIKON_D40:
                case CameraModel.NIKON_D40X:
                case CameraModel.NIKON_D50:
                case CameraModel.NIKON_D70:
                case CameraModel.NIKON_D80:
                case CameraModel.NIKON_D3:
                case CameraModel.NIKON_D300:
                case CameraModel.NIKON_D2X:
                case CameraModel.NIKON_E8400:
                case CameraModel.NIKON_D60:
                case CameraModel.NIKON_D3X:
                case CameraModel.NIKON_D300S:
                case CameraModel.NIKON_D90:
                case CameraModel.NIKON_D700:
                case CameraModel.NIKON_D3000:
                case CameraModel.NIKON_D5000:
                    // The Nikon choice is made in three steps. ႼႠ() is tested first, and true
                    // selects ReadCroppedRows whatever the bit depth. Otherwise BitsPerSample
                    // decides. If the settings are not a SampledImage, the as cast gives null and
                    // this call throws NullReferenceException.
                    if ((GetSensorSettings() as SampledImage).ႼႠ())
                    {
                        Decode = new DecodeRoutine(ReadCroppedRows);
                        return;
                    }
                    // Worked example: with ႼႠ() false, 12 or 10 bits per sample give
                    // DecodeTwelveBitPacked. A value of 14 fails the test and falls through to
                    // LoadRawPixels.
                    if ((this.GetSensorSettings() as SampledImage).BitsPerSample <= 12)
                    {
                        Decode = new DecodeRoutine(DecodeTwelveBitPacked);
                        return;
                    }
                    Decode = new DecodeRoutine(LoadRawPixels);
                    break;
                // The PowerShot 600 is the only model using DecodeTenBitPacked.
                case CameraModel.CANON_POWERSHOT_600:
                    Decode = new DecodeRoutine(DecodeTenBitPacked);
                    return;
                case CameraModel.KODAK_DCS760M:
                case CameraModel.KODAK_P850:
                case CameraModel.KODAK_P880:
                case CameraModel.KODAK_DCS760C:
                case CameraModel.KODAK_DCS_Pro_14n:
                case CameraModel.KODAK_DCS_Pro_14nx:
                case CameraModel.KODAK_DCS_Pro_SLRc:
                case CameraModel.KODAK_DCS_Pro_SLRn:
                case CameraModel.KODAK_DCS720X:
                    // This direct cast throws InvalidCastException for non-Kodak settings. The
                    // page is then classified first by compression and then by byte order or
                    // photometric value. Uncompressed little-endian pages use ReadCroppedRows, the
                    // routine Nikon uses when ႼႠ() is true. Uncompressed big-endian pages use
                    // DecodeTwelveBitPacked.
                    KodakDcsFormat.RawPageInfo rawPage = (KodakDcsFormat.RawPageInfo)GetSensorSettings();
                    if (rawPage.Compression == CompressionMode.UNCOMPRESSED)
                    {
                        if (rawPage.IsLittleEndian)
                        {
                            Decode = new DecodeRoutine(ReadCroppedRows);
                            return;
                        }
                        Decode = new DecodeRoutine(DecodeTwelveBitPacked);
                        return;
                    }
                    // Only compressed pages reach this test. Photometric 32803 selects
                    // DecodeCurvedRows, and any other value selects DecodeYCbCrRows.
                    if (rawPage.Photometric == 32803)
                    {
                        Decode = new DecodeRoutine(DecodeCurvedRows);
                        return;
                    }
                    Decode = new DecodeRoutine(DecodeYCbCrRows);
                    break;
                // InterleaveRows is shared with the non-sRAW 1D Mark III.
                case CameraModel.CANON_EOS_5D:
                case CameraModel.CANON_EOS_30D:
                case CameraModel.CANON_EOS_350D_DIGITAL:
                case CameraModel.CANON_EOS_KISS_DIGITAL_N:
                case CameraModel.CANON_EOS_DIGITAL_REBEL_XT:
                case CameraModel.CANON_EOS_DIGITAL_REBEL_XTi:
                case CameraModel.CANON_EOS_1DMarkIIN:
                    Decode = new DecodeRoutine(InterleaveRows);
                    return;
                // CopyRasterRows is shared with Leaf Aptus/AFI pages whose compression is neither
                // 0 nor 1.
                case CameraModel.CANON_EOS_1DMarkII:
                case CameraModel.CANON_EOS_20D:
                    Decode = new DecodeRoutine(CopyRasterRows);
                    return;
                case CameraModel.FUJI_FINEPIX_S200EXR:
                    Decode = new DecodeRoutine(LoadRawPixels);
                    return;
                // WriteChannelRows is chosen only for these Leaf backs.
                case CameraModel.LEAF_DCB2:
                case CameraModel.LEAF_3024x1944:
                case CameraModel.LEAF_VOLARE:
                case CameraModel.LEAF_CANTARE:
                    Decode = new DecodeRoutine(WriteChannelRows);
                    break;
                // These early PowerShots use the interleaved ten-bit routine. The A460–S3 IS group
                // below uses DecodeTenBitRows instead.
                case CameraModel.CANON_POWERSHOT_A5:
                case CameraModel.CANON_POWERSHOT_PRO70:
                case CameraModel.CANON_POWERSHOT_A50:
                case CameraModel.CANON_POWERSHOT_A5Zoom:
                    Decode = new DecodeRoutine(DecodeTenBitInterleaved);
                    return;
                case CameraModel.CANON_POWERSHOT_A460:
                case CameraModel.CANON_POWERSHOT_A610:
                case CameraModel.CANON_POWERSHOT_A620:
                case CameraModel.CANON_POWERSHOT_A630:
                case CameraModel.CANON_POWERSHOT_A640:
                case CameraModel.CANON_POWERSHOT_A720:
                case CameraModel.CANON_POWERSHOT_S2_IS:
                case CameraModel.CANON_POWERSHOT_S3_IS:
                    Decode = new DecodeRoutine(DecodeTenBitRows);
                    return;
                // These models return without assigning, so Decode keeps whatever it held before
                // the call. That is the same outcome as a model with no case in the switch.
                case CameraModel.CANON_POWERSHOT_SX1IS:
                case CameraModel.CANON_EOS_DIGITAL_REBEL:
                case CameraModel.FUJI_FINEPIX_IS_1:
                case CameraModel.KODAK_DCS420:
                case CameraModel.KODAK_DCS460:
                case CameraModel.KODAK_EOSDCS1:
                case CameraModel.KODAK_EOSDCS3B:
                case CameraModel.MINOLTA_DIMAGE_A200:
                case CameraModel.AVT_F_201C:
                case CameraModel.CASIO_QV_2000UX:
                case CameraModel.CASIO_QV_3000EX:
                case CameraModel.CASIO_QV_5700:
                    return;
                // The K10D alone uses DecodeHuffmanRows, while the other Pentax bodies use
                // DecodeUnpackedRows or WriteRasterRows.
                case CameraModel.PENTAX_K10D:
                    Decode = new DecodeRoutine(DecodeHuffmanRows);
                    return;
                case CameraModel.LEAF_CATCHLIGHT:
                    Decode = new DecodeRoutine(LoadRawPixels);
                    return;
                // This large mixed group needs no settings test and always gets
                // DecodeTwelveBitPacked.
                case CameraModel.OLYMPUS_C5050Z:
                case CameraModel.OLYMPUS_C740UZ:
                case CameraModel.OLYMPUS_C770UZ:
                case CameraModel.OLYMPUS_C5060WZ:
                case CameraModel.OLYMPUS_C8080WZ:
                case CameraModel.OLYMPUS_C7070WZ:
                case CameraModel.OLYMPUS_C70Z_C7000Z:
                case CameraModel.OLYMPUS_SP350:
                case CameraModel.OLYMPUS_SP500UZ:
                case CameraModel.OLYMPUS_SP510UZ:
                case CameraModel.OLYMPUS_SP550UZ:
                case CameraModel.OLYMPUS_SP560UZ:
                case CameraModel.MAMIYA_ZD:
                case CameraModel.CASIO_EX_P505:
                case CameraModel.CASIO_EX_P600:
                case CameraModel.CASIO_EX_P700:
                case CameraModel.CASIO_EX_S100:
                case CameraModel.CASIO_EX_Z50:
                case CameraModel.CASIO_EX_Z55:
                case CameraModel.CASIO_QV_R41:
                case CameraModel.CASIO_QV_R51:
                    Decode = new DecodeRoutine(DecodeTwelveBitPacked);
                    return;
                // DecodeE3Rows serves only these Olympus models. The E500 and E300/E330 use
                // DecodeE500Rows instead.
                case CameraModel.OLYMPUS_E420:
                case CameraModel.OLYMPUS_E450:
                case CameraModel.OLYMPUS_E520:
                case CameraModel.OLYMPUS_EP1:
                case CameraModel.OLYMPUS_EPL1:
                case CameraModel.OLYMPUS_E3:
                case CameraModel.OLYMPUS_E410:
                case CameraModel.OLYMPUS_E510:
                    Decode = new DecodeRoutine(DecodeE3Rows);
                    return;
                case CameraModel.PANASONIC_DMC_FZ18:
                case CameraModel.PANASONIC_DMC_FZ8:
                    Decode = new DecodeRoutine(DecodeE500Rows);
                    return;
                // The *ist D uses WriteRasterRows, unlike the later Pentax models.
                case CameraModel.PENTAX_ISTD:
                    Decode = new DecodeRoutine(WriteRasterRows);
                    break;
                case CameraModel.AVT_F_510C_unpacked:
                case CameraModel.AVT_F_810C:
                    Decode = new DecodeRoutine(LoadRawPixels);
                    return;
                // These older Sony bodies use DecodeHuffmanColumns rather than the
                // DecodeCompressedRows of the newer Sony group.
                case CameraModel.SONY_DSLR_A100:
                case CameraModel.SONY_DSLR_A200:
                case CameraModel.SONY_DSLR_A230:
                case CameraModel.SONY_DSLR_A300:
                case CameraModel.SONY_DSLR_A330:
                case CameraModel.SONY_DSLR_A350:
                    Decode = new DecodeRoutine(DecodeHuffmanColumns);
                    return;
                case CameraModel.LEICA_DIGILUX2:
                    Decode = new DecodeRoutine(DecodeUnpackedRows);
                    return;
                case CameraModel.OLYMPUS_E500:
                    Decode = new DecodeRoutine(DecodeE500Rows);
                    return;
                // Most Fuji FinePix models go through DecodeFujiRows. The S5100/S5500 use unpacked
                // rows, the HS10/HS11 twelve-bit packing, the S200EXR LoadRawPixels, and the IS-1
                // gets no routine.
                case CameraModel.FUJI_FINEPIX_F700:
                case CameraModel.FUJI_FINEPIX_F710:
                case CameraModel.FUJI_FINEPIX_E550:
                case CameraModel.FUJI_FINEPIX_E900:
                case CameraModel.FUJI_FINEPIX_S2PRO:
                case CameraModel.FUJI_FINEPIX_S20PRO:
                case CameraModel.FUJI_FINEPIX_S3PRO:
                case CameraModel.FUJI_FINEPIX_S5PRO:
                case CameraModel.FUJI_FINEPIX_S5000:
                case CameraModel.FUJI_FINEPIX_S5200:
                case CameraModel.FUJI_FINEPIX_S5600:
                case CameraModel.FUJI_FINEPIX_S6000fd:
                case CameraModel.FUJI_FINEPIX_S6500fd:
                case CameraModel.FUJI_FINEPIX_S7000:
                case CameraModel.FUJI_FINEPIX_S9000:
                case CameraModel.FUJI_FINEPIX_S9100:
                case CameraModel.FUJI_FINEPIX_S9500:
                case CameraModel.FUJI_FINEPIX_S9600:
                case CameraModel.FUJI_FINEPIX_S100FS:
                    Decode = new DecodeRoutine(DecodeFujiRows);
                    return;
                case CameraModel.FUJI_FINEPIX_S5100:
                case CameraModel.FUJI_FINEPIX_S5500:
                    Decode = new DecodeRoutine(DecodeUnpackedRows);
                    return;
            }
        }
    }

}
