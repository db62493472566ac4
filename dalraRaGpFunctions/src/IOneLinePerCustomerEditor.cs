/*
 * Lets an editor refresh its grid from a store layer and its ID field.
 */
using ESRI.ArcGIS.Carto;

namespace dalraRa.GpFunctions
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public interface IOneLinePerCustomerEditor
    {
        void UpdateGridData(IFeatureLayer storeLayer, string storeIDFld);
    }
}
