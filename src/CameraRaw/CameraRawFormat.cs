/*
 * Detects and decodes DNG-style camera raw files on top of the TIFF filter: the TIFF metadata tree
 * is read, checked for the DNG version tag and a SubIFDs entry, and its raw sub-IFD becomes the
 * page header. DetectFormat stores the metadata in the detect data, and ReadPageInfo reuses it to
 * build a RawDecodeState holding geometry, CFA, black/white level and colour calibration.
 * CreateSensorPage and DecodePage then branch the same way: packed two-sample rows go through
 * ReadFujiRows, other uncompressed 16-bit strips go through ReadStripRows, and everything else is
 * handed back to the TIFF filter. ReadPageInfo must run before CreateSensorPage or DecodePage,
 * because both read TiffHeader from the state it returns.
 */
using ImageGear.Core;
using ImageGear.Formats;
using ImageGear.Processing;
using System;
using ImageGear.Formats.TIF;

namespace CameraRaw
{
  internal sealed partial class CameraRawFormat : FileFilter
  {
    private const int DngVersionTag = 50706;
    private const int SubIfdsTag = 330;
    private const int StripOffsetsTag = 273;
    private const int TileOffsetsTag = 324;

    /// <summary>
    /// Names of the four boolean control parameters. InitializeParameters registers them and
    /// CreateLoadOptions looks them up, so both use these same fields and the lookups stay in step.
    /// </summary>
    private static readonly string LowLevelProcessingName = StringTables.LazyStringTableAlt.GetString (1689761807);
    private static readonly string ColorSpaceConversionName = StringTables.LazyStringTable.GetString (1689761804);
    private static readonly string ToneCorrectionName = StringTables.StringPoolOne.DecodeEntry (1689761815);
    private static readonly string CameraWhiteBalanceName = StringTables.LazyStringTable.GetString (1689761798);
    // Methods
    public CameraRawFormat ()
    {
      // Format info is set before the parameters; neither step reads what the other writes.
      this.InitializeFormatInfo ();
      this.InitializeParameters ();
    }

    /// <summary>
    /// Returns the direct child of the tree whose tag matches. Only that level of the tree is
    /// searched, so tags inside sub-IFDs are not found here.
    /// </summary>
    internal static ImGearMetadataNode LookUpNode (ImGearMetadataTree tree, int tag)
    {
      return tree.Children.LookUp (tag);
    }

    private void InitializeParameters ()
    {
      // Each processing switch is registered with a default of true, so a caller that changes
      // nothing gets every processing step and camera white balance turned on.
      m_Parameters.ႨႷ (new ImGearControlParameter (LowLevelProcessingName, true));
      m_Parameters.ႨႷ (new ImGearControlParameter (ColorSpaceConversionName, true));
      m_Parameters.ႨႷ (new ImGearControlParameter (ToneCorrectionName, true));
      m_Parameters.ႨႷ (new ImGearControlParameter (CameraWhiteBalanceName, true));
    }

    public override DecodeContext CreateLoadOptions ()
    {
      // RawLoadOptions fields default to false, but each one is overwritten here from the current
      // parameter values. Casting to bool assumes each parameter still holds a boolean.
      RawLoadOptions options = new RawLoadOptions ();
      options.ApplyLowLevelProcessing = (bool)m_Parameters.GetByName (LowLevelProcessingName).Value;
      options.ApplyColorSpaceConversion = (bool)m_Parameters.GetByName (ColorSpaceConversionName).Value;
      options.ApplyToneCorrection = (bool)m_Parameters.GetByName (ToneCorrectionName).Value;
      options.UseCameraWB = (bool)m_Parameters.GetByName (CameraWhiteBalanceName).Value;
      return options;
    }

    private void InitializeFormatInfo ()
    {
      m_ID = ImGearFormats.CameraRaw;
      m_Name = StringTables.LazyStringTable.GetString (1689761850);
      m_FullName = StringTables.StringPoolOne.DecodeEntry (1689761802);
      m_DefaultExtension = StringTables.LazyStringTable.GetString (1689761793);
    }

    public override FilterContext CreateReader (ImageStream stream, int pageIndex, bool loadMetadata, DecodeContext options)
    {
      ImGearException.ThrowError (ImGearErrorCodes.WrongParameter, StringTables.LazyStringTable.GetString (1689761792));
      return new RawDecodeState (stream);
    }

    public override bool CanDecode (ImageStream stream)
    {
      ImGearException.ThrowError (ImGearErrorCodes.WrongParameter, StringTables.StringPoolOne.DecodeEntry (1689761829));
      return false;
    }

