/*
 * Reads segmentation settings from the current dataset's segmentation task, its properties and the
 * active project. These include profile bases, base names, cluster names and infos, segmentation
 * layer names, threshold defaults, and folder paths for profiles, target groups and analyses. Many
 * methods return empty results when no dataset or project is active, while GetProfileBases and
 * GetBaseNameByBaseID throw BAException when an expected property or subtask is missing.
 * NormalizeDataForChart round-trips chart XML through a temporary file so that
 * NormalizeTargetsByBase can drop clusters from each target profile. The folder path properties
 * are recomputed from the active project on every read.
 */
using System;
using System.Collections;
using System.IO;
using BACommonInterfacesLib;
using dalraRa.Common;
using dalraRa.DS;
using BAInterfaces;
using dalraRa.Common.Classes;

namespace dalraRa.GpFunctions
{
	public abstract partial class SegUtils
	{
		#region necessary utilittis functions

		public static string[] GetProfileBases()
		{
			// Stays empty when no dataset is open.
			string [] retVal = new string[0];
			IDSDataset dataset = DatasetUtilities.CurrentDataset;
			if (null != dataset)
			{
				IDSTask segTask = dataset.Tasks.FindTaskByID("Segmentation");
				IDSArrayProperty baseProperty = segTask.ArrayProperties.GetPropertyByName("Bases");
				// A missing "Bases" property is an error rather than an empty result. Otherwise
				// each base's property name is returned in order.
				if (null == baseProperty)
				{
					throw new Common.BAException(RMW.GetStr("IDS_CANT_FIND_PROPERTY", typeof(SegUtils)));
				}

				retVal = new string[baseProperty.Count];
				for (int i = 0, count = baseProperty.Count; i < count; ++i)
				{
					retVal[i] = baseProperty.GetProperty(i).Name;
				}
			}

			return retVal;
		}

		public static string GetBaseNameByBaseID(string baseID)
		{
			IDSTask segTask = DatasetUtilities.CurrentDataset.Tasks.FindTaskByID("Segmentation");
			IDSTask taskFromSegCollection = segTask.SubTasks.FindTaskByID("Segmentation.ProfilesFromSurvey");
			if (taskFromSegCollection == null)
				throw new BAException("Error in dataset. Segmentation.ProfilesFromSurvey can't be found.");

			IDSComplexProperty bases_names = 
				taskFromSegCollection.ComplexProperties.GetPropertyByName("Bases names");
			if (bases_names == null)
				throw new BAException("'Bases names' complex property can't be found in 'Segmentation.ProfilesFromSurvey' task.");

			// Returns the value stored under the simple property named baseID.
			return bases_names.SimpleProperties.GetValueByName(baseID);
		}

		public static ArrayList GetSegmentationProfiles()
		{			
			ArrayList retVal = new ArrayList();
			IBAProject project = Utilities.GetActiveProject();
			if ((project != null))
			{
				// Copies each item name of the project's segmentation profiles folder in order.
				// With no active project, the list stays empty.
				ESRI.ArcGIS.esriSystem.IArray folderItemsNames = ((IBAFolder) project.SegmentationProfilesFolder).GetItemsNames("");
				for (int i=0; i<folderItemsNames.Count; i++)
				{
					retVal.Add(folderItemsNames.get_Element(i));			
				}
			}
			return retVal;
		}

		public static ArrayList GetTargetGroups()
		{			
			ArrayList retVal = new ArrayList();
			IBAProject project = Utilities.GetActiveProject();
			if ((project != null))
			{
				// Same as GetSegmentationProfiles, but reads the target groups folder.
				ESRI.ArcGIS.esriSystem.IArray folderItemsNames = ((IBAFolder) project.TargetGroupsFolder).GetItemsNames("");
				for (int i=0; i<folderItemsNames.Count; i++)
				{
					retVal.Add(folderItemsNames.get_Element(i));			
				}
			}
			return retVal;
		}

		public static SegmentationTask GetSegmentationTask()
		{
			IDSDataset dataset = DatasetUtilities.CurrentDataset;
			if (null == dataset)
				return null;
			// Builds a new wrapper on each call, and returns null only when no dataset is open.
			return new SegmentationTask(dataset.Tasks.FindTaskByID("Segmentation"));
		}

		public static SegmentationTask.ClusterInfo[] GetClusterInfos()
		{
			IDSDataset dataset = DatasetUtilities.CurrentDataset;
			if (null == dataset)
				return new SegmentationTask.ClusterInfo[0];
			SegmentationTask task = new SegmentationTask(dataset.Tasks.FindTaskByID("Segmentation"));
			if (task == null)
				return new SegmentationTask.ClusterInfo[0];
			return task.ClusterInfos;
		}

