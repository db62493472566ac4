/*
 * Adds the exception a cancelled run throws and the progressor calls a run makes most often. Each
 * call goes through the run's cancel tracker and quietly does nothing when there is no tracker or
 * no step progressor. The one exception is TrackCancel, which can stop the run by throwing.
 */
using ESRI.ArcGIS.esriSystem;

namespace dalraRa.Common
{
    /// <summary>The run was cancelled by the user.</summary>
    public partial class CancelException : BAException
    {
        public CancelException() : base("Cancelled") { }
    }

    public static partial class ProgressorUtilities
    {
        public static void SetRange(ITrackCancel trackCancel, int min, int max)
        {
            // A step value of 1 lets ProgressorUtilities.DoStep move the bar one unit at a time.
            SetRange(trackCancel, min, max, 1);
        }

        public static void SetPosition(ITrackCancel trackCancel, int position)
        {
            var p = Step(trackCancel);
            if (p != null) p.Position = position;
        }

        /// <summary>Throws CancelException when the user cancelled the run.</summary>
        public static void TrackCancel(ITrackCancel trackCancel)
        {
            // A Continue() result of false is taken as a cancel. A null tracker never cancels, so
            // a run without one goes on to the end.
            if (trackCancel != null && !trackCancel.Continue()) throw new CancelException();
        }

        public static void HideProgressor(ITrackCancel trackCancel)
        {
            if (trackCancel != null && trackCancel.Progressor != null) trackCancel.Progressor.Hide();
        }

        public static void CompleteProgressor(ITrackCancel trackCancel)
        {
            var p = Step(trackCancel);
            // Jumps the bar straight to its maximum instead of stepping to it.
            if (p != null) p.Position = p.MaxRange;
        }
    }
}
