/*
 * Helpers that test and convert geodatabase field values, check whether a table has rows, and
 * manage segmentation profiles kept in a project's profiles folder in the repository. Each profile
 * operation finds the project by name through the repository and takes its segmentation profiles
 * folder. It then deletes, renames, overwrites or creates folder items, and saves changes through
 * the item's Save call or its Name setter. Merging reads the cluster lists of the named profiles,
 * combines clusters by ID, recomputes weights and saves the result as a new item. Modify and merge
 * swallow every exception, so callers get no signal of failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using dalraRa.Common;

using ESRI.ArcGIS;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.Geoprocessor;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geodatabase;


namespace dalraRa.GpFunctions
{
    /// <summary>
    /// Static helpers for segmentation profiles stored in the project repository; the private
    /// constructor blocks instantiation.
    /// </summary>
    public sealed class SegProfileUtilities
    {
        public const string PROFILES_FOLDER_NAME = "Profiles";

        private SegProfileUtilities()
        {
        }

        /// <summary>
        /// Only the small integer, integer, single and double types count as numeric, so any other
        /// field type gives false.
        /// </summary>
        public static bool IsFieldNumeric(IField field)
        {
            if (field.Type == esriFieldType.esriFieldTypeSmallInteger ||
                field.Type == esriFieldType.esriFieldTypeInteger ||
                field.Type == esriFieldType.esriFieldTypeSingle ||
                field.Type == esriFieldType.esriFieldTypeDouble)
            {
                return true;
            }
            return false;
        }

        // from System Value to Double
        public static double GetDoubleFromEsriNumeric(object numericValue, esriFieldType numericType)
        {
            // Zero is returned for DBNull and also for any field type outside the four handled
            // cases.
            double retVal = 0;
            if (Convert.IsDBNull(numericValue))
                return retVal;
            switch(numericType)
            {
                case esriFieldType.esriFieldTypeSmallInteger:
                    // Unboxing needs the boxed value's exact type. A value boxed as another
                    // numeric type throws InvalidCastException, here and in the other cases.
                    short intVal = (short)numericValue;
                    retVal = (double)intVal;
                    break;
                case esriFieldType.esriFieldTypeInteger:
                    int longIntVal = (int)numericValue;
                    retVal = (double)longIntVal;
                    break;
                case esriFieldType.esriFieldTypeSingle:
                    Single sng = (Single)numericValue;
                    retVal = (double)sng;
                    break;
                case esriFieldType.esriFieldTypeDouble:
                    retVal = (double)numericValue;
                    break;
            }
            return retVal;
        }

        // from System Value to Int
        public static int GetIntFromEsriNumeric(object numericValue, esriFieldType numericType)
        {
            // Unlike the double variant, DBNull is not tested here, so a DBNull value fails the
            // cast in each of the four cases. Unhandled field types return 0.
            int retVal = 0;
            switch (numericType)
            {
                case esriFieldType.esriFieldTypeSmallInteger:
                    short intVal = (short)numericValue;
                    retVal = intVal;
                    break;
                case esriFieldType.esriFieldTypeInteger:
                    retVal = (int)numericValue;
                    break;
                case esriFieldType.esriFieldTypeSingle:
                    Single sng = (Single)numericValue;
                    // The cast truncates toward zero, so 2.9 gives 2 and -2.9 gives -2.
                    retVal = (int)sng;
                    break;
                case esriFieldType.esriFieldTypeDouble:
                    double dbl = (double)numericValue;                    
                    retVal = (int)dbl;
                    break;
            }
            return retVal;
        }

        /// <summary>
        /// Single and double fields are numeric but give false here, because only the two integer
        /// types match.
        /// </summary>
        public static bool IsFieldInteger(IField field)
        {
            if(field.Type==esriFieldType.esriFieldTypeSmallInteger ||
                field.Type==esriFieldType.esriFieldTypeInteger)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes leading zeros. Example: "007" becomes "7", and "000" becomes an empty string.
        /// </summary>
        public static string NormalizedSegClusternID(string ClusterID)
        {
            // Each pass drops one character, so "0070" becomes "70". A null argument throws
            // NullReferenceException on StartsWith.
            while(ClusterID.StartsWith("0"))
            {
                ClusterID = ClusterID.Substring(1); 
            }
            return ClusterID;
        }

        public static bool IsTableNotEmpty(ITable table)
        {
            bool operationResult = true;
            // Only the first row is read; the cursor is released so the COM object does not hold
            // the table.
            ICursor tmpCursor = table.Search(new QueryFilterClass(), true);	
            IRow tmpRow = tmpCursor.NextRow();
            // A null first row means the empty filter matched nothing, so the table has no rows.
            if(tmpRow==null)
            {
                operationResult =false;
            }
            else
            {
                operationResult=true;
            }
            if (System.Runtime.InteropServices.Marshal.IsComObject(tmpCursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(tmpCursor);
            return operationResult;
        }
        //string to int
        public static ArrayList StringCollToIntegerColl(IList collection)
        { 
            // ArrayList.Adapter wraps the caller's list without copying it, so the loop reads the
            // original collection.
            ArrayList retVal = ArrayList.Adapter(collection );
            ArrayList adaptedCollection = new ArrayList();
            // Every item must be a string, or the foreach cast throws. int.Parse uses the
            // invariant culture, so "42" gives 42, while a non-numeric or out-of-range entry
            // throws FormatException or OverflowException and no list is returned.
            foreach(string item in retVal)
            {
                adaptedCollection.Add(int.Parse(item, System.Globalization.CultureInfo.InvariantCulture ));
            }
            retVal = null;
            return adaptedCollection;
        }

        /// <summary>
        /// Null comes back when no project is active, or when its segmentation profiles folder is
        /// not an IBAFolder.
        /// </summary>
        public static BAInterfaces.IBAFolder GetSegProfilesFolder()
        {
            BAInterfaces.IBAFolder retVal = null;
            BAInterfaces.IBAProject project = Utilities.GetActiveProject();
            if (project != null)
            {
                retVal = project.SegmentationProfilesFolder as BAInterfaces.IBAFolder;
            }
            return retVal;
        }

        /// <summary>
        /// Without an active project folder, it falls back to the repository layout. It returns ""
        /// instead of a path that does not exist.
        /// </summary>
        public static string GetSegProfilesFolderPath()
        {
            string retVal = string.Empty;
            BAInterfaces.IBAFolder profilesFolder = GetSegProfilesFolder();
            if (profilesFolder != null)
            {
                retVal = profilesFolder.Path;
            }
            else
            {
                // The fallback path is built as
                // <repository>\Projects\<project>\Segmentation\Profiles, using the project name
                // read from the application object.
                string currProject = Utilities.GetProjectProperty(Utilities.GetApplicationObject());
                string repositoryPath = System.IO.Path.Combine(Utilities.RepositoryFolderPath, System.IO.Path.Combine("Projects", currProject));
                retVal = System.IO.Path.Combine(repositoryPath, @"Segmentation\Profiles");
                // The existence check applies only to this fallback; a path from the folder object
                // is returned unchecked.
                if (!System.IO.Directory.Exists(retVal))
                {
                    return "";
                }

            }
            return retVal;
        }


        /// <summary>
        /// Names are deleted one at a time in array order. Nothing happens when the project or its
        /// profiles folder is not found, and a null names array throws.
        /// </summary>
        public static void DeleteProfiles( string[] names, object application, string projectName)
        {
            BAInterfaces.IBARepository repository = Utilities.GetRepository();
            BAInterfaces.IBAProject project = repository.GetProject(projectName) as BAInterfaces.IBAProject;
            if (project != null)
            {
                BAInterfaces.IBAFolder profilesFolder = project.SegmentationProfilesFolder as BAInterfaces.IBAFolder;
                if (profilesFolder != null)
                {
                    for (int i = 0; i < names.Length; ++i)
                        profilesFolder.DeleteItem(names[i], null);
                }
            }
        }

        /// <summary>
        /// When the project, folder or item is missing, the call returns quietly.
        /// </summary>
        public static void RenameProfile(string oldName, string newName, string newComments, object application, string projectName)
        {
            BAInterfaces.IBARepository repository = Utilities.GetRepository();
            BAInterfaces.IBAProject project = repository.GetProject(projectName) as BAInterfaces.IBAProject;
            if (project != null)
            {
                BAInterfaces.IBAFolder profilesFolder = project.SegmentationProfilesFolder as BAInterfaces.IBAFolder;
                if (profilesFolder != null)
                {
                    // Renaming and saving are separate paths: a changed name goes through the Name
                    // setter, and an unchanged one is saved explicitly so the new comments
                    // persist.
                    BAInterfaces.IBAFolderItem item = profilesFolder.GetItem(oldName, null);
                    if (item != null)
                    {
                        // Comments are set before either save path, so both the rename and the
                        // explicit Save carry the new text.
                        item.Comments = newComments;
                        if (oldName != newName)
                            item.Name = newName;
                        else
                            ((BAInterfaces.IBAPersistentItem)item).Save();
                    }
                }
            }
        }

        /// <summary>
        /// Replaces every cluster of the named profile with the given array and saves the profile.
        /// A missing item leaves it untouched.
        /// </summary>
        public static void ModifyProfile(string profileName, ProfileDataClass.ClusterDataClass[] clusters, object application, string projectName)
        {           
            try
            {
                BAInterfaces.IBARepository rep = Utilities.GetRepository();
                BAInterfaces.IBAProject proj = rep.GetProject(projectName) as BAInterfaces.IBAProject;
                if (proj != null)
                {
                    BAInterfaces.IBAFolder profilesFolder = proj.SegmentationProfilesFolder as BAInterfaces.IBAFolder;                  
                    BAInterfaces.IBAFolderItem item = profilesFolder.GetItem(profileName, null);
                    if (item != null)
                    {
                        BAInterfaces.IBASegmentationProfileItem segItem = item as BAInterfaces.IBASegmentationProfileItem;
                        // Metadata of any other type fails this cast, and the catch below absorbs
                        // the exception.
                        SegProfileMetadataClass segMetadata = (SegProfileMetadataClass)segItem.Metadata;
                        // The stored cluster list is replaced in place, then saved; any failure is
                        // swallowed.
                        ArrayList clustersCollection = segMetadata.ProfileData.Clusters;
                        clustersCollection.Clear();
                        // AddRange stores the same cluster objects the caller passed, not copies.
                        clustersCollection.AddRange(clusters);
                        ((BAInterfaces.IBAPersistentItem)item).Save();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Merges several profiles into a new one. Clusters with the same ID have Count and
        /// VolumeInfo summed, and weights are then recomputed over the merged set. Missing profiles
        /// are skipped, and any error is swallowed.
        /// </summary>
        public static void SummarizeProfiles(string[] profilesNames, string newName, string newComments, object application)
        {
            try
            {
                // A null or empty name list returns before the repository is touched.
                if (profilesNames == null || profilesNames.Length == 0)
                    return;

                BAInterfaces.IBARepository rep = Utilities.GetRepository();

                // The project name comes from the application object here, while the delete,
                // rename and modify helpers take it as an argument.
                string projectName = Utilities.GetProjectProperty(application);
                BAInterfaces.IBAProject proj = rep.GetProject(projectName) as BAInterfaces.IBAProject;
                BAInterfaces.IBAFolder profilesFolder = proj.SegmentationProfilesFolder as BAInterfaces.IBAFolder;

                ProfileDataClass.ClusterDataClass[][] clustersArrays = new ProfileDataClass.ClusterDataClass[profilesNames.Length][];
                for (int i = 0; i < profilesNames.Length; ++i)
                {
                    // The document title is read again on each pass and passed to GetItem as its
                    // second argument.
                    string currMxdocPath = (string)Utilities.DesktopUtilities.GetMxDocumentProperty(Utilities.GetMxDocumentObject(application), "Title"); 
                    BAInterfaces.IBAFolderItem item = profilesFolder.GetItem(profilesNames[i], currMxdocPath);
                    if (item == null)
                    {
                        // A null slot marks a profile that was not found, and the merge loop below
                        // skips it.
                        clustersArrays[i] = null;
                        continue;
                    }

                    BAInterfaces.IBASegmentationProfileItem segItem = item as BAInterfaces.IBASegmentationProfileItem;
                    SegProfileMetadataClass segMetadata = (SegProfileMetadataClass)segItem.Metadata;
                    ArrayList clustersCollection = segMetadata.ProfileData.Clusters;

                    // The clusters are copied into an array sized to the stored list, one array
                    // per profile, in the same order as profilesNames.
                    clustersArrays[i] = new ProfileDataClass.ClusterDataClass[clustersCollection.Count];
                    clustersCollection.CopyTo(clustersArrays[i]);
                }

                ArrayList allClusters = new ArrayList();
                for (int i = 0; i < clustersArrays.Length; ++i)
                {
                    if (clustersArrays[i] == null)
                        continue;

                    ProfileDataClass.ClusterDataClass[] currClusterArr = clustersArrays[i];
                    for (int j = 0; j < currClusterArr.Length; ++j)
                    {
                        bool found = false;
                        int k=0;
                        // This is a linear search over the merged list. After the loop, k holds
                        // the index of the match when found is true.
                        for (k = 0; k < allClusters.Count; ++k)
                        {
                            ProfileDataClass.ClusterDataClass currClusterFromAllClusters = allClusters[k] as ProfileDataClass.ClusterDataClass;
                            // Matching uses ID equality only; other cluster fields of the later
                            // profile are dropped when it is summed into an earlier one.
                            if (currClusterFromAllClusters.ID == currClusterArr[j].ID)
                            {
                                found = true;
                                break;
                            }
                        }
                        if (found)
                        {
                            // We need to summarize
                            ProfileDataClass.ClusterDataClass summarizedCluster = (ProfileDataClass.ClusterDataClass)allClusters[k];
                            summarizedCluster.Count += currClusterArr[j].Count;
                            summarizedCluster.VolumeInfo += currClusterArr[j].VolumeInfo;
                            // The summed cluster is moved to the end of the list, so merged
                            // clusters do not keep first-seen order.
                            allClusters.Remove(allClusters[k]);
                            allClusters.Add(summarizedCluster);
                        }
                        else
                        {
                            // Cloned so the sums do not write into the source profiles' clusters.
                            allClusters.Add(currClusterArr[j].Clone());
                        }
                    }
                }

                // We need to ignore the new profile that has at least one empty persistent item
                if (allClusters.Count == 0)
                    return;


                // calc new weights
                long allCount = 0;
                // Totals are taken after all merging, so each weight is relative to the combined
                // profile. Example: volumes 2 and 6 give weights 0.25 and 0.75.
                double allVolume = 0;
                for (int i = 0; i < allClusters.Count; ++i)
                {
                    ProfileDataClass.ClusterDataClass cl = (ProfileDataClass.ClusterDataClass)allClusters[i];
                    allCount += cl.Count;
                    allVolume += cl.VolumeInfo;
                }
                for (int i = 0; i < allClusters.Count; ++i)
                {
                    ProfileDataClass.ClusterDataClass cl = (ProfileDataClass.ClusterDataClass)allClusters[i];                   
                    // Weights use volume when any exists, otherwise count. Example: counts 30 and
                    // 10 with no volume give 0.75 and 0.25; all zeros give 0.
                    if (allVolume == 0)
                        if (allCount != 0)
                            cl.Weight = (double)cl.Count / (double)allCount;
                        else
                            cl.Weight = 0;
                    else
                        cl.Weight = cl.VolumeInfo / allVolume;                                        
                }

                
                // The array keeps the same cluster objects; clearing the list afterwards does not
                // affect them.
                ProfileDataClass.ClusterDataClass[] finalArr = new ProfileDataClass.ClusterDataClass[allClusters.Count];
                allClusters.CopyTo(finalArr);
                allClusters.Clear();

                string currMxdocPath2 = (string)Utilities.DesktopUtilities.GetMxDocumentProperty(Utilities.GetMxDocumentObject(application), "Title"); 
                // The new item is created in the same folder as the source profiles, with the
                // document title as CreateItem's second argument.
                BAInterfaces.IBAFolderItem newItem = profilesFolder.CreateItem(newName, currMxdocPath2);
                newItem.Comments = newComments;
                // New metadata is built for SegmentationTask.SegmentationSystem, and its default
                // cluster list is cleared so that only the merged clusters remain.
                SegProfileMetadataClass newMetadata = new SegProfileMetadataClass(SegmentationTask.SegmentationSystem);
                newMetadata.ProfileData.Clusters.Clear();
                newMetadata.ProfileData.Clusters.AddRange(finalArr);

                BAInterfaces.IBASegmentationProfileItem segNewItem = newItem as BAInterfaces.IBASegmentationProfileItem;
                // Metadata is attached before Save, so the saved item carries the merged clusters
                // and weights.
                segNewItem.Metadata = newMetadata;
                ((BAInterfaces.IBAPersistentItem)newItem).Save();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns whatever the metadata's own Serialize produces for the directory.
        /// </summary>
        internal static List<object> Serialize(SegProfileMetadataClass metadata, string directory)
        {
            // Drops the cached folder entry before writing, so later reads see the new files.
            if (Utilities.DesktopUtilities != null)
            {
                // When DesktopUtilities is null, no cache entry is removed and serialization
                // proceeds directly.
                Utilities.DesktopUtilities.RemoveItemFromCache(SegProfileUtilities.GetSegProfilesFolder(), directory);
            }
            return metadata.Serialize(directory);
        }
    }
}