    /// <summary>
    /// Builds the decode state for one page, in this order: metadata tree, optional metadata copy,
    /// TIFF page header, raw-specific fields, then the load switches. ApplyMetadata writes into
    /// TiffHeader, so the TIFF ReadPageInfo call has to come first.
    /// </summary>
    public override FilterContext ReadPageInfo (ImageStream stream, int pageIndex, bool loadMetadata, DecodeContext options, IGDetectData detectData, ImGearLoadOptions loadOptions)
    {
      ImGearMetadataTree tree;

      RawDecodeState state = new RawDecodeState (stream);
      state.TiffFormat = (MetadataValueReader) ImGearFileFormats.Filters.Get (ImGearFormats.TaggedImageFileFormat);

      // DetectFormat and FindRawMetadata leave the parsed TIFF tree in detectData.Metadata. It is
      // reused when present, and the file is parsed again from offset 0 only when it is absent.
      tree = (ImGearMetadataTree)detectData.Metadata.Child;
      if (tree == null)
      {
        tree = state.TiffFormat.ReadMetadataTree(stream, 0L);
        if (tree == null)
        {
          ImGearException.ThrowError (ImGearErrorCodes.NotSupportedFormat, StringTables.StringPoolOne.DecodeEntry (1689761830));
        }
      }
      if (loadMetadata)
      {
        // The state gets a clone, so later changes made through the page metadata do not touch the
        // tree that ApplyMetadata reads below.
        state.SetMetadata ((ImGearMetadataTree)tree.Clone ());
      }

      MetadataValueReader.ႰႭႳ tiffOptions = new MetadataValueReader.ႰႭႳ ();
      state.TiffHeader = (MetadataValueReader.TiffPageInfo)state.TiffFormat.ReadPageInfo (stream, pageIndex, loadMetadata, tiffOptions, detectData, loadOptions);
      state.ApplyMetadata (tree, options);

      // options must be a RawLoadOptions, such as the one built by CreateLoadOptions. Any other
      // DecodeContext type makes this cast throw.
      RawLoadOptions rawOptions = (RawLoadOptions)options;
      state.options = new RawLoadOptions ();
      state.ApplyLowLevelProcessing = rawOptions.ApplyLowLevelProcessing;
      state.ApplyColorSpaceConversion = rawOptions.ApplyColorSpaceConversion;
      state.ApplyToneCorrection = rawOptions.ApplyToneCorrection;
      state.UseCameraWB = rawOptions.UseCameraWB;
      return state;
    }

    /// <summary>
    /// Returns the first child tagged SubIFDs (330) that is itself a tree, meaning the parsed raw
    /// sub-IFD. If there is none it returns null, and ApplyMetadata then treats the top-level IFD
    /// as the raw image.
    /// </summary>
    private static ImGearMetadataTree FindRawImageTree (ImGearMetadataTree tree)
    {
      foreach (ImGearMetadataNode node in tree.Children)
      {
        if (node.Tag == SubIfdsTag && node is ImGearMetadataTree)
        {
          return (ImGearMetadataTree)node;
        }
      }
      return null;
    }

    /// <summary>
    /// Picks the page layout in the same order DecodePage uses, so the buffer matches the reader
    /// that fills it. Packed data gets a 16-bit grayscale page of DecodeWidth × DecodeHeight, which
    /// is the rotated canvas computed in ApplyMetadata, not the sensor size.
    /// </summary>
    public override ImGearRasterPage CreateSensorPage (FilterContext context)
    {
      RawDecodeState state = context as RawDecodeState;
      ImGearRasterPage page = null;
      if (state.HasPackedData ())
      {
        ImGearColorSpace grayScale = new ImGearColorSpace (ImGearColorSpaceIDs.GrayScale);
        page = new ImGearRasterPage (new ImGearSize (state.DecodeWidth, state.DecodeHeight), grayScale, new int[] {
                  16
              });
      }
      else if (state.TiffHeader.BitsPerSample [0] == 16)
      {
        // With CFA layout 2 but no packed data, the page is still one 16-bit gray channel.
        // Otherwise the header's BitsPerSample array is passed through as the channel depths.
        if (state.CFA_layout == 2)
        {
          page = new ImGearRasterPage (new ImGearSize (state.TiffHeader.Width, state.TiffHeader.Height), new ImGearColorSpace (ImGearColorSpaceIDs.GrayScale), new int[] {
                      16
                  });
        }
        else
        {
          page = new ImGearRasterPage (new ImGearSize (state.TiffHeader.Width, state.TiffHeader.Height), new ImGearColorSpace (ImGearColorSpaceIDs.GrayScale), state.TiffHeader.BitsPerSample);
        }
      }
      else
      {
        // let TIFF format handle that file if it can
        page = state.TiffFormat.CreateSensorPage (state.TiffHeader);
      }
      // Metadata and resolution are attached whichever branch built the page, including pages made
      // by the TIFF filter.
      page.Metadata.Child = state.GetMetadata();
      page.DIB.ImageResolution = state.TiffHeader.Resolution;
      return page;
    }

    public override void DecodePage (ImGearRasterPage page, ImageStream stream, FilterContext context)
    {
      RawDecodeState state = context as RawDecodeState;
      // The same three-way test as CreateSensorPage. Only uncompressed 16-bit data that has strip
      // offsets is read here; compressed or tiled 16-bit data falls through to the TIFF decoder,
      // which fills the page built above.
      if (state.HasPackedData ())
      {
        ReadFujiRows ((DibBuffer)page.DIB, stream, state);
      }
      else if (state.TiffHeader.BitsPerSample [0] == 16 && state.TiffHeader.Compression == ImGearTIFFCompression.NoCompression && state.TiffHeader.StripOffsets != null)
      {
        ReadStripRows ((DibBuffer)page.DIB, stream, state);
      }
      else
      {
        state.TiffFormat.DecodePage (page, stream, state.TiffHeader);
      }
    }

    /// <summary>
    /// A tree counts as raw only if it has both DNGVersion (50706) and SubIFDs (330) at the top
    /// level, plus either StripOffsets or TileOffsets. For example, a plain TIFF with strips but no
    /// DNG version tag returns false.
    /// </summary>
    private bool HasRawTags (ImGearMetadataTree tree)
    {
      if (LookUpNode (tree, DngVersionTag) == null)
        return false;
      if (LookUpNode (tree, SubIfdsTag) == null)
        return false;
      if (LookUpNode (tree, StripOffsetsTag) != null)
        return true;
      return LookUpNode (tree, TileOffsetsTag) != null;
    }

