/*
 * Models report template parameters and reads the parameters of a template folder's
 * "template.xml". Parameter exposes an untyped Value that Parameter<T> routes through ValueObject
 * to its own typed Value. FusionReportMeta.Deserialize picks a subclass for each Parameter element
 * by its Kind in NewParameter, then turns its Value text into an object in ParseValue. That text
 * is either a locator filter format, a ';'-separated list or an invariant-culture conversion.
 * Converter and the filters' ValueToString methods write values back in the same formats, and
 * EnumString supplies display text from Description attributes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace dalraRa.ReportTemplates
{
    public enum ParameterVisibility
    {
        Visible,
        Hidden,
    }

    /// <summary>A parameter of a report template: its value and how the tool shows it.</summary>
    public abstract partial class Parameter
    {
        public string Name { get; set; }
        public string Alias { get; set; }
        public ParameterVisibility Visibility { get; set; }
        public bool IsOptional { get; set; }
        /// <summary>
        /// Setting through the base reference goes to ValueObject, which Parameter&lt;T&gt; casts
        /// to T, so a value of another type throws InvalidCastException. Parameter&lt;T&gt;.Value
        /// hides this property, so the static type of the reference decides which one is used.
        /// </summary>
        public object Value { get { return ValueObject; } set { ValueObject = value; } }
        public abstract Type Type { get; }
        protected abstract object ValueObject { get; set; }
    }

    public partial class Parameter<T> : Parameter
    {
        public new T Value { get; set; }
        public override Type Type { get { return typeof(T); } }
        /// <summary>
        /// The unboxing cast throws on null when T is a value type such as bool.
        /// </summary>
        protected override object ValueObject { get { return Value; } set { Value = (T)value; } }
    }

    public partial interface IEnumParameter { }

    public partial class EnumParameter<T> : Parameter<T>, IEnumParameter where T : struct { }

    public partial class BoolParameter : Parameter<bool> { }
    public partial class UseSelectedParameter : Parameter<bool> { }
    public partial class StringsParameter : Parameter<string[]> { }
    public partial class LayerParameter : Parameter<string> { }

    /// <summary>
    /// As flags, Numeric | String (3) allows both kinds of fields.
    /// </summary>
    [Flags]
    public enum FieldTypes
    {
        Numeric = 1,
        String = 2,
    }

    /// <summary>Fields of the layer named by LayerParameter; Count is how many may be chosen.</summary>
    public partial class FieldsParameter : Parameter<string[]>
    {
        public FieldTypes Types { get; set; }
        /// <summary>
        /// By default a single field may be chosen.
        /// </summary>
        public int Count { get; set; } = 1;
        public string LayerParameter { get; set; }
    }

    public enum LocatorStoresFilterType
    {
        /// <summary>
        /// These Description texts are what EnumString.GetString returns for display.
        /// </summary>
        [Description("All stores")] All,
        [Description("Stores containing points")] ContainingPoints,
        [Description("First stores")] First,
        [Description("Store with name")] StoreName,
    }

    public partial class LocatorStoresFilter
    {
        public LocatorStoresFilterType Type { get; set; }
        public string Value { get; set; }
    }

    /// <summary>As text "Type" or "Type:Value".</summary>
    public partial class LocatorStoresFilterParameter : Parameter<LocatorStoresFilter>
    {
        public static string ValueToString(LocatorStoresFilter value)
        {
            if (value == null) return "";
            // For example, StoreName with Value "Main" gives "StoreName:Main", while All with a
            // null or empty Value gives just "All". A null filter gives "", which ValueFromString
            // cannot read back, because Enum.Parse throws on an empty name.
            return string.IsNullOrEmpty(value.Value) ? value.Type.ToString() : value.Type + ":" + value.Value;
        }

        public static LocatorStoresFilter ValueFromString(string text)
        {
            // Splits at the first colon only, so "StoreName:A:B" keeps Value "A:B". The type name
            // is trimmed and matched ignoring case, and an unknown name throws ArgumentException.
            var parts = (text ?? "").Split(new[] { ':' }, 2);
            return new LocatorStoresFilter
            {
                Type = (LocatorStoresFilterType)Enum.Parse(typeof(LocatorStoresFilterType), parts[0].Trim(), true),
                Value = parts.Length > 1 ? parts[1] : null,
            };
        }
    }

    public enum LocatorPointsFilterType
    {
        [Description("Points within distance")] Distance,
        [Description("Nearest points")] NumberOfPoints,
        [Description("All points")] All,
    }

    public enum Units
    {
        Miles,
        Kilometers,
    }

    public partial class LocatorPointsFilter
    {
        public LocatorPointsFilterType Type { get; set; }
        public Units Units { get; set; }
        public double Value { get; set; }
    }

    /// <summary>As text "All", "NumberOfPoints:n" or "Distance:value:units".</summary>
    public partial class LocatorPointsFilterParameter : Parameter<LocatorPointsFilter>
    {
        public static string ValueToString(LocatorPointsFilter value)
        {
            if (value == null) return "";
            switch (value.Type)
            {
                case LocatorPointsFilterType.All: return value.Type.ToString();
                // The count is written with the invariant culture and the units are left out, for
                // example "NumberOfPoints:5".
                case LocatorPointsFilterType.NumberOfPoints: return value.Type + ":" + value.Value.ToString(CultureInfo.InvariantCulture);
                // Distance, and any value outside the cases above, writes all three parts, for
                // example 2.5 miles as "Distance:2.5:Miles".
                default: return value.Type + ":" + value.Value.ToString(CultureInfo.InvariantCulture) + ":" + value.Units;
            }
        }

        public static LocatorPointsFilter ValueFromString(string text)
        {
            // Splits at every colon, so "Distance:2.5:Miles" gives three parts. Missing parts
            // leave Value at 0 and Units at Miles, its first member; a non-numeric second part
            // throws FormatException.
            var parts = (text ?? "").Split(':');
            var filter = new LocatorPointsFilter { Type = (LocatorPointsFilterType)Enum.Parse(typeof(LocatorPointsFilterType), parts[0].Trim(), true) };
            if (parts.Length > 1) filter.Value = double.Parse(parts[1], CultureInfo.InvariantCulture);
            if (parts.Length > 2) filter.Units = (Units)Enum.Parse(typeof(Units), parts[2].Trim(), true);
            return filter;
        }
    }

    /// <summary>Values of template parameters as text.</summary>
    public static partial class Converter
    {
        public static string ToString(object value, Type type)
        {
            if (value == null) return "";
            // String arrays are joined with ';', the separator ParseValue splits on, so {"A","B"}
            // becomes "A;B".
            if (value is string[] items) return string.Join(";", items);
            // Other values use the invariant culture, so 2.5 becomes "2.5" and true becomes
            // "True", which ParseValue reads back.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>The display text of an enum value: its [Description], or null when it has none.</summary>
    public static partial class EnumString
    {
        public static string GetString(object enumValue)
        {
            // The member is looked up by the value's ToString. A flags combination such as
            // FieldTypes 3 ("Numeric, String") or an undefined number names no member, so the
            // result is null. A null enumValue throws NullReferenceException.
            var member = enumValue.GetType().GetMember(enumValue.ToString()).FirstOrDefault();
            var attr = member == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(member, typeof(DescriptionAttribute));
            return attr == null ? null : attr.Description;
        }
    }

    /// <summary>
    /// The header of a report template folder, read from its "template.xml":
    /// &lt;FusionReport Type="Fusion" Title="..." Subtitle="..."&gt; with one &lt;Parameter&gt; element
    /// for each parameter (Kind, Name, Alias, Value, Visibility, Optional).
    /// </summary>
    public partial class FusionReportMetaHeader
    {
        public const string TemplateFileName = "template.xml";

        public string Type { get; set; }
        public string Title { get; set; }
        public string Directory { get; set; }
        public string FileName { get; set; }

        /// <summary>The header of the template in that folder, or null when it holds none.</summary>
        public static FusionReportMetaHeader FromDirectory(string directory)
        {
            var file = Path.Combine(directory, TemplateFileName);
            // Folders without the file give null, but a malformed file still throws from
            // XDocument.Load.
            if (!File.Exists(file)) return null;
            // Only the root's Type and Title are read; a missing attribute gives null, and
            // parameters are not read here.
            var root = XDocument.Load(file).Root;
            return new FusionReportMetaHeader
            {
                Type = (string)root.Attribute("Type"),
                Title = (string)root.Attribute("Title"),
                Directory = directory,
                FileName = TemplateFileName,
            };
        }
    }

    public partial class FusionReportMeta
    {
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public List<Parameter> Parameters { get; private set; } = new List<Parameter>();

        /// <summary>
        /// Each Parameter element becomes one parameter, kept in document order.
        /// </summary>
        public static FusionReportMeta Deserialize(string directory, string fileName, object options)
        {
            var root = XDocument.Load(Path.Combine(directory, fileName)).Root;
            var meta = new FusionReportMeta { Title = (string)root.Attribute("Title"), Subtitle = (string)root.Attribute("Subtitle") };
            foreach (var e in root.Elements("Parameter"))
            {
                var p = NewParameter((string)e.Attribute("Kind"));
                p.Name = (string)e.Attribute("Name");
                // Alias falls back to Name when the attribute is absent.
                p.Alias = (string)e.Attribute("Alias") ?? p.Name;
                // Only "Hidden", in any case, hides a parameter; a missing or other value keeps it
                // visible.
                p.Visibility = string.Equals((string)e.Attribute("Visibility"), "Hidden", StringComparison.OrdinalIgnoreCase) ? ParameterVisibility.Hidden : ParameterVisibility.Visible;
                // Only "true", in any case, makes a parameter optional; values such as "1" or
                // "yes" do not.
                p.IsOptional = string.Equals((string)e.Attribute("Optional"), "true", StringComparison.OrdinalIgnoreCase);
                var text = (string)e.Attribute("Value");
                // Without a Value attribute the parameter keeps its type's default, such as false
                // or null. Value="" is still parsed, and for a bool parameter that throws
                // FormatException.
                if (text != null) p.Value = ParseValue(p, text);
                meta.Parameters.Add(p);
            }
            return meta;
        }

        private static Parameter NewParameter(string kind)
        {
            // Kind is matched case-sensitively; a missing or unknown Kind gives a
            // Parameter<string>, whose value stays plain text.
            switch (kind)
            {
                case "Bool": return new BoolParameter();
                case "UseSelected": return new UseSelectedParameter();
                case "Strings": return new StringsParameter();
                case "Layer": return new LayerParameter();
                case "Fields": return new FieldsParameter();
                case "LocatorStoresFilter": return new LocatorStoresFilterParameter();
                case "LocatorPointsFilter": return new LocatorPointsFilterParameter();
                default: return new Parameter<string>();
            }
        }

        private static object ParseValue(Parameter p, string text)
        {
            // The two locator kinds are checked first because their filter types cannot be
            // produced by Convert.ChangeType.
            if (p is LocatorStoresFilterParameter) return LocatorStoresFilterParameter.ValueFromString(text);
            if (p is LocatorPointsFilterParameter) return LocatorPointsFilterParameter.ValueFromString(text);
            // Strings and Fields values split on ';' without trimming, so "A; B" gives "A" and "
            // B".
            if (p.Type == typeof(string[])) return text.Split(';');
            // Bool and string values convert with the invariant culture: "true" or "True" gives
            // true, and any other text for a bool throws FormatException.
            return Convert.ChangeType(text, p.Type, CultureInfo.InvariantCulture);
        }
    }
}
