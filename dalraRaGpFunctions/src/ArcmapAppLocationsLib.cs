/*
 * Builds query geometries and location filters for searches bounded by the current map extent, the
 * analysis extent, the features of a polygon layer, the whole country or a list of specific
 * locations. CurrentArcMapDocumentInfo hands extent requests to MapExtentLocation and
 * CurrentAnalysisExtentLocation, turning exceptions from them into null. LocationFilter wraps an
 * ABLLocationFilter COM object that only its static factories create, and computes its display
 * name once at construction; equality compares only those names. A layer filter gets its polygon
 * geometry only when SetGeometryForAreaOfPolygonalFeaturesFilter is called.
 * CurrentAnalysisExtentLocation reports through ExtractData whether its last GetQueryGeometry call
 * chose an extent to extract data from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using BAInterfaces;
using BABusinessObjectsLib;
using BACommonInterfacesLib;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesGDB;
using dalraRa.Native.Common;
using dalraRa.Common;
using dalraRa.Common.Prefs;
using ESRI.ArcGIS.Geoprocessing;
using dalraRa.Common.RMILib;
using dalraRa.Common.CDtask;
using TerritoryDesign;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// Static helpers with an empty constructor; the extent lookups run inside try blocks, so a
    /// failure in the location classes reaches callers as null and callers must check for it.
    /// </summary>
    public class CurrentArcMapDocumentInfo
    {
        public CurrentArcMapDocumentInfo()
        {

        }

        #region Current map extent
        /// <summary>
        /// Get the current active map extent geometry in the specified spatial reference.
        /// </summary>
        /// <param name="spatialReference">the target spatial reference</param>
        /// <returns>the derived geometry; return null if error</returns>
        public static IGeometry GetCurrentMapExtentGeometry(IEnvelope extent, ISpatialReference spatialReference, IGPEnvironmentManager gpEnvMnr = null)
        {
            try
            {
                // The focus map is the map shown in data view and the map's frame in page layout
                // view; any failure yields null.
                IMap focusMap = Utilities.GetDocumentFocusMap();
                // A new MapExtentLocation is built on each call, so no state carries over between
                // calls.
                return new MapExtentLocation().GetQueryGeometry(extent, spatialReference, focusMap, gpEnvMnr);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Get the current active map extent geometry in the same spatial reference of the feature class.
        /// If it does not exist, return the map's spatial reference.
        /// </summary>
        /// <param name="featureClass">the given feature class</param>
        /// <returns>the derived geometry; return null if error</returns>
        public static IGeometry GetCurrentMapExtentGeometry(IFeatureClass featureClass, IGPEnvironmentManager gpEnvMnr = null)
        {
            // A null feature class returns null before the focus map is read.
            if (featureClass == null)
                return null;

            // The feature class supplies both the extent and the target spatial reference for the
            // overload above.
            IGeoDataset geodataset = (IGeoDataset)featureClass;
            return GetCurrentMapExtentGeometry(geodataset.Extent, geodataset.SpatialReference, gpEnvMnr);
        }

        #endregion

        #region current anaylysis extent
        /// <summary>
        /// Get the current analysis extent geometry in the specified spatial reference.
        /// </summary>
        /// <param name="spatialReference">the target spatial reference</param>
        /// <returns>the derived geometry; return null if error</returns>
        public static IGeometry GetCurrentAnalysisExtentGeometry(IEnvelope extent, ISpatialReference spatialReference, IGPEnvironmentManager gpEnvMnr = null)
        {
            try
            {
                return new CurrentAnalysisExtentLocation().GetQueryGeometry(extent, spatialReference, gpEnvMnr);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Get the current analysis extent geometry in the same spatial reference of the feature class
        /// </summary>
        /// <param name="featureClass">the given feature class</param>
        /// <returns>the derived geometry; return null if error</returns>
        public static IGeometry GetCurrentAnalysisExtentGeometry(IFeatureClass featureClass, IGPEnvironmentManager gpEnvMnr = null)
        {
            try
            {
                // Unlike the map extent overload, the cast and property reads sit inside the try,
                // so a null feature class ends in a caught NullReferenceException and returns
                // null.
                IGeoDataset geodataset = (IGeoDataset)featureClass;
                return new CurrentAnalysisExtentLocation().GetQueryGeometry(geodataset.Extent, geodataset.SpatialReference, gpEnvMnr);
            }
            catch
            {
                return null;
            }
        }
        #endregion

    }

    /// <summary>
    /// The constructor is private, so instances come only from the static factory members, and each
    /// of them sets the filter's Type before wrapping it.
    /// </summary>
    public class LocationFilter
    {
        // cannot derive from this class
        private LocationFilter(ABLLocationFilter filter)
        {
            this.Filter = filter;
            // The name is computed once here; later changes to the wrapped filter do not update
            // it. Callers can also replace it through the public setter, and Equals then uses the
            // replaced value.
            this.DisplayName = GetFilterDisplayName(this.Filter);
        }

        public string DisplayName
        {
            get;
            set;
        }

        public bablTypeOfLocation Type
        {
            get
            {
                return this.Filter.Type;
            }
        }

        public static string GetFilterDisplayName(IABLLocationFilter filter)
        {
			string labelName = string.Empty;

            // A type with no case below leaves the label empty.
            switch (filter.Type)
            {
                case bablTypeOfLocation.babltolCurrentAnalysisExtent:
                    labelName = RMW.GetStr("IDS_FILTER_ANALYSISEXTENT", typeof(LocationFilter));
                    break;
                case bablTypeOfLocation.babltolCurrentMapExtent:
                    labelName = RMW.GetStr("IDS_FILTER_MAPEXTENT", typeof(LocationFilter));
                    break;
                case bablTypeOfLocation.babltolWholeCountry:
					if (DatasetUtilities.IsDatasetAvailable)
					{
						// The caption is read from the current dataset's task tree along
						// ExtractCDData2, then ExtractData.Businesses, then
						// ExtractData.Businesses.Location; each lookup's result is used directly
						// by the next step.
						IDSTask currDSTask = DatasetUtilities.CurrentDataset.Tasks.FindTaskByID("ExtractCDData2");
						IDSTask businessesTask = currDSTask.SubTasks.FindTaskByType("ExtractData.Businesses");
						IDSTask locationTask = businessesTask.SubTasks.FindTaskByID("ExtractData.Businesses.Location");

						// get countrycaption string from SimpleProperties
						labelName = locationTask.SimpleProperties.GetValueByName("CountryCaption");
					}
					else
						labelName = RMW.GetStr("IDS_WHOLE_COUNTRY_FILTER_TITLE", typeof(LocationFilter));
                    break;
                case bablTypeOfLocation.babltolLayer:
                    {
                        bool bSelectedOnly;
                        string layerName = filter.GetPolygonalLayerName(out bSelectedOnly);
                        string fs = RMW.GetStr("IDS_FILTER_LAYERFEATURES", typeof(LocationFilter));
                        string sfs = RMW.GetStr(bSelectedOnly ? "IDS_FILTER_SELECTEDFEATURES" : "IDS_FILTER_ALLFEATURES",
														typeof(LocationFilter));
                        // The layer format string is filled with the selection phrase as its first
                        // argument and the layer name as its second.
                        labelName = string.Format(fs, sfs, layerName);
                        break;
                    }
                case bablTypeOfLocation.babltolSpecificLocations:
                    {
                        // construct the display name with paranthesis
                        List<string> locationDisplayNames = new List<string>();

                        // Each item shows its long title, or its value when the long title is null
                        // or empty, in angle brackets. For example, items titled "Ohio" and an
                        // untitled item with value "43210" give "<Ohio>, <43210>"; an empty set
                        // gives an empty string.
                        for (int i = 0; i < filter.SpecificLocations.Count; ++i)
                        {
                            ABLSpecificLocationItem item = filter.SpecificLocations.GetAt(i);
                            string longTitle = string.IsNullOrEmpty(item.LongTitle) ? item.Value : item.LongTitle;
                            locationDisplayNames.Add("<" + longTitle + ">");
                        }

                        labelName = string.Join(", ", locationDisplayNames.ToArray());
                        break;
                    }
            }

            return labelName;
        }

        public override string ToString()
        {
            return this.DisplayName;
        }

        public IABLLocationFilter Filter
        {
            get;
            private set;
        }

        #region location types

        /// <summary>
        /// Each read builds a new COM filter. Repeated reads therefore give distinct objects that
        /// still compare equal through their display names.
        /// </summary>
        public static LocationFilter WholeCountry
        {
            get
            {
                ABLLocationFilter filter = new ABLLocationFilterClass();
                filter.Type = bablTypeOfLocation.babltolWholeCountry;
                return new LocationFilter(filter);
            }
        }

        public static LocationFilter CurrentAnalysisExtent
        {
            get
            {
                ABLLocationFilter filter = new ABLLocationFilterClass();
                filter.Type = bablTypeOfLocation.babltolCurrentAnalysisExtent;
                return new LocationFilter(filter);
            }
        }

        public static LocationFilter CurrentMapExtent
        {
            get
            {
                ABLLocationFilter filter = new ABLLocationFilterClass();
                filter.Type = bablTypeOfLocation.babltolCurrentMapExtent;
                return new LocationFilter(filter);
            }
        }

        public static LocationFilter AreaOfPolygonalFeatures(string layerName, bool bSelectedOnly)
        {
            ABLLocationFilter filter = new ABLLocationFilterClass();
            filter.Type = bablTypeOfLocation.babltolLayer;
            // Only the layer name and the selection flag are stored here; the filter's geometry
            // stays unset until SetGeometryForAreaOfPolygonalFeaturesFilter runs.
            filter.SetPolygonalLayerName(layerName, bSelectedOnly);
            return new LocationFilter(filter);
        }

        public void SetGeometryForAreaOfPolygonalFeaturesFilter(ISpatialReference spatialReference,
                                                                IFeatureLayer polygonalLayer = null)
        {
            // Calls on filters of any type other than layer do nothing.
            if (this.Filter == null)
                return;

            if (this.Type != bablTypeOfLocation.babltolLayer)
                return;

            bool bSelectedOnly;
            string layerName = this.Filter.GetPolygonalLayerName(out bSelectedOnly);

            // Without a layer from the caller, the layer is looked up by the stored name in the
            // focus map. It is accepted only when its feature class has polygon or envelope
            // shapes; otherwise polygonalLayer stays null and null goes on to
            // AreaOfPolygonalFeaturesLocation.
            if (polygonalLayer == null)
            {
                IMap map = Utilities.GetDocumentFocusMap();
                ILayer layer = Utilities.FindLayerInMapByName(layerName, map);
                IFeatureLayer featureLayer = layer as IFeatureLayer;

                if (featureLayer != null)
                {
										if (featureLayer.FeatureClass != null)
										{
											if ((featureLayer.FeatureClass.ShapeType == esriGeometryType.esriGeometryPolygon) ||
													(featureLayer.FeatureClass.ShapeType == esriGeometryType.esriGeometryEnvelope))
													polygonalLayer = featureLayer;
										}
                }
            }

            AreaOfPolygonalFeaturesLocation locAreaOfPolygonalFeatures = new AreaOfPolygonalFeaturesLocation(polygonalLayer,
                                                                                                bSelectedOnly);
            this.Filter.GeometryOfPolygonalFeatures = locAreaOfPolygonalFeatures.GetQueryGeometry(spatialReference);

            // The layer is released whether it was looked up here or passed in, so a caller must
            // not use a layer it passed in after this call returns.
            if (polygonalLayer != null)
                if (Marshal.IsComObject(polygonalLayer)) Marshal.ReleaseComObject(polygonalLayer);
            polygonalLayer = null;
        }

        public static LocationFilter SpecificLocations(string[] specificLocations, bool stateLevelExist, bool cityLevelExist, bool zipLevelExist)
        {
            IABLSetOfSpecificLocationItems setOfSpecificLocations = new ABLSetOfSpecificLocationItemsClass();

            foreach (string locationString in specificLocations)
            {
                IABLSpecificLocationItem specificLocationItem;
                specificLocationItem = new ABLSpecificLocationItemClass();
                // The three level flags are applied alike to every location string.
                specificLocationItem.Init(locationString, stateLevelExist, cityLevelExist, zipLevelExist);
                setOfSpecificLocations.Add((ABLSpecificLocationItem)specificLocationItem);
            }

            {
                ABLLocationFilter filter;
                filter = new ABLLocationFilterClass();
                filter.Type = bablTypeOfLocation.babltolSpecificLocations;
                filter.SpecificLocations = (ABLSetOfSpecificLocationItems)setOfSpecificLocations;
                return new LocationFilter(filter);
            }
        }

        /// <summary>
        /// Unlike the display name, this uses LongTitle only, with no fallback to Value. A null
        /// item leaves a null slot at its position, and a null set returns null rather than an
        /// empty array.
        /// </summary>
        public static string[] GetSpecificLocationsAsArray(IABLSetOfSpecificLocationItems setOfSpecificLocations)
        {
            if (setOfSpecificLocations != null)
            {
                string[] resultArray = new string[setOfSpecificLocations.Count];

                for (int i = 0; i < setOfSpecificLocations.Count; ++i)
                {
                    ABLSpecificLocationItem specificLocationItem;
                    specificLocationItem = setOfSpecificLocations.GetAt(i);

                    if (specificLocationItem != null)
                        resultArray[i] = specificLocationItem.LongTitle;
                }

                return resultArray;
            }
            else
                return null;
        }

        #endregion

        #region equality

        public static string GetResStr(string id)
        {
            return RMW.GetStr(id, typeof(LocationFilter));
        }

        /// <summary>
        /// Only display names are compared, so two filters of different types whose labels match
        /// are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            LocationFilter filter = obj as LocationFilter;

            if (filter == null)
                return false;

            return this.DisplayName == filter.DisplayName;
        }

        #endregion
    }


    /// <summary>
    /// ExtractData is meaningful only after a subclass has set it, which
    /// CurrentAnalysisExtentLocation does inside GetQueryGeometry.
    /// </summary>
    public abstract class LocationToSearch
    {
        protected bool m_ExtractData;

        public bool ExtractData
        {
            get
            {
                return m_ExtractData;
            }
        }

        protected LocationToSearch()
        {

        }
    }
	public class CurrentAnalysisExtentLocation : LocationToSearch
	{
		public IGeometry GetQueryGeometry(IEnvelope extent, ISpatialReference spatialReference, IGPEnvironmentManager gpEnvMnr = null)
		{
            BAInterfaces.IBAExtension baExtension = Utilities.GetBAExtension(Utilities.GetApplicationObject()) as BAInterfaces.IBAExtension;
			// Without the extension the method returns null before touching ExtractData, which
			// keeps its previous value (false for a new instance).
			if (baExtension == null)
				return null;

			IActiveView currentView = Utilities.GetDocumentActiveView();

			IGeometry geometry = null;

            // An active view means UI mode; without one, the extent comes from the geoprocessing
            // environment manager.
            if (currentView != null)
                geometry = Utilities.GetAnalysisExtentFromBAExtension(true);
            else
                geometry = Utilities.GetAnalysisExtent(gpEnvMnr); // This call is in geoprocessing mode, not on UI thread

			// Without an analysis extent in UI mode, the focus map's full extent is used (in page
			// layout view too) and extraction is turned off.
			if (geometry == null && currentView != null)
			{
                geometry = ((IActiveView)Utilities.GetDocumentFocusMap()).FullExtent;
                this.m_ExtractData = false;
            }
            else if (MapExtentLocation.IntersectsBorders(geometry))
            {
                geometry = baExtension.GetAnalysisExtent(spatialReference);
                this.m_ExtractData = true;
            }

            if (geometry != null)
            {
                // Work continues on a copy, not on the object returned by the extension or the
                // focus map.
                IClone pCloneable = (IClone)geometry;
                geometry = (IGeometry)pCloneable.Clone();
                // Only the copy's envelope is passed on, together with the target spatial
                // reference and the caller's extent.
                geometry = MapExtentLocation.CreateExtentGeometry(geometry.Envelope, spatialReference, extent);
            }

			return geometry;
		}

		public override string ToString()
		{
			return "<Current Analysis Extent>";
		}
	}
}
