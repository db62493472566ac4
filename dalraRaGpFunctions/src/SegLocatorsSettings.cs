/*
 * Reads locator settings from a property tree and, for each geocoded feature, works out an
 * identifier value and the name of a layer to use. Init builds a table keyed by locator name. For
 * a composite locator it adds one entry per sub-locator, plus the name of a feature field whose
 * value picks the entry; otherwise it adds a single entry under the "_Other_Locators_" key.
 * GetIdAndLayer reads that field, looks up the matching entry (falling back to the
 * "_Other_Locators_" entry) and asks the entry's identifier strategy for a value. Field indexes
 * are kept once found, so an instance expects every feature to share one field layout, and Init
 * must run before GetIdAndLayer.
 */
using System;
using System.Collections;
using BACommonInterfacesLib;
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.GpFunctions
{
    internal class SegLocatorsSettings
    {
        /// <summary>
        /// Key of the single entry built for a non-composite locator, and the entry GetIdAndLayer
        /// falls back to when no sub-locator matches.
        /// </summary>
        public static string PROPERTY_OTHER_LOCATORS_NAME = "_Other_Locators_";

        public SegLocatorsSettings()
        {
        }

        /// <summary>
        /// Set only for composite locators; a non-empty value makes GetIdAndLayer pick the entry by
        /// this feature field.
        /// </summary>
        private string m_strLocNameFldName = String.Empty;
        /// <summary>
        /// -1 means the field index has not been found yet.
        /// </summary>
        private int m_nLocNameFldName = -1;
        /// <summary>
        /// Locator name to LocatorSettings; values are structs, so each lookup yields a copy, but
        /// the copy shares the same identifier strategy object and its cached indexes.
        /// </summary>
        Hashtable m_hashLocators = new Hashtable();

        /// <summary>
        /// A null argument returns before Clear, so earlier settings stay in place. Layer names are
        /// appended to the caller's list without clearing it or removing repeats. Hashtable.Add
        /// throws on a repeated locator name.
        /// </summary>
        public void Init(IDSComplexProperty cpSegLocSettings, ref ArrayList arrLayersShouldBeLoaded)
        {
            if (cpSegLocSettings == null)
                return;

            m_hashLocators.Clear();

            string strValue = cpSegLocSettings.SimpleProperties.GetValueByName("IsCompositeLocator");
            bool bCompositeLocator = false;
            // A missing or unparseable value leaves the flag false, so the settings are read as a
            // single non-composite locator.
            bool.TryParse(strValue, out bCompositeLocator);

            if (bCompositeLocator)
            {
                m_strLocNameFldName = cpSegLocSettings.SimpleProperties.GetValueByName("LocNameFldName");
                IDSComplexProperty cpSubLocators = cpSegLocSettings.ComplexProperties.GetPropertyByName("SubLocators");
                IDSComplexProperties cpsLocators = cpSubLocators.ComplexProperties;
                for (int i = 0, icnt = cpsLocators.Count; i < icnt; i++)
                {
                    IDSComplexProperty cpLoc = cpsLocators.GetProperty(i);
                    LocatorSettings settings = GetOneLocatorSettings(cpLoc);
                    // Only non-empty layer names are queued for loading.
                    if (settings.SpecificLayer != null && settings.SpecificLayer != String.Empty)
                        arrLayersShouldBeLoaded.Add(settings.SpecificLayer);
                    m_hashLocators.Add(settings.LocatorName, settings);
                }
            }
            else
            {
                LocatorSettings settings = new LocatorSettings();
                settings.LocatorName = PROPERTY_OTHER_LOCATORS_NAME;
                // A missing value becomes an empty string, so this entry's SpecificLayer output is
                // never null.
                settings.SpecificLayer = cpSegLocSettings.SimpleProperties.GetValueByName("UseSpecificLayer") ?? String.Empty;
                settings.IdFieldName = GetIIdFieldName(cpSegLocSettings);

                if (settings.SpecificLayer != null && settings.SpecificLayer != String.Empty)
                    arrLayersShouldBeLoaded.Add(settings.SpecificLayer);

                m_hashLocators.Add(settings.LocatorName, settings);
            }
        }

        /// <summary>
        /// Both outputs start empty and stay empty for a null feature or when no entry applies.
        /// </summary>
        public void GetIdAndLayer(IFeature geocodedFeature, out string IdFldVal, out string SpecLayerId)
        {
            IdFldVal = String.Empty;
            SpecLayerId = String.Empty;

            if (geocodedFeature == null)
                return;

            if (m_strLocNameFldName != null && m_strLocNameFldName != String.Empty)
            {
                // The index is stored only after a successful find; while FindField returns -1 the
                // search repeats on every call.
                if (m_nLocNameFldName < 0)
                {
                    m_nLocNameFldName = geocodedFeature.Fields.FindField(m_strLocNameFldName);
                }
                // A value that is not a string reads as null and falls through to the
                // "_Other_Locators_" entry.
                string strLocName = geocodedFeature.get_Value(m_nLocNameFldName) as string;
                object objSettings = strLocName != null ? m_hashLocators[strLocName] : null;
                if (objSettings != null)
                {
                    LocatorSettings settings = (LocatorSettings)objSettings;
                    string strIdForFeature = settings.IdFieldName.GetIdFieldValue(geocodedFeature);

                    SpecLayerId = settings.SpecificLayer;
                    IdFldVal = strIdForFeature;
                    return;
                }
            }

            // Reached when no locator-name field is configured, the name is null, or it names no
            // sub-locator. After a composite setup this key is absent unless a sub-locator carries
            // that name; then both outputs stay empty.
            object objOther = m_hashLocators[PROPERTY_OTHER_LOCATORS_NAME];
            if (objOther == null)
                return;
            LocatorSettings setting = (LocatorSettings)objOther;
            string strId = setting.IdFieldName.GetIdFieldValue(geocodedFeature);

            SpecLayerId = setting.SpecificLayer;
            IdFldVal = strId;
        }

        /// <summary>
        /// The sub-locator property's own Name is the key, so it must equal the text stored in the
        /// locator-name field of features.
        /// </summary>
        private LocatorSettings GetOneLocatorSettings(IDSComplexProperty cpLocSettings)
        {
            LocatorSettings settings = new LocatorSettings();
            settings.LocatorName = cpLocSettings.Name;
            string specLayer = cpLocSettings.SimpleProperties.GetValueByName("UseSpecificLayer");
            settings.SpecificLayer = specLayer ?? String.Empty;
            settings.IdFieldName = GetIIdFieldName(cpLocSettings);

            return settings;
        }

        /// <summary>
        /// Chooses a strategy by precedence: a non-empty simple "IdFldName" value gives a fixed
        /// field. Otherwise, if "IsCompositeIdFldName" parses as true, the children of the complex
        /// "IdFldName" property become an ordered list. Failing both, that same complex property is
        /// read as a determining-field mapping.
        /// </summary>
        private IIdFieldName GetIIdFieldName(IDSComplexProperty cpCurrLocator)
        {
            string strSimpleFldName = cpCurrLocator.SimpleProperties.GetValueByName("IdFldName");
            if (strSimpleFldName != null && strSimpleFldName != String.Empty)
                return new SimpleIdFieldName(strSimpleFldName);

            string compositeInd = cpCurrLocator.SimpleProperties.GetValueByName("IsCompositeIdFldName");
            bool composite = false;
            bool.TryParse(compositeInd, out composite);
            if (composite)
            {
                IDSComplexProperty cpIds = cpCurrLocator.ComplexProperties.GetPropertyByName("IdFldName");
                return new CompositeIdFieldName(cpIds.ComplexProperties);
            }

            IDSComplexProperty cpSimpleIdFld = cpCurrLocator.ComplexProperties.GetPropertyByName("IdFldName");
            return new ComplexIdFieldName(cpSimpleIdFld);
        }

        /// <summary>
        /// Static, so it is shared by every instance. Only the simple strategy (false) and the
        /// mapped strategy (true) set it, and only once they reach the final field read; early
        /// empty returns leave the previous value.
        /// </summary>
        public static bool IsLastProcessedIdComplex
        {
            get;
            set;
        }

        /// <summary>
        /// Reads the identifier from one named field; a value that is not a string comes back as
        /// null.
        /// </summary>
        private class SimpleIdFieldName : IIdFieldName
        {
            string m_strIdFldName;
            int m_nIdFldIdx = -1;

            public SimpleIdFieldName(string fldName)
            {
                m_strIdFldName = fldName;
            }

            #region IIdFieldName Members

            public string GetIdFieldValue(IFeature geocodedFeature)
            {
                if (geocodedFeature == null || m_strIdFldName == null || m_strIdFldName == String.Empty)
                    return String.Empty;

                // The index is kept only once found; a missing field is searched again on each
                // call.
                if (m_nIdFldIdx < 0)
                {
                    m_nIdFldIdx = geocodedFeature.Fields.FindField(m_strIdFldName);
                }

                if (m_nIdFldIdx < 0)
                    return String.Empty;

                string strIdValue = geocodedFeature.get_Value(m_nIdFldIdx) as string;
                IsLastProcessedIdComplex = false;
                return strIdValue;
            }

            #endregion
        }

        /// <summary>
        /// Reads a determining field and uses its value to choose which field holds the identifier.
        /// For example, with DetermFldName "Src" and FldNames {A: ID_A, B: ID_B}, a feature whose
        /// Src is "B" returns its ID_B value.
        /// </summary>
        private class ComplexIdFieldName : IIdFieldName
        {
            string m_strDetermFldName;
            Hashtable m_hashSimpleIdFldNames;
            Hashtable m_hashIdFldIndexes;
            int m_nDetermFldIdx;

            public ComplexIdFieldName(IDSComplexProperty cpIdFldName)
            {
                m_strDetermFldName = String.Empty;
                m_nDetermFldIdx = -1;
                m_hashSimpleIdFldNames = new Hashtable();
                m_hashIdFldIndexes = new Hashtable();

                // With no property, the determining field name stays empty, so GetIdFieldValue
                // always returns an empty string.
                if (cpIdFldName == null)
                    return;

                m_strDetermFldName = cpIdFldName.SimpleProperties.GetValueByName("DetermFldName");

                IDSComplexProperty cpFldNames = cpIdFldName.ComplexProperties.GetPropertyByName("FldNames");
                IDSSimpleProperties spsProps = cpFldNames.SimpleProperties;
                for (int i = 0, icnt = spsProps.Count; i < icnt; i++)
                {
                    string strKey = spsProps.get_PropertyName(i);
                    string strValue = spsProps.get_PropertyValue(i);

                    // Keys are determining-field values and values are field names; a repeated key
                    // makes Add throw.
                    m_hashSimpleIdFldNames.Add(strKey, strValue);
                }
            }

            #region IIdFieldName Members

            public string GetIdFieldValue(IFeature geocodedFeature)
            {
                if (geocodedFeature == null || m_strDetermFldName == null || m_strDetermFldName == String.Empty)
                    return String.Empty;

                if (m_nDetermFldIdx < 0)
                {
                    m_nDetermFldIdx = geocodedFeature.Fields.FindField(m_strDetermFldName);
                }

                if (m_nDetermFldIdx < 0)
                    return String.Empty;

                string strValue = geocodedFeature.get_Value(m_nDetermFldIdx) as string;
                // The value read from the determining field selects which field holds the
                // identifier. A null or unmapped value yields an empty identifier.
                if (strValue == null)
                    return String.Empty;
                string strDoubleFldName = m_hashSimpleIdFldNames[strValue] as string;
                if (strDoubleFldName == null || strDoubleFldName == String.Empty)
                    return String.Empty;

                // Unlike the other lookups, a -1 result is stored too, so a missing field is
                // searched only once per field name.
                object objFieldIndex = m_hashIdFldIndexes[strDoubleFldName];
                if (objFieldIndex == null)
                {
                    int nIdFldIndex = geocodedFeature.Fields.FindField(strDoubleFldName);
                    m_hashIdFldIndexes[strDoubleFldName] = nIdFldIndex;
                    objFieldIndex = nIdFldIndex;
                }

                int nFldIdx = (int)objFieldIndex;
                if (nFldIdx < 0)
                    return String.Empty;

                string strPointId = geocodedFeature.get_Value(nFldIdx) as string;
                IsLastProcessedIdComplex = true;
                return strPointId;
            }

            #endregion
        }

        /// <summary>
        /// Tries its strategies in configuration order and returns the first value that is not
        /// null, empty or a single space. For example, results null, " " and "17" give "17".
        /// </summary>
        private class CompositeIdFieldName : IIdFieldName
        {
            System.Collections.ArrayList m_arrlstIdFldNames = new System.Collections.ArrayList();

            public CompositeIdFieldName(IDSComplexProperties cpsIdFlds)
            {
                for (int i = 0, icnt = cpsIdFlds.Count; i < icnt; i++)
                {
                    IIdFieldName idfName = null;
                    IDSComplexProperty cpCurrentDataProp = cpsIdFlds.GetProperty(i);
                    string fieldName = cpCurrentDataProp.SimpleProperties.GetValueByName("FldName");
                    // A child that names a field reads that field directly; any other child is
                    // read as a determining-field mapping.
                    if (fieldName != null && fieldName != String.Empty)
                        idfName = new SimpleIdFieldName(fieldName);
                    else
                        idfName = new ComplexIdFieldName(cpCurrentDataProp);

                    m_arrlstIdFldNames.Add(idfName);
                }
            }

            #region IIdFieldName Members

            public string GetIdFieldValue(IFeature geocodedFeature)
            {
                string strCurrentId;

                foreach (IIdFieldName eachIdFldName in m_arrlstIdFldNames)
                {
                    strCurrentId = eachIdFldName.GetIdFieldValue(geocodedFeature);
                    // Only a lone space counts as blank here; a value of two spaces is returned as
                    // it is.
                    if (strCurrentId != null && strCurrentId != String.Empty && strCurrentId != " ")
                        return strCurrentId;
                }

                // Also reached when the list is empty, and this leaves IsLastProcessedIdComplex as
                // it was.
                return String.Empty;
            }

            #endregion
        }

        private interface IIdFieldName
        {
            string GetIdFieldValue(IFeature feature);
        }

        /// <summary>
        /// Held by value in the table; GetIIdFieldName always returns a non-null strategy, so
        /// IdFieldName is set for every stored entry.
        /// </summary>
        private struct LocatorSettings
        {
            public string LocatorName;
            public string SpecificLayer;
            public IIdFieldName IdFieldName;
        }
    }
}
