/*
 * Recognizes headerless camera raw files by their exact byte length alone, and decodes each one as
 * a single-page sensor image. IdentifyCamera maps the stream length to a CameraRecord and
 * separates one pair of models that share a size by sampling bytes. It then fetches the matching
 * CameraInfo from a freshly built camera table. Both DetectFormat and ReadPageInfo run this same
 * path. ReadPageInfo turns the result into a RawCameraMetadata carrying maker, model name,
 * optional white-balance factors and processing flags, and DecodePage later seeks to that
 * metadata's pixel offset before the base decoder reads. Every lookup table here falls back to a
 * trailing UNKNOWN sentinel.
 */
using ImageGear.Core;
using ImageGear.Formats;
using StringTables;
using App.Decoding;

// ---------------------------------------------------------------------------------------------
// format implementation for headerless camera raw files
// ---------------------------------------------------------------------------------------------

namespace CameraRaw
{
  /// <summary>
  /// Format handler for headerless raw files; identification comes only from file length plus one
  /// byte-sampling probe, because the file itself carries no header to inspect.
  /// </summary>
  internal sealed class CameraRawFormat2 : CfaCatalog
  {
    public CameraRawFormat2()
    {
      InitializeFormat();
    }

    /// <summary>
    /// Sets the identity fields the format registry reads; the strings come from the shared string
    /// tables and are resolved when the format is constructed.
    /// </summary>
    private void InitializeFormat()
    {
      m_ID = (ImGearFormats)68;
      m_Name = StringPoolOne.DecodeEntry(1689761834);
      m_FullName = LazyStringTable.GetString(1689761838);
      m_DefaultExtension = LazyStringTableAlt.GetString(1689761830);
      m_DetectionEnabled = true;
    }

