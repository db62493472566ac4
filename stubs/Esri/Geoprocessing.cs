// Stand-in for the desktop GIS host's geoprocessing framework: tools, factories, parameters and environments.
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Geoprocessing
{
    public enum esriGPParameterDirection
    {
        esriGPParameterDirectionInput = 0,
        esriGPParameterDirectionOutput = 1,
    }

    public enum esriGPParameterType
    {
        esriGPParameterTypeRequired = 0,
        esriGPParameterTypeOptional = 1,
        esriGPParameterTypeDerived = 2,
    }

    public partial interface IGPParameter
    {
        string Name { get; }
        string DisplayName { get; }
        IGPDataType DataType { get; }
        IGPValue Value { get; }
        esriGPParameterDirection Direction { get; }
        esriGPParameterType ParameterType { get; }
        IGPDomain Domain { get; }
        bool Enabled { get; }
        bool Altered { get; }
        bool HasBeenValidated { get; }
        string Category { get; }
        IArray Dependencies { get; }
        UID ControlCLSID { get; }
    }

    public partial interface IGPParameterEdit
    {
        string Name { get; set; }
        string DisplayName { get; set; }
        IGPDataType DataType { get; set; }
        IGPValue Value { get; set; }
        esriGPParameterDirection Direction { get; set; }
        esriGPParameterType ParameterType { get; set; }
        IGPDomain Domain { get; set; }
        bool Enabled { get; set; }
        bool Altered { get; set; }
        bool HasBeenValidated { get; set; }
        string Category { get; set; }
        IArray Dependencies { get; set; }
        UID ControlCLSID { get; set; }
        void AddDependency(string name);
    }

    public partial interface IGPParameter3 : IGPParameter
    {
        int DisplayOrder { get; }
    }

    public partial interface IGPParameterEdit3 : IGPParameterEdit
    {
        int DisplayOrder { get; set; }
    }

    /// <summary>One tool parameter and its value.</summary>
    public partial class GPParameterClass : IGPParameter3, IGPParameterEdit3, IClone
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public IGPDataType DataType { get; set; }
        public IGPValue Value { get; set; }
        public esriGPParameterDirection Direction { get; set; }
        public esriGPParameterType ParameterType { get; set; }
        public IGPDomain Domain { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Altered { get; set; }
        public bool HasBeenValidated { get; set; }
        public string Category { get; set; }
        public IArray Dependencies { get; set; } = new ArrayClass();
        public UID ControlCLSID { get; set; }
        public int DisplayOrder { get; set; } = -1;

        public void AddDependency(string name)
        {
            if (Dependencies == null) Dependencies = new ArrayClass();
            Dependencies.Add(name);
        }

        public bool IsEqual(IClone other) { return other is IGPParameter p && p.Name == Name && (p.Value == null ? Value == null : Value != null && p.Value.GetAsText() == Value.GetAsText()); }
        public IClone Clone()
        {
            var copy = (GPParameterClass)MemberwiseClone();
            // Only Value is copied, and only when it implements IClone. DataType, Domain,
            // Dependencies and ControlCLSID stay shared with the original, so AddDependency on the
            // copy also changes the original's list. The library's Clone gives an independent
            // copy.
            copy.Value = Value is IClone c ? (IGPValue)c.Clone() : Value;
            return copy;
        }

        /// <summary>
        /// Gives the name, an equals sign and the value text, for example "Count=5" for a parameter
        /// named Count whose value text is 5, or "Count=" when there is no value. A library COM
        /// object gives only its type name.
        /// </summary>
        public override string ToString() { return Name + "=" + (Value == null ? "" : Value.GetAsText()); }
    }

    public partial interface IGPEnvironment
    {
        string Name { get; set; }
        string DisplayName { get; set; }
        string Category { get; set; }
        IGPValue Value { get; set; }
        IGPDataType DataType { get; set; }
    }

    public partial class GPEnvironmentClass : IGPEnvironment
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Category { get; set; }
        public IGPValue Value { get; set; }
        public IGPDataType DataType { get; set; }
    }

    public partial interface IEnumGPEnvironment
    {
        void Reset();
        IGPEnvironment Next();
    }

    public partial interface IGPEnvironmentManager
    {
        IGPEnvironmentManager Parent { get; set; }
        IGPEnvironment FindEnvironment(string name);
        void AddEnvironment(IGPEnvironment environment);
        IArray GetEnvironments();
        void RemoveAll();
    }

    /// <summary>The settings a tool runs under; a child manager has its parent's as a fallback.</summary>
    public partial class GPEnvironmentManagerClass : IGPEnvironmentManager
    {
        private readonly List<IGPEnvironment> m_envs = new List<IGPEnvironment>();
        public IGPEnvironmentManager Parent { get; set; }

        /// <summary>Throws when no environment of that name is set, here or in a parent.</summary>
        public IGPEnvironment FindEnvironment(string name)
        {
            var env = m_envs.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
            if (env != null) return env;
            if (Parent != null) return Parent.FindEnvironment(name);
            throw new System.Runtime.InteropServices.COMException("Environment not found: " + name);
        }

        public void AddEnvironment(IGPEnvironment environment)
        {
            m_envs.RemoveAll(e => string.Equals(e.Name, environment.Name, StringComparison.OrdinalIgnoreCase));
            m_envs.Add(environment);
        }

        public IArray GetEnvironments()
        {
            var a = new ArrayClass();
            foreach (var e in m_envs) a.Add(e);
            return a;
        }

        public void RemoveAll() { m_envs.Clear(); }
    }

    public partial interface IGPName : IName
    {
        string Name { get; set; }
        string DisplayName { get; set; }
        string Category { get; set; }
        string Description { get; set; }
        IGPFunctionFactory Factory { get; set; }
    }

    public partial interface IGPFunctionName
    {
        esriLicenseExtensionCode RequiredExtension { get; set; }
        int HelpContext { get; set; }
        string MetadataFile { get; set; }
    }

    public partial class GPFunctionNameClass : IGPName, IGPFunctionName
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
        public IGPFunctionFactory Factory { get; set; }
        public esriLicenseExtensionCode RequiredExtension { get; set; }
        public int HelpContext { get; set; }
        public string MetadataFile { get; set; }
        public string NameString { get { return Name; } set { Name = value; } }
        public object Open() { return Factory == null ? null : Factory.GetFunction(Name); }
    }

    public partial interface IEnumGPName
    {
        void Reset();
        IGPName Next();
    }

    public partial class EnumGPNameClass : ArrayClass, IEnumGPName
    {
        private int m_pos;
        public void Reset() { m_pos = 0; }
        public IGPName Next() { return m_pos < Count ? (IGPName)get_Element(m_pos++) : null; }
    }

    public partial interface IGPFunction
    {
        string Name { get; }
        string DisplayName { get; }
        IName FullName { get; }
        IArray ParameterInfo { get; }
        IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr);
        void Execute(IArray paramvalues, ITrackCancel trackcancel, IGPEnvironmentManager envMgr, IGPMessages messages);
        bool IsLicensed();
        object GetRenderer(IGPParameter pParam);
        UID DialogCLSID { get; }
        string HelpFile { get; }
        int HelpContext { get; }
        string MetadataFile { get; }
    }

    public partial interface IGPFunction2 : IGPFunction
    {
        void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr);
        void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages);
    }

    public partial interface IGPFunctionFactory
    {
        string Name { get; }
        string Alias { get; }
        UID CLSID { get; }
        IGPFunction GetFunction(string name);
        IEnumGPEnvironment GetFunctionEnvironments();
        IEnumGPName GetFunctionNames();
        IGPName GetFunctionName(string name);
    }

    public partial interface IGPSystemToolboxLocation
    {
        string PathName { get; set; }
    }
}
