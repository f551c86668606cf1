/*
 * Implements a camera raw file filter that reads its tags through the TIFF metadata reader and
 * decodes only the sensor image. ReadMetadata detects the TIFF layout, reads the tag tree from
 * offset 0 and then calls LoadMetadata, which stores a cloned document tree in the same detect
 * data and restores the stream position. ReadTiffTags copies selected tags into a CameraMetadata
 * context. CreateSensorPage then sizes a raster page from that context, and DecodePage hands the
 * page to a DecoderSelector. CopyBorderRows and PadImageBorders rework finished pixel buffers in
 * place.
 */
namespace CameraRaw
{
	using ImageGear.Core;
	using ImageGear.Formats;
	using System;
	
	
	internal partial class CfaCatalog : FileFilter
	{
		public CfaCatalog()
			: 
				base()
		{
			// ResetState runs before RegisterParameters. CreateLoadOptions later looks up its
			// three flags by name in m_Parameters, so a constructed filter needs both steps.
			this.ResetState();
			this.RegisterParameters();
		}

		/// <summary>
		/// The explicit cast gives null when LookUp returns null. A child that exists but is a
		/// subtree rather than a leaf makes the cast throw InvalidCastException.
		/// </summary>
		internal static ImGearMetadataLeaf FindLeaf(ImGearMetadataTree tree, int tag)
		{
			return ((ImGearMetadataLeaf)(tree.Children.LookUp(tag)));
		}
		
		/// <summary>
		/// Walks three levels in a fixed order, 1100, then 1104, then 1001. If any step is missing
		/// or is not a subtree, the walk stops and the method returns null.
		/// </summary>
		public static ImGearMetadataTree FindImageTree(ImGearMetadataTree root)
		{
			ImGearMetadataTree result = null;
			ImGearMetadataTree parent = null;
			ImGearMetadataNode node = root.Children.LookUp(1100);
			if ((node is ImGearMetadataTree))
			{
				parent = ((ImGearMetadataTree)(node));
			}
			if ((parent != null))
			{
				node = parent.Children.LookUp(1104);
				if ((node is ImGearMetadataTree))
				{
					parent = ((ImGearMetadataTree)(node));
				}
				else
				{
					parent = null;
				}
			}
			if ((parent != null))
			{
				node = parent.Children.LookUp(1001);
				if ((node is ImGearMetadataTree))
				{
					result = ((ImGearMetadataTree)(node));
				}
			}
			return result;
		}
		
		public static void LoadMetadata(ImageStream stream, IGDetectData detectData, long offset)
		{
			// The position is saved before detection so the reader is left where the caller had
			// it. This restore happens only when detection succeeds.
			long position = stream.GetPosition();
			MetadataValueReader filter = ((MetadataValueReader)(ImGearFileFormats.Filters.Get(ImGearFormats.TaggedImageFileFormat)));
			if (filter.DetectFormat(stream, ref detectData))
			{
				stream.Seek(offset, StreamSeekOrigin.Begin);
				// The document is opened at the given offset, and its metadata is cloned. The
				// stored tree therefore does not share nodes with the reader's state.
				FilterContext state = filter.OpenDocument(stream, true, filter.CreateLoadOptions());
				if ((state != null))
				{
					detectData.DocumentMetadata = new ImGearMetadataHead(ImGearMetadataFormats.TaggedImageFileFormat);
					detectData.DocumentMetadata.Child = state.GetMetadata().Clone();
				}
				stream.Seek(position, StreamSeekOrigin.Begin);
			}
		}
		
		public static ImGearMetadataTree ReadMetadata(ImageStream stream, ref IGDetectData detectData)
		{
			ImGearMetadataTree tree = null;
			MetadataValueReader filter = ((MetadataValueReader)(ImGearFileFormats.Filters.Get(ImGearFormats.TaggedImageFileFormat)));
			if (filter.DetectFormat(stream, ref detectData))
			{
				// The tree is read from offset 0. An empty tree counts as failure, so the method
				// returns null and leaves detectData.Metadata unchanged.
				tree = filter.ReadMetadataTree(stream, 0);
				if ((tree != null))
				{
					if ((tree.Children.Count > 0))
					{
						ImGearMetadataHead head = new ImGearMetadataHead(ImGearMetadataFormats.TaggedImageFileFormat);
						head.Child = tree;
						detectData.Metadata = head;
						LoadMetadata(stream, detectData, 0);
						return tree;
					}
				}
			}
			return null;
		}
		
