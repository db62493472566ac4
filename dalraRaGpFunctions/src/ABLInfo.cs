/*
 * Loads a geography metadata file and builds lookup sets for three nested levels, named GL1, GL2
 * and GL3 here, so that callers can list the values of one level filtered by a chosen parent. The
 * constructor loads the metadata, finds one location field per level, then reads the three
 * description tables in order. Each table row becomes a GL3Info record, and its pieces are folded
 * into shared dictionaries of UniqueValues sets. The getters answer only from those in-memory
 * sets, returning sorted values.
 */
namespace dalraRa.GpFunctions
{
    #region "using" directives

using BABusinessObjectsLib;
using ESRI.ArcGIS.Geodatabase;
using dalraRa.Common;
using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
using System.Runtime.InteropServices;

    #endregion
    

    /// <summary>
    /// After construction the data is never reloaded, so a changed metadata file needs a new
    /// instance.
    /// </summary>
    public class ABLInfo
    {
        /// <summary>
        /// File name searched for in each demography data directory by StandardMetadataFilePath.
        /// </summary>
        public const string StandardMetadataFileName = "busmetadata.xml";

        public string MetadataFilePath { get; private set; }

        /// <summary>
        /// Holds the loaded metadata; FindGeoLevelFieldInfo scans its FieldInfos for each level's
        /// location field.
        /// </summary>
        IABLMainDatasetInfo m_busMetadata;

        /// <summary>
        /// Any of these three can be null when the metadata has no field of that location type; the
        /// GeoLevelNExists properties and ReadGeoLevelTable both allow for that.
        /// </summary>
        IABLMainDataLocationFieldInfo m_geoLevel1FieldInfo;
        IABLMainDataLocationFieldInfo m_geoLevel2FieldInfo;
        IABLMainDataLocationFieldInfo m_geoLevel3FieldInfo;

        /// <summary>
        /// Parent-to-children sets keyed by the parent's text; blank parent keys are never stored,
        /// so lookups for them fall through to an empty result.
        /// </summary>
        Dictionary<string, UniqueValues<string>> m_gl1ToAllGL2OfIt = new Dictionary<string, UniqueValues<string>>();

        Dictionary<string, UniqueValues<string>> m_gl1ToAllGL3OfIt = new Dictionary<string, UniqueValues<string>>();

        Dictionary<string, UniqueValues<string>> m_gl2ToAllGL3OfIt = new Dictionary<string, UniqueValues<string>>();

        /// <summary>
        /// Level-wide sets filled only from the third-level table, so with no such table they stay
        /// empty and the unfiltered getters return nothing.
        /// </summary>
        UniqueValues<string> m_allGL1 = new UniqueValues<string>();
        UniqueValues<string> m_allGL2 = new UniqueValues<string>();
        UniqueValues<string> m_allGL3 = new UniqueValues<string>();

        /// <summary>
        /// First-seen detail record per GL2 or GL3 key; later rows with the same key do not replace
        /// it.
        /// </summary>
        Dictionary<string, GL2Info> m_gl2ToGL2Info = new Dictionary<string, GL2Info>();
        Dictionary<string, GL3Info> m_gl3ToGL3Info = new Dictionary<string, GL3Info>();

        /// <summary>
        /// A null, empty or whitespace path falls back to the cached standard path, which may
        /// itself be null if no directory holds the file.
        /// </summary>
        public ABLInfo(string metadataFilePath = null)
        {
            if (string.IsNullOrWhiteSpace(metadataFilePath))
                metadataFilePath = StandardMetadataFilePath;
            MetadataFilePath = metadataFilePath;

            m_busMetadata = new ABLMainDatasetInfoClass();
            m_busMetadata.Load(metadataFilePath);

            // Level one comes from the Geography location field, level two from the ABL field and
            // level three from the Household field.
            m_geoLevel1FieldInfo = FindGeoLevelFieldInfo(esriBAABLLocationType.esriBAAblLocationGeography); 
            m_geoLevel2FieldInfo = FindGeoLevelFieldInfo(esriBAABLLocationType.esriBAAblLocationABL);
            m_geoLevel3FieldInfo = FindGeoLevelFieldInfo(esriBAABLLocationType.esriBAAblLocationHousehold);

            // The order matters only in that all three feed the same mapping dictionaries; level
            // three also fills the level-wide sets and detail maps.
            ReadGeoLevel1Table();
            ReadGeoLevel2Table();
            ReadGeoLevel3Table();
        }

