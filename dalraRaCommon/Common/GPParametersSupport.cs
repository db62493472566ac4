/*
 * Holds a tool's parameters in an array together with a parallel message list, where message i
 * belongs to parameter i, and provides building, lookup, value, message, validation and output
 * helpers over them. Parameters are found by case-insensitive name through Name2Index, and most
 * methods do nothing or return null, empty or zero when the name is unknown. Validate swaps in the
 * host's parameter values and rebuilds the message list from the host's own checks, so messages
 * set before it runs are lost. The output helpers choose a unique default output path and copy an
 * input table's schema onto the output data element.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.Common
{
    public abstract partial class BaseGPFunction
    {
        /// <summary>
        /// A tool's parameters by name: building them, reading and setting their values, and the
        /// validation message of each (ParamMessages holds one message per parameter, in order).
        /// </summary>
        public partial class GPParametersSupport
        {
            /// <summary>
            /// Supplies the tool name used as the fallback base for default output names; may be
            /// null.
            /// </summary>
            private readonly BaseGPFunction m_owner;
            /// <summary>
            /// Must stay in step with m_paramMessages: same count, same order, so each message
            /// setter checks the index against the message count.
            /// </summary>
            private IArray m_params = new ArrayClass();
            private IGPMessages m_paramMessages = new GPMessagesClass();
            /// <summary>
            /// Set through the property or by Validate when it gets a non-null manager;
            /// GenerateDefaultOutputPath reads the output workspace from it.
            /// </summary>
            private IGPEnvironmentManager m_envMgr;
            private readonly IGPUtilities m_gpUtilities = new GPUtilitiesClass();

            public GPParametersSupport(BaseGPFunction owner)
            {
                m_owner = owner;
            }

            /// <summary>
            /// Replacing the array here leaves ParamMessages unchanged; Validate rebuilds the
            /// messages to match.
            /// </summary>
            public IArray Parameters { get { return m_params; } set { m_params = value; } }
            public IGPMessages ParamMessages { get { return m_paramMessages; } }

            public IGPEnvironmentManager EnvManager
            {
                get { return m_envMgr; }
                set { m_envMgr = value; }
            }

            #region building
            public void Clear()
            {
                // Both lists are replaced together so their indexes keep matching.
                m_params = new ArrayClass();
                m_paramMessages = new GPMessagesClass();
            }

            public void AddParameter(IGPParameterEdit param)
            {
                m_params.Add(param);
                // Each parameter gets an empty message at its own index; an empty message is the
                // state SetGoodParameter restores.
                m_paramMessages.Add(new GPMessageClass());
            }

            /// <summary>Adds a parameter whose choices depend on another parameter.</summary>
            public void AddParameter(IGPParameterEdit param, string dependency)
            {
                // The dependency is added once, compared case-insensitively; a null or empty
                // dependency adds nothing, but the parameter is still added.
                if (!string.IsNullOrEmpty(dependency) && !HasDependency(param, dependency))
                    param.AddDependency(dependency);
                AddParameter(param);
            }

            private static bool HasDependency(IGPParameterEdit param, string dependency)
            {
                var deps = param.Dependencies;
                if (deps == null) return false;
                for (int i = 0; i < deps.Count; i++)
                    if (string.Equals(deps.get_Element(i) as string, dependency, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }

            public UID CreateUID(string value)
            {
                UID uid = new UIDClass();
                uid.Value = value;
                return uid;
            }

            private static IGPParameterEdit3 NewParam(string name, string displayName, IGPDataType dataType,
                esriGPParameterDirection direction, string defaultText)
            {
                IGPParameterEdit3 p = new GPParameterClass();
                p.Name = name;
                p.DisplayName = displayName;
                p.DataType = dataType;
                p.Direction = direction;
                // Every parameter starts as required, and a null default is treated as empty text,
                // so each parameter starts with a value object rather than null.
                p.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                p.Value = dataType.CreateValue(defaultText ?? "");
                return p;
            }

            public IGPParameterEdit CreateInputParam(string name, string displayName, IGPDataType dataType, string defaultText)
            {
                return NewParam(name, displayName, dataType, esriGPParameterDirection.esriGPParameterDirectionInput, defaultText);
            }

            public IGPParameterEdit CreateOutputParam(string name, string displayName, IGPDataType dataType, string defaultText = "")
            {
                return NewParam(name, displayName, dataType, esriGPParameterDirection.esriGPParameterDirectionOutput, defaultText);
            }

            public IGPParameterEdit CreateInputFLParam(string name, string displayName)
            {
                return CreateInputParam(name, displayName, new GPFeatureLayerTypeClass(), "");
            }

            public IGPParameterEdit CreateOutputFCParam(string name, string displayName)
            {
                return CreateOutputParam(name, displayName, new DEFeatureClassTypeClass(), "");
            }

            public IGPParameterEdit CreateInputBoolParam(string name, string displayName, bool defaultValue)
            {
                // The default is the plain text "true" or "false"; the keyword overload in the
                // Setup part stores the chosen keyword instead.
                return CreateInputParam(name, displayName, new GPBooleanTypeClass(), defaultValue ? "true" : "false");
            }

            public IGPParameterEdit CreateInputStringParam(string name, string displayName, string defaultValue)
            {
                return CreateInputParam(name, displayName, new GPStringTypeClass(), defaultValue);
            }

            public IGPParameterEdit CreateInputStringParam(string name, string displayName, IGPDomain domain, string defaultValue)
            {
                var p = CreateInputStringParam(name, displayName, defaultValue);
                // The domain is set after the value is created, so the default is not checked
                // against it here.
                p.Domain = domain;
                return p;
            }

            public IGPParameterEdit CreateInputMultiValueParam(string name, string displayName, IGPDataType memberType)
            {
                // The member type decides what each list entry must be; the list starts empty.
                var type = new GPMultiValueTypeClass { MemberDataType = memberType };
                return CreateInputParam(name, displayName, type, "");
            }

            /// <summary>A field of the layer named by dependsOn, limited to the given field types.</summary>
            public IGPParameterEdit CreateInputFieldParam(string name, string displayName, string dependsOn, string defaultValue, esriFieldType[] fieldTypes)
            {
                var p = CreateInputParam(name, displayName, new FieldTypeClass(), defaultValue);
                var domain = new GPFieldDomainClass();
                // A null array adds no field types to the domain.
                if (fieldTypes != null)
                    foreach (var t in fieldTypes) domain.AddType(t);
                p.Domain = domain;
                // Added without the duplicate check, but AddParameter with the same dependency
                // name then finds it and skips adding it again.
                if (!string.IsNullOrEmpty(dependsOn)) p.AddDependency(dependsOn);
                return p;
            }
            #endregion

            #region lookup
            public int Name2Index(string name)
            {
                // Linear case-insensitive scan where the first match wins, so of two same-named
                // parameters only the earlier is found; elements that are not parameters are
                // skipped, and -1 means not found.
                for (int i = 0; i < m_params.Count; i++)
                {
                    var p = m_params.get_Element(i) as IGPParameter;
                    if (p != null && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return i;
                }
                return -1;
            }

            public IGPParameter Name2Parameter(string name)
            {
                int i = Name2Index(name);
                return i < 0 ? null : (IGPParameter)m_params.get_Element(i);
            }

            private IGPParameterEdit Editable(string name)
            {
                // Null when the name is unknown or the parameter cannot be edited.
                return Name2Parameter(name) as IGPParameterEdit;
            }

            public IGPValue UnpackGPValue(string name)
            {
                var p = Name2Parameter(name);
                // Null when the name is unknown, which every value getter below treats as its
                // neutral result.
                return p == null ? null : m_gpUtilities.UnpackGPValue(p);
            }
            #endregion

            #region values
            public string GetGPValueAsText(string name)
            {
                var v = UnpackGPValue(name);
                // Gives "" where GetStringValue gives null, so only GetStringValue lets callers
                // tell a missing parameter from an empty value.
                return v == null ? "" : v.GetAsText();
            }

            /// <summary>The value as text; null when the tool has no parameter of that name.</summary>
            public string GetStringValue(string name)
            {
                var v = UnpackGPValue(name);
                return v == null ? null : v.GetAsText();
            }

            public bool GetBoolValue(string name)
            {
                var v = UnpackGPValue(name);
                // A typed boolean is used directly unless it is empty; otherwise the text must
                // parse as a .NET bool (case-insensitive "true"/"false"), so custom keyword text
                // such as "CHECKED" reads as false.
                if (v is IGPBoolean b) return !v.IsEmpty() && b.Value;
                bool r;
                return v != null && bool.TryParse(v.GetAsText(), out r) && r;
            }

            public int GetLongValue(string name)
            {
                var v = UnpackGPValue(name);
                if (v is IGPLong l) return l.Value;
                // Non-numeric text throws rather than giving 0; only a missing or empty value
                // gives 0.
                return v == null || v.IsEmpty() ? 0 : Convert.ToInt32(v.GetAsText(), CultureInfo.InvariantCulture);
            }

            public double GetDoubleValue(string name)
            {
                var v = UnpackGPValue(name);
                if (v is IGPDouble d) return d.Value;
                // Invariant culture reads "." as the decimal point and "," as a thousands
                // separator, so "2.5" gives 2.5 and "2,5" gives 25.
                return v == null || v.IsEmpty() ? 0 : Convert.ToDouble(v.GetAsText(), CultureInfo.InvariantCulture);
            }

            public void SetValueAsText(string name, string text)
            {
                var p = Editable(name);
                if (p == null) return;
                // With no value object yet, one is created from the text by the data type;
                // otherwise the existing value is changed in place.
                if (p.Value == null) p.Value = p.DataType.CreateValue(text);
                else p.Value.SetAsText(text);
            }

            public IFeatureLayer DecodeFeatureLayer(string name)
            {
                // An unknown name passes null to the decoder.
                return m_gpUtilities.DecodeFeatureLayer(UnpackGPValue(name));
            }

            public void EnableParameter(string name, bool enabled)
            {
                var p = Editable(name);
                if (p != null) p.Enabled = enabled;
            }

            public void SetDomain(string name, IGPDomain domain)
            {
                var p = Editable(name);
                if (p != null) p.Domain = domain;
            }
            #endregion

            #region messages
            public bool IsParameterBad(string name)
            {
                int i = Name2Index(name);
                // Bad means the message at the parameter's index is an error; a warning does not
                // count.
                return i >= 0 && i < m_paramMessages.Count && m_paramMessages.GetMessage(i).IsError();
            }

            public void SetGoodParameter(string name)
            {
                int i = Name2Index(name);
                // A fresh empty message clears an error or a warning alike.
                if (i >= 0 && i < m_paramMessages.Count) m_paramMessages.Replace(i, new GPMessageClass());
            }

            public void SetBadParameter(string name, int messageCode)
            {
                SetBadParameterText(name, messageCode, MessageManager.GetMessage(messageCode));
            }

            public void SetBadParameter(string name, int messageCode, params object[] args)
            {
                // The args are formatted into the message text for that code.
                SetBadParameterText(name, messageCode, MessageManager.FormatMessage(messageCode, args));
            }

            public void SetBadParameterText(string name, int messageCode, string text)
            {
                int i = Name2Index(name);
                if (i >= 0 && i < m_paramMessages.Count) m_paramMessages.ReplaceError(i, messageCode, text);
            }

            public void SetWarningParameter(string name, int messageCode)
            {
                int i = Name2Index(name);
                // The warning keeps only the message text; no code is stored with it.
                if (i >= 0 && i < m_paramMessages.Count) m_paramMessages.ReplaceWarning(i, MessageManager.GetMessage(messageCode));
            }

            /// <summary>The value is not one of the parameter's domain.</summary>
            public void BadDomainMember(string name)
            {
                var p = Name2Parameter(name);
                // The current value's text is put into the message, or "" when there is no value;
                // the error code is 0.
                var text = p == null || p.Value == null ? "" : p.Value.GetAsText();
                SetBadParameterText(name, 0, string.Format(RMW.GetStr("IDS_GP_VALUE_NOT_IN_DOMAIN", typeof(GPParametersSupport)), text));
            }

            public void TestBoolParameter(string name, ref bool badParameters)
            {
                var v = UnpackGPValue(name);
                // An unknown name or a typed boolean passes; only text that bool.TryParse rejects
                // is flagged, e.g. "yes".
                if (v == null || v is IGPBoolean) return;
                bool b;
                if (!bool.TryParse(v.GetAsText(), out b))
                {
                    BadDomainMember(name);
                    badParameters = true;
                }
            }

            public void TestLongParameter(string name, ref bool badParameters)
            {
                var v = UnpackGPValue(name);
                int n;
                // Unlike TestBoolParameter, an unknown name counts as bad. A typed long passes
                // without parsing; the text "12" passes, but "12.0" or "" fails.
                if (v == null || !(v is IGPLong) && !int.TryParse(v.GetAsText(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                {
                    BadDomainMember(name);
                    badParameters = true;
                }
            }

            /// <summary>An input file parameter must name an existing file.</summary>
            public void TestInputDEFileParameter(string name, ref bool badParameters)
            {
                var path = GetGPValueAsText(name);
                // Backslashes become forward slashes before the existence check, and an empty path
                // is bad too.
                if (string.IsNullOrEmpty(path) || !File.Exists(path.Replace('\\', '/')))
                {
                    SetBadParameterText(name, 0, string.Format(RMW.GetStr("IDS_GP_FILE_NOT_FOUND", typeof(GPParametersSupport)), path));
                    badParameters = true;
                }
            }
            #endregion

            #region validation
            /// <summary>
            /// Takes the values the host gives and starts from the host's own checks of them (a
            /// required value is there, each value fits its data type and domain, input data exists).
            /// </summary>
            public void Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
            {
                // Non-null arguments replace the stored manager and array; null keeps what was
                // there.
                if (envMgr != null) m_envMgr = envMgr;
                if (paramvalues != null) m_params = paramvalues;
                // Every message set earlier through this class is replaced by the host's results.
                m_paramMessages = m_gpUtilities.InternalValidate(m_params, updateValues, envMgr);
            }
            #endregion

            #region output
            /// <summary>
            /// When the output has no value yet, names one in the output workspace: the input
            /// parameter's dataset name (or the tool's name) with the suffix, made unique.
            /// </summary>
            public void GenerateDefaultOutputPath(string inputParamName, string outputParamName, string suffix)
            {
                var outParam = Editable(outputParamName);
                // An output that already has a non-empty value is left as it is.
                if (outParam == null || (outParam.Value != null && !outParam.Value.IsEmpty())) return;
                string baseName = m_owner == null ? "Output" : m_owner.Name;
                var input = inputParamName == null ? null : UnpackGPValue(inputParamName);
                if (input != null && !input.IsEmpty())
                    baseName = Path.GetFileNameWithoutExtension(input.GetAsText().Replace('\\', '/'));
                var folder = GPFunctionUtilities.OutputWorkspace(m_envMgr);
                // An output folder ending in .gdb is a file geodatabase, so names get no
                // extension; anywhere else the output is a shapefile with ".shp".
                bool gdb = folder.EndsWith(".gdb", StringComparison.OrdinalIgnoreCase);
                string candidate;
                int n = 0;
                // With suffix "_out" the loop tries "roads_out", then "roads_out1", "roads_out2"
                // and so on until no dataset exists at that path.
                do
                {
                    var name = baseName + suffix + (n == 0 ? "" : n.ToString(CultureInfo.InvariantCulture));
                    candidate = Path.Combine(folder, gdb ? name : name + ".shp");
                    n++;
                } while (m_gpUtilities.Exists(new DEFeatureClassClass { CatalogPath = candidate }));
                // The value is built from the path text by the output parameter's data type.
                outParam.Value = outParam.DataType.CreateValue(candidate);
            }

            /// <summary>Gives the output data element the schema of the input table, when one is given.</summary>
            public void PopulateOutputDataElement(IDETable inputTable, string outputParamName)
            {
                var de = UnpackGPValue(outputParamName) as IDETable;
                // Nothing is done unless the output value is a table data element and an input
                // table is given.
                if (de == null || inputTable == null) return;
                // The fields are cloned, so later changes to the output schema leave the input's
                // fields untouched.
                de.Fields = (IFields)((IClone)inputTable.Fields).Clone();
                de.OIDFieldName = inputTable.OIDFieldName;
                de.HasOID = inputTable.HasOID;
                // Geometry type and shape field are copied only when both sides are feature
                // classes.
                if (de is IDEFeatureClass defc && inputTable is IDEFeatureClass fc)
                {
                    defc.ShapeType = fc.ShapeType;
                    defc.ShapeFieldName = fc.ShapeFieldName;
                }
            }
            #endregion
        }
    }
}