    /// <summary>
    /// Builds the per-model decode parameters that CameraPropertyFactory searches by model ID. A
    /// new array is allocated on every call, so each identification (including every DetectFormat
    /// call) gets its own copy. Only models listed here can be decoded: AVT_F_201C and several
    /// Casio QV models have a CameraRecord below but no row here. Two rows carry
    /// CANON_POWERSHOT_SX110IS with identical numbers.
    /// </summary>
    private CameraInfo[] CreateCameraTable()
    {
      return new CameraInfo[]
      {
        new CameraInfo(StringPoolOne.DecodeEntry(1689761845), StringTables.StringPoolOne.DecodeEntry(1689761828), CameraModel.AVT_F_080C, 8, CfaLayout.GBRG_2x2, 768, 1024, 0, 0, 0, 0, 0, 0, 255, 0d),
        new CameraInfo(LazyStringTableAlt.GetString(1689761839), StringTables.LazyStringTableAlt.GetString(1689761825), CameraModel.AVT_F_145C, 8, CfaLayout.GBRG_2x2, 1040, 1392, 0, 0, 0, 0, 0, 0, 255, 0d),
        new CameraInfo(StringPoolTwo.DecodeEntryAlt(1689761833), StringPoolOne.DecodeEntry(1689761827), CameraModel.AVT_F_510C, 8, CfaLayout.GBRG_2x2, 1958, 2588, 0, 0, 0, 0, 0, 0, 255, 0d),
        new CameraInfo(StringTables.LazyStringTable.GetString(1689761836), LazyStringTableAlt.GetString(1689761828), CameraModel.AVT_F_510C_unpacked, 16, CfaLayout.GBRG_2x2, 1958, 2588, 0, 0, 0, 0, 0, 0, 0, 0d),
        new CameraInfo(LazyStringTableAlt.GetString(1689761838), StringTables.LazyStringTableAlt.GetString(1689761825), CameraModel.AVT_F_810C, 16, CfaLayout.GBRG_2x2, 2469, 3272, 0, 0, 0, 0, 0, 0, 0, 0d),
        new CameraInfo(StringTables.LazyStringTableAlt.GetString(1689761836), LazyStringTable.GetString(1689761831), CameraModel.CANON_POWERSHOT_A460, 10, CfaLayout.RGGB_2x2, 1960, 2616, 1968, 2664, 4, 4, 0, 0, 0, 0d),
        new CameraInfo(StringTables.StringPoolOne.DecodeEntry(1689761833), StringTables.LazyStringTable.GetString(1689761831), CameraModel.CANON_POWERSHOT_A610, 10, CfaLayout.RGGB_2x2, 1960, 2616, 1968, 2672, 8, 12, 0, 0, 0, 0d),
        new CameraInfo(StringTables.StringPoolOne.DecodeEntry(1689761832), StringTables.LazyStringTable.GetString(1689761831), CameraModel.CANON_POWERSHOT_S2_IS, 10, CfaLayout.RGGB_2x2, 1960, 2616, 1968, 2672, 8, 12, 0, 0, 0, 0d),
        new CameraInfo(StringTables.StringPoolOne.DecodeEntry(1689761835), StringTables.LazyStringTable.GetString(1689761831), CameraModel.CANON_POWERSHOT_A620, 10, CfaLayout.RGGB_2x2, 2328, 3112, 2340, 3152, 12, 36, 0, 0, 0, 0d),
        new CameraInfo(StringPoolOne.DecodeEntry(1689761844), StringTables.StringPoolOne.DecodeEntry(1689761828), CameraModel.CANON_POWERSHOT_A630, 10, CfaLayout.RGGB_2x2, 2472, 3288, 2484, 3344, 6, 12, 0, 0, 0, 0d),
        new CameraInfo(LazyStringTableAlt.GetString(1689761833), StringTables.LazyStringTableAlt.GetString(1689761825), CameraModel.CANON_POWERSHOT_A640, 10, CfaLayout.RGGB_2x2, 2760, 3672, 2772, 3736, 6, 12, 0, 0, 0, 0d),
        new CameraInfo(StringPoolTwo.DecodeEntryAlt(1689761832), StringPoolOne.DecodeEntry(1689761827), CameraModel.CANON_POWERSHOT_A720, 10, CfaLayout.RGGB_2x2, 2472, 3298, 2480, 3336, 5, 6, 0, 0, 0, 0d),
        new CameraInfo(StringPoolTwo.DecodeEntryAlt(1689761835), StringPoolOne.DecodeEntry(1689761827), CameraModel.CANON_POWERSHOT_S3_IS, 10, CfaLayout.RGGB_2x2, 2128, 2840, 2136, 2888, 8, 44, 0, 0, 0, 0d),
        new CameraInfo(StringTables.LazyStringTable.GetString(1689761839), LazyStringTableAlt.GetString(1689761828), CameraModel.CANON_POWERSHOT_A470, 10, CfaLayout.RGGB_2x2, 2330, 3096, 2346, 3152, 6, 12, 31, 0, 1023, -0.5),
        new CameraInfo(StringTables.LazyStringTableAlt.GetString(1689761839), LazyStringTable.GetString(1689761831), CameraModel.CANON_POWERSHOT_A530, 10, CfaLayout.RGGB_2x2, 1984, 2620, 1992, 2672, 6, 10, 31, 0, 1023, 0.45),
        new CameraInfo(StringPoolTwo.DecodeEntryAlt(1689761834), StringPoolOne.DecodeEntry(1689761827), CameraModel.CANON_POWERSHOT_A650, 10, CfaLayout.RGGB_2x2, 3016, 4024, 3048, 4104, 14, 52, 31, 0, 1023, -0.5),
        new CameraInfo(StringTables.LazyStringTableAlt.GetString(1689761838), LazyStringTable.GetString(1689761831), CameraModel.CANON_POWERSHOT_SD300, 10, CfaLayout.RGGB_2x2, 1752, 2344, 1766, 2400, 12, 12, 31, 0, 1023, -0.5),
        new CameraInfo(StringTables.LazyStringTable.GetString(1689761838), LazyStringTableAlt.GetString(1689761828), CameraModel.CANON_POWERSHOT_SX110IS, 12, CfaLayout.RGGB_2x2, 2758, 3680, 2772, 3720, 14, 8, 127, 0, 4095, -0.5),
        new CameraInfo(StringTables.LazyStringTableAlt.GetString(1689761833), LazyStringTable.GetString(1689761831), CameraModel.CANON_POWERSHOT_SX110IS, 12, CfaLayout.RGGB_2x2, 2758, 3680, 2772, 3720, 14, 8, 127, 0, 4095, -0.5),
        new CameraInfo(StringPoolTwo.DecodeEntryAlt(1689761845), StringPoolOne.DecodeEntry(1689761827), CameraModel.CASIO_EX_P505, 12, CfaLayout.RGGB_2x2, 1928, 2568, 1928, 3852, 0, 0, 0, 0, 0, 0d),
        new CameraInfo(StringPoolTwo.DecodeEntryAlt(1689761844), StringPoolOne.DecodeEntry(1689761827), CameraModel.CASIO_EX_P600, 12, CfaLayout.RGGB_2x2, 2142, 2844, 2142, 4288, 0, 0, 0, 0, 3967, 0d),
        new CameraInfo(StringTables.LazyStringTableAlt.GetString(1689761832), LazyStringTable.GetString(1689761831), CameraModel.CASIO_EX_P700, 12, CfaLayout.RGGB_2x2, 2318, 3082, 2318, 4672, 0, 0, 0, 0, 3967, 0d),
        new CameraInfo(StringTables.LazyStringTable.GetString(1689761833), LazyStringTableAlt.GetString(1689761828), CameraModel.CASIO_EX_S100, 12, CfaLayout.RGGB_2x2, 1544, 2058, 1544, 3136, 0, 0, 0, 0, 3967, 0d),
        new CameraInfo(StringPoolOne.DecodeEntry(1689761847), StringTables.StringPoolOne.DecodeEntry(1689761828), CameraModel.CASIO_EX_Z50, 12, CfaLayout.RGGB_2x2, 1931, 2570, 1931, 3904, 0, 0, 0, 0, 3967, 0d),
        new CameraInfo(LazyStringTable.GetString(1689761833), StringPoolTwo.DecodeEntryAlt(1689761831), CameraModel.CASIO_EX_Z55, 12, CfaLayout.RGGB_2x2, 1960, 2570, 1960, 3904, 0, 0, 0, 0, 3967, 0d),
        new CameraInfo(LazyStringTableAlt.GetString(1689761832), StringTables.LazyStringTableAlt.GetString(1689761825), CameraModel.CASIO_QV_R51, 12, CfaLayout.RGGB_2x2, 1926, 2580, 1926, 3904, 0, 0, 0, 0, 3967, 0d),
        new CameraInfo(StringTables.StringPoolOne.DecodeEntry(1689761834), StringTables.LazyStringTable.GetString(1689761831), CameraModel.OLYMPUS_C770UZ, 12, CfaLayout.BGGR_2x2, 1718, 2304, 1718, 2304, 0, 0, 0, 0, 0, 0.45),
        new CameraInfo(StringPoolTwo.DecodeEntryAlt(1689761847), StringPoolOne.DecodeEntry(1689761827), CameraModel.OLYMPUS_C740UZ, 12, CfaLayout.RGGB_2x2, 1542, 2064, 1542, 2064, 0, 0, 0, 0, 0, 0d)
      };
    }

