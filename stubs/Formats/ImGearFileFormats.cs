// Stand-in for the host imaging library: the filter lists.
using System.Collections.Generic;

namespace ImageGear.Formats
{
    public class ImGearFileFilters
    {
        private readonly List<FileFilter> m_Filters = new List<FileFilter>();

        public int Count
        {
            get { return m_Filters.Count; }
        }

        public FileFilter this[int index]
        {
            get { return m_Filters[index]; }
        }

        public void Add(FileFilter filter)
        {
            m_Filters.Add(filter);
        }

        /// <summary>The first filter with the id, or null.</summary>
        public FileFilter Get(ImGearFormats id)
        {
            foreach (FileFilter filter in m_Filters)
            {
                if (filter.ID == id)
                    return filter;
            }
            return null;
        }
    }

    /// <summary>The public and the internal filter list; each starts with the TIFF and JPEG filters.</summary>
    public static class ImGearFileFormats
    {
        private static readonly ImGearFileFilters s_InternalFilters = CreateList();

        public static readonly ImGearFileFilters Filters = CreateList();

        public static ImGearFileFilters GetInternalFilters()
        {
            return s_InternalFilters;
        }

        private static ImGearFileFilters CreateList()
        {
            ImGearFileFilters filters = new ImGearFileFilters();
            filters.Add(new MetadataValueReader());
            filters.Add(new JpegFormat());
            return filters;
        }
    }
}
