/*
 * Creates a uniquely named folder under the system temporary folder on construction and deletes
 * it, with everything inside, on Dispose unless kept.
 */
using System;
using System.IO;

namespace dalraRa.Common
{
    /// <summary>A new folder under the system's temporary folder, deleted on Dispose unless kept.</summary>
    public sealed partial class TempDirectory : IDisposable
    {
        private readonly bool m_keep;

        public TempDirectory(bool keep = false)
        {
            m_keep = keep;
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dalraRa_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; private set; }

        public void Dispose()
        {
            if (m_keep) return;
            // An IOException, such as a file still in use, leaves the folder in place without
            // throwing.
            try { Directory.Delete(Path, true); }
            catch (IOException) { }
        }
    }
}
