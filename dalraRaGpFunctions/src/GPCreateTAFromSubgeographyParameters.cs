/*
 * Holds the settings for creating a trade area from a subgeography as plain settable properties
 * behind ICreateTAFromSubgeographyParameters. Only UseOnline gets a value at construction; the
 * string properties start as null until a caller sets them.
 */
#region using

using System.Runtime.InteropServices;

using dalraRa.Common;

#endregion


namespace dalraRa.GpFunctions
{
	[ProgId("dalraRa.TradeArea.GPCreateTAFromSubgeographyParameters")]
	[Guid("4627CA0F-5938-47AA-BAB8-0C8A7BC3FEDC")]
	public class GPCreateTAFromSubgeographyParameters :
		ICreateTAFromSubgeographyParameters
	{
		public GPCreateTAFromSubgeographyParameters()
		{
            // UseOnline copies DatasetUtilities.UseOnlineData once, at construction, and can be
            // overridden afterward.
            UseOnline = DatasetUtilities.UseOnlineData;
		}

        public string BoundaryLayerPath { get; set; }
        public string BoundaryLayerIDField { get; set; }
        public string SiteToUse { get; set; }
        public string SelectBy { get; set; }
        public string Site { get; set; }
        public string SubgeographyLayerID { get; set; }
        public string SubgeographyLayerPath { get; set; }
        public string SubgeographyLayerIDField { get; set; }
        public string SubgeographyLayerNameField { get; set; }
        public string CalcRatiosOption { get; set; }
        public string SpatialRelationship { get; set; }
        public bool UseOnline { get; set; }
        public string OutputFeatureClass { get; set; }
    }
}
