/*
 * Builds, reads and checks the geoprocessing parameters of the trade area tools. The parameters
 * live in m_params, and their messages live in m_paramMessages at the same indexes.
 * RearrangeParameters reorders both together, and PackGPValue and the Test methods find a
 * parameter's message by that shared index. The stores filter is three parameters made by
 * CreateInputSitesFilterParam. TestSitesFilterParams enables the two dependent ones only for
 * SINGLE and checks that the store exists by running GetSearchFeatureCursor. That method reads the
 * matching features up front and returns them through FeatureListCursor. Checks set message code
 * 735 for a missing value, and PackGPValue clears that code when a value arrives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BDSLib;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.Common
{
    public abstract partial class BaseGPFunction
    {
        /// <summary>
        /// The parameters of the trade area tools: the stores filter (all, selected or one store by ID
        /// or name), measure units, fields of a layer and the checks of these values.
        /// </summary>
        public partial class GPParametersSupport
        {
            /// <summary>
            /// GetSearchFeatureCursor and TestSitesFilterParams read the stores filter values under
            /// these names. For the ALL_OR_SINGLE_OR_SELECTED parameter, the first dependency names
            /// the layer parameter and the second names the ID field parameter.
            /// </summary>
            public const string ALL_OR_SINGLE_OR_SELECTED = "All_Or_Single_Or_Selected";
            public const string BY_ID_OR_BY_NAME = "ByID_Or_ByName";
            public const string SINGLE_SITE = "Single_Site";

            /// <summary>The measure units offered, by name; "Minutes" (drive time) has no linear unit.</summary>
            private static readonly KeyValuePair<string, esriUnits>[] s_units =
            {
                new KeyValuePair<string, esriUnits>("Miles", esriUnits.esriMiles),
                new KeyValuePair<string, esriUnits>("Kilometers", esriUnits.esriKilometers),
                new KeyValuePair<string, esriUnits>("Meters", esriUnits.esriMeters),
                new KeyValuePair<string, esriUnits>("Feet", esriUnits.esriFeet),
                new KeyValuePair<string, esriUnits>("Yards", esriUnits.esriYards),
                new KeyValuePair<string, esriUnits>("NauticalMiles", esriUnits.esriNauticalMiles),
                new KeyValuePair<string, esriUnits>("DecimalDegrees", esriUnits.esriDecimalDegrees),
            };

            #region building
            /// <summary>
            /// A dependency is added only when HasDependency does not already report it, so a
            /// repeated name is not added twice. With null dependencies the parameter is added as
            /// it is.
            /// </summary>
            public void AddParameter(IGPParameterEdit param, string[] dependencies)
            {
                if (dependencies != null)
                    foreach (var d in dependencies)
                        if (!HasDependency(param, d)) param.AddDependency(d);
                AddParameter(param);
            }

            /// <summary>A field of the layer named by dependsOn, of any type but the object ID (or those of the domain).</summary>
            public IGPParameterEdit CreateInputFieldParamWithoutOID(string name, string displayName, string dependsOn, IGPFieldDomain domain)
            {
                // A null domain is replaced by the type list of WithoutOID before the call.
                return CreateInputFieldParam(name, displayName, dependsOn, domain ?? WithoutOID());
            }

            public IGPParameterEdit CreateInputFieldParam(string name, string displayName, string dependsOn, IGPFieldDomain domain)
            {
                // The value starts empty. The dependency names the layer whose fields the dialog
                // offers, and GetField and TestFieldParameter later reach that layer through
                // DependencyTable.
                var p = CreateInputParam(name, displayName, new FieldTypeClass(), "");
                p.Domain = (IGPDomain)(domain ?? WithoutOID());
                if (!string.IsNullOrEmpty(dependsOn)) p.AddDependency(dependsOn);
                return p;
            }

            private static IGPFieldDomain WithoutOID()
            {
                // Only these six types are accepted, so an OID, geometry or any other field type
                // fails the MemberOf check in TestField.
                IGPFieldDomain domain = new GPFieldDomainClass();
                foreach (var t in new[] { esriFieldType.esriFieldTypeSmallInteger, esriFieldType.esriFieldTypeInteger, esriFieldType.esriFieldTypeSingle,
                    esriFieldType.esriFieldTypeDouble, esriFieldType.esriFieldTypeString, esriFieldType.esriFieldTypeDate })
                    domain.AddType(t);
                return domain;
            }

            /// <summary>
            /// The stores filter: "All_Or_Single_Or_Selected" (ALL, SELECTED or SINGLE), "ByID_Or_ByName"
            /// (ID or NAME) and "Single_Site" (the ID or name of the one store).
            /// </summary>
            public void CreateInputSitesFilterParam(out IGPParameterEdit filter, out IGPParameterEdit byIdOrName, out IGPParameterEdit singleSite)
            {
                IGPCodedValueDomain filterDomain = new GPCodedValueDomainClass();
                // GetSearchFeatureCursor also treats the text "Selected_Sites" as the selected
                // mode, although it is not one of these codes.
                filterDomain.AddStringCode("ALL", "ALL");
                filterDomain.AddStringCode("SELECTED", "SELECTED");
                filterDomain.AddStringCode("SINGLE", "SINGLE");
                // The default is ALL, which keeps every feature that passes the query filter.
                filter = CreateInputStringParam(ALL_OR_SINGLE_OR_SELECTED, RMW.GetStr("IDS_GP_P_SITES_FILTER", typeof(GPParametersSupport)), (IGPDomain)filterDomain, "ALL");

                IGPCodedValueDomain byDomain = new GPCodedValueDomainClass();
                byDomain.AddStringCode("ID", "ID");
                byDomain.AddStringCode("NAME", "NAME");
                byIdOrName = CreateInputStringParam(BY_ID_OR_BY_NAME, RMW.GetStr("IDS_GP_P_SITE_BY_ID_OR_NAME", typeof(GPParametersSupport)), (IGPDomain)byDomain, "ID");
                // This is optional because the value matters only with SINGLE, and
                // TestSitesFilterParams enables it only then.
                byIdOrName.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;

                // The store value is compared as text against the chosen field's value, converted
                // with the invariant culture.
                singleSite = CreateInputStringParam(SINGLE_SITE, RMW.GetStr("IDS_GP_P_SINGLE_SITE", typeof(GPParametersSupport)), "");
                // With SINGLE and no value, TestSitesFilterParams still reports the "required"
                // message even though the parameter is optional.
                singleSite.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
            }

            public IGPParameterEdit CreateInputMeasureUnitParam(string name, string displayName)
            {
                // The dialog offers the seven unit names of s_units, with Miles as the default.
                return UnitParam(name, displayName, false);
            }

            /// <summary>Measure units with "Minutes" for drive times as well.</summary>
            public IGPParameterEdit CreateInputDriveTimeMeasureUnitParam(string name, string displayName, bool optional)
            {
                // Optional makes an empty value acceptable to TestStringParameter; otherwise an
                // empty value gets the "required" message.
                var p = UnitParam(name, displayName, true);
                if (optional) p.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                return p;
            }

            private IGPParameterEdit UnitParam(string name, string displayName, bool driveTime)
            {
                IGPCodedValueDomain domain = new GPCodedValueDomainClass();
                // Minutes goes first in the list. It has no entry in s_units, so GetMeasureUnit
                // turns it into esriUnknownUnits and callers must handle drive time on their own.
                if (driveTime) domain.AddStringCode("Minutes", "Minutes");
                foreach (var u in s_units) domain.AddStringCode(u.Key, u.Key);
                return CreateInputStringParam(name, displayName, (IGPDomain)domain, "Miles");
            }

            /// <summary>A number above the minimum.</summary>
            public IGPParameterEdit CreateInputNumericParam(string name, string displayName, string defaultValue, double minimum)
            {
                var p = CreateInputParam(name, displayName, new GPDoubleTypeClass(), defaultValue);
                // Only a low bound is set. TestDomain rejects a value equal to it, so with minimum
                // 0 the value 0 is bad and 0.5 is good.
                p.Domain = new GPRangeDomainClass { LowValue = new GPDoubleClass { Value = minimum } };
                return p;
            }

            /// <summary>
            /// Puts the required parameters before the optional ones, each group in its order; the
            /// dialog still shows them in the order they were added (DisplayOrder).
            /// </summary>
            public void RearrangeParameters()
            {
                // Each parameter's current position is recorded as its DisplayOrder before the
                // array is reordered, so the dialog keeps the order of adding. For example, added
                // as required A, optional B and required C, they get orders 0, 1 and 2, and the
                // array becomes A, C, B.
                for (int i = 0; i < m_params.Count; i++)
                    ((IGPParameterEdit)m_params.get_Element(i)).DisplayOrder = i;
                // OrderBy is a stable sort, so each group keeps its own order and only the
                // required/optional split moves anything.
                var order = Enumerable.Range(0, m_params.Count)
                    .OrderBy(i => ((IGPParameter)m_params.get_Element(i)).ParameterType == esriGPParameterType.esriGPParameterTypeOptional ? 1 : 0)
                    .ToList();
                var parameters = new ArrayClass();
                var messages = new GPMessagesClass();
                foreach (var i in order)
                {
                    parameters.Add(m_params.get_Element(i));
                    // The messages are rebuilt in the same order as the parameters, so message i
                    // still belongs to parameter i after the swap.
                    messages.Add(m_paramMessages.GetMessage(i));
                }
                m_params = parameters;
                m_paramMessages = messages;
            }

            public void ModifyDisplayOrder(string name, int displayOrder)
            {
                var p = Editable(name);
                if (p == null) return;
                for (int i = 0; i < m_params.Count; i++)
                {
                    var other = (IGPParameterEdit)m_params.get_Element(i);
                    // Every other parameter at or after the target order moves up one to open the
                    // slot, and the old slot is left empty. For example, with orders 0, 1, 2, 3,
                    // moving the parameter at 1 to 3 gives the others 0, 2 and 4, and it takes 3.
                    if (other != p && other.DisplayOrder >= displayOrder) other.DisplayOrder++;
                }
                p.DisplayOrder = displayOrder;
            }
            #endregion

            #region values
            public IGPValue UnpackGPValue(string name, out bool isBad)
            {
                // The bad state is read before the value is unpacked, and the call does not change
                // it.
                isBad = IsParameterBad(name);
                return UnpackGPValue(name);
            }

            public IDataElement UnpackDataElement(string name)
            {
                // Null when the value is not a data element, such as a plain string.
                return UnpackGPValue(name) as IDataElement;
            }

            /// <summary>Gives the parameter the value; a value given to an empty parameter clears its "required" message.</summary>
            public void PackGPValue(IGPValue value, string name)
            {
                var p = Editable(name);
                if (p == null) return;
                p.Value = value;
                int i = Name2Index(name);
                // Only the "required" message (code 735, as set by ParameterEmpty) is cleared. Any
                // other error stays until its own check runs again.
                if (value != null && !value.IsEmpty() && i < m_paramMessages.Count && m_paramMessages.GetMessage(i).ErrorCode == 735) SetGoodParameter(name);
            }

            public bool IsParameterEmpty(string name)
            {
                var v = UnpackGPValue(name);
                // Both a null value and an empty one count as empty, and most checks below rely on
                // this.
                return v == null || v.IsEmpty();
            }

            public void SetDoubleValue(string name, double value)
            {
                // The "R" format with the invariant culture gives text that parses back to the
                // same double, and always with a dot: 0.1 gives "0.1" in any culture.
                SetValueAsText(name, value.ToString("R", CultureInfo.InvariantCulture));
            }

            /// <summary>The values of a multiple value parameter, each as text.</summary>
            public ArrayList GetMultiValuesList(string name)
            {
                var list = new ArrayList();
                // When the value is not a multivalue the list is empty.
                var mv = UnpackGPValue(name) as IGPMultiValue;
                if (mv != null)
                    for (int i = 0; i < mv.Count; i++) list.Add(mv.get_Value(i).GetAsText());
                return list;
            }

            public IFeatureClass[] GetFeatureClassArrayFromMultiValue(string name)
            {
                var mv = UnpackGPValue(name) as IGPMultiValue;
                // Null, not an empty array, when the parameter has no values.
                if (mv == null || mv.Count == 0) return null;
                var result = new IFeatureClass[mv.Count];
                for (int i = 0; i < mv.Count; i++) result[i] = m_gpUtilities.DecodeFeatureClass(mv.get_Value(i));
                return result;
            }

            public IEnvelope GetEnvelopeValue(string name)
            {
                var v = UnpackGPValue(name) as IGPEnvelope;
                if (v == null || ((IGPValue)v).IsEmpty()) return null;
                // Only the four bounds are taken into the new envelope.
                return new EnvelopeClass { XMin = v.XMin, YMin = v.YMin, XMax = v.XMax, YMax = v.YMax };
            }

            public esriUnits GetMeasureUnit(string name)
            {
                // Spaces are removed and case is ignored, and the name may carry an "esri" prefix.
                // So "Nautical Miles" and "esriKilometers" both match. Text that matches nothing,
                // such as Minutes, gives esriUnknownUnits.
                var text = GetGPValueAsText(name).Replace(" ", "");
                foreach (var u in s_units)
                    if (string.Equals(u.Key, text, StringComparison.OrdinalIgnoreCase) || string.Equals("esri" + u.Key, text, StringComparison.OrdinalIgnoreCase))
                        return u.Value;
                return esriUnits.esriUnknownUnits;
            }

            public double MetersPerUnit(esriUnits unit)
            {
                // The meters in one unit: esriKilometers gives 1000 and esriMiles gives 1609.344.
                return new UnitConverterClass().ConvertUnits(1, unit, esriUnits.esriMeters);
            }

            /// <summary>The feature class a parameter names; null when it has no value.</summary>
            public IFeatureClass DecodeFeatureClass(string name)
            {
                var v = UnpackGPValue(name);
                return v == null || v.IsEmpty() ? null : m_gpUtilities.DecodeFeatureClass(v);
            }

            /// <summary>The layer a value names (a layer file or a feature class); null when it has no value.</summary>
            public IFeatureLayer DecodeFeatureLayer(IGPValue value)
            {
                return value == null || value.IsEmpty() ? null : m_gpUtilities.DecodeFeatureLayer(value);
            }

            public void DecodeFeatureLayer(string name, out IFeatureLayer layer, out IFeatureClass featureClass)
            {
                var v = UnpackGPValue(name);
                layer = v == null || v.IsEmpty() ? null : m_gpUtilities.DecodeFeatureLayer(v);
                // The feature class is null whenever the layer is.
                featureClass = layer == null ? null : layer.FeatureClass;
            }

            public void DecodeFeatureLayerWithMapping(IGPValue value, out IFeatureLayer layer, out IFeatureClass featureClass, out IQueryFilter queryFilter, out IGPFieldInfo fieldInfo)
            {
                // Unlike the other decode methods, this one has no empty check, and it reads the
                // layer's FeatureClass right away.
                layer = m_gpUtilities.DecodeFeatureLayer(value);
                featureClass = layer.FeatureClass;
                var def = ((IFeatureLayerDefinition)layer).DefinitionExpression;
                // The layer's definition expression becomes the where clause, and no expression
                // gives a null filter. The field info is set to null.
                queryFilter = string.IsNullOrEmpty(def) ? null : new QueryFilterClass { WhereClause = def };
                fieldInfo = null;
            }

            /// <summary>The layer a parameter depends on (its first dependency), or null.</summary>
            /// <summary>
            /// The field a field parameter names, from the layer it depends on; an empty value or a key
            /// word such as "&lt;none&gt;" gives a field of that name. Throws when the layer lacks the field.
            /// </summary>
            public IField GetField(string name)
            {
                var text = GetGPValueAsText(name);
                if (text.Length == 0 || text.StartsWith("<")) return new FieldClass { Name = text };
                var table = DependencyTable(name);
                int i = table == null ? -1 : table.FindField(text);
                // This is reached both when the layer has no such field and when DependencyTable
                // gives no table.
                if (i < 0) throw new BAException(string.Format(RMW.GetStr("IDS_GP_FIELD_NOT_FOUND", typeof(GPParametersSupport)), text));
                return table.Fields.get_Field(i);
            }

            /// <summary>
            /// The features of a layer value that pass the filter and the stores filter parameters: all,
            /// the selected ones (all when none is selected) or the one store whose ID field (or name
            /// field, from the layer's metadata, else NAME) holds the Single_Site value.
            /// </summary>
            public IFeatureCursor GetSearchFeatureCursor(IQueryFilter filter, IGPValue layerValue, string idField)
            {
                var layer = m_gpUtilities.DecodeFeatureLayer(layerValue);
                var mode = GetStringValue(ALL_OR_SINGLE_OR_SELECTED) ?? "ALL";
                var features = new List<IFeature>();
                // With selected = null no selection filtering happens. Only the SELECTED mode (or
                // "Selected_Sites") asks SelectedIDs for a set.
                HashSet<int> selected = layer.SelectedIDs(mode == "SELECTED" || mode == "Selected_Sites");
                int field = -1;
                string single = null;
                if (mode == "SINGLE")
                {
                    single = GetStringValue(SINGLE_SITE) ?? "";
                    string fieldName = idField;
                    if (GetStringValue(BY_ID_OR_BY_NAME) == "NAME")
                        fieldName = new MetadataValues(layer.FeatureClass).NameField ?? "NAME";
                    // A missing field gives -1, and then no feature matches the store.
                    field = layer.FeatureClass.FindField(fieldName);
                }
                var cursor = layer.Search(filter, false);
                for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
                {
                    if (selected != null && !selected.Contains(f.OID)) continue;
                    // Both sides are compared as exact text: an integer ID of 42 matches "42", but
                    // "Store A" does not match "store a".
                    if (single != null && (field < 0 || Convert.ToString(f.get_Value(field), CultureInfo.InvariantCulture) != single)) continue;
                    features.Add(f);
                }
                // All matching features are read before the cursor is returned, and the cursor
                // reports the fields of the whole feature class.
                return new FeatureListCursor(layer.FeatureClass.Fields, features);
            }

            public int GetFeatureCount(IQueryFilter filter, string layerName)
            {
                // The same filter as the tool's own search, counted by walking the list cursor to
                // its end.
                var cursor = GetSearchFeatureCursor(filter, UnpackGPValue(layerName), GetIDFieldOfSitesFilter());
                int n = 0;
                while (cursor.NextFeature() != null) n++;
                return n;
            }

            /// <summary>The ID field the stores filter depends on (its second dependency).</summary>
            private string GetIDFieldOfSitesFilter()
            {
                var p = Name2Parameter(ALL_OR_SINGLE_OR_SELECTED);
                var deps = p == null ? null : p.Dependencies;
                // The second dependency names the parameter holding the ID field, and its text is
                // the field name. With fewer than two dependencies this gives "".
                return deps == null || deps.Count < 2 ? "" : GetGPValueAsText(deps.get_Element(1) as string);
            }
            #endregion

            #region messages and checks
            public void SetBadParameterText(string name, string text, int messageCode)
            {
                // Only the order of the arguments differs from the overload called here.
                SetBadParameterText(name, messageCode, text);
            }

            /// <summary>Marks a parameter that needs a value and has none.</summary>
            public void ParameterEmpty(string name)
            {
                // PackGPValue looks for code 735 to clear this message once a value is given.
                SetBadParameterText(name, 735, RMW.GetStr("IDS_GP_VALUE_REQUIRED", typeof(GPParametersSupport)));
            }

            public void TestRequiredParameter(string name, ref bool badParameters)
            {
                // A parameter that is already bad keeps its own message and is not marked empty on
                // top of it.
                if (IsParameterBad(name)) { badParameters = true; return; }
                if (IsParameterEmpty(name)) { ParameterEmpty(name); badParameters = true; }
            }

            public void TestEmptiness(string name, ref bool badParameters)
            {
                TestRequiredParameter(name, ref badParameters);
            }

            /// <summary>An empty value takes the default; true when it had to.</summary>
            public bool TestStringParam(string name, string defaultValue)
            {
                // Unlike TestDirectoryParam, an empty default is still written.
                if (!IsParameterEmpty(name)) return false;
                SetValueAsText(name, defaultValue);
                SetGoodParameter(name);
                return true;
            }

            /// <summary>A string parameter needs a value of its list, when it has one.</summary>
            public void TestStringParameter(string name, ref bool badParameters)
            {
                var p = Name2Parameter(name);
                // Disabled parameters are skipped, such as the by-ID-or-name choice when the
                // filter is not SINGLE.
                if (p == null || !p.Enabled) return;
                if (IsParameterEmpty(name))
                {
                    // An empty optional parameter is accepted without a message.
                    if (p.ParameterType == esriGPParameterType.esriGPParameterTypeRequired) { ParameterEmpty(name); badParameters = true; }
                    return;
                }
                // Only coded-value lists are checked, so free text passes here.
                if (p.Domain is IGPCodedValueDomain && p.Domain.MemberOf(p.Value).IsError()) { BadDomainMember(name); badParameters = true; }
            }

            /// <summary>A number parameter must lie above the low value of its range.</summary>
            public void TestDomain(string name, ref bool badParameters)
            {
                var p = Name2Parameter(name);
                var range = p == null ? null : p.Domain as IGPRangeDomain;
                if (range == null || IsParameterEmpty(name)) return;
                double v;
                // The value is bad when it does not parse as a number, is at or below the low
                // value, or is above the high value. NumberStyles.Float allows no group
                // separators, so "1,5" fails to parse and is bad.
                if (!double.TryParse(GetGPValueAsText(name), NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                    || range.LowValue != null && v <= double.Parse(range.LowValue.GetAsText(), CultureInfo.InvariantCulture)
                    || range.HighValue != null && v > double.Parse(range.HighValue.GetAsText(), CultureInfo.InvariantCulture))
                {
                    BadDomainMember(name);
                    badParameters = true;
                }
            }

            public void TestEnvelopeParameter(string name, ref bool badParameters)
            {
                var e = GetEnvelopeValue(name);
                // An envelope with no width or no height, such as a single point, counts as bad.
                if (e == null || e.IsEmpty || e.Width <= 0 || e.Height <= 0)
                {
                    // A missing value gets the "required" message; any other bad envelope gets the
                    // domain message.
                    if (IsParameterEmpty(name)) ParameterEmpty(name); else BadDomainMember(name);
                    badParameters = true;
                }
            }

            /// <summary>The layer must hold one of the geometry types; true in badParameters when not, or when it has no usable value.</summary>
            public void TestGeometryType(string name, esriGeometryType[] types, ref bool badParameters)
            {
                // An empty value only sets badParameters and adds no message of its own, and an
                // already bad value keeps its message.
                if (IsParameterBad(name) || IsParameterEmpty(name)) { badParameters = true; return; }
                IFeatureClass fc;
                try { fc = DecodeFeatureClass(name); }
                catch (System.Runtime.InteropServices.COMException) { fc = null; }
                if (fc == null)
                {
                    SetBadParameterText(name, 0, string.Format(RMW.GetStr("IDS_GP_NOT_A_FEATURE_LAYER", typeof(GPParametersSupport)), GetGPValueAsText(name)));
                    badParameters = true;
                    return;
                }
                if (!types.Contains(fc.ShapeType))
                {
                    // Kind turns esriGeometryPolygon into "polygon", so the message can read, for
                    // example, "point, polygon" for the types wanted.
                    SetBadParameterText(name, 0, string.Format(RMW.GetStr("IDS_GP_WRONG_GEOMETRY_TYPE", typeof(GPParametersSupport)),
                        GetGPValueAsText(name), Kind(fc.ShapeType), string.Join(", ", types.Select(Kind))));
                    badParameters = true;
                }
            }

            private static string Kind(esriGeometryType t) { return t.ToString().Replace("esriGeometry", "").ToLowerInvariant(); }

            /// <summary>The data must be given; with geometry types, a layer of one of them (with none, any table).</summary>
            public void TestInputDataElementParameter(esriGeometryType[] types, string name, ref bool badParameters, bool checkDerived)
            {
                // Without geometry types only a value is required, so any table passes.
                if (types == null) TestRequiredParameter(name, ref badParameters);
                else TestGeometryType(name, types, ref badParameters);
            }

            public void TestOutputDataElementParameter(string name, ref bool badParameters)
            {
                TestRequiredParameter(name, ref badParameters);
            }

            /// <summary>
            /// The stores filter: with SINGLE the store must be named and be in the layer (by its ID field,
            /// or by name); the by-ID-or-name and store parameters are enabled only then. True when bad.
            /// </summary>
            public bool TestSitesFilterParams(bool badParameters)
            {
                var p = Name2Parameter(ALL_OR_SINGLE_OR_SELECTED);
                // Tools without a stores filter report nothing.
                if (p == null) return false;
                bool single = GetStringValue(ALL_OR_SINGLE_OR_SELECTED) == "SINGLE";
                EnableParameter(BY_ID_OR_BY_NAME, single);
                // Enabling comes before the other checks, so the dialog follows the chosen mode
                // even while other parameters are bad.
                EnableParameter(SINGLE_SITE, single);
                // When other parameters are already bad, the search is not run.
                if (!single || badParameters) return false;
                if (IsParameterEmpty(SINGLE_SITE)) { ParameterEmpty(SINGLE_SITE); return true; }
                var deps = p.Dependencies;
                // Without a usable layer in the first dependency, the store cannot be looked up
                // and nothing is reported.
                if (deps == null || deps.Count == 0 || IsParameterBad(deps.get_Element(0) as string)) return false;
                try
                {
                    var cursor = GetSearchFeatureCursor(null, UnpackGPValue(deps.get_Element(0) as string), GetIDFieldOfSitesFilter());
                    // Any one matching feature means the store exists. A COM failure in the search
                    // is not reported as a missing store.
                    if (cursor.NextFeature() != null) return false;
                }
                catch (System.Runtime.InteropServices.COMException) { return false; }
                // The message has code 0 and names the store value that was given.
                SetBadParameterText(SINGLE_SITE, 0, string.Format(RMW.GetStr("IDS_GP_SITE_NOT_FOUND", typeof(GPParametersSupport)), GetGPValueAsText(SINGLE_SITE)));
                return true;
            }

            /// <summary>A field parameter must name a field of its layer (or of the table given), unless it is a key word or optional and empty.</summary>
            public void TestFieldParameter(string name, ref bool badParameters)
            {
                var table = DependencyTable(name);
                // Without a dependent table, only emptiness is checked.
                TestField(name, ref badParameters, table == null ? null : table.Fields);
            }

            public void TestFieldParameter(string name, ref bool badParameters, IDETable table, bool tableHasError)
            {
                // When the table has an error, the name is not looked up and only emptiness is
                // checked.
                TestField(name, ref badParameters, tableHasError || table == null ? null : table.Fields);
            }

            private void TestField(string name, ref bool badParameters, IFields fields)
            {
                var p = Name2Parameter(name);
                if (p == null || !p.Enabled) return;
                var text = GetGPValueAsText(name);
                if (text.Length == 0)
                {
                    if (p.ParameterType == esriGPParameterType.esriGPParameterTypeRequired) { ParameterEmpty(name); badParameters = true; }
                    return;
                }
                if (text.StartsWith("<") || fields == null) return;
                int i = fields.FindField(text);
                if (i < 0)
                {
                    SetBadParameterText(name, 0, string.Format(RMW.GetStr("IDS_GP_FIELD_NOT_FOUND", typeof(GPParametersSupport)), text));
                    badParameters = true;
                    return;
                }
                var domain = p.Domain as IGPFieldDomain;
                // The field's type is checked against the domain: with the WithoutOID list, an
                // OBJECTID field is bad.
                if (domain != null && domain.MemberOf((IGPValue)fields.get_Field(i)).IsError())
                {
                    BadDomainMember(name);
                    badParameters = true;
                }
            }

            public void TestUseSelectedOnlyParameter(string name, bool updateValues, ref bool badParameters)
            {
                // Only the check for a true or false value is made here.
                TestBoolParameter(name, ref badParameters);
            }

            /// <summary>The layer must be a business data layer of the demographic data.</summary>
            public void TestInputBDSLayerParameter(string name, ref bool badParameters, bool checkDerived)
            {
                IFeatureClass fc;
                try { fc = DecodeFeatureClass(name); }
                catch (System.Runtime.InteropServices.COMException) { fc = null; }
                if (fc == null || !Utilities.IsFeatureClassBDS(fc))
                {
                    // The message of code 80013 covers both a value that cannot be decoded and a
                    // feature class that is not a business data layer.
                    SetBadParameter(name, 80013);
                    badParameters = true;
                }
            }

            /// <summary>The value must be a summarization of the business data layer the parameter depends on.</summary>
            public void TestBDSFieldParameter(string name, ref bool badParameters)
            {
                var text = GetGPValueAsText(name);
                // An empty value is accepted here.
                if (text.Length == 0) return;
                var table = DependencyTable(name);
                var reader = table is IFeatureClass fc ? Utilities.GetBDSReader(fc) : null;
                // Without a business data reader for the layer nothing can be checked, so the
                // value passes.
                if (reader == null) return;
                if (reader.Summarizations.FindSummarization(text) < 0)
                {
                    SetBadParameterText(name, 0, string.Format(RMW.GetStr("IDS_GP_FIELD_NOT_FOUND", typeof(GPParametersSupport)), text));
                    badParameters = true;
                }
            }
            #endregion

            /// <summary>A cursor over features already read.</summary>
            private sealed class FeatureListCursor : IFeatureCursor
            {
                private readonly IFields m_fields;
                private readonly List<IFeature> m_features;
                /// <summary>
                /// -1 before the first NextFeature, so that the first call moves to index 0.
                /// </summary>
                private int m_pos = -1;

                public FeatureListCursor(IFields fields, List<IFeature> features)
                {
                    m_fields = fields;
                    m_features = features;
                }

                public IFields Fields { get { return m_fields; } }
                public int FindField(string name) { return m_fields.FindField(name); }
                /// <summary>
                /// The position is advanced before it is compared, so after the end each further
                /// call keeps returning null.
                /// </summary>
                public IFeature NextFeature() { return ++m_pos < m_features.Count ? m_features[m_pos] : null; }
                /// <summary>
                /// The feature passed in is stored; the position does not take part.
                /// </summary>
                public void UpdateFeature(IFeature feature) { feature.Store(); }
                /// <summary>
                /// This deletes the feature last returned by NextFeature, so it needs a successful
                /// NextFeature before it.
                /// </summary>
                public void DeleteFeature() { m_features[m_pos].Delete(); }
                /// <summary>
                /// The list holds features that were already read, so inserting is refused.
                /// </summary>
                public object InsertFeature(IFeatureBuffer buffer) { throw new NotSupportedException(); }
                public void Flush() { }
            }
        }
    }
}

namespace dalraRa.Common
{
    public abstract partial class BaseGPFunction
    {
        public partial class GPParametersSupport
        {
            public void GenerateDefaultOutputPath(string inputParamName, string outputParamName)
            {
                // An empty third argument is passed to the three-argument overload.
                GenerateDefaultOutputPath(inputParamName, outputParamName, "");
            }
        }
    }
}