    /// <summary>
    /// Runs TIFF detection, then parses the IFD tree at offset 0. A non-empty tree is wrapped in a
    /// TIFF metadata head and stored in detectData before CfaCatalog.LoadMetadata is called with
    /// it. A tree with no children is treated like a failed parse and gives null.
    /// </summary>
    public static ImGearMetadataTree FindRawMetadata (ImageStream stream, ref IGDetectData detectData)
    {
      MetadataValueReader tiffFormat = (MetadataValueReader) ImGearFileFormats.Filters.Get (ImGearFormats.TaggedImageFileFormat);
      if (!tiffFormat.DetectFormat (stream, ref detectData))
        return null;
      ImGearMetadataTree tree = tiffFormat.ReadMetadataTree(stream, 0L);
      if (tree == null)
        return null;
      if (tree.Children.Count > 0)
      {
        ImGearMetadataHead head = new ImGearMetadataHead (ImGearMetadataFormats.TaggedImageFileFormat);
        head.Child = tree;
        detectData.Metadata = head;
        CfaCatalog.LoadMetadata (stream, detectData, 0L);
        return tree;
      }
      return null;
    }

    public override bool DetectFormat (ImageStream stream, ref IGDetectData detectData)
    {
      // When an earlier detector already left TIFF metadata in detectData, that tree is checked
      // directly and the stream is not read again.
      if (detectData.Metadata != null && detectData.Metadata.Format == ImGearMetadataFormats.TaggedImageFileFormat)
      {
        return HasRawTags ((ImGearMetadataTree)detectData.Metadata.Child);
      }
      ImGearMetadataTree tree = FindRawMetadata (stream, ref detectData);
      if (tree == null)
        return false;

      return HasRawTags (tree);
    }

    public override IFormatReader CreateTileReader (ImageStream stream, int pageIndex, bool loadMetadata, DecodeContext options)
    {
      // The tile reader gets its header from the TIFF filter reading page 0 of the stream.
      // ReadThumbnail and the reader-based WritePage below both delegate to that filter and
      // header.
      return new RawPageSource (stream);
    }

    public override ImGearRasterPage ReadThumbnail (IFormatReader reader)
    {
      RawPageSource source = (RawPageSource)reader;
      // The page is built by the TIFF filter from the plain TIFF header, so none of the
      // raw-specific layouts in CreateSensorPage apply here.
      return source.m_TIFFormat.CreateSensorPage (source.m_TIFHeader);
    }

    public override void WritePage (ImGearRasterPage page, ImageStream stream, IFormatReader reader)
    {
      RawPageSource source = (RawPageSource)reader;
      // Fills the page through the TIFF decoder, using the header that RawPageSource read.
      source.m_TIFFormat.DecodePage (page, stream, source.m_TIFHeader);
    }

    public override int GetPageCount (ImageStream stream, DecodeContext options)
    {
      // Raw files are always reported as a single page, so pageIndex values passed to the other
      // methods are not checked against a count.
      return 1;
    }

    public override bool CanSaveHeader (FilterContext context)
    {
      return false;
    }

    /// <summary>
    /// Writes one sensor sample into the decode buffer and always advances index by 2. Packed rows
    /// hold two samples per pixel, and only the first of each pair is used. When FujiWidth is
    /// positive, the sample is moved onto a 45-degree rotated grid. Example with FujiWidth 2: row 0
    /// columns 0..3 land at (1,0), (1,1), (0,1), (0,2), and row 2 column 0 lands at (3,2). Targets
    /// at or past DecodeHeight or DecodeWidth are dropped.
    /// </summary>
    private void PlaceFujiSample (int row, int col, short [] samples, ref int index, short [] target, RawDecodeState state, int stride)
    {
      int marginTop = state.MarginTop;
      int marginLeft = state.MarginLeft;

      row -= marginTop; col -= marginLeft;
      int targetRow = row;
      int targetCol = col;
      if (state.FujiWidth > 0)
      {
        targetRow = row + state.FujiWidth - 1 - (col >> 1);
        // Operator precedence makes this (col + 1) >> 1, so columns 0 and 1 map to 0 and 1, and
        // columns 2 and 3 map to 1 and 2.
        targetCol = row + (col + 1 >> 1);
      }
      // Only the upper bounds are checked. Both coordinates are non-negative only when the margins
      // do not exceed the current row and column.
      if (targetRow < state.DecodeHeight && targetCol < state.DecodeWidth)
        target [targetRow * stride + targetCol] = samples [index];
      index = index + 2;
    }

    /// <summary>
    /// Reads one uncompressed strip of packed rows, SensorHeight rows of Width × SamplesPerPixel
    /// 16-bit values, and scatters them through PlaceFujiSample. Data below 9 bits per sample, or
    /// split across several strips, raises an error before any read.
    /// </summary>
    private void ReadFujiRows (DibBuffer dib, ImageStream stream, RawDecodeState state)
    {
      if (state.TiffHeader.BitsPerSample [0] < 9)
      {
        ImGearException.ThrowError (ImGearErrorCodes.NotSupportedFormat, StringTables.StringPoolOne.DecodeEntry (1689761813));
      }
      if (state.TiffHeader.StripOffsets.Length > 1)
      {
        ImGearException.ThrowError (ImGearErrorCodes.NotSupportedDecoding, StringTables.LazyStringTableAlt.GetString (1689761799));
      }

      // The whole image is addressed through the content array of raster row 0, with
      // GetRasterLength() as the step between target rows, so PlaceFujiSample can write to any
      // row.
      int stride = dib.GetRasterLength();
      // Two bytes per sample. For example, Width 2000 with 2 samples per pixel reads 8000 bytes
      // per row.
      int dataSize = state.TiffHeader.Width * state.TiffHeader.SamplesPerPixel * 2;
      byte [] array = new byte [dataSize];
      stream.Seek(state.TiffHeader.StripOffsets [0], StreamSeekOrigin.Begin);
      ImGearArrayRef raster = dib.GetRaster (0);
      short [] target = (short [])raster.Content;

      for (int row = 0; row < state.SensorHeight; ++row)
      {
        if (state.TiffHeader.BitsPerSample [0] != 16)
        {
          ImGearException.ThrowError (ImGearErrorCodes.NotSupportedDecoding, StringTables.LazyStringTable.GetString (1689761795));
          continue;
        }
        stream.Read(array, 0, dataSize);
        // Bytes are turned into 16-bit values using the stream's byte order, which matches the
        // TIFF header's II/MM setting.
        short [] samples = ArrayHelper.ToInt16Array (state.TiffHeader.Width * state.TiffHeader.SamplesPerPixel, array, 0, stream.GetByteOrder());
        int index = 0;
        for (int col = 0; col < state.SensorWidth; ++col)
        {
          PlaceFujiSample (row, col, samples, ref index, target, state, stride);
        }
      }
    }