		public static string[] GetClusters()
		{
			IDSDataset dataset = DatasetUtilities.CurrentDataset;
			if (null == dataset)
				return new string[0];
			SegmentationTask task = new SegmentationTask(dataset.Tasks.FindTaskByID("Segmentation"));

			string[] clusterIDs = null;
			if (task == null)
				return new string[0];
			clusterIDs = task.GetClusters();
			ArrayList txts = new ArrayList(100);

			if (clusterIDs != null)
			{
				for (int i = 0; i < clusterIDs.Length; i++)
				{
					// Each ID is mapped to its cluster name, so the result holds names in the
					// task's cluster order, not IDs.
					SegmentationTask.ClusterInfo info = task.GetClusterInfo(clusterIDs[i]);
					txts.Add(info.ClusterName);
				}
			}
			string [] retVal = new string[txts.Count];
			txts.CopyTo(retVal);
			return retVal;
		}

		public static string[] GetSegLayers(ref string defValue)
		{
			IDSDataset dataset = DatasetUtilities.CurrentDataset;
			if (null == dataset)
				return new string[0];
			SegmentationTask task = null;

			task = new SegmentationTask(dataset.Tasks.FindTaskByID("Segmentation"));
			IBA9PropertySet propertySet = BAPropertiesUtilities.GetCurrentDatasetProperties();
			// This dataset property names the default level. When a level's Name matches it,
			// defValue receives that level's LayerName. Otherwise defValue keeps the caller's
			// value.
			string datalayer = propertySet.GetProperty("SegmentationDataLayer") as string;

			SegmentationTask.SegmentationLevelInfo[] infos = task.GetSegmentationLevels();
			if (infos == null)
				return new string[0];
			ArrayList retVal = new ArrayList();
			foreach (SegmentationTask.SegmentationLevelInfo info in infos)
			{
				if (datalayer == info.Name)
				{
					defValue = info.LayerName;
				}
				retVal.Add(info.LayerName);
			}

			string [] strs = new string[retVal.Count];
			retVal.CopyTo(strs);
			return strs;
		}

		/// <summary>
		/// This method calculates percentages for best profile chart. Makes all shares correspond base profiles shares.
		/// </summary>
		/// <param name="strXmlChartData"></param>
		public static string NormalizeDataForChart(string strXmlChartData)
		{
			// SegChartData is read and written through files here. The same temporary file
			// receives the normalized data, is read back as a string, and is then deleted.
			string tempFile = Path.GetTempFileName();
			StreamWriter writer = File.CreateText(tempFile);
			writer.Write(strXmlChartData);
			writer.Close();
			SegChartData Data = SegChartData.DeserializeFromFile(tempFile);
			SegChartData.PreviewDataClass Prof =  Data.PreviewData;

			NormalizeTargetsByBase(Prof.Profiles, Prof.BaseProfile);

			Data.SerializeToFile(tempFile);
            
			StreamReader reader = File.OpenText(tempFile);
			strXmlChartData = reader.ReadToEnd();
			reader.Close();
			File.Delete(tempFile);
			return strXmlChartData;
		}

		/// <summary>
		/// This method calculates percentages for best profile chart. Makes all shares correspond base profiles shares.
		/// </summary>
		/// <param name="targets"></param>
		/// <param name="baseProf"></param>
		/// <returns></returns>
		public static bool NormalizeTargetsByBase(ProfileDataClass[] targets, ProfileDataClass baseProf)
		{

			IDSTask segTask = DatasetUtilities.CurrentDataset.Tasks.FindTaskByID("Segmentation");
			SegmentationTask task = new SegmentationTask(segTask);
			// Two wrappers over the same task: task supplies the filter state and filter IDs, and
			// taskForFilter, built with false, supplies the full cluster list.
			SegmentationTask taskForFilter = new SegmentationTask(segTask, false);

			Hashtable idMap = new Hashtable(baseProf.Clusters.Count);
			// validIds collects the IDs to remove from every target: each task cluster absent from
			// the base profile, plus the filter IDs when the filter is on.
			Hashtable validIds = new Hashtable();
			for (int i = 0; i < baseProf.Clusters.Count; ++i)
			{
				ProfileDataClass.ClusterDataClass cluster =
					(ProfileDataClass.ClusterDataClass) baseProf.Clusters[i];
				idMap.Add(cluster.ID, cluster.ID);
			}

			string[] allClusters = taskForFilter.GetClusters();
			foreach (string tempID in allClusters)
			{
				if (!idMap.ContainsKey(tempID))
				{
					validIds.Add(tempID, tempID);
				}
			}

			
			// For example, with base clusters {A,B}, task clusters {A,B,C} and filter IDs {B},
			// validIds becomes {C,B}, and each target keeps only cluster A.
			if (task.FilterOn)
			{
				// adding filtered id's
				string[] IDs = task.GetFilterIDs();
				foreach (string id in IDs)
				{
					try
					{
						// Hashtable.Add throws ArgumentException for a key that is already
						// present, so duplicate IDs are skipped.
						validIds.Add(id, id);
					}
					catch (ArgumentException)
					{
					}
				}
			}

			// When there is nothing to remove, the targets are left untouched. In every case the
			// method returns true.
			if (validIds.Count != 0)
			{	
				foreach (ProfileDataClass target in targets)
				{
					ArrayList list = new ArrayList(target.Clusters.Count);
					for (int i = 0; i < target.Clusters.Count; ++i)
					{
						ProfileDataClass.ClusterDataClass cluster =
							(ProfileDataClass.ClusterDataClass) target.Clusters[i];
						if (!validIds.ContainsKey(cluster.ID))
						{
							list.Add(target.Clusters[i]);
						}
					}
					// Replaces each target's clusters with a new list that keeps the kept clusters
					// in their original order.
					target.Clusters = list;
				}
			}
			return true;
		}

