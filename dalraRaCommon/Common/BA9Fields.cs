using System;
using System.Collections;
using System.Globalization;
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.Common
{
    /// <summary>A field the user defines for a new layer.</summary>
    public partial class BA9Field
    {
        public string FieldName { get; set; }
        public string FieldAlias { get; set; }
        public esriFieldType FieldType { get; set; }
        /// <summary>Digits of a number, or the length of a string.</summary>
        public int Precision { get; set; }
        public int Scale { get; set; }
    }

    /// <summary>
    /// The fields the user defines for a new layer. As text, fields are separated by ';' and each is
    /// "name,type,precision,scale,alias" with the type one of SmallInteger, Integer, Single, Double,
    /// String, Date; the last parts may be left out.
    /// </summary>
    public partial class BA9Fields
    {
        public ArrayList Fields { get; private set; } = new ArrayList();

        public void SetAsText(string text)
        {
            Fields = new ArrayList();
            foreach (var item in (text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var p = item.Split(',');
                var field = new BA9Field { FieldName = p[0].Trim(), FieldType = esriFieldType.esriFieldTypeString };
                if (p.Length > 1 && p[1].Trim().Length > 0)
                    field.FieldType = (esriFieldType)Enum.Parse(typeof(esriFieldType), "esriFieldType" + p[1].Trim(), true);
                if (p.Length > 2 && p[2].Trim().Length > 0) field.Precision = int.Parse(p[2], CultureInfo.InvariantCulture);
                if (p.Length > 3 && p[3].Trim().Length > 0) field.Scale = int.Parse(p[3], CultureInfo.InvariantCulture);
                field.FieldAlias = p.Length > 4 && p[4].Trim().Length > 0 ? p[4].Trim() : field.FieldName;
                Fields.Add(field);
            }
        }
    }
}
