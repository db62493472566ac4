using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.Common
{
    public abstract partial class BaseGPFunction
    {
        public partial class GPParametersSupport
        {
            public IGPParameterEdit CreateInputBoolParam(string name, string displayName)
            {
                return CreateInputBoolParam(name, displayName, false);
            }

            /// <summary>Sets a multivalue parameter to the values given, each made with the member type from its text.</summary>
            public void SetMultiValue(string name, IGPDataType memberType, ArrayList values)
            {
                var p = Editable(name);
                if (p == null) return;
                var multi = new GPMultiValueClass { MemberDataType = memberType };
                foreach (object v in values)
                    multi.AddValue(memberType.CreateValue(v.ToString()));
                p.Value = multi;
            }
        }
    }

    public static partial class DBUtilities
    {
        /// <summary>Opens (making it when missing) the workspace at the path.</summary>
        public static IWorkspace CreateWorkspaceBase(string workspacePath, WorkspaceType wsType)
        {
            return CreateWorkspace(workspacePath, wsType);
        }

        /// <summary>A new table of the fields in the workspace (an object ID field first); an existing table of the name is replaced when asked.</summary>
        public static ITable CreateTable(IWorkspace workspace, string name, List<IField> fields, bool replaceExisting)
        {
            if (replaceExisting)
                DeleteDataset(workspace, name);
            IFieldsEdit all = new FieldsClass();
            IFieldEdit oid = new FieldClass();
            oid.Name_2 = "OBJECTID";
            oid.Type_2 = esriFieldType.esriFieldTypeOID;
            all.AddField(oid);
            foreach (var f in fields)
                all.AddField(f);
            return ((IFeatureWorkspace)workspace).CreateTable(name, all, null, null, "");
        }
    }
}

namespace dalraRa.Common
{
    public partial class FeatureLayerWrap
    {
        /// <summary>The rows of the layer the filter gives, each as the values of all its fields (by field index).</summary>
        public IEnumerable<object[]> Search2(IQueryFilter filter, ShapeValueRequirement shapes, string[] fields)
        {
            return SearchInTable((ITable)FeatureClass_, filter, fields);
        }

        /// <summary>The rows of the table the filter gives, each as the values of all its fields (by field index).</summary>
        public static IEnumerable<object[]> SearchInTable(ITable table, IQueryFilter filter, string[] fields)
        {
            ICursor cursor = table.Search(filter, false);
            for (IRow row = cursor.NextRow(); row != null; row = cursor.NextRow())
                yield return Enumerable.Range(0, row.Fields.FieldCount).Select(i => row.get_Value(i)).ToArray();
        }
    }

    public static partial class XMLUtilities
    {
        /// <summary>Sets the text of the element of that name under the node at the path ("/" the document), making the element when missing.</summary>
        public static void WriteXMLProperty(XmlDocument doc, string parentPath, string name, string value)
        {
            XmlNode parent = parentPath == "/" ? (XmlNode)doc : doc.SelectSingleNode(parentPath);
            XmlNode node = parent.SelectSingleNode(name) ?? parent.AppendChild(doc.CreateElement(name));
            node.InnerText = value;
        }
    }

    public static partial class Utilities
    {
        /// <summary>The folder of the report template patterns shipped with the program ("Patterns" among the shipped templates).</summary>
        public static string GetTemplatePatternsFolderName()
        {
            return System.IO.Path.Combine(ReportTemplateMetadata.ShippedTemplatesFolder, "Patterns");
        }
    }
}
