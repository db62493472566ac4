/*
 * Adds more helpers to the nested parameter class: a boolean parameter with custom keywords,
 * decoding a named parameter into a table or table data element, finding the table behind a
 * parameter's first dependency, and checking a value against its data type and optional domain.
 * Each one finds the parameter by name through the shared lookup. A failed check is recorded as an
 * error in the per-parameter message list and in the caller's flag.
 */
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
            /// <summary>A flag whose text is one of the two keywords.</summary>
            public IGPParameterEdit CreateInputBoolParam(string name, string displayName, string trueKeyword, string falseKeyword, bool defaultValue)
            {
                // The default is stored as keyword text, so a default of true becomes the
                // trueKeyword string rather than "true".
                var type = new GPBooleanTypeClass { TrueKeyword = trueKeyword, FalseKeyword = falseKeyword };
                return CreateInputParam(name, displayName, type, defaultValue ? trueKeyword : falseKeyword);
            }

            public ITable DecodeTable(string name)
            {
                // An unknown name passes null on to DecodeTable.
                return m_gpUtilities.DecodeTable(UnpackGPValue(name));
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
                // Only the first dependency counts; a missing parameter, no dependency list or an
                // empty one all give null.
                if (p == null || p.Dependencies == null || p.Dependencies.Count == 0) return null;
                // The dependency entry is another parameter's name, resolved through the same
                // lookup; a non-string element becomes a null name and so a null value.
                var source = UnpackGPValue(p.Dependencies.get_Element(0) as string);
                if (source == null || source.IsEmpty()) return null;
                // COM decoding errors become null, so an undecodable dependency is treated like a
                // missing one.
                try { return m_gpUtilities.DecodeTable(source); }
                catch (System.Runtime.InteropServices.COMException) { return null; }
            }

            /// <summary>Checks the value against its data type and domain.</summary>
            public void ValidateValue(string name, bool checkDomain, ref bool badParameters)
            {
                var p = Name2Parameter(name);
                if (p == null || p.Value == null) return;
                // Passing null as the domain limits the check to the data type.
                var msg = p.DataType.ValidateValue(p.Value, checkDomain ? p.Domain : null);
                // Only error results mark the parameter bad; warnings are dropped.
                if (msg != null && msg.IsError())
                {
                    SetBadParameterText(name, msg.ErrorCode, msg.Description);
                    // The flag is only ever set to true here, never reset, so one flag can gather
                    // the results of several checks.
                    badParameters = true;
                }
            }
        }
    }
}
