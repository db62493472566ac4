// Stand-in for the desktop GIS host's file domain of GP parameters: the file extensions a value may have.
using System;
using System.Collections.Generic;
using System.IO;

using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Geoprocessing
{
    public interface IGPFileDomain : IGPDomain
    {
        void AddType(string extension);
    }

    public class GPFileDomainClass : IGPFileDomain
    {
        private readonly List<string> m_types = new List<string>();

        public void AddType(string extension) { m_types.Add(extension.TrimStart('.')); }

        public IGPMessage MemberOf(IGPValue value)
        {
            string ext = Path.GetExtension(value.GetAsText() ?? "").TrimStart('.');
            return m_types.Exists(t => string.Equals(t, ext, StringComparison.OrdinalIgnoreCase))
                ? GPMsg.Ok() : GPMsg.Error("The file is not of type " + string.Join(", ", m_types));
        }
    }
}
