/*
 * COM-visible parameters grouped as: the boundary layer path and ID field; site choice settings;
 * the subgeography layer ID, path, ID field and name field; the ratio and spatial relationship
 * options; an online flag; and the output feature class. All are strings except UseOnline.
 */
using System;
using System.Runtime.InteropServices;

namespace dalraRa.GpFunctions
{
    [Guid("BE5DBB64-A060-4F0A-8099-CEB565E21708")]
    [ComVisible(true)]
    public interface ICreateTAFromSubgeographyParameters
    {
        String BoundaryLayerPath { get; set; }
        string BoundaryLayerIDField { get; set; }

        string SiteToUse { get; set; }
        string SelectBy { get; set; }
        string Site { get; set; }

        string SubgeographyLayerID { get; set; }
        string SubgeographyLayerPath { get; set; }
        string SubgeographyLayerIDField { get; set; }
        string SubgeographyLayerNameField { get; set; }

        string CalcRatiosOption { get; set; }
        string SpatialRelationship { get; set; }

        bool UseOnline { get; set; }
        
        string OutputFeatureClass { get; set; }
    }
}
