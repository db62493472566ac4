/*
 * Exposes the shared lookup of an external OD matrix solver. HuffModelUtilities.GetODMSolver falls
 * back to an embedded solver when this returns null.
 */
namespace dalraRa.GpFunctions
{
	using ESRI.ArcGIS.Geodatabase;
	using ESRI.ArcGIS.Geometry;
	using ESRI.ArcGIS.NetworkAnalyst;

	using dalraRa.Common;
	using BACommonInterfacesLib;
	using BAEssentials;
	using BABusinessObjectsLib;

	[System.Runtime.InteropServices.ComVisible(false)]
	public class ODMatrixUtilities
	{
		public static BACommonInterfacesLib.IExternalODMatrixSolver GetExternalODMatrixSolver()
		{
			return Utilities.GetExternalODMatrixSolver();
		}

		public ODMatrixUtilities()
		{}
	}
}