    /// <summary>
    /// Produces the page's FilterContext, which is a RawCameraMetadata. It must run before
    /// DecodePage, which relies on the PixelDataOffset held in that object.
    /// </summary>
    public override FilterContext ReadPageInfo(ImageStream stream, int pageIndex, bool loadMetadata, DecodeContext options, IGDetectData detectData, ImGearLoadOptions loadOptions)
    {
      // Metadata already present in detectData means another format's detection produced it, so
      // the request is rejected as InvalidFormat instead of being read as headerless raw.
      if (detectData.Metadata != null)
        ImGearException.ThrowError(ImGearErrorCodes.InvalidFormat, LazyStringTable.GetString(1689761832));

      RawCameraMetadata metadata = new RawCameraMetadata();
      // Identification runs again here rather than reusing the DetectFormat result, so the stream
      // position changes; IdentifyCamera rewinds to the start before returning.
      metadata.CameraProperty = IdentifyCamera(stream);
      metadata.CopyFromCameraProperty();

      // For an unrecognized file the property's ModelID is UNKNOWN, and this lookup returns the
      // sentinel record, which both matches UNKNOWN and is the fallback. Make and model names are
      // therefore always assigned, never left null by a failed search.
      CameraRecord record = CameraRecordTable.FindByModelId(metadata.CameraProperty.ModelID);
      metadata.Make = record.MakerName;
      metadata.UniqCameraModel = record.UniqModelName;
      // One sample per pixel: the raw mosaic holds a single colour value at each site, before any
      // demosaicing.
      metadata.SamplePerPixel = 1;

      // FindWhiteBalance returns the UNKNOWN entry when a model is absent, so the check leaves
      // WhiteBalance untouched for every model except the seven Casio ones in the table.
      WhiteBalanceEntry whiteBalance = WhiteBalanceTable.FindWhiteBalance(record.ModelID);
      if (whiteBalance.ModelID != CameraModel.UNKNOWN)
        metadata.WhiteBalance = (double[])whiteBalance.WhiteBalance.Clone();

      // The metadata tree is built only on request; the camera identification and processing flags
      // above are set either way.
      if (loadMetadata)
        metadata.BuildMetadata();

      // A direct cast, so options of any other DecodeContext type throw InvalidCastException, and
      // null fails on the next line's property access.
      ProcessingOptions processing = (ProcessingOptions)options;
      metadata.ApplyLowLevelProcessing = processing.ApplyLowLevelProcessing;
      metadata.ApplyColorSpaceConversion = processing.ApplyColorSpaceConversion;
      metadata.ApplyToneCorrection = processing.ApplyToneCorrection;
      return metadata;
    }