		public static void ReadTiffTags(CfaCatalog.CameraMetadata metadata, ImGearMetadataTree tree)
		{
			// An array value for this tag is skipped, which keeps the BitsPerSample the context
			// already held. Only a scalar value is applied.
			ImGearMetadataLeaf leaf = FindLeaf(tree, 258);
			if ((leaf != null))
			{
				if (!(leaf.Data is Array))
				{
					metadata.BitsPerSample = MetadataValueReader.ToInt32(leaf.Data);
				}
			}
			// The sample count is fixed at 1 whatever the file says. As a result, CreateRasterPage
			// builds a single-channel page.
			metadata.SamplePerPixel = 1;
			leaf = FindLeaf(tree, 271);
			if ((leaf != null))
			{
				metadata.Make = ((string)(leaf.Data));
			}
			leaf = FindLeaf(tree, 306);
			if ((leaf != null))
			{
				metadata.DateTime = ((string)(leaf.Data));
			}
			leaf = FindLeaf(tree, 273);
			if ((leaf != null))
			{
				// When the offset tag holds an array, only the first entry is kept. For example,
				// offsets {8192, 16384} set PixelDataOffset to 8192.
				if ((leaf.Data is Array))
				{
					int[] offsets = MetadataValueReader.ToInt32Array(leaf.Data);
					metadata.PixelDataOffset = offsets[0];
				}
				else
				{
					metadata.PixelDataOffset = MetadataValueReader.ToInt32(leaf.Data);
				}
			}
		}
		
		public override FilterContext CreateReader(ImageStream stream, int pageIndex, bool flag, DecodeContext context)
		{
			// Not supported
			ImGearException.ThrowError(ImGearErrorCodes.NotSupported, StringTables.StringPoolOne.DecodeEntry(1689761829));
			return null;
		}
		
		public ImGearRasterPage BuildRasterPage(FilterContext context, int width, int height, int[] channelDepths)
		{
			ImGearRasterPage page = null;
			bool isYCbCr;
			// A RawPageInfo context with photometric value 6 overrides the requested depths. It
			// gets three 12-bit RGB channels, and channelDepths is ignored.
			if ((context is App.Decoding.KodakDcsFormat.RawPageInfo))
			{
				isYCbCr = ((context as App.Decoding.KodakDcsFormat.RawPageInfo).Photometric == 6);
			}
			else
			{
				isYCbCr = false;
			}
			if (isYCbCr)
			{
				page = new ImGearRasterPage(width, height, new ImGearColorSpace(ImGearColorSpaceIDs.Rgb), new [] {
							12,
							12,
							12}, false);
			}
			else
			{
				// Every other context is read as CameraMetadata. More than one sample per pixel
				// gives RGB, and otherwise the page is grayscale with the given depths.
				if (((context as CfaCatalog.CameraMetadata).SamplePerPixel > 1))
				{
					page = new ImGearRasterPage(width, height, new ImGearColorSpace(ImGearColorSpaceIDs.Rgb), channelDepths, false);
				}
				else
				{
					page = new ImGearRasterPage(width, height, new ImGearColorSpace(ImGearColorSpaceIDs.GrayScale), channelDepths, false);
				}
			}
			// The resolution is set to unknown units with numerators 0 and denominators 1. This
			// sets both ratios to 0 without dividing by zero.
			ImGearResolution resolution = new ImGearResolution();
			resolution.Units = ImGearResolutionUnits.UnknownUnit;
			resolution.YNumerator = 0;
			resolution.XNumerator = 0;
			resolution.YDenominator = 1;
			resolution.XDenominator = 1;
			page.DIB.ImageResolution = resolution;
			if ((page.Metadata != null))
			{
				page.Metadata.Child = context.GetMetadata();
			}
			return page;
		}
		