        /// <summary>
        /// True only when the location field was found and it has a descriptions table to read.
        /// </summary>
        public bool GeoLevel1Exists { get { return m_geoLevel1FieldInfo != null && m_geoLevel1FieldInfo.DescriptionsTable != null; } }
        public bool GeoLevel2Exists { get { return m_geoLevel2FieldInfo != null && m_geoLevel2FieldInfo.DescriptionsTable != null; } }
        public bool GeoLevel3Exists { get { return m_geoLevel3FieldInfo != null && m_geoLevel3FieldInfo.DescriptionsTable != null; } }

        /// <summary>
        /// Returns the first field whose location type matches, so duplicate fields of one type are
        /// ignored after the first.
        /// </summary>
        IABLMainDataLocationFieldInfo FindGeoLevelFieldInfo(esriBAABLLocationType locationType)
        {
            for (int i = 0; i < m_busMetadata.FieldInfos.Count; i++)
            {
                var fieldInfo = m_busMetadata.FieldInfos[i] as IABLMainDataLocationFieldInfo;
                if (fieldInfo != null &&
                    fieldInfo.LocationType == locationType)
                {
                    return fieldInfo;
                }
            }
            return null;
        }

        /// <summary>
        /// Lazy iterator, so the cursor is opened when enumeration starts and released in the
        /// finally block when the foreach ends or is abandoned; a null field info or table yields
        /// nothing.
        /// </summary>
        static IEnumerable<GL3Info> ReadGeoLevelTable(IABLMainDataLocationFieldInfo geoLevelFieldInfo)
        {
            var geoLevelTable = geoLevelFieldInfo?.DescriptionsTable;
            if (geoLevelTable != null)
            {
                // A recycling cursor reuses one row object, so each value is copied into a string
                // before the next NextRow call.
                ICursor cursor = geoLevelTable.Search(new QueryFilterClass(), true);
                try
                {
                    // FindField returns -1 for a missing column, and that column then reads as an
                    // empty string for every row.
                    int stateFI = geoLevelTable.FindField(geoLevelFieldInfo.StateField);
                    int cityFI = geoLevelTable.FindField(geoLevelFieldInfo.CityField);
                    int zipFI = geoLevelTable.FindField(geoLevelFieldInfo.ZipField);
                    IRow row;
                    while ((row = cursor.NextRow()) != null)
                    {
                        // A value that is not a string, such as a number or DBNull, also becomes
                        // "", because "as string" gives null and ?? replaces it. So state feeds
                        // GL1, city feeds GL2 and zip feeds GL3.
                        string v = (stateFI >= 0 ? row.Value[stateFI] as string : null) ?? "";
                        string d = (cityFI >= 0 ? row.Value[cityFI] as string : null) ?? "";
                        string n = (zipFI >= 0 ? row.Value[zipFI] as string : null) ?? "";
                        GL3Info gl3Info = new GL3Info
                        {
                            GL3 = n,
                            GL2 = d,
                            GL1 = v,
                        };

                        yield return gl3Info;
                    }
                }
                finally
                {
                    // Releases the COM cursor right away rather than waiting for finalization,
                    // which keeps the underlying table from staying locked.
                    if (cursor != null)
                        if (Marshal.IsComObject(cursor)) Marshal.ReleaseComObject(cursor);
                }
            }
        }

        //сопоставления для 1го уровня
        void ReadGeoLevel1Table()
        {
            foreach (GL3Info gl3Info in ReadGeoLevelTable(m_geoLevel1FieldInfo))
                AddMappingsForGL1Key(gl3Info);
        }