    public override ImGearRasterPage CreateSensorPage(FilterContext context)
    {
      return base.CreateSensorPage(context);
    }

    /// <summary>
    /// Probes the file to tell a CANON_POWERSHOT_S2_IS apart from an A610, since both records share
    /// the size 6573120. It reads one byte in each of 100 strides, at offset row*3340+3284 (row 0
    /// reads 3284, row 1 reads 6624, row 99 reads 333944). The file counts as S2 IS as soon as any
    /// sampled byte exceeds 15.
    /// </summary>
    private bool IsCanonS2Is(ImageStream stream)
    {
      for (int row = 0; row < 100; row++)
      {
        // Offsets are absolute from the start, so the probe does not depend on where the stream
        // was positioned beforehand.
        stream.Seek(row * 3340 + 3284, StreamSeekOrigin.Begin);
        if (stream.ReadByte() > 15)
          return true;
      }
      return false;
    }

    /// <summary>
    /// Returns either a CameraInfo from the camera table or the factory's unknown property. Callers
    /// test ModelID against UNKNOWN rather than checking for null.
    /// </summary>
    private CameraInfo IdentifyCamera(ImageStream stream)
    {
      CameraPropertyFactory factory = new CameraPropertyFactory(CreateCameraTable());
      // The byte order is fixed to little-endian before anything is read; it stays in effect for
      // the later decode of the same stream.
      stream.SetByteOrder(ByteOrder.LittleEndian);

      // The stream length is taken by seeking to the end and reading the position; the rewind
      // afterwards is required because the S2 IS probe and the decoder both read from the
      // beginning.
      stream.Seek(0L, StreamSeekOrigin.End);
      CameraRecord record = CameraRecordTable.FindByFileSize(stream.GetPosition());
      stream.Seek(0L, StreamSeekOrigin.Begin);

      // An unmatched length returns the sentinel record. Any file whose size differs by even one
      // byte from a listed size is treated as unsupported.
      if (record.ModelID == CameraModel.UNKNOWN)
        return CameraPropertyFactory.CreateUnknown();

      // FindByFileSize returns the first matching record, and A610 is listed before S2_IS, so a
      // 6573120-byte file always arrives here as A610 and only the probe can switch it.
      if (record.ModelID == CameraModel.CANON_POWERSHOT_A610 && IsCanonS2Is(stream))
        record = CameraRecordTable.FindByModelId(CameraModel.CANON_POWERSHOT_S2_IS);

      CameraInfo info = factory.FindByModelId(record.ModelID);
      // This covers models that have a size record but no CameraInfo row, such as AVT_F_201C; they
      // come back as unknown rather than with partial parameters.
      if (info.ModelID == CameraModel.UNKNOWN)
        return CameraPropertyFactory.CreateUnknown();
      return info;
    }

