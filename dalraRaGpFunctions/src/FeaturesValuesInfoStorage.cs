/*
 * Reads the features of a ranking layer into FeatureValuesInfo records and keeps them in List,
 * sorted by primary value with the highest first. ListSelected exposes a growing leading part of
 * List. ReadValues must run first: it queries the layer once, and again only after a cleanup.
 * AddElements then moves up to Quantity more records into ListSelected, optionally scoring them
 * with SortSum. Serialize and Deserialize save and restore the selection as '|'-joined OIDs, while
 * a step progressor in TrackCancel reports progress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.esriSystem;

using BAInterfaces;
using dalraRa.Common;

namespace dalraRa.GpFunctions
{
    public class FeaturesValuesInfoStorage
    {
        public const char SEPARATOR = '|';

        private FeatureLayerWrap m_rankFL;

        /// <summary>
        /// Assigning a layer rebuilds AdditionalFields from it and, for IsBDS layers, reads
        /// Name2Field and Name3Field from its dataset; null drops AdditionalFields.
        /// </summary>
        public FeatureLayerWrap RankFL
        {
            get { return m_rankFL; }
            set
            {
                m_rankFL = value;
                if (m_rankFL != null)
                {
                    AdditionalFields = new FieldInfoCollection(m_rankFL);
                    if (m_rankFL.IsBDS)
                    {
                        Name2Field = GPMarketRanking.GetAddFieldFromDataset(m_rankFL.StandardLayerDatasetID, "ExistFCField1");
                        Name3Field = GPMarketRanking.GetAddFieldFromDataset(m_rankFL.StandardLayerDatasetID, "ExistFCField2");
                    }
                }
                else
                    AdditionalFields = null;
            }
        }

        /// <summary>
        /// The query extent when UseAllFeat is off. ReadValues fills it from the extension only
        /// while it is null, so a value once set is reused.
        /// </summary>
        public IGeometry m_currentExtent = null;
        public IGeometry CurrentExtent
        {
            get { return m_currentExtent; }
            set { m_currentExtent = value; }
        }

        /// <summary>
        /// List holds every feature read; ListSelected holds the same objects, taken from the front
        /// of List.
        /// </summary>
        public ArrayList List;
        public ArrayList ListSelected;
        public string NameField;
        public string Name2Field;
        public string Name3Field;
        
        private FieldInfoBase m_primaryField;
        public FieldInfoBase PrimaryField
        {
            get { return m_primaryField; }
            set { m_primaryField = value; }
        }
        
        public string PrcField;
        public FieldInfoCollection AdditionalFields;
        /// <summary>
        /// Caps the size of ListSelected unless UseAllFeat is set and UseLimitFeat is not.
        /// </summary>
        public int Quantity;
        public bool UseSelected;
        public bool UseAllFeat;
        public bool UseSum;

        /// <summary>
        /// Only matters with UseAllFeat: true keeps the Quantity cap, and false takes every
        /// feature.
        /// </summary>
        public bool UseLimitFeat = true;

        /// <summary>
        /// This class creates, steps and closes its progressor only when this is set.
        /// </summary>
        public bool FromWizard = false;

        /// <summary>
        /// Index in List of the next record AddElements takes; records before it are already
        /// selected.
        /// </summary>
        private int m_indexNext;
        public ITrackCancel TrackCancel = null;
        #region Constructor
        /// <summary>
        /// List is empty here, so the AddElements call inside Reset returns at once.
        /// </summary>
        public FeaturesValuesInfoStorage()
        {
            List = new ArrayList();
            ListSelected = new ArrayList();
            Reset();
        }
        #endregion
        /// <summary>
        /// The range is twice the number of features handled, capped by Quantity when a limit
        /// applies; for example, 40 features with Quantity 10 give 0 to 20.
        /// </summary>
        private void SetStepProgressorRange(int valuesCount)
        {
            if (!FromWizard || (FromWizard && TrackCancel != null))
            {
                if (!UseAllFeat || (UseAllFeat && UseLimitFeat))
                {
                    if (valuesCount < Quantity)
                    {
                        ProgressorUtilities.SetRange(TrackCancel, 0, 2 * valuesCount, 1);
                    }
                    else
                    {
                        ProgressorUtilities.SetRange(TrackCancel, 0, 2 * Quantity, 1);
                    }
                }
                else
                {
                    ProgressorUtilities.SetRange(TrackCancel, 0, 2 * valuesCount, 1);
                }
            }
        }
        /// <summary>
        /// Runs the progressor to its maximum, completes and hides it, then clears TrackCancel so
        /// the next run creates a fresh one.
        /// </summary>
        public void CompleteStepProgressor()
        {
            if (FromWizard && TrackCancel != null)
            {
                int currentpos = ((TrackCancel.Progressor as IStepProgressor).Position);
                int max = ((TrackCancel.Progressor as IStepProgressor).MaxRange);
                ProgressorUtilities.SetPosition(TrackCancel, max);
                ProgressorUtilities.CompleteProgressor(TrackCancel);
                ProgressorUtilities.HideProgressor(TrackCancel);
                TrackCancel = null;
            }
        }
        public void CreateStepProgressor(int count)
        {
            // Returns unless FromWizard is set and no progressor exists yet, so an existing one is
            // never replaced.
            if (!FromWizard || (FromWizard && TrackCancel != null))
                return;
            TrackCancel = Utilities.DesktopUtilities.CreateStepProgressor(Utilities.GetApplicationObject(), RMW.GetStr("IDS_REPORT", this), 0, count);
            ProgressorUtilities.SetMessage(TrackCancel, RMW.GetStr("IDS_FILL", this));
        }
        private void CreateStepProgressor()
        {
            if (!FromWizard || (FromWizard && TrackCancel != null))
                return;
            TrackCancel = Utilities.DesktopUtilities.CreateStepProgressor(Utilities.GetApplicationObject(), RMW.GetStr("IDS_REPORT", this), 0, 1);
            ProgressorUtilities.SetMessage(TrackCancel, RMW.GetStr("IDS_FILL", this));
        }
        /// <summary>
        /// Callers catch CancelException around these steps.
        /// </summary>
        public void DoStepProgressor()
        {
            if (FromWizard && TrackCancel != null)
            {
                ProgressorUtilities.DoStep(TrackCancel);
                ProgressorUtilities.CheckCancel(TrackCancel);
            }
        }
        /// <summary>
        /// Returns a sorted copy of ListSelected, descending on Values[column]; ListSelected keeps
        /// its own order.
        /// </summary>
        public FeatureValuesInfo[] SortColumn(int column)
        {
            FeatureValuesInfo[] values = new FeatureValuesInfo[ListSelected.Count];
            ListSelected.CopyTo(values, 0);

            FeatureValuesInfoComparer comparer = new FeatureValuesInfoComparer(column);
            Array.Sort(values, comparer);

            return values;
        }

        /// <summary>
        /// Scores each selected record by its rank in the primary column and in every checked
        /// additional column. In each sort, the record at position k earns valuesCount - k points.
        /// Example: 3 records with no additional fields get 3, 2 and 1 points.
        /// </summary>
        public void SortSum()
        {
            Hashtable htResults = new Hashtable();

            int valuesCount = ListSelected.Count;
            FeatureValuesInfo[] values = new FeatureValuesInfo[valuesCount];
            ListSelected.CopyTo(values, 0);

            // Spans Values indexes 0 and 1 plus one per additional field; the same count is the
            // index of the trailing score slot.
            int addLength = AdditionalFields.List.Count + 2;
            int iSum = addLength;
            for (int i = 0; i < addLength; i++)
            {
                // Index 1, the percent, is never scored, and an index of 2 or more maps to
                // AdditionalFields.List[i - 2].
                if (i != 1)
                if (i <= 1 || ((FieldInfoWithCheckedFlag)AdditionalFields.List[i - 2]).Checked)
                {
                    if (i == 0)
                    {
                        // Every OID starts at 0 on the first pass; Hashtable.Add throws if an OID
                        // repeats.
                        for (int k = 0; k < valuesCount; k++)
                        {
                            htResults.Add(values[k].OID, 0);
                        }
                    }
                    FeatureValuesInfoComparer comparer = new FeatureValuesInfoComparer(i);
                    Array.Sort(values, comparer);
                    for (int k = 0; k < valuesCount; k++)
                    {
                        // Replaces the running total with that total plus this pass's points.
                        int result = (int)htResults[values[k].OID];
                        htResults.Remove(values[k].OID);
                        htResults.Add(values[k].OID, result + valuesCount - k);
                    }
                }
            }

            // The divisor comes from the first record: Values.Length - 2, which is the number of
            // additional fields plus one, whether or not those fields are checked.
            int addCount = -1;

            // This reads ListSelected by index; its entries are the same objects held in List.
            for (int i = 0; i < valuesCount; i++)
            {
                FeatureValuesInfo f = (FeatureValuesInfo)this.ListSelected[i];
                if (addCount == -1)
                    addCount = f.Values.Length - 2;
                // Example: with one additional field, sums from one or two passes are divided by
                // 2.
                f.Values[iSum] = double.Parse(htResults[f.OID].ToString()) / addCount;
            }
        }

        /// <summary>
        /// Sorts descending on one Values column; ReadValues sorts List with it on column 0.
        /// </summary>
        private class FeatureValuesInfoComparer : IComparer
        {
            private int m_column = 0;

            public FeatureValuesInfoComparer(int column)
            {
                m_column = column;
            }

            public int Compare(object x, object y)
            {
                FeatureValuesInfo fv_X = (FeatureValuesInfo)x;
                FeatureValuesInfo fv_Y = (FeatureValuesInfo)y;

                if (fv_X.Values[m_column] < fv_Y.Values[m_column])
                    return 1;
                else
                    if (fv_X.Values[m_column] == fv_Y.Values[m_column])
                    return 0;
                else
                    return -1;
            }
        }

        /// <summary>
        /// Copies the next records of List into ListSelected up to Quantity, or all remaining ones
        /// when UseAllFeat is set without UseLimitFeat, and then re-sorts the selection.
        /// </summary>
        public void AddElements()
        {
            try
            {
                // With nothing left to add, ListSelected is neither changed nor re-sorted.
                if (m_indexNext == List.Count)
                    return;

                int count = ListSelected.Count;
                int diff = List.Count - m_indexNext;
                // Example: Quantity 10, 30 records, 4 selected and 26 remaining. Then q is 10 and
                // diff is greater than count, so the range is 2 * 10 - 4 = 16.
                if (!UseAllFeat && count <= Quantity || UseAllFeat && UseLimitFeat && (count <= Quantity))
                {
                    int q = (Quantity > List.Count) ? List.Count : Quantity;
                    if (diff > count)
                        CreateStepProgressor((2 * q) - count);
                    else
                        CreateStepProgressor((2 * q) - diff);
                }
                else
                    CreateStepProgressor((2 * List.Count) - diff);

                // count++ runs only in the branches that test it, so with UseAllFeat and no limit
                // the loop stops only at the end of List.
                while ((!UseAllFeat && count++ < Quantity || (UseAllFeat && UseLimitFeat && count++ < Quantity) || UseAllFeat && !UseLimitFeat))
                {
                    if (m_indexNext == List.Count)
                        break;

                    ListSelected.Add(List[m_indexNext]);
                    m_indexNext++;
                    DoStepProgressor();
                }

                // SortSum fills the score slot first, but ArrayListComparer still orders by Values
                // from index 0, so the primary value leads.
                if (UseSum)
                    SortSum();
                ListSelected.Sort(new ArrayListComparer());
            }
            catch(CancelException e)
            {
                CompleteStepProgressor();
                ListSelected.Clear();
                throw e;
            }
            catch
            {
                CompleteStepProgressor();
                ListSelected.Clear();
                throw;
            }
        }



        /// <summary>
        /// Set once List is built; ReadValues then returns at once until CleanUp or SoftCleanUp
        /// clears it.
        /// </summary>
        private bool m_isReaded = false;
        public void ReadValues()
        {
            try
            {
                // A missing input makes ReadValues return quietly, leaving List unchanged and
                // m_isReaded false.
                if (m_isReaded)
                    return;
                if (RankFL == null) return;
                if (RankFL.FeatureCount() == 0) return;
                if (NameField == null || NameField == "") return;
                if (PrimaryField == null || PrimaryField.Name == null || PrimaryField.Name == "" || PrimaryField.Index == -1) return;

                // The percent column is used only when PrcField is named and exists on the layer.
                bool usePrc = !string.IsNullOrEmpty(PrcField);

                if (usePrc && RankFL.FindField(PrcField) < 0) return;

                CreateStepProgressor();

                IQueryFilter filter = null;

                // Without UseAllFeat, the query is limited to m_currentExtent, taken from the
                // extension's AnalysisExtent when still unset.
                if (!UseAllFeat)
                {
                    if (m_currentExtent == null)
                    {
                        IBAExtension extension = Utilities.GetBAExtension() as IBAExtension;
                        if (extension != null)
                            m_currentExtent = extension.AnalysisExtent;
                    }

                    filter = Utilities.CreateSAGeometryFilter(RankFL.FeatureClass_, new string[] { "*" }, m_currentExtent);
                }
                else
                    filter = new QueryFilterClass();

                // SubFields is reset to the OID field, and then shape and value fields are added.
                // For every layer, the value field names are appended again below.
                filter.SubFields = RankFL.OIDFieldName;
                filter.AddField(RankFL.ShapeFieldName);
                if (!RankFL.IsBDS)
                {
                    filter.AddField(NameField);
                    if (!string.IsNullOrEmpty(Name2Field))
                        filter.AddField(Name2Field);
                    if (!string.IsNullOrEmpty(Name3Field))
                        filter.AddField(Name3Field);

                    filter.AddField(PrimaryField.Name);
                    foreach (FieldInfoWithCheckedFlag field in AdditionalFields.List)
                    {
                        filter.AddField(field.Name);
                    }
                    if (usePrc)
                        filter.AddField(PrcField);
                }

                // With UseSelected, the OIDs from the selection, or from the displayed features
                // when nothing is selected, become an IN where clause; an empty clause is set when
                // none are found.
                if (UseSelected)
                {
                    ESRI.ArcGIS.Carto.IFeatureSelection fs = RankFL.FeatureLayer_ as ESRI.ArcGIS.Carto.IFeatureSelection;
                    IFeatureLayer lay = RankFL.FeatureLayer_;

                    // A selection lookup that fails counts as no selection.
                    int num = 0;
                    try
                    {
                        num = fs.SelectionSet.Count;
                    }
                    catch { }

                    FeatureCursorWrap c = null;
                    if (num > 0)
                        c = new FeatureCursorWrap(fs.SelectionSet.IDs.AsEnumerable(), filter.SubFields, m_rankFL, null);
                    else
                        c = m_rankFL.SearchDisplayFC(filter);

                    int cnt = 0;
                    string whereclause = "";

                    whereclause = RankFL.OIDFieldName + " in (";

                    FeatureWrap fw = null;
                    int index = RankFL.FindField(RankFL.OIDFieldName);

                    // For example, ids 3, 7 and 12 give the OID field name followed by in (3, 7,
                    // 12).
                    while ((fw = c.NextFeature()) != null)
                    {
                        if (cnt++ == 0)
                            whereclause += (fw.get_Value(index)).ToString();
                        else
                            whereclause += ", " + (fw.get_Value(index)).ToString();
                    }
                    whereclause += ")";
                    if (cnt > 0)
                        filter.WhereClause = whereclause;
                    else
                        filter.WhereClause = "";

                    c.Release();
                }

                // These refs give each field's index in a feature. Blank names are dropped by the
                // Where filter below before they join SubFields.
                FieldValueRef namevr = RankFL.CreateEmptyFieldValueRef(NameField);
                FieldValueRef name2vr = RankFL.CreateEmptyFieldValueRef(Name2Field);
                FieldValueRef name3vr = RankFL.CreateEmptyFieldValueRef(Name3Field);
                FieldValueRef primaryvr = RankFL.CreateEmptyFieldValueRef(PrimaryField.Name);
                FieldValueRef denominatorvr = usePrc ? RankFL.CreateEmptyFieldValueRef(PrcField) : null;

                List<String> fieldNames = new List<string>();
                fieldNames.Add(primaryvr.FieldName);
                fieldNames.Add(namevr.FieldName);
                fieldNames.Add(name2vr.FieldName);
                fieldNames.Add(name3vr.FieldName);
                if (usePrc)
                    fieldNames.Add(denominatorvr.FieldName);

                int addCount = AdditionalFields.List.Count;
                FieldValueRef[] addvr = new FieldValueRef[addCount];
                for (int k = 0; k < addCount; k++)
                    addvr[k] = RankFL.CreateEmptyFieldValueRef(((FieldInfoBase)AdditionalFields.List[k]).Name);
                fieldNames.AddRange(addvr.Select(vr => vr.FieldName));

                string flds = string.Join(",", fieldNames.Where(n => !string.IsNullOrWhiteSpace(n)).ToArray());
                filter.SubFields = string.IsNullOrEmpty(filter.SubFields) ? flds : filter.SubFields + "," + flds;

                // Counts first so that the progressor range is set before the cursor opens.
                int featureCount = RankFL.FeatureCount(filter);
                SetStepProgressorRange(featureCount);
                FeatureCursorWrap c2 = RankFL.Search(filter);

                FeatureWrap f = null;
                List.Clear();
                
                ISpatialReference sp = RankFL.SpatialReference;
                // One featureValues and one additionals array are reused for every feature; this
                // works because the FeatureValuesInfo constructor copies the values out into its
                // own fields.
                FeatureValuesForMarketRanking featureValues = new FeatureValuesForMarketRanking();
                object[] additionals = new object[addCount];
                while ((f = c2.NextFeature()) != null)
                {
                    featureValues.NameFieldValue = f.get_Value(namevr.Index) as string;

                    // Name2 and Name3 are read only for IsBDS layers; otherwise they stay null and
                    // become empty names.
                    if (RankFL.IsBDS)
                    {
                        featureValues.Name2FieldValue = f.get_Value(name2vr.Index) as string;
                        featureValues.Name3FieldValue = f.get_Value(name3vr.Index) as string;
                    }
                    featureValues.PrimaryFieldValue = f.get_Value(primaryvr.Index);
                    if (usePrc)
                        featureValues.DenominatorFieldValue = f.get_Value(denominatorvr.Index);
                    for (int k = 0; k < addCount; k++)
                        additionals[k] = f.get_Value(addvr[k].Index);
                    featureValues.AdditionalFieldsValues = additionals;

                    List.Add(new FeatureValuesInfo(f.OID, featureValues, sp));
                    DoStepProgressor();
                }

                c2.Release();
                // List ends sorted by primary value with the highest first, and -1 markers fall
                // toward the end.
                List.Sort(new FeatureValuesInfoComparer(0));
                m_isReaded = true;
            }
            catch (CancelException e) 
            {
                CompleteStepProgressor();
                ListSelected.Clear();
                throw e; 
            }
            catch
            {
                CompleteStepProgressor();
                ListSelected.Clear();
                throw;
            }
        }

        /// <summary>
        /// Scans only ListSelected, not List.
        /// </summary>
        public bool Contains(int OID)
        {
            bool contains = false;

            foreach(FeatureValuesInfo v in ListSelected)
                if(v.OID == OID)
                {
                    contains = true;
                    break;
                }
    
            return contains;
        }

        /// <summary>
        /// Removes the first selected record with this OID; the break keeps the foreach from
        /// continuing over a list it has just changed.
        /// </summary>
        public void Remove(int OID)
        {
            foreach(FeatureValuesInfo v in ListSelected)
                if (v.OID == OID)
                {
                    ListSelected.Remove(v);
                    break;
                }
        }

        /// <summary>
        /// List and m_indexNext are unchanged, so AddElements will not take the removed record
        /// again.
        /// </summary>
        public void Remove(FeatureValuesInfo item)
        {
            ListSelected.Remove(item);
        }

        /// <summary>
        /// Example: selected OIDs 5, 9 and 2 give 5|9|2 in ListSelected order; an empty selection
        /// gives an empty string.
        /// </summary>
        public String Serialize()
        {
            string s = "";
            int i = 0;
            foreach (FeatureValuesInfo info in ListSelected)
            {
                if (i == 0)
                    s = info.Serialize();
                else
                    s = s + SEPARATOR + info.Serialize();
                i += 1;
            }

            return s; 
        }

        /// <summary>
        /// Rebuilds the selection from saved ids, moving each found feature to the front of List,
        /// after those already found, so m_indexNext stays valid. Unknown ids are skipped, and a
        /// non-numeric id throws.
        /// </summary>
        public void Deserialize(string str)
        {
            try
            {
                // List must be built before ids can be matched. An empty string returns before
                // ListSelected is cleared, so the current selection stays.
                ReadValues();

                if (str == null || str == "")
                    return;

                string[] ids = str.Split(SEPARATOR);
                ListSelected.Clear();
                m_indexNext = 0;

                for(int i = 0; i < ids.Length; i++)
                    for (int j = 0; j < List.Count; j++)
                    {
                        FeatureValuesInfo fvi = (FeatureValuesInfo)List[j];
                        // A matched record moves to position m_indexNext, keeping the selected
                        // records at the front of List in id order.
                        if (fvi.OID == int.Parse(ids[i]))
                        {
                            List.RemoveAt(j);

                            List.Insert(m_indexNext, fvi);
                            ListSelected.Add(fvi);
                            m_indexNext += 1;
                        }
                    }

                // Scores are recomputed, but unlike AddElements, ListSelected is not re-sorted and
                // stays in id order.
                if (UseSum)
                    SortSum();
            }
            catch(CancelException e)
            { 
                CompleteStepProgressor();
                ListSelected.Clear();
                throw e;
            }
            catch
            {
                CompleteStepProgressor();
                ListSelected.Clear();
                throw;
            }
        }
        
        /// <summary>
        /// Refills the selection from the start of List; a cancel inside AddElements is swallowed,
        /// and ListSelected is left empty.
        /// </summary>
        public void Reset()
        {
            try
            {
                ListSelected.Clear();
                m_indexNext = 0;
                AddElements();
            }
            catch (CancelException)
            {
            }
        }

        /// <summary>
        /// Clears the data and settings, so the storage must be configured and read again;
        /// TrackCancel, FromWizard, UseLimitFeat and CurrentExtent are kept.
        /// </summary>
        public void CleanUp()
        {
            List.Clear();
            ListSelected.Clear();

            RankFL = null;
            NameField = null;
            Name2Field = null;
            Name3Field = null;
            PrimaryField = null;
            PrcField = null;
            AdditionalFields = null;
            Quantity = 0;
            UseSelected = false;
            UseAllFeat = false;
            UseSum = false;
            m_indexNext = 0;
            m_isReaded = false;
        }

        /// <summary>
        /// Keeps the settings but makes the next ReadValues query the layer again.
        /// </summary>
        public void SoftCleanUp()
        {
            List.Clear();
            ListSelected.Clear();
            m_indexNext = 0;
            m_isReaded = false;
        }
    }
}
