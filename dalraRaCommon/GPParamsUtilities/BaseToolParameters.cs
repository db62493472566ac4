using System;
using System.Globalization;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Location;

namespace dalraRa.Common
{
    /// <summary>The parameters of a script tool, in the order its script takes them.</summary>
    public partial interface IToolParams
    {
        string ScriptToolName { get; }
        object[] GetScriptParameters();
    }

    public static partial class WizardUtilities
    {
        /// <summary>The value of a field choice left empty.</summary>
        public const string NoneStringLowercased = "<none>";
    }
}

namespace dalraRa.Common.GPParamsUtilities
{
    /// <summary>Gives a result value of a wizard page by its property name.</summary>
    public partial interface IResultPropertyProvider
    {
        object GetResultProperty(string name);
    }

    /// <summary>
    /// Parameters of a script tool taken from a wizard's results: each parameter reads the result
    /// property it names, from the results property set, else from the result provider.
    /// </summary>
    public abstract partial class BaseToolParameters : IToolParams
    {
        private readonly IPropertySet m_results;
        private readonly IResultPropertyProvider m_component;

        protected BaseToolParameters(IPropertySet resultsProperties, IResultPropertyProvider component, BaseGPFunction function)
        {
            m_results = resultsProperties;
            m_component = component;
            Function = function;
        }

        public BaseGPFunction Function { get; private set; }
        public abstract string ScriptToolName { get; }
        public abstract object[] GetScriptParameters();

        /// <summary>The result value of that name, or null when there is none.</summary>
        public object GetResult(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName)) return null;
            if (m_results != null)
            {
                try { return m_results.GetProperty(propertyName); }
                catch (System.Runtime.InteropServices.COMException) { }
            }
            return m_component == null ? null : m_component.GetResultProperty(propertyName);
        }

        /// <summary>Values as a script takes them: text, with true/false for flags and "" for none.</summary>
        protected static object[] NormalizeValuesForScript(object[] values)
        {
            return values.Select(v => v == null ? "" : v is bool b ? (b ? "true" : "false") : (object)Convert.ToString(v, CultureInfo.InvariantCulture)).ToArray();
        }
    }

    /// <summary>One script tool parameter: its name and the result property it reads.</summary>
    public abstract partial class ToolParam
    {
        protected ToolParam(BaseToolParameters owner, string name, string resultProperty, object defaultValue = null)
        {
            Name = name;
            var v = owner.GetResult(resultProperty);
            RawValue = v ?? defaultValue;
        }

        public string Name { get; protected set; }
        protected object RawValue { get; set; }
        protected string Text { get { return RawValue == null ? null : Convert.ToString(RawValue, CultureInfo.InvariantCulture); } }
    }

    public partial class BooleanParam : ToolParam
    {
        public BooleanParam(BaseToolParameters owner, string name, string resultProperty) : base(owner, name, resultProperty, false) { }
        public bool Value { get { return RawValue is bool b ? b : string.Equals(Text, "true", StringComparison.OrdinalIgnoreCase); } }
    }

    public partial class StringParam : ToolParam
    {
        public StringParam(BaseToolParameters owner, string name, string resultProperty) : base(owner, name, resultProperty, "") { }
        public string Value { get { return Text; } }
    }

    public partial class IntegerParam : ToolParam
    {
        public IntegerParam(BaseToolParameters owner, string name, string resultProperty) : base(owner, name, resultProperty, 0) { }
        public int Value { get { return Convert.ToInt32(RawValue, CultureInfo.InvariantCulture); } }
    }

    /// <summary>A field chosen by name; Name is the chosen field's name.</summary>
    public partial class FieldParam : ToolParam
    {
        public FieldParam(BaseToolParameters owner, string name, string resultProperty, string defaultValue) : base(owner, name, resultProperty, defaultValue)
        {
            Name = Text;
        }
    }

    public partial class StandaloneTableParam : ToolParam
    {
        public StandaloneTableParam(BaseToolParameters owner, string name, string resultProperty) : base(owner, name, resultProperty) { }
        public string Path { get { return Text; } }
    }

    public partial class OutFeatureClassParam : ToolParam
    {
        public OutFeatureClassParam(BaseToolParameters owner, string name, string resultProperty, string path) : base(owner, name, resultProperty, path) { }
        public string Path { get { return Text; } }
    }

    /// <summary>A locator by its path; Locator is the locator that path names.</summary>
    public partial class LocatorParam : ToolParam
    {
        public LocatorParam(BaseToolParameters owner, string name, string resultProperty) : base(owner, name, resultProperty, "") { }
        public string Path { get { return Text; } set { RawValue = value; } }
        public ILocator Locator { get { return BALocatorManager.Instance.GetLocatorFromString(Path); } }
    }

    /// <summary>The table fields for the locator's address fields, as a field-info text.</summary>
    public partial class AddressFieldsParam : ToolParam
    {
        public AddressFieldsParam(BaseToolParameters owner, string name, string resultProperty, ILocator locator) : base(owner, name, resultProperty, "")
        {
            Locator = locator;
        }

        public ILocator Locator { get; private set; }
        public string Value { get { return Text; } }
    }
}
