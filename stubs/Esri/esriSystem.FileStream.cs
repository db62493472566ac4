// Stand-in for the desktop GIS host's file streams (esriSystem): a stream over a file on disk, known by its path.
using System.IO;

namespace ESRI.ArcGIS.esriSystem
{
    public partial interface IStream { }

    public enum esriFilePermission
    {
        esriFilePermRead = 0,
        esriReadOnly = 0,
        esriFilePermWrite = 1,
        esriFilePermReadWrite = 2,
    }

    public partial interface IFile
    {
        void Open(string fileName, esriFilePermission permission);
    }

    public partial class FileStreamClass : IFile, IStream
    {
        /// <summary>The path of the file opened.</summary>
        public string FileName { get; private set; }

        public void Open(string fileName, esriFilePermission permission)
        {
            if (permission == esriFilePermission.esriFilePermRead && !File.Exists(fileName))
                throw new FileNotFoundException("No file to read", fileName);
            FileName = fileName;
        }
    }
}