        //заполняет список gl2 и gl3 для gl1=gl3Info.GL1
        void AddMappingsForGL1Key(GL3Info gl3Info)
        {
            // With a blank GL1 the new set is built but not added to the dictionary, so child
            // values added to it below are discarded.
            UniqueValues<string> values;
            if (!m_gl1ToAllGL2OfIt.TryGetValue(gl3Info.GL1, out values))
            {
                values = new UniqueValues<string>();
                if (!string.IsNullOrWhiteSpace(gl3Info.GL1))
                    m_gl1ToAllGL2OfIt.Add(gl3Info.GL1, values);
            }
            if (!string.IsNullOrWhiteSpace(gl3Info.GL2))
                values.Add(gl3Info.GL2);

            if (!m_gl1ToAllGL3OfIt.TryGetValue(gl3Info.GL1, out values))
            {
                values = new UniqueValues<string>();
                if (!string.IsNullOrWhiteSpace(gl3Info.GL1))
                    m_gl1ToAllGL3OfIt.Add(gl3Info.GL1, values);
            }
            if (!string.IsNullOrWhiteSpace(gl3Info.GL3))
                values.Add(gl3Info.GL3);
        }

        //сопоставления для 2го уровня
        void ReadGeoLevel2Table()
        {
            foreach (GL3Info gl3Info in ReadGeoLevelTable(m_geoLevel2FieldInfo))
                AddMappingsForGL2Key(gl3Info);
        }

        //заполняет список gl3 для gl2=gl3Info.GL2
        void AddMappingsForGL2Key(GL3Info gl3Info)
        {
            UniqueValues<string> values;
            if (!m_gl2ToAllGL3OfIt.TryGetValue(gl3Info.GL2, out values))
            {
                values = new UniqueValues<string>();
                if (!string.IsNullOrWhiteSpace(gl3Info.GL2))
                    m_gl2ToAllGL3OfIt.Add(gl3Info.GL2, values);
            }
            if (!string.IsNullOrWhiteSpace(gl3Info.GL3))
                values.Add(gl3Info.GL3);
        }

        //сопоставления для 3го уровня
        void ReadGeoLevel3Table()
        {
            // Rows here carry all three levels, so one pass fills the level-wide sets, the detail
            // maps and both parent-to-child maps.
            foreach (GL3Info gl3Info in ReadGeoLevelTable(m_geoLevel3FieldInfo))
            {
                //заполняем глобальные списки gl1, gl2 и gl3
                if (!string.IsNullOrWhiteSpace(gl3Info.GL1)) m_allGL1.Add(gl3Info.GL1);
                if (!string.IsNullOrWhiteSpace(gl3Info.GL2)) m_allGL2.Add(gl3Info.GL2);
                if (!string.IsNullOrWhiteSpace(gl3Info.GL3)) m_allGL3.Add(gl3Info.GL3);

                // GL2 is never null because ReadGeoLevelTable turns nulls into "", so ContainsKey
                // cannot throw here.
                if (!m_gl2ToGL2Info.ContainsKey(gl3Info.GL2) && !string.IsNullOrWhiteSpace(gl3Info.GL2))
                    m_gl2ToGL2Info.Add(gl3Info.GL2, new GL2Info {GL1 = gl3Info.GL1, GL2 = gl3Info.GL2});

                if (!m_gl3ToGL3Info.ContainsKey(gl3Info.GL3) && !string.IsNullOrWhiteSpace(gl3Info.GL3))
                    m_gl3ToGL3Info.Add(gl3Info.GL3, gl3Info);

                // Re-running the level one and two mappings lets third-level rows add children
                // that the first- and second-level tables may not list.
                AddMappingsForGL1Key(gl3Info);
                AddMappingsForGL2Key(gl3Info);
            }
        }

        /// <summary>
        /// A parent argument equal to this marker, or blank, means "no filter" in the getters
        /// below.
        /// </summary>
        public static string NoneString = "-";
        static string[] s_emptyStringArray = new string[0];

        public IEnumerable<string> GetGeoLevel1Values()
        {
            return m_allGL1.SortedValues;
        }

