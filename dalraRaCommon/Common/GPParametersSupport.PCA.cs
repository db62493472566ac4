using System.Collections;
using System.Collections.Generic;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.Common
{
    public abstract partial class BaseGPFunction
    {
        public partial class GPParametersSupport
        {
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