    /// <summary>
    /// Reads a single uncompressed strip row by row, straight into the page. Each stream row holds
    /// Width × SamplesPerPixel 16-bit values, and only the first sample of each pixel is kept. For
    /// example, with 3 samples per pixel, output column 5 takes samples[15].
    /// </summary>
    private void ReadStripRows (DibBuffer dib, ImageStream stream, RawDecodeState state)
    {
      if (state.TiffHeader.BitsPerSample [0] < 9)
      {
        ImGearException.ThrowError (ImGearErrorCodes.NotSupportedFormat, StringTables.LazyStringTableAlt.GetString (1689761805));
      }
      if (state.TiffHeader.StripOffsets.Length > 1)
      {
        ImGearException.ThrowError (ImGearErrorCodes.NotSupportedDecoding, StringTables.StringPoolOne.DecodeEntry (1689761812));
      }

      int dataSize = state.TiffHeader.Width * state.TiffHeader.SamplesPerPixel * 2;
      byte [] array = new byte [dataSize];
      stream.Seek(state.TiffHeader.StripOffsets [0], StreamSeekOrigin.Begin);

      // The read buffer is reused for every row, so each row is converted before the next Read
      // overwrites it.
      for (int row = 0; row < state.TiffHeader.Height; ++row)
      {
        stream.Read(array, 0, dataSize);
        short [] samples = ArrayHelper.ToInt16Array (state.TiffHeader.Width * state.TiffHeader.SamplesPerPixel, array, 0, stream.GetByteOrder());
        ImGearArrayRef raster = dib.GetRaster (row);
        short [] target = (short [])raster.Content;
        for (int col = 0; col < state.TiffHeader.Width; ++col)
        {
          // raster.Offset is added because a row's content array can start partway into a shared
          // buffer.
          target [raster.Offset + col] = samples [state.TiffHeader.SamplesPerPixel * col];
        }
      }
    }


    public override PageWriter CreateWriter (ImGearRasterPage page, DecodeContext options, ImGearCompressions compression, ImGearSaveOptions saveOptions, bool append)
    {
      return null;
    }

    public override void WritePage (ImGearRasterPage page, ImageStream stream, int pageIndex, ImGearCompressions compression, ImGearSavingModes savingMode, ImGearSaveOptions saveOptions, DecodeContext options)
    {
    }

    /// <summary>
    /// Tile and thumbnail source that keeps the TIFF filter and its page-0 header for the whole
    /// stream, with no raw processing.
    /// </summary>
    internal class RawPageSource : IFormatReader
    {
      // Fields
      public FilterContext m_TIFHeader;
      public FileFilter m_TIFFormat;

      // Methods
      public RawPageSource (ImageStream stream)
      {
        // ReadPageInfo expects the stream at the file header, so the stream is rewound first.
        stream.Seek(0L, StreamSeekOrigin.Begin);
        this.m_TIFFormat = ImGearFileFormats.Filters.Get (ImGearFormats.TaggedImageFileFormat);
        this.m_TIFHeader = this.m_TIFFormat.ReadPageInfo (stream, 0, true, this.m_TIFFormat.CreateLoadOptions (), new IGDetectData (), new ImGearLoadOptions ());
      }

      public override ImGearCompressions GetCompression ()
      {
        return this.m_TIFHeader.GetCompression ();
      }
    }
    /// <summary>
    /// Colour data read from the DNG tags by ReadColorCalibration. A null array or point means the
    /// tag was missing, and a missing illuminant is stored as Unknown.
    /// </summary>
    internal class ColorCalibration
    {
      // Fields
      public double [] AnalogBalance = null;
      public double [,] CameraCalibration1 = null;
      public double [,] XYZToCam1 = null;
      public ImGearIlluminant Illuminant1;
      public double [,] CameraCalibration2 = null;
      public double [,] XYZToCam2 = null;
      public ImGearIlluminant Illuminant2;
      public double [] NeutralColor = null;
      public ImGearDoublePoint WhiteXY = null;
      public bool KeepLinear;
    }

