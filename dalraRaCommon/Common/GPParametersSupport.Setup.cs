using System;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.Common
{
    public abstract partial class BaseGPFunction
    {
        public partial class GPParametersSupport
        {
            /// <summary>Adds a parameter whose choices depend on the named parameters.</summary>
            public void AddParameter(IGPParameterEdit param, string[] dependencies)
            {
                foreach (var d in dependencies ?? new string[0])
                    if (!HasDependency(param, d)) param.AddDependency(d);
                AddParameter(param);
            }

            /// <summary>A field of the table named by dependsOn, of the types (and key names) the domain allows.</summary>
            public IGPParameterEdit CreateInputFieldParam(string name, string displayName, string dependsOn, IGPFieldDomain domain)
            {
                var p = CreateInputParam(name, displayName, new FieldTypeClass(), "");
                p.Domain = domain;
                if (!string.IsNullOrEmpty(dependsOn)) p.AddDependency(dependsOn);
                return p;
            }

            /// <summary>A flag whose text is one of the two keywords.</summary>
            public IGPParameterEdit CreateInputBoolParam(string name, string displayName, string trueKeyword, string falseKeyword, bool defaultValue)
            {
                var type = new GPBooleanTypeClass { TrueKeyword = trueKeyword, FalseKeyword = falseKeyword };
                return CreateInputParam(name, displayName, type, defaultValue ? trueKeyword : falseKeyword);
            }

            /// <summary>Required parameters first, then the optional ones, each group in its order.</summary>
            public void RearrangeParameters()
            {
                var order = Enumerable.Range(0, m_params.Count)
                    .OrderBy(i => ((IGPParameter)m_params.get_Element(i)).ParameterType == esriGPParameterType.esriGPParameterTypeOptional ? 1 : 0)
                    .ToList();
                var parameters = new ArrayClass();
                var messages = new GPMessagesClass();
                foreach (var i in order)
                {
                    parameters.Add(m_params.get_Element(i));
                    messages.Add(m_paramMessages.GetMessage(i));
                }
                m_params = parameters;
                m_paramMessages = messages;
            }

            public IDataElement UnpackDataElement(string name)
            {
                return UnpackGPValue(name) as IDataElement;
            }

            public ITable DecodeTable(string name)
            {
                return m_gpUtilities.DecodeTable(UnpackGPValue(name));
            }

            public IFeatureClass DecodeFeatureClass(string name)
            {
                return m_gpUtilities.DecodeFeatureClass(UnpackGPValue(name));
            }

            /// <summary>The data element describing the table a value names.</summary>
            public IDETable GetDETable(IGPValue value)
            {
                return m_gpUtilities.DecodeDETable(value);
            }

            /// <summary>The table of the parameter's first dependency, or null.</summary>
            private ITable DependencyTable(string name)
            {
                var p = Name2Parameter(name);
                if (p == null || p.Dependencies == null || p.Dependencies.Count == 0) return null;
                var source = UnpackGPValue(p.Dependencies.get_Element(0) as string);
                if (source == null || source.IsEmpty()) return null;
                try { return m_gpUtilities.DecodeTable(source); }
                catch (System.Runtime.InteropServices.COMException) { return null; }
            }

            /// <summary>The field a field parameter names: the table's field when it has one, else the value itself.</summary>
            public IField GetField(string name)
            {
                var value = UnpackGPValue(name);
                var table = DependencyTable(name);
                var text = value == null ? "" : value.GetAsText();
                if (table != null)
                {
                    int i = table.FindField(text);
                    if (i >= 0) return table.Fields.get_Field(i);
                }
                return value as IField ?? new FieldClass { Name = text };
            }

            /// <summary>A field parameter names a field of its table, of an allowed type, or an allowed key name.</summary>
            public void TestFieldParameter(string name, ref bool badParameters)
            {
                var p = Name2Parameter(name);
                if (p == null || !p.Enabled || p.Value == null || p.Value.IsEmpty()) return;
                var table = DependencyTable(name);
                if (table == null) return;
                var text = p.Value.GetAsText();
                int i = table.FindField(text);
                var domain = p.Domain;
                var field = i >= 0 ? table.Fields.get_Field(i) : new FieldClass { Name = text, Type = esriFieldType.esriFieldTypeBlob };
                if (domain != null && domain.MemberOf((IGPValue)field).IsError() || domain == null && i < 0)
                {
                    SetBadParameterText(name, 0, string.Format(RMW.GetStr("IDS_GP_FIELD_NOT_IN_TABLE", typeof(GPParametersSupport)), text));
                    badParameters = true;
                }
            }

            /// <summary>A string parameter with a list of values holds one of them.</summary>
            public void TestStringParameter(string name, ref bool badParameters)
            {
                var p = Name2Parameter(name);
                if (p == null || !p.Enabled || p.Domain == null || p.Value == null || p.Value.IsEmpty()) return;
                if (p.Domain.MemberOf(p.Value).IsError())
                {
                    BadDomainMember(name);
                    badParameters = true;
                }
            }

            /// <summary>Checks the value against its data type and domain.</summary>
            public void ValidateValue(string name, bool checkDomain, ref bool badParameters)
            {
                var p = Name2Parameter(name);
                if (p == null || p.Value == null) return;
                var msg = p.DataType.ValidateValue(p.Value, checkDomain ? p.Domain : null);
                if (msg != null && msg.IsError())
                {
                    SetBadParameterText(name, msg.ErrorCode, msg.Description);
                    badParameters = true;
                }
            }
        }
    }
}