    private bool IsSupported(ImageStream stream)
    {
      return IdentifyCamera(stream).ModelID != CameraModel.UNKNOWN;
    }

    /// <summary>
    /// detectData is not consulted. Detection is a full identification, including a new camera
    /// table and possibly the 100-read probe.
    /// </summary>
    public override bool DetectFormat(ImageStream stream, ref IGDetectData detectData)
    {
      return IsSupported(stream);
    }

    public override DecodeContext CreateLoadOptions()
    {
      return base.CreateLoadOptions();
    }

    /// <summary>
    /// Headerless raw holds exactly one image, so the page count is constant and the stream is not
    /// read.
    /// </summary>
    public override int GetPageCount(ImageStream stream, DecodeContext options)
    {
      return 1;
    }

    /// <summary>
    /// The context has to be the RawCameraMetadata from ReadPageInfo. With any other type the `as`
    /// cast yields null and the property access throws.
    /// </summary>
    public override void DecodePage(ImGearRasterPage page, ImageStream stream, FilterContext context)
    {
      stream.Seek((context as RawCameraMetadata).PixelDataOffset, StreamSeekOrigin.Begin);
      base.DecodePage(page, stream, context);
    }

    /// <summary>
    /// No writer is returned, and WritePage below has an empty body, so saving through this format
    /// produces no output.
    /// </summary>
    public override PageWriter CreateWriter(ImGearRasterPage page, DecodeContext options, ImGearCompressions compression, ImGearSaveOptions saveOptions, bool append)
    {
      return null;
    }

    public override void WritePage(ImGearRasterPage page, ImageStream stream, int pageIndex, ImGearCompressions compression, ImGearSavingModes savingMode, ImGearSaveOptions saveOptions, DecodeContext options)
    {
    }

    /// <summary>
    /// One size-to-model mapping; FileSize is the only key FindByFileSize compares, so two records
    /// with equal sizes can be told apart only by extra logic such as IsCanonS2Is.
    /// </summary>
    public struct CameraRecord
    {
      public long FileSize;
      public CameraModel ModelID;
      public string MakerName;
      public string ModelName;
      public string UniqModelName;
      public bool JpegCompression;

      public CameraRecord(long fileSize, CameraModel modelId, string makerName, string modelName, string uniqModelName, bool jpegCompression)
      {
        FileSize = fileSize;
        ModelID = modelId;
        MakerName = makerName;
        ModelName = modelName;
        UniqModelName = uniqModelName;
        JpegCompression = jpegCompression;
      }
    }

