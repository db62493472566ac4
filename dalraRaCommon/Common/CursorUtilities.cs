/*
 * Walks the features a filter finds with an update cursor, applies a caller's action to each,
 * writes each one back, then flushes and releases the cursor. AutoCleanup runs an action at most
 * once when disposed, and DeleteDirectory removes a folder tree.
 */
using System;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.Common
{
    public static partial class CursorUtilities
    {
        /// <summary>Applies the update to each feature the filter finds and stores it.</summary>
        public static void UpdateFeatures(IFeatureClass featureClass, IQueryFilter filter, Action<IFeature> update)
        {
            IFeatureCursor cursor = featureClass.Update(filter, false);
            try
            {
                for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
                {
                    update(f);
                    cursor.UpdateFeature(f);
                }
                // Pushes buffered updates to the table before the cursor is released.
                cursor.Flush();
            }
            finally
            {
                // Runs even when the update action throws, so the cursor is always freed.
                if (Marshal.IsComObject(cursor)) Marshal.ReleaseComObject(cursor);
            }
        }
    }

    /// <summary>Runs an action when disposed.</summary>
    public sealed partial class AutoCleanup : IDisposable
    {
        private Action m_action;

        public AutoCleanup(Action action)
        {
            m_action = action;
        }

        public void Dispose()
        {
            // Clearing the field before invoking makes a second Dispose do nothing, even if the
            // action threw.
            var a = m_action;
            m_action = null;
            if (a != null) a();
        }
    }

    public static partial class IOUtilities
    {
        public static void DeleteDirectory(string path)
        {
            // A missing path is a no-op; true deletes all contents too.
            if (System.IO.Directory.Exists(path)) System.IO.Directory.Delete(path, true);
        }
    }
}
