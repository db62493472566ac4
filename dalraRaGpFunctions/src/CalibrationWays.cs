/*
 * Two calibration sources, hidden from COM: survey data or real data.
 */
using System.Runtime.InteropServices;


namespace dalraRa.GpFunctions
{
    [ComVisible(false)]
    public enum CalibrationWays { UseSurveyData, UseRealData };
}
