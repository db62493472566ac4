// Stand-in for the desktop GIS host's parameter dependencies as strings, the file and folder data element interfaces and the table view type.
using System.Collections.Generic;
using ESRI.ArcGIS.esriSystem;

namespace ESRI.ArcGIS.esriSystem
{
    /// <summary>An enumeration of strings: Next gives null after the last.</summary>
    public partial interface IEnumBSTR
    {
        void Reset();
        string Next();
    }

    public partial class EnumBSTRClass : IEnumBSTR
    {
        private readonly List<string> m_items = new List<string>();
        private int m_next;
        public EnumBSTRClass(IEnumerable<string> items) { m_items.AddRange(items); }
        public void Reset() { m_next = 0; }
        public string Next() { return m_next < m_items.Count ? m_items[m_next++] : null; }
    }
}

namespace ESRI.ArcGIS.Geoprocessing
{
    public partial interface IGPParameter
    {
        /// <summary>The names of the parameters this one depends on.</summary>
        IEnumBSTR ParameterDependencies { get; }
    }

    public partial class GPParameterClass
    {
        public IEnumBSTR ParameterDependencies
        {
            get
            {
                var names = new List<string>();
                for (int i = 0; Dependencies != null && i < Dependencies.Count; i++)
                    names.Add(Dependencies.get_Element(i) as string);
                return new EnumBSTRClass(names);
            }
        }
    }
}

namespace ESRI.ArcGIS.DataSourcesFile
{
    public partial interface IDEFile : ESRI.ArcGIS.Geodatabase.IDataElement { }
    public partial interface IDETextFile : IDEFile { }
    public partial interface IDEFolder : ESRI.ArcGIS.Geodatabase.IDataElement { }

    public partial class DEFileClass : IDEFile { }
    public partial class DEFolderClass : IDEFolder { }
}

namespace ESRI.ArcGIS.Geoprocessing
{
    public partial class GPTableViewType : GPTableViewTypeClass { }
}