        public IEnumerable<string> GetGeoLevel2Values(string geoLevel1)
        {
            // Example: GetGeoLevel2Values("-") returns every GL2 seen in the third-level table,
            // while an unknown GL1 returns the shared empty array.
            if (string.IsNullOrWhiteSpace(geoLevel1) || geoLevel1 == NoneString)
                return m_allGL2.SortedValues;

            UniqueValues<string> values;
            if (m_gl1ToAllGL2OfIt.TryGetValue(geoLevel1, out values))
                return values.SortedValues;

            return s_emptyStringArray;
        }

        public IEnumerable<string> GetGeoLevel3Values(string geoLevel1, string geoLevel2)
        {
            bool geoLevel1IsNone = string.IsNullOrWhiteSpace(geoLevel1) || geoLevel1 == NoneString;
            bool geoLevel2IsNone = string.IsNullOrWhiteSpace(geoLevel2) || geoLevel2 == NoneString;

            if (geoLevel1IsNone && geoLevel2IsNone)
                return m_allGL3.SortedValues;

            // When only GL1 is given, the GL1-to-GL3 map is used. When GL2 is given, its map is
            // used and GL1 is not checked, so the pair need not match.
            if (geoLevel2IsNone)
            {
                UniqueValues<string> values;
                if (m_gl1ToAllGL3OfIt.TryGetValue(geoLevel1, out values))
                    return values.SortedValues;
            }
            else
            {
                UniqueValues<string> values;
                if (m_gl2ToAllGL3OfIt.TryGetValue(geoLevel2, out values))
                    return values.SortedValues;
            }

            return s_emptyStringArray;
        }

        static string standardMetadataFilePath = null;

        /// <summary>
        /// The first directory in DemographyDataDirs order that contains the file wins, and the
        /// result is cached for the process. A miss is not cached, so the directories are scanned
        /// again on every read until the file appears.
        /// </summary>
        public static string StandardMetadataFilePath
        {
            get
            {
                if (standardMetadataFilePath == null)
                {
                    foreach (var demographyDataDir in DatasetUtilities.DemographyDataDirs)
                    {
                        string metadataFilePath = Path.Combine(demographyDataDir, ABLInfo.StandardMetadataFileName);
                        if (File.Exists(metadataFilePath))
                        {
                            standardMetadataFilePath = metadataFilePath;
                            break;
                        }
                    }

                }
                return standardMetadataFilePath;
            }
        }

        /// <summary>
        /// Directory of the standard metadata file, or null when none was found.
        /// </summary>
        public static string ActiveBABusinessDataDir
        {
            get
            {
                if (StandardMetadataFilePath == null)
                    return null;

                return Path.GetDirectoryName(ABLInfo.StandardMetadataFilePath);
            }
        }
    }

    /// <summary>
    /// Keeps distinct values in a hash set and builds a sorted copy lazily, so repeated reads
    /// between additions sort only once.
    /// </summary>
    public class UniqueValues<T>
    {
        HashSet<T> m_hashSet = new HashSet<T>();
        List<T> m_sortedList = new List<T>();
        bool m_isSorted = false;

        public IEnumerable<T> Values
        {
            // Returns the live set in hash order, not a snapshot.
            get { return m_hashSet; }
        }

        /// <summary>
        /// Sorting uses the default comparer for T, so a T without ordering makes List.Sort throw
        /// when this is first read.
        /// </summary>
        public IEnumerable<T> SortedValues
        {
            get
            {
                if (!m_isSorted)
                    Sort();
                return m_sortedList;
            }
        }

        public void Add(T v)
        {
            m_hashSet.Add(v);
            // Any addition, even a duplicate, marks the sorted copy stale so the next SortedValues
            // read rebuilds it.
            m_isSorted = false;
        }

        public void Sort()
        {
            if (!m_isSorted)
            {
                // A fresh list is assigned, so sequences returned by earlier SortedValues calls
                // keep their old contents.
                m_sortedList = m_hashSet.ToList<T>();
                m_sortedList.Sort();
                m_isSorted = true;
            }
        }
    }
}
