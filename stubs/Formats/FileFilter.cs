// Stand-in for the host imaging library: the format filter framework.
using System;
using ImageGear.Core;

namespace ImageGear.Formats
{
    /// <summary>Format recognition and load options of a filter.</summary>
    public interface IFormatDetector
    {
        bool DetectFormat(ImageStream stream, ref IGDetectData detectData);

        DecodeContext CreateLoadOptions();
    }

    /// <summary>What detection found, kept for the page-header reader.</summary>
    public class IGDetectData
    {
        public ImGearMetadataHead Metadata;
        public ImGearMetadataHead DocumentMetadata;
    }

    /// <summary>Load options of a filter.</summary>
    public class DecodeContext
    {
    }

    public class ImGearLoadOptions
    {
    }

    public class ImGearSaveOptions
    {
    }

    /// <summary>Writer of a page being saved.</summary>
    public class PageWriter
    {
    }

    /// <summary>The header of one page, as read by a filter.</summary>
    public abstract class FilterContext
    {
        protected ImGearMetadataTree m_Metadata;

        public ImGearMetadataTree GetMetadata()
        {
            return m_Metadata;
        }

        public void SetMetadata(ImGearMetadataTree metadata)
        {
            m_Metadata = metadata;
        }

        public virtual ImGearCompressions GetCompression()
        {
            return ImGearCompressions.NONE;
        }
    }

    /// <summary>A reader of an embedded preview.</summary>
    public abstract class IFormatReader
    {
        public virtual ImGearCompressions GetCompression()
        {
            return ImGearCompressions.NONE;
        }
    }

    /// <summary>
    /// A file format. The host detects with DetectFormat, takes CreateLoadOptions, reads the
    /// header with ReadPageInfo, creates the page with CreateSensorPage, allocates it, fills it
    /// with DecodePage and then calls ApplyCameraCorrection.
    /// </summary>
    public abstract class FileFilter : IFormatDetector
    {
        protected ImGearFormats m_ID;
        protected string m_Name;
        protected string m_FullName;
        protected string m_DefaultExtension;
        protected bool m_DetectionEnabled = true;
        protected ImGearControlParameters m_Parameters;

        protected FileFilter()
        {
            m_Parameters = new ImGearControlParameters();
        }

        public ImGearFormats ID
        {
            get { return m_ID; }
        }

        public virtual bool DetectFormat(ImageStream stream, ref IGDetectData detectData)
        {
            return false;
        }

        public virtual DecodeContext CreateLoadOptions()
        {
            return null;
        }

        public virtual FilterContext ReadPageInfo(ImageStream stream, int pageIndex, bool loadMetadata, DecodeContext options, IGDetectData detectData, ImGearLoadOptions loadOptions)
        {
            return null;
        }

        public virtual FilterContext CreateReader(ImageStream stream, int pageIndex, bool loadMetadata, DecodeContext options)
        {
            return null;
        }

        public virtual IFormatReader CreateTileReader(ImageStream stream, int pageIndex, bool loadMetadata, DecodeContext options)
        {
            return null;
        }

        public virtual ImGearRasterPage CreateSensorPage(FilterContext context)
        {
            return null;
        }

        public virtual ImGearRasterPage ReadThumbnail(IFormatReader reader)
        {
            return null;
        }

        /// <summary>Decodes the preview of the reader into the page.</summary>
        public virtual void WritePage(ImGearRasterPage page, ImageStream stream, IFormatReader reader)
        {
        }

        public virtual void DecodePage(ImGearRasterPage page, ImageStream stream, FilterContext context)
        {
            throw new NotSupportedException();
        }

        public virtual int GetPageCount(ImageStream stream, DecodeContext options)
        {
            return 1;
        }

        public virtual bool CanDecode(ImageStream stream)
        {
            return false;
        }

        public virtual bool CanSaveHeader(FilterContext context)
        {
            return false;
        }

        public virtual bool IsSaveSupported()
        {
            return false;
        }

        public virtual PageWriter CreateWriter(ImGearRasterPage page, DecodeContext options, ImGearCompressions compression, ImGearSaveOptions saveOptions, bool append)
        {
            return null;
        }

        /// <summary>Saves a page.</summary>
        public virtual void WritePage(ImGearRasterPage page, ImageStream stream, int pageIndex, ImGearCompressions compression, ImGearSavingModes savingMode, ImGearSaveOptions saveOptions, DecodeContext options)
        {
            throw new NotSupportedException();
        }

        /// <summary>Processing after decoding; none for a plain format.</summary>
        public virtual void ApplyCameraCorrection(ImGearRasterPage page, FilterContext context)
        {
        }
    }
}
