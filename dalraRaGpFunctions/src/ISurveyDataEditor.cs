/*
 * Survey editor contract: receives patronize table fields and refreshes its view from the model.
 * SurveyFormat lists three survey layouts.
 */
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.GpFunctions
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public interface ISurveyDataEditor
    {
        ITableFields PatronizeTableFields { set; }
        void UpdateViewByModel();
    }

    [System.Runtime.InteropServices.ComVisible(false)]
    public enum SurveyFormat
    {
        SeveralLinesPerCustomer,
        OneLinePerGeographyUnit,
        OneLinePerCustomer
    }
}