		static public void GetDefauldThresholdsParameters(out double Percent_composition_threshold, out double Index_threshold_for_creating_groups, out double Index_threshold_for_others)
		{
			// The defaults 4, 110 and 100 remain for any value that is missing or fails
			// Double.Parse, which uses the current culture. Each value is parsed on its own, so
			// one bad entry does not reset the others.
			Percent_composition_threshold = 4.0;
			Index_threshold_for_creating_groups = 110.0;
			Index_threshold_for_others = 100.0;
			try
			{
				IDSDataset dataset = DatasetUtilities.CurrentDataset;
				// The task is found here by type rather than by ID. Any failure before the three
				// parses leaves all three defaults in place.
				IDSTask segTask = dataset.Tasks.FindTaskByType("Segmentation");
				IDSArrayProperty thrs = segTask.ArrayProperties.GetPropertyByName("Thresholds");
				
				IDSComplexProperty thresholds = thrs.GetPropertyByName("Thresholds properties");
				try
				{
					Percent_composition_threshold = Double.Parse(
						thresholds.SimpleProperties.GetValueByName("Percent_composition_threshold"));
				}
				catch {}
				try
				{
					Index_threshold_for_creating_groups = Double.Parse(
						thresholds.SimpleProperties.GetValueByName("Index_threshold_for_creating_groups"));
				}
				catch {}
				try
				{
					Index_threshold_for_others = Double.Parse(
						thresholds.SimpleProperties.GetValueByName("Index_threshold_for_others"));
				}
				catch {}
			}
			catch{}
		}

		public static string GetDefaultSegmentationAnalysesPath(string analysisName)
		{
			// Returns an empty path when the extension, the project or the analyses folder cannot
			// be read.
			string analysisFolderPath = "";
			try
			{
				IBAExtension baExtension = Utilities.GetBAExtension() as IBAExtension;
				IBAFolder analysesFolder = baExtension.ActiveProject.SegmentationAnalysesFolder as IBAFolder;
				analysisFolderPath = analysesFolder.Path;
			}
			catch
			{
				analysisFolderPath = "";
			}
			if (analysisFolderPath == "")
				return "";
			string path = System.IO.Path.Combine(analysisFolderPath, analysisName);
			if (!System.IO.Directory.Exists(path))
			{
				return path;
			}
			// Tries " 1" up to " 999" until no directory has that name. For example, if "Analysis"
			// exists and "Analysis 1" does not, the result is "Analysis 1". If all of them exist,
			// the result is empty. Only directories are checked.
			for (int i = 1; i < 1000; ++i)
			{
				if (!System.IO.Directory.Exists(path + " " + i.ToString()))
				{
					return path + " " + i.ToString();
				}
			}
			return "";
		}
		#endregion

		#region profile info
		static string profilesFolderPath_ = "";
		public static string ProfilesFolderPath
		{
			get
			{
				// The path is looked up again on each access, so it follows the active project.
				profilesFolderPath_ = "";
				if (String.IsNullOrEmpty(profilesFolderPath_))
				{
					try
					{
						profilesFolderPath_ = (Utilities.GetActiveProject().SegmentationProfilesFolder as IBAFolder).Path;
					}
					catch
					{
						// If the active project or its folder cannot be read, falls back to the
						// repository's Projects\<project>\Segmentation\Profiles folder.
						profilesFolderPath_ = Path.Combine(Utilities.RepositoryFolderPath,
								"Projects", Utilities.GetProjectProperty(),"Segmentation","Profiles");
					}
				}
				return profilesFolderPath_;
			}
		}

		static string tgFolderPath_ = "";
		public static string TGFolderPath
		{
			get
			{
				// Looked up on each access like ProfilesFolderPath.
				tgFolderPath_ = "";
				if (String.IsNullOrEmpty(tgFolderPath_))
				{
					try
					{
						tgFolderPath_ = (Utilities.GetActiveProject().TargetGroupsFolder as IBAFolder).Path;
					}
					catch
					{
						// If the active project or its folder cannot be read, falls back to the
						// repository's Projects\<project>\Segmentation\Target groups folder.
						tgFolderPath_ = Path.Combine(Utilities.RepositoryFolderPath,
							"Projects", Utilities.GetProjectProperty(),"Segmentation","Target groups");
					}
				}
				return tgFolderPath_;
			}
		}
		#endregion
		
	}
}