    /// <summary>
    /// State shared by ReadPageInfo, CreateSensorPage and DecodePage for one page. TiffHeader
    /// describes the raw sub-IFD after ApplyMetadata rewrites it, and the Sensor fields come from
    /// that header's size. The Decode fields and FujiWidth are set only for packed CFA-layout-2
    /// data; otherwise they stay 0.
    /// </summary>
    internal class RawDecodeState : FilterContext
    {
      // Fields
      public MetadataValueReader.TiffPageInfo TiffHeader;
      public MetadataValueReader TiffFormat;
      public RawLoadOptions options;
      public int FujiWidth;
      public int DecodeMarginLeft;
      public int DecodeMarginTop;
      public int DecodeHeight;
      public int DecodeWidth;
      public double [] DefaultScale = null;
      public int [] DefaultCropSize = null;
      public int [] DefaultCropOrigin = null;
      public int ImageHeight;
      public int ImageWidth;
      public int SensorHeight;
      public int SensorWidth;
      public int MarginTop;
      public int MarginLeft;
      public double [] WhiteBalance = null;
      public int [] BlackLevel = null;
      public uint WhiteLevel;
      /// <summary>
      /// Comes from the CFALayout tag and stays 0 when the tag is absent. Value 2 together with
      /// uncompressed two-sample pixels selects the packed path.
      /// </summary>
      public int CFA_layout;
      public string Make = string.Empty;
      public string DateTime = string.Empty;
      public string UniqCameraModel = string.Empty;

      public bool ApplyLowLevelProcessing = false;
      public bool ApplyColorSpaceConversion = false;
      public bool ApplyToneCorrection = false;
      public bool UseCameraWB = false;

      public ImageStream Stream = null;
      public ImGearMetadataTree m_TifTree = null;
      public ImGearCFAColor [,] CFAColor = null;
      public BlackLevelData BlackLev;
      public uint WhiteLev = 0;
      public int [] Active_area = null;
      public int BayerGreenSplit = 0;
      public ImGearRectangle BlackLevelRect = new ImGearRectangle (0, 0, 0, 0);
      public ColorCalibration Calibration = null;
      public ExposureAdjustment Adjustment = null;
      public short [] LinTable = null;

      // Methods
      public RawDecodeState (ImageStream stream)
      {
        Stream = stream;
      }

      /// <summary>
      /// Needs TiffHeader and CFA_layout to be filled in first, so it is only meaningful after
      /// ApplyMetadata. The test is the same one ApplyMetadata uses to set up FujiWidth and the
      /// decode size.
      /// </summary>
      public bool HasPackedData ()
      {
        if (this.TiffHeader.Compression == ImGearTIFFCompression.NoCompression &&
            this.TiffHeader.SamplesPerPixel == 2 &&
            this.CFA_layout == 2)
        {
          return true;
        }
        return false;
      }

      /// <summary>
      /// Builds the black level from BlackLevelRepeatDim, BlackLevelPattern and the per-row and
      /// per-column delta tags. A missing repeat dimension means a 1×1 pattern, and negative
      /// dimensions raise an error. Example: dims {2,2} and values 64, 65, 66, 67 give Pattern[1,0]
      /// = 66.
      /// </summary>
      private BlackLevelData ReadBlackLevel (ImGearMetadataTree tree)
      {
        BlackLevelData blackLevel = new BlackLevelData ();
        ImGearMetadataLeaf repeatDim = tree.Children.GetLeafByTag(ImGearTIFTagIDs.BlackLevelRepeatDim);
        ImGearMetadataLeaf level = tree.Children.GetLeafByTag(ImGearTIFTagIDs.BlackLevelPattern);
        if (level != null)
        {
          short [] dims = repeatDim != null ? (short [])repeatDim.Data : new short [] { 1, 1 };
          if (dims.Length < 2 || dims [0] < 0 || dims [1] < 0)
          {
            ImGearException.ThrowError (ImGearErrorCodes.InvalidFormattedData);
          }

          ImGearRationalInt [] values;
          // The pattern tag can arrive as one rational, a scalar, a short or int array, or a
          // rational array. Every form is turned into rationals with denominator 1 so the fill
          // loop below handles them all the same way.
          if (level.Data is ImGearRationalInt)
          {
            values = new ImGearRationalInt [1];
            values [0] = (ImGearRationalInt)level.Data;
          }
          else if (level.Data is short || level.Data is int)
          {
            values = new ImGearRationalInt [1];
            values [0].Numerator = Convert.ToInt32 (level.Data);
            values [0].Denominator = 1;
          }
          else if (level.Data is short [])
          {
            short [] shortValues = level.Data as short [];
            values = new ImGearRationalInt [shortValues.Length];
            for (int i = 0; i < shortValues.Length; ++i)
            {
              values [i].Numerator = shortValues [i];
              values [i].Denominator = 1;
            }
          }
          else if (level.Data is int [])
          {
            int [] intValues = level.Data as int [];
            values = new ImGearRationalInt [intValues.Length];
            for (int i = 0; i < intValues.Length; ++i)
            {
              values [i].Numerator = intValues [i];
              values [i].Denominator = 1;
            }
          }
          else
          {
            values = (ImGearRationalInt [])level.Data;
          }

          // There must be at least rows × cols values; extra values are ignored. Zero dimensions
          // pass the checks above and give an empty pattern.
          if (values == null || values.Length < dims [0] * dims [1])
          {
            ImGearException.ThrowError (ImGearErrorCodes.InvalidFormattedData);
          }

          blackLevel.Pattern = new int [dims [0], dims [1]];
          for (int row = 0; row < dims [0]; ++row)
          {
            for (int col = 0; col < dims [1]; ++col)
            {
              // Rational values are truncated toward zero after converting to double, so 129/2
              // becomes 64.
              blackLevel.Pattern [row, col] = (int)values [row * dims [1] + col].ToDouble ();
            }
          }
        }

        ImGearMetadataLeaf deltaH = tree.Children.GetLeafByTag(ImGearTIFTagIDs.BlackLevelDeltaH);
        if (deltaH != null)
        {
          ImGearRationalInt [] deltas = (ImGearRationalInt [])deltaH.Data;
          blackLevel.DeltaH = new int [deltas.GetLength (0)];
          for (int i = 0; i < deltas.GetLength (0); ++i)
          {
            blackLevel.DeltaH [i] = (int)deltas [i].ToDouble ();
          }
        }
        ImGearMetadataLeaf deltaV = tree.Children.GetLeafByTag(ImGearTIFTagIDs.BlackLevelDeltaV);
        if (deltaV != null)
        {
          ImGearRationalInt [] deltas = (ImGearRationalInt [])deltaV.Data;
          blackLevel.DeltaV = new int [deltas.GetLength (0)];
          for (int i = 0; i < deltas.GetLength (0); ++i)
          {
            blackLevel.DeltaV [i] = (int)deltas [i].ToDouble ();
          }
        }
        return blackLevel;
      }

