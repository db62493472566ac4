// Stand-in for the desktop GIS host's geoprocessing values, data types and domains: each data type makes its value from text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Geodatabase
{
    public partial interface IGPValue
    {
        IGPDataType DataType { get; }
        bool IsEmpty();
        void Empty();
        string GetAsText();
        IGPMessage SetAsText(string text);
    }

    public partial interface IGPDataType
    {
        string Name { get; }
        string DisplayName { get; }
        UID ControlCLSID { get; }
        IGPValue CreateValue(string text);
        IGPMessage ValidateValue(IGPValue value, IGPDomain domain);
    }

    public partial interface IGPDomain
    {
        IGPMessage MemberOf(IGPValue value);
    }

    internal static partial class GPMsg
    {
        public static IGPMessage Ok() { return new GPMessageClass(); }
        public static IGPMessage Error(string text) { return new GPMessageClass { Type = esriGPMessageType.esriGPMessageTypeError, Description = text }; }
    }

    /// <summary>A data type whose value is made from text by SetAsText.</summary>
    public abstract partial class GPDataTypeBase<TValue> : IGPDataType where TValue : IGPValue, new()
    {
        public virtual string Name { get { return GetType().Name.Replace("Class", ""); } }
        public virtual string DisplayName { get { return Name; } }
        public UID ControlCLSID { get; set; }

        public virtual IGPValue CreateValue(string text)
        {
            var value = NewValue();
            if (!string.IsNullOrEmpty(text))
            {
                var msg = value.SetAsText(text);
                if (msg != null && msg.IsError())
                    throw new ArgumentException(msg.Description);
            }
            return value;
        }

        protected virtual IGPValue NewValue() { return new TValue(); }

        public virtual IGPMessage ValidateValue(IGPValue value, IGPDomain domain)
        {
            if (value == null) return GPMsg.Error("No value.");
            if (domain != null && !value.IsEmpty()) return domain.MemberOf(value);
            return GPMsg.Ok();
        }
    }

    public partial interface IGPCodedValueDomain : IGPDomain
    {
        int CodeCount { get; }
        void AddCode(IGPValue value, string name);
        void AddStringCode(string value, string name);
        IGPValue get_Value(int index);
        Indexed<int, IGPValue> Value { get; }
        string get_Name(int index);
        IGPValue FindValue(string name);
        string FindName(string value);
        void DeleteCode(string name);
        void Empty();
    }

    public abstract partial class GPValueBase : IGPValue, IClone
    {
        public abstract IGPDataType DataType { get; }
        public abstract bool IsEmpty();
        public abstract void Empty();
        public abstract string GetAsText();
        public abstract IGPMessage SetAsText(string text);
        public virtual bool IsEqual(IClone other) { return other is IGPValue v && v.GetAsText() == GetAsText(); }
        public virtual IClone Clone()
        {
            return (GPValueBase)MemberwiseClone();
        }
        public override string ToString() { return GetAsText(); }
    }
}

namespace ESRI.ArcGIS.Geoprocessing
{
    public partial interface IGPString { string Value { get; set; } }
    public partial class GPStringClass : GPValueBase, IGPString
    {
        public string Value { get; set; } = "";
        public override IGPDataType DataType { get { return new GPStringTypeClass(); } }
        public override bool IsEmpty() { return string.IsNullOrEmpty(Value); }
        public override void Empty() { Value = ""; }
        public override string GetAsText() { return Value ?? ""; }
        public override IGPMessage SetAsText(string text) { Value = text ?? ""; return GPMsg.Ok(); }
    }
    public partial class GPStringTypeClass : GPDataTypeBase<GPStringClass> { public override string Name { get { return "GPString"; } } }

    public partial interface IGPBoolean { bool Value { get; set; } }
    public partial class GPBooleanClass : GPValueBase, IGPBoolean
    {
        private bool m_empty = true;
        private bool m_value;
        public bool Value { get { return m_value; } set { m_value = value; m_empty = false; } }
        public override IGPDataType DataType { get { return new GPBooleanTypeClass { TrueKeyword = TrueKeyword, FalseKeyword = FalseKeyword }; } }
        public override bool IsEmpty() { return m_empty; }
        public override void Empty() { m_empty = true; m_value = false; }
        public override string GetAsText() { return m_empty ? "" : (m_value ? TrueKeyword ?? "true" : FalseKeyword ?? "false"); }
        public override IGPMessage SetAsText(string text)
        {
            var t = (text ?? "").Trim().ToLowerInvariant();
            if (t == "") { Empty(); return GPMsg.Ok(); }
            if (TrueKeyword != null && t == TrueKeyword.ToLowerInvariant()) { Value = true; return GPMsg.Ok(); }
            if (FalseKeyword != null && t == FalseKeyword.ToLowerInvariant()) { Value = false; return GPMsg.Ok(); }
            if (t == "true" || t == "1" || t == "yes") { Value = true; return GPMsg.Ok(); }
            if (t == "false" || t == "0" || t == "no") { Value = false; return GPMsg.Ok(); }
            return GPMsg.Error("Not a boolean: " + text);
        }
    }
    public partial class GPBooleanTypeClass : GPDataTypeBase<GPBooleanClass> { public override string Name { get { return "GPBoolean"; } } }