		public ImGearRasterPage CreateRasterPage(FilterContext context, int width, int height)
		{
			int[] channelDepths = null;
			// There is one channel per sample, each with the context's bit depth. For example,
			// SamplePerPixel 1 and BitsPerSample 12 give {12}.
			channelDepths = new int[((CfaCatalog.CameraMetadata)(context)).SamplePerPixel];
			for (int index = 0; (index < channelDepths.Length); index = (index + 1))
			{
				channelDepths[index] = ((CfaCatalog.CameraMetadata)(context)).BitsPerSample;
			}
			return this.BuildRasterPage(context, width, height, channelDepths);
		}
		
		public override ImGearRasterPage CreateSensorPage(FilterContext context)
		{
			// The page is sized from the sensor dimensions held in the context.
			return this.CreateRasterPage(context, ((CfaCatalog.CameraMetadata)(context)).SensorWidth, ((CfaCatalog.CameraMetadata)(context)).SensorHeight);
		}
		
		public override bool CanDecode(ImageStream stream)
		{
			// Not supported
			ImGearException.ThrowError(ImGearErrorCodes.NotSupported, StringTables.StringPoolTwo.DecodeEntryAlt(1689761829));
			return false;
		}
		
		public override IFormatReader CreateTileReader(ImageStream stream, int pageIndex, bool flag, DecodeContext context)
		{
			// No tile reader is offered, so callers receive null.
			return null;
		}
		
		public override ImGearRasterPage ReadThumbnail(IFormatReader reader)
		{
			return null;
		}
		
		public override void WritePage(ImGearRasterPage page, ImageStream stream, IFormatReader reader)
		{
		}
		
		public override DecodeContext CreateLoadOptions()
		{
			CfaCatalog.ProcessingOptions options = new CfaCatalog.ProcessingOptions();
			// Each option is the boxed bool value of a named parameter. A missing name or a
			// non-bool value fails at this point.
			options.ApplyLowLevelProcessing = ((bool)(this.m_Parameters.GetByName(StringTables.LazyStringTable.GetString(1689761829)).Value));
			options.ApplyColorSpaceConversion = ((bool)(this.m_Parameters.GetByName(StringTables.StringPoolOne.DecodeEntry(1689761829)).Value));
			options.ApplyToneCorrection = ((bool)(this.m_Parameters.GetByName(StringTables.LazyStringTable.GetString(1689761829)).Value));
			return options;
		}
		
		public override int GetPageCount(ImageStream stream, DecodeContext context)
		{
			// Every stream is reported as holding exactly one page.
			return 1;
		}
		
		public int[] ReadPixelBlock(ImGearRasterPage page, ImGearRectangle rectangle, int blockWidth, int blockHeight)
		{
			// The work is delegated to PixelAverager, built over the page region and block size,
			// and its result is returned.
			CfaCatalog.PixelAverager averager = new CfaCatalog.PixelAverager(page, rectangle, blockWidth, blockHeight);
			return averager.ComputeAverage();
		}
		
		public void PadImageBorders(ImGearRasterPage page)
		{
			DibBuffer source = ((DibBuffer)(page.DIB));
			// The target buffer has the same width and twice the height. Each source row is
			// written to two consecutive target rows, so a 3-row source gives 6 rows: row 0 goes
			// to rows 0 and 1, row 1 to rows 2 and 3.
			DibBuffer target = new DibBuffer(source.Width, (source.Height * 2), source.ColorSpace, source.ChannelDepths, true);
			ImGearDIB.CopyProperties(target, source);
			int rowLength = source.GetRasterLength();
			int sourceRow = 0;
			int targetRow = 0;
			for (; (sourceRow < source.Height); sourceRow = (sourceRow + 1))
			{
				ImGearArrayRef sourceRef = source.GetRaster(sourceRow);
				// Row content is cast to short[], so this path expects 16-bit sample storage.
				// rowLength elements are copied from each row's offset.
				short[] sourceData = ((short[])(sourceRef.Content));
				for (int copy = 0; (copy < 2); copy++)
				{
					ImGearArrayRef targetRef = target.GetRaster(targetRow++);
					short[] targetData = ((short[])(targetRef.Content));
					Array.Copy(sourceData, sourceRef.Offset, targetData ,targetRef.Offset, rowLength);
				}
			}
			// The page swaps in the doubled buffer. Properties copied from the source were applied
			// to it earlier.
			page.ReplaceDIB(target);
		}

