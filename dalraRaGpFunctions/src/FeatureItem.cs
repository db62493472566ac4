/*
 * Pairs a point with a display label and an optional object ID, and shows itself as "OID : label".
 */
namespace dalraRa.GpFunctions
{
	using ESRI.ArcGIS.Geometry;

	[System.Runtime.InteropServices.ComVisible(false)]
	public class FeatureItem
	{
		public string DisplayValue;
		public IPoint Point;
		public int OID;

		/// <summary>
		/// OID stays 0 here, so ToString gives "0 : label".
		/// </summary>
		public FeatureItem(string displayValue, IPoint pt)
		{
			DisplayValue = displayValue;
			Point = pt;
		}

		public FeatureItem(int OID, string displayValue, IPoint pt)
		{
			this.OID = OID;
			DisplayValue = displayValue;
			Point = pt;
		}

		public override string ToString()
		{
			return this.OID.ToString() + " : " + this.DisplayValue;
		}
	}
}
