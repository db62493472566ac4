/*
 * Static helpers for target groups: they test whether targets have clusters, and they find the
 * target-groups folder and its item names, first through the repository or active project and
 * otherwise through the file system.
 */
using System.Windows.Forms;
using System.IO;

using ESRI.ArcGIS;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.Geoprocessor;
using ESRI.ArcGIS.Geoprocessing;
using dalraRa.Common;

namespace dalraRa.GpFunctions
{
    public class SegTGsUtilities
    {
        public const int MAX_CHART_PROFILE_COUNT = 4;

        /// <summary>
        /// True if at least one target has clusters; false when there are no targets.
        /// </summary>
        public static bool TGHasNonEmptyTargets(TargetGroupDataClass tgd)
        {
            bool hasWithClusters = false;
            foreach (TargetGroupDataClass.TargetInfo ti in tgd.Targets)
            {
                if (ti.Clusters.Count > 0)
                {
                    hasWithClusters = true;
                    break;
                }
            }

            return hasWithClusters;
        }

        /// <summary>
        /// True as soon as any target has zero clusters, despite the variable's name.
        /// </summary>
        public static bool TGHasEmptyTargets(TargetGroupDataClass tgd)
        {
            bool hasWithClusters = false;
            foreach (TargetGroupDataClass.TargetInfo ti in tgd.Targets)
            {
                if (ti.Clusters.Count == 0)
                {
                    hasWithClusters = true;
                    break;
                }
            }

            return hasWithClusters;
        }

        /// <summary>
        /// Returns null when there is no repository or when any step throws.
        /// </summary>
        public static BAInterfaces.IBAFolder GetTargetGroupsFolder()
        {
            BAInterfaces.IBAFolder retVal = null;
            try
            {
                BAInterfaces.IBARepository rep = Utilities.GetRepository();
                if(rep != null)
                {
                    object application = Utilities.GetApplicationObject();                          
                    BAInterfaces.IBAProject proj = rep.GetProject(Utilities.GetProjectProperty(application)); 
                    retVal = proj.TargetGroupsFolder as BAInterfaces.IBAFolder;
                }
            }
            catch
            {
                retVal = null;
            }
            return retVal;
        }

        /// <summary>
        /// Prefers the repository folder; otherwise it builds
        /// Projects\&lt;project&gt;\Segmentation\Target groups under the repository path, and
        /// returns an empty string if that directory is missing or any step throws.
        /// </summary>
        public static string GetTargetGroupsFolderPath()
        {
            string retVal = string.Empty;
            try
            {
                BAInterfaces.IBAFolder tgsFoler = GetTargetGroupsFolder();
                if (tgsFoler != null)
                {
                    return tgsFoler.Path;
                }
                else
                {
                    string currProject = Utilities.GetProjectProperty(Utilities.GetApplicationObject());
                    string repositoryPath = System.IO.Path.Combine(Utilities.RepositoryFolderPath, System.IO.Path.Combine("Projects", currProject));
                    retVal = System.IO.Path.Combine(repositoryPath, @"Segmentation\Target groups");

                    if (!System.IO.Directory.Exists(retVal))
                    {
                        return "";
                    }

                }
            }
            catch
            {
                retVal = "";
            }
            return retVal;
        }

        /// <summary>
        /// With an active project the names come from its folder; otherwise they are the
        /// subdirectory names of the target-groups path.
        /// </summary>
        public static IArray GetTargetGroups()
        {
            IArray retVal = null;
            BAInterfaces.IBAProject proj = Utilities.GetActiveProject((object)Utilities.GetApplicationObject());
            if (proj != null)
            {
                // The active project is looked up a second time here instead of reusing proj.
                BAInterfaces.IBAFolder tgsFoler = Utilities.GetActiveProject((object)Utilities.GetApplicationObject()).TargetGroupsFolder as BAInterfaces.IBAFolder;
                retVal = tgsFoler.GetItemsNames(null);
            }
            else
            {
                retVal = new ArrayClass();
                string tgaFolderName = GetTargetGroupsFolderPath();
                // Null when the folder is missing, which triggers the fallback below.
                string[] names = System.IO.Directory.Exists(tgaFolderName) ? System.IO.Directory.GetDirectories(tgaFolderName) : null;
                if (names == null || names.Length == 0)
                {
                    // When no user groups are found, the predefined target-groups folder is listed
                    // instead.
                    names = System.IO.Directory.GetDirectories(Utilities.GetPredefinedTargetGroupsFolderName());
                }

                foreach (string tgaName in names)
                {
                    retVal.Add(Path.GetFileName(tgaName));
                }
            }
            return retVal;
        }
    }
}