		public override void DecodePage(ImGearRasterPage page, ImageStream stream, FilterContext context)
		{
			CfaCatalog.CameraMetadata metadata = ((CfaCatalog.CameraMetadata)(context));
			// DecoderSelector picks a decode routine from the stream, metadata and page. A null
			// Decode means none matched, and the call falls through to the InvalidFormat error.
			App.Decoding.DecoderSelector selector = new App.Decoding.DecoderSelector(stream, metadata, page);
			if ((selector.Decode != null))
			{
				selector.Decode();
				return;
			}

			ImGearException.ThrowError(ImGearErrorCodes.InvalidFormat, StringTables.LazyStringTable.GetString(1689761828));
		}
		
		/// <summary>
		/// Fills the two outer rows and columns on each side of the image with copies
		/// of the nearest inner row or column.
		/// </summary>
		public static void CopyBorderRows(ImGearRasterPage page)
		{
			int row = 1;
			// The column pass covers rows 1 to Height-2. In each row, pixel 2 is copied over
			// pixels 0 and 1, and pixel Width-3 over Width-2 and Width-1, one ChannelCount-sized
			// span at a time.
			while ((row < (page.DIB.Height - 1)))
			{
				ImGearArrayRef rowRef = page.DIB.GetRaster(row);
				Array.Copy(rowRef.Content, (rowRef.Offset 
								+ (page.DIB.ChannelCount * 2)), rowRef.Content, rowRef.Offset, page.DIB.ChannelCount);
				Array.Copy(rowRef.Content, (rowRef.Offset 
								+ (page.DIB.ChannelCount * 2)), rowRef.Content, (rowRef.Offset + page.DIB.ChannelCount), page.DIB.ChannelCount);
				Array.Copy(rowRef.Content, (rowRef.Offset 
								+ ((page.DIB.Width - 3) 
								* page.DIB.ChannelCount)), rowRef.Content, (rowRef.Offset + ((page.DIB.Width - 2) 
								* page.DIB.ChannelCount)), page.DIB.ChannelCount);
				Array.Copy(rowRef.Content, (rowRef.Offset 
								+ ((page.DIB.Width - 3) 
								* page.DIB.ChannelCount)), rowRef.Content, (rowRef.Offset + ((page.DIB.Width - 1) 
								* page.DIB.ChannelCount)), page.DIB.ChannelCount);
				row = (row + 1);
			}
			// The row copies run after the column pass. Rows 0, 1, Height-2 and Height-1 therefore
			// inherit the already padded columns of rows 2 and Height-3. The page needs at least
			// three rows and three columns.
			ImGearArrayRef firstRow = page.DIB.GetRaster(0);
			ImGearArrayRef secondRow = page.DIB.GetRaster(1);
			ImGearArrayRef thirdRow = page.DIB.GetRaster(2);
			ImGearArrayRef lastRow = page.DIB.GetRaster((page.DIB.Height - 1));
			ImGearArrayRef secondLastRow = page.DIB.GetRaster((page.DIB.Height - 2));
			ImGearArrayRef thirdLastRow = page.DIB.GetRaster((page.DIB.Height - 3));
			Array.Copy(thirdRow.Content, thirdRow.Offset, secondRow.Content, secondRow.Offset, (page.DIB.Width 
							* page.DIB.ChannelCount));
			Array.Copy(thirdRow.Content, thirdRow.Offset, firstRow.Content, firstRow.Offset, (page.DIB.Width 
							* page.DIB.ChannelCount));
			Array.Copy(thirdLastRow.Content, thirdLastRow.Offset, secondLastRow.Content, secondLastRow.Offset, (page.DIB.Width 
							* page.DIB.ChannelCount));
			Array.Copy(thirdLastRow.Content, thirdLastRow.Offset, lastRow.Content, lastRow.Offset, (page.DIB.Width 
							* page.DIB.ChannelCount));
		}
	}
}
