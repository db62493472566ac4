// Stand-in for the GIS host's streams (esriSystem): a file stream is the path of a file opened for a report image.
using System;
using System.IO;

namespace ESRI.ArcGIS.esriSystem
{
    public partial interface IStream { }
    public partial interface IPersistStream
    {
        void GetClassID(out Guid classID);
        void Save(IStream stream, int clearDirty);
        void Load(IStream stream);
    }
    public partial interface IXMLStream { void Reset(); }
    public partial class XMLStreamClass : IXMLStream, IStream { public void Reset() { } }

    public enum esriFilePermission
    {
        esriReadOnly = 1,
        esriFilePermRead = 1,
        esriWriteOnly = 2,
        esriReadWrite = 3,
    }

    public partial interface IFile
    {
        void Open(string fileName, esriFilePermission permission);
    }

    /// <summary>A file opened by its path; the stream is the file itself.</summary>
    public partial class FileStreamClass : IFile, IStream
    {
        public string FileName { get; private set; }

        public void Open(string fileName, esriFilePermission permission)
        {
            if (permission == esriFilePermission.esriReadOnly && !File.Exists(fileName))
                throw new FileNotFoundException("No such file: " + fileName, fileName);
            FileName = Path.GetFullPath(fileName);
        }
    }
}
