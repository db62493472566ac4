/*
 * Lets a feature cursor be walked with foreach, one feature per step, and frees the cursor through
 * Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.Common
{
    /// <summary>A feature cursor to enumerate and release.</summary>
    public sealed partial class FeatureCursorWrapper : IEnumerable<IFeature>, IDisposable
    {
        private IFeatureCursor m_cursor;

        public FeatureCursorWrapper(IFeatureCursor cursor)
        {
            m_cursor = cursor;
        }

        public IEnumerator<IFeature> GetEnumerator()
        {
            if (m_cursor == null) yield break;
            // Enumeration pulls straight from the cursor and never resets it, so a second
            // enumeration goes on where the first stopped.
            for (var f = m_cursor.NextFeature(); f != null; f = m_cursor.NextFeature())
                yield return f;
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public void Dispose()
        {
            if (m_cursor != null && Marshal.IsComObject(m_cursor)) Marshal.ReleaseComObject(m_cursor);
            // Clearing the field makes a second Dispose do nothing and later enumerations yield
            // nothing.
            m_cursor = null;
        }
    }
}