      /// <summary>
      /// A missing WhiteLevel tag gives 65535. A short array supplies its first entry. Any other
      /// value is cut to 16 bits, so 70000 would become 4464.
      /// </summary>
      private UInt32 ReadWhiteLevel (ImGearMetadataTree tree)
      {
        ImGearMetadataNode node = tree.Children.GetLeafByTag(ImGearTIFTagIDs.WhiteLevel);
        if (node == null)
          return 65535;
        object data = (node as ImGearMetadataLeaf).Data;
        if (data is short [])
        {
          return (ushort)MetadataValueReader.ToShortArray (data) [0];
        }
        int value = MetadataValueReader.ToInt32 (data);
        return (ushort)value;
      }
      /// <summary>
      /// Returns null when there is no repeat-dimension tag. Otherwise both dimensions must be
      /// positive, and the CFAPattern bytes must cover rows × cols, filled row by row. Example:
      /// dims {2,2} puts pattern[2] at colors[1,0].
      /// </summary>
      private ImGearCFAColor [,] ReadCfaPattern (ImGearMetadataTree tree)
      {
        int rows = 0, cols = 0;
        ImGearCFAColor [,] colors = null;
        ImGearMetadataNode node = tree.Children.GetLeafByTag(ImGearTIFTagIDs.CFARepeatPatternDim);
        if (node == null)
          return null;
        object data = (node as ImGearMetadataLeaf).Data;
        short [] dims = data as short [];
        if (dims == null || dims.Length < 2 || dims [0] <= 0 || dims [1] <= 0)
        {
          ImGearException.ThrowError (ImGearErrorCodes.InvalidFormattedData);
        }
        rows = dims [0];
        cols = dims [1];
        node = tree.Children.GetLeafByTag(ImGearTIFTagIDs.CFAPattern);
        byte [] pattern = node != null ? (node as ImGearMetadataLeaf).Data as byte [] : null;
        if (pattern == null || pattern.Length < rows * cols)
        {
          ImGearException.ThrowError (ImGearErrorCodes.InvalidFormattedData);
        }
        colors = new ImGearCFAColor [rows, cols];

        for (int row = 0; row < rows; ++row)
        {
          for (int col = 0; col < cols; ++col)
          {
            colors [row, col] = (ImGearCFAColor)pattern [row * cols + col];
          }
        }

        return colors;
      }