    public partial interface IGPLong { int Value { get; set; } }
    public partial class GPLongClass : GPValueBase, IGPLong
    {
        private bool m_empty = true;
        private int m_value;
        public int Value { get { return m_value; } set { m_value = value; m_empty = false; } }
        public override IGPDataType DataType { get { return new GPLongTypeClass(); } }
        public override bool IsEmpty() { return m_empty; }
        public override void Empty() { m_empty = true; m_value = 0; }
        public override string GetAsText() { return m_empty ? "" : m_value.ToString(CultureInfo.InvariantCulture); }
        public override IGPMessage SetAsText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) { Empty(); return GPMsg.Ok(); }
            int v;
            if (!int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                return GPMsg.Error("Not an integer: " + text);
            Value = v;
            return GPMsg.Ok();
        }
    }
    public partial class GPLongTypeClass : GPDataTypeBase<GPLongClass> { public override string Name { get { return "GPLong"; } } }

    public partial interface IGPDouble { double Value { get; set; } }
    public partial class GPDoubleClass : GPValueBase, IGPDouble
    {
        private bool m_empty = true;
        private double m_value;
        public double Value { get { return m_value; } set { m_value = value; m_empty = false; } }
        public override IGPDataType DataType { get { return new GPDoubleTypeClass(); } }
        public override bool IsEmpty() { return m_empty; }
        public override void Empty() { m_empty = true; m_value = 0; }
        public override string GetAsText() { return m_empty ? "" : m_value.ToString("R", CultureInfo.InvariantCulture); }
        public override IGPMessage SetAsText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) { Empty(); return GPMsg.Ok(); }
            double v;
            if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return GPMsg.Error("Not a number: " + text);
            Value = v;
            return GPMsg.Ok();
        }
    }
    public partial class GPDoubleTypeClass : GPDataTypeBase<GPDoubleClass> { public override string Name { get { return "GPDouble"; } } }

    public partial interface IGPMultiValueType { IGPDataType MemberDataType { get; set; } }
    public partial interface IGPMultiValue
    {
        IGPDataType MemberDataType { get; set; }
        int Count { get; }
        IGPValue get_Value(int index);
        Indexed<int, IGPValue> Value { get; }
        void AddValue(IGPValue value);
        void Insert(int index, IGPValue value);
        void Remove(int index);
        void Clear();
    }

    /// <summary>Several values of one member type; as text they are separated by ';'.</summary>
    public partial class GPMultiValueClass : GPValueBase, IGPMultiValue
    {
        private List<IGPValue> m_values = new List<IGPValue>();
        public IGPDataType MemberDataType { get; set; } = new GPStringTypeClass();
        public override IGPDataType DataType { get { return new GPMultiValueTypeClass { MemberDataType = MemberDataType }; } }
        public int Count { get { return m_values.Count; } }
        public IGPValue get_Value(int index) { return m_values[index]; }
        public Indexed<int, IGPValue> Value { get { return new Indexed<int, IGPValue>(get_Value, (i, v) => m_values[i] = v); } }
        public void AddValue(IGPValue value) { m_values.Add(value); }
        public void Insert(int index, IGPValue value) { m_values.Insert(index, value); }
        public void Remove(int index) { m_values.RemoveAt(index); }
        public void Clear() { m_values.Clear(); }
        public override bool IsEmpty() { return m_values.Count == 0; }
        public override void Empty() { m_values.Clear(); }
        public override string GetAsText()
        {
            return string.Join(";", m_values.Select(v => { var t = v.GetAsText(); return t.Contains(" ") || t.Contains(";") ? "'" + t + "'" : t; }));
        }
        public override IGPMessage SetAsText(string text)
        {
            m_values.Clear();
            foreach (var part in Split(text ?? ""))
                m_values.Add(MemberDataType.CreateValue(part));
            return GPMsg.Ok();
        }
        public override IClone Clone()
        {
            var copy = (GPMultiValueClass)base.Clone();
            copy.m_values = new List<IGPValue>(m_values);
            return copy;
        }

        internal static IEnumerable<string> Split(string text)
        {
            var current = new System.Text.StringBuilder();
            bool quoted = false;
            foreach (char c in text)
            {
                if (c == '\'') { quoted = !quoted; continue; }
                if (c == ';' && !quoted)
                {
                    if (current.ToString().Trim().Length > 0) yield return current.ToString().Trim();
                    current.Clear();
                    continue;
                }
                current.Append(c);
            }
            if (current.ToString().Trim().Length > 0) yield return current.ToString().Trim();
        }
    }

    public partial class GPMultiValueTypeClass : IGPDataType, IGPMultiValueType
    {
        public IGPDataType MemberDataType { get; set; } = new GPStringTypeClass();
        public string Name { get { return "GPMultiValue"; } }
        public string DisplayName { get { return "Multiple Value"; } }
        public UID ControlCLSID { get; set; }
        public IGPValue CreateValue(string text)
        {
            var v = new GPMultiValueClass { MemberDataType = MemberDataType };
            v.SetAsText(text);
            return v;
        }
        public IGPMessage ValidateValue(IGPValue value, IGPDomain domain)
        {
            var mv = value as IGPMultiValue;
            if (mv == null) return GPMsg.Error("Not a multiple value.");
            if (domain != null)
                for (int i = 0; i < mv.Count; i++)
                {
                    var m = domain.MemberOf(mv.get_Value(i));
                    if (m.IsError()) return m;
                }
            return GPMsg.Ok();
        }
    }


    /// <summary>A list of allowed values, each with a name.</summary>
    public partial class GPCodedValueDomain : IGPCodedValueDomain, IClone
    {
        private readonly List<KeyValuePair<IGPValue, string>> m_codes = new List<KeyValuePair<IGPValue, string>>();
        public int CodeCount { get { return m_codes.Count; } }
        public void AddCode(IGPValue value, string name) { m_codes.Add(new KeyValuePair<IGPValue, string>(value, name)); }
        public void AddStringCode(string value, string name) { AddCode(new GPStringClass { Value = value }, name); }
        public IGPValue get_Value(int index) { return m_codes[index].Key; }
        public Indexed<int, IGPValue> Value { get { return new Indexed<int, IGPValue>(get_Value); } }
        public string get_Name(int index) { return m_codes[index].Value; }
        public IGPValue FindValue(string name)
        {
            var hit = m_codes.FirstOrDefault(c => c.Value == name);
            return hit.Key;
        }
        public string FindName(string value)
        {
            var hit = m_codes.FirstOrDefault(c => c.Key.GetAsText() == value);
            return hit.Value;
        }
        public void DeleteCode(string name) { m_codes.RemoveAll(c => c.Value == name); }
        public void Empty() { m_codes.Clear(); }
        public IGPMessage MemberOf(IGPValue value)
        {
            var text = value == null ? "" : value.GetAsText();
            if (m_codes.Any(c => string.Equals(c.Key.GetAsText(), text, StringComparison.OrdinalIgnoreCase)))
                return GPMsg.Ok();
            return GPMsg.Error("Value is not a member of " + string.Join(" | ", m_codes.Select(c => c.Key.GetAsText())) + ".");
        }
        public bool IsEqual(IClone other) { return ReferenceEquals(this, other); }
        public IClone Clone()
        {
            var copy = new GPCodedValueDomainClass();
            foreach (var c in m_codes) copy.AddCode(c.Key, c.Value);
            return copy;
        }
    }

    public partial class GPCodedValueDomainClass : GPCodedValueDomain { }

    public partial interface IGPRangeDomain : IGPDomain
    {
        IGPValue LowValue { get; set; }
        IGPValue HighValue { get; set; }
    }

    public partial class GPRangeDomainClass : IGPRangeDomain
    {
        public IGPValue LowValue { get; set; }
        public IGPValue HighValue { get; set; }
        public IGPMessage MemberOf(IGPValue value)
        {
            double v;
            if (!double.TryParse(value.GetAsText(), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return GPMsg.Error("Not a number.");
            if (LowValue != null && v < double.Parse(LowValue.GetAsText(), CultureInfo.InvariantCulture)
                || HighValue != null && v > double.Parse(HighValue.GetAsText(), CultureInfo.InvariantCulture))
                return GPMsg.Error("Value is out of range.");
            return GPMsg.Ok();
        }
    }
}

namespace ESRI.ArcGIS.Geoprocessing
{
    public partial interface IGPFieldDomain : IGPDomain
    {
        int FieldTypeCount { get; }
        esriFieldType get_FieldType(int index);
        void AddType(esriFieldType fieldType);
    }

    /// <summary>The field types a field parameter accepts; a field of another type is refused.</summary>
    public partial class GPFieldDomainClass : IGPFieldDomain
    {
        private readonly System.Collections.Generic.List<esriFieldType> m_types = new System.Collections.Generic.List<esriFieldType>();
        public int FieldTypeCount { get { return m_types.Count; } }
        public esriFieldType get_FieldType(int index) { return m_types[index]; }
        public void AddType(esriFieldType fieldType) { if (!m_types.Contains(fieldType)) m_types.Add(fieldType); }
        public IGPMessage MemberOf(IGPValue value)
        {
            var f = value as IField;
            if (f == null || m_types.Count == 0 || m_types.Contains(f.Type) || m_keyFields.Contains(f.Name)) return GPMsg.Ok();
            return GPMsg.Error("Field " + f.Name + " is not of an accepted type.");
        }
    }
}
