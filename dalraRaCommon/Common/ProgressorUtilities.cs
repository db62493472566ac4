/*
 * Sets up and moves a run's progressor through its cancel tracker. Range, position and stepping
 * need an IStepProgressor, which Step looks up. Setting the message works with a progressor of any
 * kind.
 */
using ESRI.ArcGIS.esriSystem;

namespace dalraRa.Common
{
    /// <summary>Drives the progressor of a run's cancel tracker, when it has one.</summary>
    public static partial class ProgressorUtilities
    {
        private static IStepProgressor Step(ITrackCancel trackCancel)
        {
            // The "as" cast gives null instead of throwing when the progressor is of another kind,
            // so callers need only a null check.
            return trackCancel == null ? null : trackCancel.Progressor as IStepProgressor;
        }

        public static void SetRange(ITrackCancel trackCancel, int min, int max, int step)
        {
            var p = Step(trackCancel);
            if (p == null) return;
            p.MinRange = min;
            p.MaxRange = max;
            p.StepValue = step;
            // Puts the position back at the new minimum, so a bar left over from an earlier range
            // starts empty.
            p.Position = min;
        }

        public static void SetMessage(ITrackCancel trackCancel, string message)
        {
            if (trackCancel != null && trackCancel.Progressor != null)
                trackCancel.Progressor.Message = message;
        }

        public static void DoStep(ITrackCancel trackCancel)
        {
            var p = Step(trackCancel);
            if (p != null) p.Step();
        }
    }
}