      /// <summary>
      /// Each matrix tag is read as rows of 3, with rows = length / 3, so 9 rationals make a 3×3
      /// matrix. ColorMatrix1 sets colorPlanes; if it is missing, ColorMatrix2 sets it.
      /// ColorMatrix2 is trimmed to that many rows, and the two per-plane vectors are sized to it.
      /// </summary>
      private ColorCalibration ReadColorCalibration (ImGearMetadataTree tree)
      {
        ColorCalibration calibration = new ColorCalibration ();
        int rows = 3;
        int colorPlanes = 0;
        ImGearMetadataLeaf node = tree.Children.GetLeafByTag(ImGearTIFTagIDs.CameraCalibration1);
        if (node != null)
        {
          ImGearRationalInt [] values = node.Data as ImGearRationalInt [];
          // The CameraCalibration matrices are read before ColorMatrix1, so they never change
          // colorPlanes.
          rows = values.Length / 3;
          calibration.CameraCalibration1 = new double [rows, 3];
          for (int row = 0; row < rows; ++row)
            for (int col = 0; col < 3; ++col)
            {
              calibration.CameraCalibration1 [row, col] = values [row * 3 + col].ToDouble ();
            }
        }

        node = tree.Children.GetLeafByTag(ImGearTIFTagIDs.CameraCalibration2);
        if (node != null)
        {
          ImGearRationalInt [] values = node.Data as ImGearRationalInt [];
          rows = values.Length / 3;
          calibration.CameraCalibration2 = new double [rows, 3];
          for (int row = 0; row < rows; ++row)
            for (int col = 0; col < 3; ++col)
            {
              calibration.CameraCalibration2 [row, col] = values [row * 3 + col].ToDouble ();
            }
        }

        node = tree.Children.GetLeafByTag(ImGearTIFTagIDs.ColorMatrix1);
        if (node != null)
        {
          ImGearRationalInt [] values = node.Data as ImGearRationalInt [];
          rows = colorPlanes = values.Length / 3;
          calibration.XYZToCam1 = new double [rows, 3];
          for (int row = 0; row < rows; ++row)
            for (int col = 0; col < 3; ++col)
            {
              calibration.XYZToCam1 [row, col] = values [row * 3 + col].ToDouble ();
            }
        }

        node = tree.Children.GetLeafByTag(ImGearTIFTagIDs.CalibrationIlluminant1);
        if (node != null)
        {
          calibration.Illuminant1 = (ImGearIlluminant)(short)node.Data;
        }
        else
        {
          calibration.Illuminant1 = ImGearIlluminant.Unknown;
        }

        node = tree.Children.GetLeafByTag(ImGearTIFTagIDs.ColorMatrix2);
        if (node != null)
        {
          ImGearRationalInt [] values = node.Data as ImGearRationalInt [];
          rows = values.Length / 3;
          if (colorPlanes <= 0)
          {
            colorPlanes = rows;
          }
          // A ColorMatrix2 with more rows than ColorMatrix1 is cut down. For example, 12 values
          // against 3 planes keep only the first 9.
          if (rows > colorPlanes)
          {
            rows = colorPlanes;
          }
          calibration.XYZToCam2 = new double [rows, 3];
          for (int row = 0; row < rows; ++row)
            for (int col = 0; col < 3; ++col)
            {
              calibration.XYZToCam2 [row, col] = values [row * 3 + col].ToDouble ();
            }
        }

        node = tree.Children.GetLeafByTag(ImGearTIFTagIDs.CalibrationIlluminant2);
        if (node != null)
        {
          calibration.Illuminant2 = (ImGearIlluminant)(short)node.Data;
        }
        else
        {
          calibration.Illuminant2 = ImGearIlluminant.Unknown;
        }

        node = tree.Children.GetLeafByTag(ImGearTIFTagIDs.AnalogBalance);
        if (node != null)
        {
          ImGearRationalInt [] values = node.Data as ImGearRationalInt [];
          int count;
          if (colorPlanes > 0)
          {
            count = colorPlanes;
          }
          else
          {
            count = values.Length;
          }

          // The vector is fitted to colorPlanes: missing entries become 1 and extra values are
          // dropped. Example: 3 planes with values 0.5 and 2.0 give 0.5, 2.0, 1.
          int limit = Math.Min (count, values.Length);
          calibration.AnalogBalance = new double [count];
          for (int i = 0; i < limit; ++i)
          {
            calibration.AnalogBalance [i] = values [i].ToDouble ();
          }
          if (count > values.Length)
          {
            for (int i = values.Length; i < count; ++i)
            {
              calibration.AnalogBalance [i] = 1;
            }
          }
        }

        node = tree.Children.GetLeafByTag(ImGearTIFTagIDs.AsShotNeutral);
        if (node != null)
        {
          ImGearRationalInt [] values = node.Data as ImGearRationalInt [];
          int count;
          if (colorPlanes > 0)
          {
            count = colorPlanes;
          }
          else
          {
            count = values.Length;
          }

          // AsShotNeutral is fitted to colorPlanes the same way AnalogBalance is, with 1 as the
          // neutral filler.
          int limit = Math.Min (count, values.Length);
          calibration.NeutralColor = new double [count];
          for (int i = 0; i < limit; ++i)
          {
            calibration.NeutralColor [i] = values [i].ToDouble ();
          }
          if (count > values.Length)
          {
            for (int i = values.Length; i < count; ++i)
            {
              calibration.NeutralColor [i] = 1;
            }
          }
        }

        node = tree.Children.GetLeafByTag(ImGearTIFTagIDs.AsShotWhiteXY);
        if (node != null)
        {
          ImGearRationalInt [] values = node.Data as ImGearRationalInt [];
          // Only the first two rationals are used, as the x and y of the white point.
          calibration.WhiteXY = new ImGearDoublePoint (values [0].ToDouble (), values [1].ToDouble ());
        }

        calibration.KeepLinear = false;

        return calibration;
      }

      /// <summary>
      /// Returns 0 when the tag is missing or its data is not a boxed int. Other integer types,
      /// such as short, also give 0.
      /// </summary>
      private int ReadBayerGreenSplit (ImGearMetadataTree tree)
      {
        ImGearMetadataNode node = tree.Children.GetLeafByTag(ImGearTIFTagIDs.BayerGreenSplit);
        if (node == null)
          return 0;
        object data = (node as ImGearMetadataLeaf).Data;
        if (!(data is int))
          return 0;
        return (int)data;
      }

