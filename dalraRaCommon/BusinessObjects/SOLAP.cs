/*
 * Parses the SOLAP metadata text stored on a feature class into an XML tree once, when the feature
 * class is set, and answers questions about its split dimensions and logical fields from that
 * cached tree. The dimension and field lists are handed out as small read-only wrappers built
 * fresh on each call. The data provider takes the logical field names of one dimension from a
 * reader, then turns each requested name into a physical field of the current customer feature, so
 * Init should come before SetFeature, SetStoreID and GetValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using BDSLib;
using ESRI.ArcGIS.Geodatabase;

namespace BABusinessObjectsLib
{
    /// <summary>A level of a dimension's hierarchy.</summary>
    public partial class SOLAPHierarchyLevel
    {
        public string LevelName { get; set; }
        public int LevelDepth { get; set; }
    }

    /// <summary>A member of a dimension (a store, a region...): its name, the ID it stands for (Alias) and its level's depth.</summary>
    public partial interface ISOLAPMember
    {
        string MemberName { get; }
        string Alias { get; }
        int Depth { get; }
    }

    public partial interface ISOLAPDimension
    {
        string DimensionName { get; }
        int HierarchyLevelsCount { get; }
        IList<SOLAPHierarchyLevel> HierarchyLevel { get; }
        int MemberCount { get; }
        IList<ISOLAPMember> Member { get; }
    }

    public partial interface ISOLAPDimensions
    {
        int DimensionCount { get; }
        ISOLAPDimension get_Dimension(int index);
        /// <summary>The index of the dimension of that name, -1 when there is none.</summary>
        int FindDimension(string name);
    }

    public partial interface ISOLAPLogicalField
    {
        string LogicalFieldName { get; }
        string Alias { get; }
    }

    public partial interface ISOLAPLogicalFields
    {
        int LogicalFieldCount { get; }
        ISOLAPLogicalField get_LogicalField(int index);
    }

    /// <summary>
    /// The SOLAP metadata of a customer feature class: the dimensions its values are split by (their hierarchy
    /// levels and members) and its logical fields. A split logical field has one physical field for each member
    /// of its dimension, named "logical_member".
    /// </summary>
    public partial interface ISOLAPMetadataReader
    {
        IFeatureClass FeatureClass { get; set; }
        bool HasSOLAPMetadata { get; }
        ISOLAPDimensions SplitDimensions { get; }
        ISOLAPLogicalFields GetLogicalFields(string splitDimension);
    }

    /// <summary>
    /// Reads the SOLAP metadata kept in the feature class's metadata under "Esri/BusinessAnalyst/SOLAP", an XML
    /// text: &lt;solap&gt;&lt;dimension name="" split="true"&gt;&lt;level name="" depth=""/&gt;...&lt;member
    /// name="" alias="" depth=""/&gt;...&lt;/dimension&gt;&lt;field name="" alias="" dimension=""/&gt;...&lt;/solap&gt;.
    /// </summary>
    public partial class SOLAPMetadataReader : ISOLAPMetadataReader
    {
        public const string METADATA_KEY = "Esri/BusinessAnalyst/SOLAP";

        private IFeatureClass m_featureClass;
        private XElement m_root;

        public IFeatureClass FeatureClass
        {
            get { return m_featureClass; }
            // The setter parses straight away, so the getters below never touch the feature class
            // again. Malformed XML throws here from XElement.Parse. A null feature class, one
            // without metadata or one with no usable text leaves m_root null.
            set { m_featureClass = value; m_root = Read(value); }
        }

        /// <summary>
        /// True only when the metadata property held non-blank text that parsed.
        /// </summary>
        public bool HasSOLAPMetadata { get { return m_root != null; } }

        public ISOLAPDimensions SplitDimensions
        {
            get
            {
                // A dimension counts as split unless its split attribute is "false" in any case. A
                // missing attribute casts to null and is kept. Each call builds new Dimension
                // objects from the tree.
                var dims = m_root == null ? new List<ISOLAPDimension>() : m_root.Elements("dimension")
                    .Where(d => !string.Equals((string)d.Attribute("split"), "false", StringComparison.OrdinalIgnoreCase))
                    .Select(d => (ISOLAPDimension)new Dimension(d)).ToList();
                return new Dimensions(dims);
            }
        }

        public ISOLAPLogicalFields GetLogicalFields(string splitDimension)
        {
            // Fields are matched on their dimension attribute ignoring case. A field with no
            // dimension attribute matches only when splitDimension is null. The alias falls back
            // to the field's name.
            var fields = m_root == null ? new List<ISOLAPLogicalField>() : m_root.Elements("field")
                .Where(f => string.Equals((string)f.Attribute("dimension"), splitDimension, StringComparison.OrdinalIgnoreCase))
                .Select(f => (ISOLAPLogicalField)new LogicalField((string)f.Attribute("name"), (string)f.Attribute("alias") ?? (string)f.Attribute("name")))
                .ToList();
            return new LogicalFields(fields);
        }

        private static XElement Read(IFeatureClass fc)
        {
            var metadata = fc as IMetadata;
            if (metadata == null) return null;
            object text;
            // Any exception while reading the property is taken to mean the class has no SOLAP
            // metadata.
            try { text = metadata.Metadata.GetProperty(METADATA_KEY); }
            catch (Exception) { return null; }
            var s = text as string;
            // A value that is not a string, or is blank, also counts as no metadata.
            return string.IsNullOrWhiteSpace(s) ? null : XElement.Parse(s);
        }

        /// <summary>
        /// A missing or non-integer attribute gives 0, for example depth="x" reads as depth 0.
        /// </summary>
        private static int Int(XElement e, string name)
        {
            int v;
            return int.TryParse((string)e.Attribute(name), out v) ? v : 0;
        }

        private sealed class Member : ISOLAPMember
        {
            public string MemberName { get; set; }
            public string Alias { get; set; }
            public int Depth { get; set; }
        }

        private sealed class Dimension : ISOLAPDimension
        {
            public Dimension(XElement e)
            {
                DimensionName = (string)e.Attribute("name");
                // Levels and members keep their XML order, and each member's alias falls back to
                // its name when the alias attribute is absent.
                HierarchyLevel = e.Elements("level").Select(l => new SOLAPHierarchyLevel { LevelName = (string)l.Attribute("name"), LevelDepth = Int(l, "depth") }).ToList();
                Member = e.Elements("member").Select(m => (ISOLAPMember)new Member
                {
                    MemberName = (string)m.Attribute("name"),
                    Alias = (string)m.Attribute("alias") ?? (string)m.Attribute("name"),
                    Depth = Int(m, "depth"),
                }).ToList();
            }

            public string DimensionName { get; private set; }
            public IList<SOLAPHierarchyLevel> HierarchyLevel { get; private set; }
            /// <summary>
            /// The counts are read from the lists themselves, so they always agree with what the
            /// indexers return.
            /// </summary>
            public int HierarchyLevelsCount { get { return HierarchyLevel.Count; } }
            public IList<ISOLAPMember> Member { get; private set; }
            public int MemberCount { get { return Member.Count; } }
        }

        private sealed class Dimensions : ISOLAPDimensions
        {
            private readonly List<ISOLAPDimension> m_items;
            public Dimensions(List<ISOLAPDimension> items) { m_items = items; }
            public int DimensionCount { get { return m_items.Count; } }
            /// <summary>
            /// An out-of-range index gives null here. LogicalFields.get_LogicalField indexes its
            /// list directly, so there a bad index throws instead.
            /// </summary>
            public ISOLAPDimension get_Dimension(int index) { return index >= 0 && index < m_items.Count ? m_items[index] : null; }
            /// <summary>
            /// The search ignores case, returns -1 when no dimension matches, and gives the first
            /// match when names differ only by case.
            /// </summary>
            public int FindDimension(string name) { return m_items.FindIndex(d => string.Equals(d.DimensionName, name, StringComparison.OrdinalIgnoreCase)); }
        }

        private sealed class LogicalField : ISOLAPLogicalField
        {
            public LogicalField(string name, string alias) { LogicalFieldName = name; Alias = alias; }
            public string LogicalFieldName { get; private set; }
            public string Alias { get; private set; }
        }

        private sealed class LogicalFields : ISOLAPLogicalFields
        {
            private readonly List<ISOLAPLogicalField> m_items;
            public LogicalFields(List<ISOLAPLogicalField> items) { m_items = items; }
            public int LogicalFieldCount { get { return m_items.Count; } }
            public ISOLAPLogicalField get_LogicalField(int index) { return m_items[index]; }
        }
    }

    /// <summary>
    /// Gives a store-scoring script the values of the current customer for the current store: a logical field
    /// of the store dimension is the customer's value in that field for the store (its "logical_member" field);
    /// any other name is the customer's field of that name.
    /// </summary>
    public partial interface ISOLAPDataProvider
    {
        void Init(ISOLAPMetadataReader reader, string splitDimension);
        void SetFeature(IFeature feature);
        void SetStoreID(string memberName);
    }

    public partial class SOLAPDataProviderClass : ISOLAPDataProvider, IBADataProvider
    {
        /// <summary>
        /// The set ignores case, so GetValue recognizes a logical name however it is cased. Names
        /// that differ only by case collapse into one entry.
        /// </summary>
        private readonly HashSet<string> m_logicalFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private IFeature m_feature;
        private string m_member;

        public void Init(ISOLAPMetadataReader reader, string splitDimension)
        {
            // Clearing first lets Init be called again for another dimension without keeping names
            // from the earlier one.
            m_logicalFields.Clear();
            var fields = reader.GetLogicalFields(splitDimension);
            for (int i = 0; i < fields.LogicalFieldCount; i++)
                m_logicalFields.Add(fields.get_LogicalField(i).LogicalFieldName);
        }

        public void SetFeature(IFeature feature) { m_feature = feature; }

        public void SetStoreID(string memberName) { m_member = memberName; }

        public object GetValue(string name)
        {
            if (m_feature == null) return null;
            // Suppose "Sales" is a logical field and the store ID is "S12": the lookup reads
            // "Sales_S12". A name such as "Income" that is not a logical field is read as is. If
            // SetStoreID was never called, the null member concatenates as empty, giving "Sales_".
            // The method returns null when no feature is set or the field does not exist.
            var field = m_logicalFields.Contains(name) ? name + "_" + m_member : name;
            int index = m_feature.Fields.FindField(field);
            return index < 0 ? null : m_feature.get_Value(index);
        }
    }
}
