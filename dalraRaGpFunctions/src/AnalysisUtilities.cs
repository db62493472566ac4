/*
 * Static helpers for ArcObjects geoprocessing code: they build a single-symbol green fill
 * renderer, intersect and union geometries, and create fields and geoprocessing parameters. The
 * private constructor blocks instances, so every member is called through the type. Intersection
 * and union share one fallback path: a direct call, then simplified clones, then projection into a
 * common spatial reference, ending in null. Field helpers mostly return clones or new field
 * objects, so callers can edit them freely.
 */
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.NetworkAnalyst;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.GpFunctions
{
    public sealed class AnalysisUtilities
    {
        private AnalysisUtilities()
        {
        }

        /// <summary>
        /// Wraps the fill from CreateSFSymbol in a simple renderer with an empty label and
        /// description, so every feature draws with that one symbol.
        /// </summary>
        public static IFeatureRenderer CreateRenderer()
        {
            ISimpleRenderer
             oneSymRenderer = new SimpleRendererClass();
            oneSymRenderer.Label = "";
            oneSymRenderer.Symbol = CreateSFSymbol();
            oneSymRenderer.Description = "";
            IFeatureRenderer
             featureRenderer = oneSymRenderer as IFeatureRenderer;
            return featureRenderer;
        }

        /// <summary>
        /// Builds a solid fill with RGB (0, 255, 0), pure green, and widens the outline to width 2.
        /// </summary>
        public static ISymbol CreateSFSymbol()
        {
            ISimpleFillSymbol
            spFillSym = new SimpleFillSymbolClass();

            spFillSym.Color = (IColor)
                GetRGBColor(0, 255, 0);
            spFillSym.Style = esriSimpleFillStyle.esriSFSSolid;
            spFillSym.Outline.Width = 2;

            return (ISymbol)spFillSym;
        }

        private static IRgbColor GetRGBColor(int pRed, int pGreen, int pBlue)
        {
            IRgbColor
                pRGB;
            pRGB = new RgbColorClass();
            pRGB.Red = pRed;
            pRGB.Green = pGreen;
            pRGB.Blue = pBlue;
            pRGB.UseWindowsDithering = true;
            return pRGB;
        }

        /// <summary>
        /// Tries three times and returns the first success: the inputs as given, then simplified
        /// clones, then the clones after projecting the second into the first's spatial reference.
        /// Each attempt's exception is swallowed, so the caller gets a geometry or null, never an
        /// error.
        /// </summary>
        public static IGeometry IntersectGeometries(IGeometry geometry1, IGeometry geometry2)
        {
            try
            { return SimpleIntersectGeometries(geometry1, geometry2); }
            catch (System.Exception e) { }

            IGeometry iSimpleGeom1 = SimplifyGeometry(geometry1);
            IGeometry iSimpleGeom2 = SimplifyGeometry(geometry2);

            try
            { return SimpleIntersectGeometries(iSimpleGeom1, iSimpleGeom2); }
            catch (System.Exception e) {}

            // Project changes the geometry it is called on; here that is the clone from
            // SimplifyGeometry, so geometry2 keeps its own spatial reference.
            iSimpleGeom2.Project(iSimpleGeom1.SpatialReference);

            try
            { return SimpleIntersectGeometries(iSimpleGeom1, iSimpleGeom2); }
            catch (System.Exception e) {}

            return null;
        }

        private static IGeometry SimpleIntersectGeometries(IGeometry geometry1, IGeometry geometry2)
        {
            ITopologicalOperator2 iTopo = geometry1 as ITopologicalOperator2;
            // The 2-dimension request yields polygonal output only. Because of the as cast, a
            // geometry without ITopologicalOperator2 fails at this call, which lets the caller
            // move on to its next attempt.
            return iTopo.Intersect(geometry2, esriGeometryDimension.esriGeometry2Dimension);

        }

        /// <summary>
        /// Returns a simplified copy and leaves the input untouched. Clearing IsKnownSimple forces
        /// Simplify to do real work; if that throws, a fresh clone is simplified with its flag as
        /// is, and if that throws too, the unsimplified clone is returned.
        /// </summary>
        private static IGeometry SimplifyGeometry(IGeometry geometry)
        {
            IClone iClone = (IClone)geometry;
            ITopologicalOperator2 iSimpleGeom;

            try
            {
                    iSimpleGeom = (ITopologicalOperator2) iClone.Clone();
                    iSimpleGeom.IsKnownSimple = false;
                    iSimpleGeom.Simplify();
            }
            catch(System.Exception e)
            {
                try
                {
                    iSimpleGeom = (ITopologicalOperator2)iClone.Clone();
                    iSimpleGeom.Simplify();
                }
                catch (System.Exception e1)
                {  
                    iSimpleGeom = (ITopologicalOperator2)iClone.Clone();
                }
            }

            return (IGeometry) iSimpleGeom;
        }

        /// <summary>
        /// Same three-step fallback as IntersectGeometries, returning null when the union fails on
        /// the raw inputs, on simplified clones and after projection.
        /// </summary>
        public static IGeometry UnionGeometries(IGeometry geometry1, IGeometry geometry2)
        {
            try
            { return SimpleUnionGeometries(geometry1, geometry2); }
            catch (System.Exception e) { }

            IGeometry iSimpleGeom1 = SimplifyGeometry(geometry1);
            IGeometry iSimpleGeom2 = SimplifyGeometry(geometry2);

            try
            { return SimpleUnionGeometries(iSimpleGeom1, iSimpleGeom2); }
            catch (System.Exception e) { }

            iSimpleGeom2.Project(iSimpleGeom1.SpatialReference);

            try
            { return SimpleUnionGeometries(iSimpleGeom1, iSimpleGeom2); }
            catch (System.Exception e) { }

            return null;
        }

        private static IGeometry SimpleUnionGeometries(IGeometry geometry1, IGeometry geometry2)
        {
            ITopologicalOperator2 iTopo = geometry1 as ITopologicalOperator2;
            return iTopo.Union(geometry2);

        }

        /// <summary>
        /// Only geometries that implement IArea, such as polygons and envelopes, pass the cast;
        /// others throw InvalidCastException.
        /// </summary>
        public static double PolygonArea(ESRI.ArcGIS.Geometry.IGeometry geometry)
        {
            return ((IArea)geometry).Area;
        }

        /// <summary>
        /// Scans fields in schema order and returns a clone of the first string field, or null when
        /// the class has none.
        /// </summary>
        public static IField FirstStringField(IFeatureClass fc)
        {
            IField first_field = null;
            for (int i = 0; i < fc.Fields.FieldCount; ++i)
            {
                if (fc.Fields.get_Field(i).Type == esriFieldType.esriFieldTypeString)
                {
                    IClone iClone = (IClone)fc.Fields.get_Field(i);
                    first_field = (IField)iClone.Clone();
                    break;
                }
            }
            return first_field;
        }

        /// <summary>
        /// Returns the schema's own field object found by name, not a copy.
        /// </summary>
        public static ESRI.ArcGIS.Geodatabase.IField GetField(ESRI.ArcGIS.Geodatabase.IFeatureClass fc, string name)
        {
            int iField = fc.Fields.FindField(name);
            return fc.Fields.get_Field(iField);
        }

        public static ESRI.ArcGIS.Geodatabase.IField CloneField(ESRI.ArcGIS.Geodatabase.IField field)
        {
            return (ESRI.ArcGIS.Geodatabase.IField)((IClone)field).Clone();
        }

        public static ESRI.ArcGIS.Geodatabase.IField CreateField(string name, int length, esriFieldType fieldType)
        {
            return CreateField(name, length, fieldType, false);
        }

        /// <summary>
        /// With bSubstituteOID true, an OID request becomes Integer; every other type, or a false
        /// flag, leaves the type unchanged. Length is set for every type.
        /// </summary>
        public static ESRI.ArcGIS.Geodatabase.IField CreateField(string name, int length, esriFieldType fieldType, bool bSubstituteOID)
        {
            if (bSubstituteOID && fieldType == esriFieldType.esriFieldTypeOID)
                fieldType = esriFieldType.esriFieldTypeInteger;

            IFieldEdit field = new FieldClass();
            field.Name_2
                = name;
            field.Length_2 = length;
            field.Type_2 = fieldType;
            return field;
        }

        /// <summary>
        /// Locates the shape column through ShapeFieldName and returns a clone, so edits to the
        /// result leave the class schema as it was.
        /// </summary>
        public static ESRI.ArcGIS.Geodatabase.IField GetGeomtryField(ESRI.ArcGIS.Geodatabase.IFeatureClass featureClass)
        {
            int geomFieldInd = featureClass.FindField(featureClass.ShapeFieldName);
            IField geomField = featureClass.Fields.get_Field(geomFieldInd);

            IClone iClone = (IClone)geomField;
            return (IField) iClone.Clone();
        }

        /// <summary>
        /// Sets data type, direction, names, parameter type and initial value; no control or
        /// dependencies are attached.
        /// </summary>
        public static IGPParameter CreateGPParameter(ESRI.ArcGIS.Geodatabase.IGPDataType dataType, ESRI.ArcGIS.Geodatabase.IGPValue gpValue, ESRI.ArcGIS.Geoprocessing.esriGPParameterDirection direction, ESRI.ArcGIS.Geoprocessing.esriGPParameterType parameterType, string name, string displayName)
        {
            IGPParameterEdit gpParameter = new GPParameterClass();

            gpParameter.DataType = dataType;
            gpParameter.Direction = direction;
            gpParameter.Name = name;
            gpParameter.DisplayName = displayName;
            gpParameter.ParameterType = parameterType;
            gpParameter.Value = gpValue;

            return (IGPParameter)gpParameter;
        }

        /// <summary>
        /// Builds the parameter as the shorter overload does, then sets ControlCLSID from uidValue
        /// and registers each dependency name in the order given.
        /// </summary>
        public static ESRI.ArcGIS.Geoprocessing.IGPParameter CreateGPParameter(IGPDataType dataType, IGPValue gpValue, esriGPParameterDirection direction, esriGPParameterType parameterType, string name, string displayName, string uidValue, params string[] dependencies)
        {
            IGPParameterEdit gpParameter = new GPParameterClass();
            UID filterUID = new ESRI.ArcGIS.esriSystem.UIDClass();
            filterUID.Value = uidValue;

            gpParameter.DataType = dataType;
            gpParameter.Direction = direction;
            gpParameter.Name = name;
            gpParameter.DisplayName = displayName;
            gpParameter.ParameterType = parameterType;
            gpParameter.Value = gpValue;

            // If the control ID cannot be set, the error is dropped and the parameter is returned
            // without it.
            try
            {
                gpParameter.ControlCLSID = filterUID;
            }
            catch 
            {
            }

            for (int i = 0; i < dependencies.Length; ++i)
            {
                string dependency = dependencies[i];
                gpParameter.AddDependency(dependency);
            }

            return (IGPParameter)gpParameter;
        }  
    }
}