      /// <summary>
      /// Fills the state from the metadata tree. Image tags (size, crop, scale, linearization,
      /// active area, CFA, levels) come from the raw sub-IFD. Orientation, colour calibration and
      /// exposure come from the top-level IFD. Without a SubIFDs entry, the top-level IFD serves as
      /// the raw image and calibration and exposure are left null.
      /// </summary>
      public void ApplyMetadata (ImGearMetadataTree tree, DecodeContext options)
      {
        ImGearMetadataTree rawTree = CameraRawFormat.FindRawImageTree (tree);
        if (rawTree == null)
        {
          rawTree = tree;
          Calibration = null;
          Adjustment = null;
        }
        else
        {
          Calibration = ReadColorCalibration (tree);
          Adjustment = new ExposureAdjustment (tree);
        }
        if (rawTree != null)
        {
          // The header's metadata is replaced with clones of the raw IFD's entries, and then
          // handed to TiffHeader.ႷႥ. Height and Width are read from TiffHeader only after that
          // call, so the sensor size is that of the raw sub-IFD.
          TiffHeader.SetMetadata (new ImGearMetadataTree (ImGearMetadataFormats.TaggedImageFileFormat, 20));
          foreach (ImGearMetadataNode node in rawTree.Children)
          {
            TiffHeader.GetMetadata().Children.Add (node.Clone ());
          }
          TiffHeader.ႷႥ (new MetadataValueReader.ႰႭႳ (), Stream);
          m_TifTree = rawTree;
          SensorHeight = TiffHeader.Height;
          SensorWidth = TiffHeader.Width;
          ImGearMetadataLeaf leaf;
          {
            leaf = rawTree.Children.GetLeafByTag(ImGearTIFTagIDs.DefaultScale);
            if (leaf != null)
            {
              ImGearRationalInt [] scale = leaf.Data as ImGearRationalInt [];
              // DefaultScale is read as at least two rationals, horizontal first.
              DefaultScale = new double [] {
                              scale[0].ToDouble(),
                              scale[1].ToDouble()
                          };
            }
            leaf = rawTree.Children.GetLeafByTag(ImGearTIFTagIDs.DefaultCropOrigin);
            if (leaf != null)
            {
              DefaultCropOrigin = MetadataValueReader.ToInt32Array (leaf.Data);
            }
            leaf = rawTree.Children.GetLeafByTag(ImGearTIFTagIDs.DefaultCropSize);
            if (leaf != null)
            {
              DefaultCropSize = MetadataValueReader.ToInt32Array (leaf.Data);
            }
            leaf = tree.Children.GetLeafByTag(ImGearTIFTagIDs.Orientation);
            if (leaf != null)
            {
              TiffHeader.Orientation = (ImGearOrientationModes) MetadataValueReader.ToInt32 (leaf.Data);
            }
            leaf = rawTree.Children.GetLeafByTag(ImGearTIFTagIDs.CameraRawLinearizationTable);
            if (leaf != null)
            {
              LinTable = MetadataValueReader.ToShortArray (leaf.Data);
            }
            else
            {
              LinTable = null;
            }
            leaf = rawTree.Children.GetLeafByTag(ImGearTIFTagIDs.ActiveArea);
            if (leaf != null)
            {
              Active_area = MetadataValueReader.ToInt32Array (leaf.Data);
            }
            else
            {
              Active_area = null;
            }
            leaf = rawTree.Children.GetLeafByTag(ImGearTIFTagIDs.CFALayout);
            if (leaf != null)
            {
              CFA_layout = MetadataValueReader.ToInt32 (leaf.Data);
            }
            if (CFA_layout == 2 &&
                TiffHeader.Compression == ImGearTIFFCompression.NoCompression &&
                TiffHeader.SamplesPerPixel == 2)
            {
              // Packed layout-2 data is decoded onto a rotated canvas. Example: a 4×3 sensor gives
              // FujiWidth (4+1)/2 = 2, DecodeWidth 3+2 = 5 and DecodeHeight 4, which is just
              // enough for the diagonal mapping in PlaceFujiSample.
              FujiWidth = (SensorWidth + 1) / 2;
              DecodeWidth = SensorHeight + FujiWidth;
              DecodeHeight = DecodeWidth - 1;
              DecodeMarginLeft = 0;
              DecodeMarginTop = 0;
              // The packed path uses this fixed 2×2 colour layout in place of the file's CFA tags.
              CFAColor = new ImGearCFAColor [2, 2];
              CFAColor [0, 0] = ImGearCFAColor.Green;
              CFAColor [0, 1] = ImGearCFAColor.Blue;
              CFAColor [1, 0] = ImGearCFAColor.Red;
              CFAColor [1, 1] = ImGearCFAColor.Green;
            }
            else
            {
              CFAColor = ReadCfaPattern (rawTree);
            }
            BlackLev = ReadBlackLevel (rawTree);
            WhiteLev = ReadWhiteLevel (rawTree);
            // The image size starts equal to the sensor size. Crop and scale values are kept apart
            // in DefaultCropOrigin, DefaultCropSize and DefaultScale.
            ImageWidth = SensorWidth;
            ImageHeight = SensorHeight;
            BayerGreenSplit = ReadBayerGreenSplit (rawTree);
          }

        }

      }


      public override ImGearCompressions GetCompression ()
      {
        return TiffHeader.GetCompression ();
      }
      /// <summary>
      /// The state keeps whatever tree it is given, and ReadPageInfo only calls this when metadata
      /// loading was requested.
      /// </summary>
      public void SetMetadata (ImGearMetadataTree tree)
      {
        m_Metadata = tree;
      }
    }

    /// <summary>
    /// Options object for raw decoding. Every flag defaults to false here; CreateLoadOptions copies
    /// the current parameter values into it, and ReadPageInfo copies those values onto the decode
    /// state.
    /// </summary>
    public class RawLoadOptions : MetadataValueReader.ႰႭႳ
    {
      public bool ApplyLowLevelProcessing = false;
      public bool ApplyColorSpaceConversion = false;
      public bool ApplyToneCorrection = false;
      public bool UseCameraWB = false;
    }

    internal partial class ExposureAdjustment
    {
      public double Exposure;
      public double Shadows;
      public double ShadowScale;

      /// <summary>
      /// Without a tree, the defaults are exposure -0.5, shadows 5.0 and shadow scale 1.0.
      /// </summary>
      public ExposureAdjustment ()
      {
        SetDefaults ();
      }
      /// <summary>
      /// Takes BaselineExposure (50730) and ShadowScale (50739) from the tree; a missing tag
      /// keeps its default.
      /// </summary>
      public ExposureAdjustment (ImGearMetadataTree tree)
      {
        SetDefaults ();
        // CfaCatalog.FindLeaf is passed the whole tree, and only the first rational of each tag is
        // used.
        ImGearMetadataLeaf leaf = CfaCatalog.FindLeaf (tree, 50730);
        if (leaf != null)
          Exposure = ((ImGearRationalInt[])leaf.Data) [0].ToDouble ();
        leaf = CfaCatalog.FindLeaf (tree, 50739);
        if (leaf != null)
          ShadowScale = ((ImGearRationalInt[])leaf.Data) [0].ToDouble ();
      }
      private void SetDefaults ()
      {
        Exposure = -0.5;
        Shadows = 5.0;
        ShadowScale = 1.0;
      }
    }

  }

}