    /// <summary>
    /// Static lookup over the size records. The order of entries matters: searches return the first
    /// match, and the UNKNOWN entry must stay last because both finders return the last element
    /// when nothing matches.
    /// </summary>
    private class CameraRecordTable
    {
      private static CameraRecord[] s_Records = new CameraRecord[]
      {
        new CameraRecord(786432L, CameraModel.AVT_F_080C, StringTables.LazyStringTableAlt.GetString(1689761835), LazyStringTable.GetString(1689761835), StringPoolTwo.DecodeEntryAlt(1689761846), false),
        new CameraRecord(1447680L, CameraModel.AVT_F_145C, LazyStringTableAlt.GetString(1689761835), StringTables.LazyStringTableAlt.GetString(1689761834), LazyStringTable.GetString(1689761834), false),
        new CameraRecord(1920000L, CameraModel.AVT_F_201C, StringTables.LazyStringTable.GetString(1689761832), LazyStringTableAlt.GetString(1689761834), StringTables.LazyStringTableAlt.GetString(1689761845), false),
        new CameraRecord(5067304L, CameraModel.AVT_F_510C, StringTables.StringPoolOne.DecodeEntry(1689761845), StringTables.LazyStringTable.GetString(1689761836), LazyStringTableAlt.GetString(1689761845), false),
        new CameraRecord(10134608L, CameraModel.AVT_F_510C_unpacked, StringPoolOne.DecodeEntry(1689761846), StringTables.StringPoolOne.DecodeEntry(1689761844), StringTables.LazyStringTable.GetString(1689761835), false),
        new CameraRecord(16157136L, CameraModel.AVT_F_810C, StringPoolTwo.DecodeEntryAlt(1689761841), StringPoolOne.DecodeEntry(1689761841), StringTables.StringPoolOne.DecodeEntry(1689761847), false),
        new CameraRecord(6553440L, CameraModel.CANON_POWERSHOT_A460, LazyStringTable.GetString(1689761845), StringPoolTwo.DecodeEntryAlt(1689761840), StringPoolOne.DecodeEntry(1689761840), false),
        new CameraRecord(6573120L, CameraModel.CANON_POWERSHOT_A610, StringTables.LazyStringTableAlt.GetString(1689761844), LazyStringTable.GetString(1689761844), StringPoolTwo.DecodeEntryAlt(1689761843), false),
        new CameraRecord(6573120L, CameraModel.CANON_POWERSHOT_S2_IS, LazyStringTableAlt.GetString(1689761844), StringTables.LazyStringTableAlt.GetString(1689761847), LazyStringTable.GetString(1689761847), false),
        new CameraRecord(9219600L, CameraModel.CANON_POWERSHOT_A620, LazyStringTable.GetString(1689761845), StringPoolTwo.DecodeEntryAlt(1689761842), StringPoolOne.DecodeEntry(1689761843), false),
        new CameraRecord(10341600L, CameraModel.CANON_POWERSHOT_A720, StringPoolOne.DecodeEntry(1689761842), StringTables.StringPoolOne.DecodeEntry(1689761846), StringTables.LazyStringTable.GetString(1689761834), false),
        new CameraRecord(10383120L, CameraModel.CANON_POWERSHOT_A630, StringTables.LazyStringTable.GetString(1689761845), LazyStringTableAlt.GetString(1689761847), StringTables.LazyStringTableAlt.GetString(1689761846), false),
        new CameraRecord(12945240L, CameraModel.CANON_POWERSHOT_A640, StringTables.LazyStringTableAlt.GetString(1689761844), LazyStringTable.GetString(1689761846), StringPoolTwo.DecodeEntryAlt(1689761853), false),
        new CameraRecord(7710960L, CameraModel.CANON_POWERSHOT_S3_IS, StringPoolTwo.DecodeEntryAlt(1689761852), StringPoolOne.DecodeEntry(1689761853), StringTables.StringPoolOne.DecodeEntry(1689761841), false),
        new CameraRecord(9243240L, CameraModel.CANON_POWERSHOT_A470, StringPoolTwo.DecodeEntryAlt(1689761852), StringPoolOne.DecodeEntry(1689761855), StringTables.StringPoolOne.DecodeEntry(1689761840), false),
        new CameraRecord(6653280L, CameraModel.CANON_POWERSHOT_A530, StringPoolTwo.DecodeEntryAlt(1689761852), StringPoolOne.DecodeEntry(1689761854), StringTables.StringPoolOne.DecodeEntry(1689761843), false),
        new CameraRecord(15636240L, CameraModel.CANON_POWERSHOT_A650, StringPoolTwo.DecodeEntryAlt(1689761852), StringPoolOne.DecodeEntry(1689761848), StringTables.StringPoolOne.DecodeEntry(1689761842), false),
        new CameraRecord(5298000L, CameraModel.CANON_POWERSHOT_SD300, StringPoolTwo.DecodeEntryAlt(1689761852), StringPoolOne.DecodeEntry(1689761851), StringTables.StringPoolOne.DecodeEntry(1689761852), false),
        new CameraRecord(15467760L, CameraModel.CANON_POWERSHOT_SX110IS, StringPoolTwo.DecodeEntryAlt(1689761852), StringPoolOne.DecodeEntry(1689761850), StringTables.StringPoolOne.DecodeEntry(1689761855), false),
        new CameraRecord(1976352L, CameraModel.CASIO_QV_2000UX, StringTables.StringPoolOne.DecodeEntry(1689761854), StringTables.LazyStringTable.GetString(1689761847), LazyStringTableAlt.GetString(1689761843), true),
        new CameraRecord(3217760L, CameraModel.CASIO_QV_3000EX, LazyStringTableAlt.GetString(1689761842), StringTables.LazyStringTableAlt.GetString(1689761840), LazyStringTable.GetString(1689761842), true),
        new CameraRecord(6218368L, CameraModel.CASIO_QV_5700, LazyStringTable.GetString(1689761853), StringPoolTwo.DecodeEntryAlt(1689761849), StringPoolOne.DecodeEntry(1689761796), true),
        new CameraRecord(6054400L, CameraModel.CASIO_QV_R41, StringPoolOne.DecodeEntry(1689761799), StringTables.StringPoolOne.DecodeEntry(1689761848), StringTables.LazyStringTable.GetString(1689761840), true),
        new CameraRecord(7530816L, CameraModel.CASIO_QV_R51, StringTables.LazyStringTable.GetString(1689761843), LazyStringTableAlt.GetString(1689761853), StringTables.LazyStringTableAlt.GetString(1689761843), true),
        new CameraRecord(7684000L, CameraModel.CASIO_QV_4000, StringTables.LazyStringTableAlt.GetString(1689761842), LazyStringTable.GetString(1689761855), StringPoolTwo.DecodeEntryAlt(1689761851), true),
        new CameraRecord(4948608L, CameraModel.CASIO_EX_S100, StringPoolTwo.DecodeEntryAlt(1689761850), StringPoolOne.DecodeEntry(1689761793), StringTables.StringPoolOne.DecodeEntry(1689761851), true),
        new CameraRecord(7542528L, CameraModel.CASIO_EX_Z50, StringTables.StringPoolOne.DecodeEntry(1689761854), StringTables.LazyStringTable.GetString(1689761853), LazyStringTableAlt.GetString(1689761855), true),
        new CameraRecord(7753344L, CameraModel.CASIO_EX_Z55, LazyStringTableAlt.GetString(1689761842), StringTables.LazyStringTableAlt.GetString(1689761852), LazyStringTable.GetString(1689761854), true),
        new CameraRecord(7426656L, CameraModel.CASIO_EX_P505, LazyStringTable.GetString(1689761853), StringPoolTwo.DecodeEntryAlt(1689761797), StringPoolOne.DecodeEntry(1689761792), true),
        new CameraRecord(9313536L, CameraModel.CASIO_EX_P600, StringPoolOne.DecodeEntry(1689761799), StringTables.StringPoolOne.DecodeEntry(1689761796), StringTables.LazyStringTable.GetString(1689761852), true),
        new CameraRecord(10979200L, CameraModel.CASIO_EX_P700, StringTables.LazyStringTable.GetString(1689761843), LazyStringTableAlt.GetString(1689761849), StringTables.LazyStringTableAlt.GetString(1689761855), true),
        new CameraRecord(5939200L, CameraModel.OLYMPUS_C770UZ, StringTables.LazyStringTable.GetString(1689761855), LazyStringTableAlt.GetString(1689761848), StringTables.LazyStringTableAlt.GetString(1689761854), true),
        new CameraRecord(4775936L, CameraModel.OLYMPUS_C740UZ, StringTables.LazyStringTable.GetString(1689761855), LazyStringTableAlt.GetString(1689761851), StringTables.LazyStringTableAlt.GetString(1689761849), true),
        new CameraRecord(0L, CameraModel.UNKNOWN, StringTables.StringPoolOne.DecodeEntry(1689761828), StringTables.LazyStringTable.GetString(1689761831), LazyStringTableAlt.GetString(1689761828), false)
      };

