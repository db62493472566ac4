// Stand-in for the product's demographic data engine: a ".bds" file (XML) beside a business data layer describes its
// hierarchy of geography levels (with the tolerance of each) and its fields (alias, whether shown).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace BDSLib
{
    public enum esriBAThresholdMeasureType
    {
        esriBAThresholdArea = 0,
        esriBAThresholdDistance = 1,
    }

    /// <summary>A demographic data source (.bds file).</summary>
    public partial interface IBDSReader
    {
        /// <summary>The .bds file read.</summary>
        string FileName { get; }
    }


    /// <summary>A level of a hierarchy and the smallest analysis area (or distance) at which it is used by default.</summary>
    public partial interface IBDSHierarchyLevel
    {
        string ID { get; }
        string Caption { get; }
        double DefaultTolerance { get; }
    }

    /// <summary>Geography levels from the coarsest to the finest, as the demographic calculation cascades down them.</summary>
    public partial interface IBDSHierarchy
    {
        string Name { get; }
        esriBAThresholdMeasureType MeasureType { get; }
        int LevelCount { get; }
        IBDSHierarchyLevel get_Level(int index);
    }

    /// <summary>The .bds file a hierarchy is read from.</summary>
    public partial interface IBDSHierarchyFile
    {
        string FileName { get; }
    }

    public partial interface IBDSIndexingParameters
    {
        /// <summary>The minutes building the hierarchy's index takes, as the data says.</summary>
        int TimeToBuild { get; }
    }

    /// <summary>
    /// A .bds file: XML holding the hierarchy and the fields of the data:
    /// &lt;bds&gt;&lt;hierarchy name="" measure="Area|Distance" timeToBuild=""&gt;&lt;level id="" caption="" tolerance=""/&gt;...&lt;/hierarchy&gt;
    /// &lt;fields&gt;&lt;field name="" alias="" visible="true|false"/&gt;...&lt;/fields&gt;&lt;/bds&gt;
    /// </summary>
    public partial class BDSReaderClass
    {
        private class Level : IBDSHierarchyLevel
        {
            public string ID { get; set; }
            public string Caption { get; set; }
            public double DefaultTolerance { get; set; }
        }

        private partial class FileHierarchy : IBDSHierarchy, IBDSIndexingParameters, IBDSHierarchyFile
        {
            public string Name { get; set; }
            public string FileName { get; set; }
            public esriBAThresholdMeasureType MeasureType { get; set; }
            public List<IBDSHierarchyLevel> Levels { get; } = new List<IBDSHierarchyLevel>();
            public int TimeToBuild { get; set; }
            public int LevelCount { get { return Levels.Count; } }
            public IBDSHierarchyLevel get_Level(int index) { return Levels[index]; }
        }

        /// <summary>The reader of a .bds file alone (it has no layer, so no summarizations).</summary>
        public BDSReaderClass(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; private set; }

        /// <summary>The hierarchy the .bds file describes, or null when it has none.</summary>
        private IBDSHierarchy FileHierarchyOf()
        {
            {
                if (FileName == null) return null;
                var h = XDocument.Load(FileName).Root.Element("hierarchy");
                if (h == null) return null;
                var hierarchy = new FileHierarchy
                {
                    Name = (string)h.Attribute("name"),
                    FileName = FileName,
                    MeasureType = (string)h.Attribute("measure") == "Distance" ? esriBAThresholdMeasureType.esriBAThresholdDistance : esriBAThresholdMeasureType.esriBAThresholdArea,
                    TimeToBuild = (int?)h.Attribute("timeToBuild") ?? 0,
                };
                foreach (var l in h.Elements("level"))
                    hierarchy.Levels.Add(new Level
                    {
                        ID = (string)l.Attribute("id"),
                        Caption = (string)l.Attribute("caption") ?? (string)l.Attribute("id"),
                        DefaultTolerance = double.Parse((string)l.Attribute("tolerance") ?? "0", CultureInfo.InvariantCulture),
                    });
                return hierarchy;
            }
        }

        /// <summary>The data's fields: name, alias and whether the user shows it.</summary>
        public IList<Tuple<string, string, bool>> ReadFields()
        {
            var fields = XDocument.Load(FileName).Root.Element("fields");
            return fields == null ? new List<Tuple<string, string, bool>>() : fields.Elements("field")
                .Select(f => Tuple.Create((string)f.Attribute("name"), (string)f.Attribute("alias") ?? (string)f.Attribute("name"), (bool?)f.Attribute("visible") ?? true))
                .ToList();
        }

        /// <summary>Keeps which fields are shown: those not named are hidden.</summary>
        public void WriteFieldsVisibility(ICollection<string> visibleFields)
        {
            var doc = XDocument.Load(FileName);
            var fields = doc.Root.Element("fields");
            if (fields == null) return;
            foreach (var f in fields.Elements("field"))
                f.SetAttributeValue("visible", visibleFields.Contains((string)f.Attribute("name")) ? "true" : "false");
            doc.Save(FileName);
        }
    }
}
