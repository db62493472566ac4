using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BACommonInterfacesLib;
using dalraRa.Common;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace BACommonInterfacesLib
{
    /// <summary>What the customer profile report is made from: the customers, the data set and the two profiles (the XML of their files).</summary>
    public partial interface ICustProfileReportParams
    {
        IFeatureLayer CustomerLayer { get; set; }
        IDataQuery dataQuery { get; set; }
        IDSDataset dsDataset { get; set; }
        string BaseProfile { get; set; }
        string TargetProfile { get; set; }
        IFeatureClass geographyLevel { get; set; }
        IFeatureClassName OutputGapAnalysisFCName { get; set; }
        /// <summary>The segments ranked by index, the highest first.</summary>
        ITable OutputTable { get; }
        /// <summary>The codes of the segments with the highest indexes (at most TopSegmentsCount), the highest first.</summary>
        object TopSegmentIDs { get; }
    }
}

namespace BABusinessObjectsLib
{
    /// <summary>
    /// The customer profile report: each segment of the target profile with its target and base counts, its share of
    /// the target and of the base (percent) and its index (target share against base share, 100 where equal), one row a
    /// segment, ranked by index (highest first); the top segments are the first TopSegmentsCount of them.
    /// </summary>
    public partial class CustProfileReportClass : IBABusinessObject, ICustProfileReportParams, IBASelectionParameters
    {
        public const int TopSegmentsCount = 5;

        public IFeatureLayer CustomerLayer { get; set; }
        public IDataQuery dataQuery { get; set; }
        public IDSDataset dsDataset { get; set; }
        public string BaseProfile { get; set; }
        public string TargetProfile { get; set; }
        public IFeatureClass geographyLevel { get; set; }
        public IFeatureClassName OutputGapAnalysisFCName { get; set; }
        public ITable OutputTable { get; private set; }
        public object TopSegmentIDs { get; private set; }
        public IGeometry AnalysisExtent { get; set; }
        public bool UseSelectedFeaturesOnly { get; set; }
        public string SingleStoreID { get; set; }

        public void Start(ITrackCancel trackCancel)
        {
            ProfileDataClass target = Read(TargetProfile), baseProfile = Read(BaseProfile);
            var baseCounts = new Dictionary<string, long>();
            foreach (ProfileDataClass.ClusterDataClass c in baseProfile.Clusters) baseCounts[c.ID] = c.Count;
            double targetTotal = target.Clusters.Cast<ProfileDataClass.ClusterDataClass>().Sum(c => (double)c.Count);
            double baseTotal = baseCounts.Values.Sum(c => (double)c);
            if (targetTotal == 0) throw new BAGPUserInfoException(80252);
            if (baseTotal == 0) throw new BAGPUserInfoException(80253);

            var rows = new List<object[]>();
            foreach (ProfileDataClass.ClusterDataClass c in target.Clusters)
            {
                long baseCount;
                baseCounts.TryGetValue(c.ID, out baseCount);
                double targetP = 100 * c.Count / targetTotal, baseP = 100 * baseCount / baseTotal;
                rows.Add(new object[] { c.ID, c.Name, (int)c.Count, (int)baseCount, targetP, baseP, baseP == 0 ? 0 : 100 * targetP / baseP });
            }
            rows = rows.OrderByDescending(r => (double)r[6]).ToList();

            var fields = new FieldsClass();
            var columns = new[] { ("ID", esriFieldType.esriFieldTypeString), ("NAME", esriFieldType.esriFieldTypeString),
                ("TARGET", esriFieldType.esriFieldTypeInteger), ("BASE", esriFieldType.esriFieldTypeInteger), ("TARGETP", esriFieldType.esriFieldTypeDouble),
                ("BASEP", esriFieldType.esriFieldTypeDouble), ("TINDEX", esriFieldType.esriFieldTypeDouble) };
            foreach (var (name, type) in columns) fields.AddField(new FieldClass { Name = name, Type = type, Length = 60 });
            var ws = (IFeatureWorkspace)new InMemoryWorkspaceFactoryClass().Create("", "custprofile" + Guid.NewGuid().ToString("N"), null, 0).Open();
            OutputTable = ws.CreateTable("profile", fields, null, null, "");
            ICursor cursor = OutputTable.Insert(true);
            IRowBuffer buffer = OutputTable.CreateRowBuffer();
            foreach (var r in rows)
            {
                ProgressorUtilities.CheckCancel(trackCancel);
                for (int i = 0; i < r.Length; i++) buffer.set_Value(OutputTable.FindField(columns[i].Item1), r[i]);
                cursor.InsertRow(buffer);
            }
            cursor.Flush();
            TopSegmentIDs = rows.Take(TopSegmentsCount).Select(r => (string)r[0]).ToArray();
            if (OutputGapAnalysisFCName != null) WriteGapAnalysis(trackCancel);
        }

        /// <summary>
        /// The gap feature class: an area of the geography level (none without one) with the percent of the customers
        /// in it (CUST_P) and its gap (GAP), that percent less the even share of the areas (100 / areas).
        /// </summary>
        private void WriteGapAnalysis(ITrackCancel trackCancel)
        {
            var name = (IDatasetName)OutputGapAnalysisFCName;
            var fields = new FieldsClass();
            var sr = ((IGeoDataset)(geographyLevel ?? CustomerLayer.FeatureClass)).SpatialReference;
            fields.AddField(new FieldClass { Name = "Shape", Type = esriFieldType.esriFieldTypeGeometry,
                GeometryDef = new GeometryDefClass { GeometryType = esriGeometryType.esriGeometryPolygon, SpatialReference = sr } });
            fields.AddField(new FieldClass { Name = "CUST_P", Type = esriFieldType.esriFieldTypeDouble });
            fields.AddField(new FieldClass { Name = "GAP", Type = esriFieldType.esriFieldTypeDouble });
            IFeatureClass gap = ((IFeatureWorkspace)((IName)name.WorkspaceName).Open()).CreateFeatureClass(name.Name, fields, null, null, esriFeatureType.esriFTSimple, "Shape", "");
            if (geographyLevel == null) return;

            var customers = new List<IGeometry>();
            IFeatureCursor points = CustomerLayer.FeatureClass.Search(null, false);
            for (IFeature f = points.NextFeature(); f != null; f = points.NextFeature()) customers.Add(f.ShapeCopy);
            var areas = new List<IGeometry>();
            IFeatureCursor cursor = geographyLevel.Search(null, false);
            for (IFeature f = cursor.NextFeature(); f != null; f = cursor.NextFeature()) areas.Add(f.ShapeCopy);
            if (customers.Count == 0 || areas.Count == 0) return;

            IFeatureCursor insert = gap.Insert(true);
            IFeatureBuffer buffer = gap.CreateFeatureBuffer();
            foreach (var area in areas)
            {
                ProgressorUtilities.CheckCancel(trackCancel);
                double share = 100.0 * customers.Count(p => ((IRelationalOperator)area).Contains(p)) / customers.Count;
                buffer.Shape = area;
                buffer.set_Value(gap.FindField("CUST_P"), share);
                buffer.set_Value(gap.FindField("GAP"), share - 100.0 / areas.Count);
                insert.InsertFeature(buffer);
            }
            insert.Flush();
        }

        private static ProfileDataClass Read(string xml)
        {
            using (var r = new StringReader(xml))
                return (ProfileDataClass)new System.Xml.Serialization.XmlSerializer(typeof(ProfileDataClass)).Deserialize(r);
        }
    }
}