      /// <summary>
      /// Linear search on exact length. A zero-length file matches the sentinel's FileSize of 0 and
      /// so yields UNKNOWN, the same as a miss.
      /// </summary>
      public static CameraRecord FindByFileSize(long fileSize)
      {
        foreach (CameraRecord record in s_Records)
        {
          if (record.FileSize == fileSize)
            return record;
        }
        return s_Records[s_Records.Length - 1];
      }

      /// <summary>
      /// Looking up a model with no record, or UNKNOWN itself, returns the sentinel, so callers
      /// always receive a record with names filled in.
      /// </summary>
      public static CameraRecord FindByModelId(CameraModel modelId)
      {
        foreach (CameraRecord record in s_Records)
        {
          if (record.ModelID == modelId)
            return record;
        }
        return s_Records[s_Records.Length - 1];
      }
    }

    /// <summary>
    /// Per-model white-balance factors, each three values with the middle one fixed at 1. The
    /// UNKNOWN entry holds neutral factors and is the fallback when no model matches.
    /// </summary>
    private class WhiteBalanceTable
    {
      private static WhiteBalanceEntry[] s_Entries = new WhiteBalanceEntry[]
      {
        new WhiteBalanceEntry(CameraModel.CASIO_EX_P505, new double[] { 2.07, 1d, 1.88 }),
        new WhiteBalanceEntry(CameraModel.CASIO_EX_P600, new double[] { 1.797, 1d, 1.219 }),
        new WhiteBalanceEntry(CameraModel.CASIO_EX_P700, new double[] { 1.758, 1d, 1.504 }),
        new WhiteBalanceEntry(CameraModel.CASIO_EX_Z50, new double[] { 2.529, 1d, 1.185 }),
        new WhiteBalanceEntry(CameraModel.CASIO_EX_Z55, new double[] { 1.52, 1d, 1.316 }),
        new WhiteBalanceEntry(CameraModel.CASIO_EX_S100, new double[] { 1.631, 1d, 1.106 }),
        new WhiteBalanceEntry(CameraModel.CASIO_QV_R51, new double[] { 1.34, 1d, 1.672 }),
        new WhiteBalanceEntry(CameraModel.UNKNOWN, new double[] { 1d, 1d, 1d })
      };

