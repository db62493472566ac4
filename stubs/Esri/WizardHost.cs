// Stand-in for the parts of the desktop GIS host the trade-area wizard's components use: the mouse cursor, variant
// arrays of tool values and the status of a geoprocessing job.
using System.Collections.Generic;

namespace ESRI.ArcGIS.Framework
{
    public partial interface IMouseCursor
    {
        void SetCursor(object cursor);
    }

    /// <summary>The application's mouse cursor: it keeps the cursor set (0 default, 2 hourglass); no window shows it.</summary>
    public partial class MouseCursorClass : IMouseCursor
    {
        public static int Current { get; private set; }
        public void SetCursor(object cursor) { Current = System.Convert.ToInt32(cursor); }
    }
}

namespace ESRI.ArcGIS.esriSystem
{
    public enum esriJobStatus
    {
        esriJobNew = 0,
        esriJobSubmitted = 1,
        esriJobWaiting = 2,
        esriJobExecuting = 3,
        esriJobSucceeded = 4,
        esriJobFailed = 5,
        esriJobTimedOut = 6,
        esriJobCancelling = 7,
        esriJobCancelled = 8,
        esriJobDeleting = 9,
        esriJobDeleted = 10,
    }

    public partial interface IVariantArray
    {
        int Count { get; }
        object get_Element(int index);
        void Add(object value);
    }

    public partial class VarArrayClass : IVariantArray
    {
        private readonly List<object> m_items = new List<object>();
        public int Count { get { return m_items.Count; } }
        public object get_Element(int index) { return m_items[index]; }
        public void Add(object value) { m_items.Add(value); }
    }
}