      /// <summary>
      /// Returns the first entry whose model matches, otherwise the last (neutral) entry.
      /// ReadPageInfo treats that fallback as "no data" by checking ModelID.
      /// </summary>
      public static WhiteBalanceEntry FindWhiteBalance(CameraModel modelId)
      {
        foreach (WhiteBalanceEntry entry in s_Entries)
        {
          if (entry.ModelID == modelId)
            return entry;
        }
        return s_Entries[s_Entries.Length - 1];
      }
    }

    /// <summary>
    /// Pairs a model with its factor array; the array is shared by reference, which is why
    /// ReadPageInfo clones it before storing it.
    /// </summary>
    public struct WhiteBalanceEntry
    {
      public CameraModel ModelID;
      public double[] WhiteBalance;

      public WhiteBalanceEntry(CameraModel modelId, double[] whiteBalance)
      {
        ModelID = modelId;
        WhiteBalance = whiteBalance;
      }
    }

    /// <summary>
    /// Per-page state carried from ReadPageInfo to DecodePage: camera identity, names, white
    /// balance, processing flags and the pixel data offset.
    /// </summary>
    internal class RawCameraMetadata : CameraMetadata
    {
      public RawCameraMetadata()
      {
      }

      /// <summary>
      /// Replaces any previous tree with a fresh root. The camera metadata subtree is added first,
      /// and the black-level block is appended only when BuildBlackLevelMetadata returns one.
      /// </summary>
      public void BuildMetadata()
      {
        m_Metadata = new ImGearMetadataTree(ImGearMetadataFormats.CameraRaw, 1300);
        m_Metadata.Children.Add(BuildMetadataTree(false));
        // BlackLevel is passed by reference, so the builder may update this object's stored black
        // level while producing the block.
        ImGearMetadataTree block = BuildBlackLevelMetadata(ref BlackLevel);
        if (block != null)
          m_Metadata.Children.Add(block);
      }

      /// <summary>
      /// Pixel data is always reported as uncompressed, whatever the JpegCompression flag on the
      /// matched record says.
      /// </summary>
      public override ImGearCompressions GetCompression()
      {
          return ImGearCompressions.NONE;
      }
    }
  }
}
