/*
 * Serves as a base for geoprocessing functions whose output feature class is tied to an item in a
 * repository folder. When GlobalProperties.ServerRepository is set, Validate fills an empty
 * OutputFeatureClass parameter with an unused name, and InitFunction finds or adds the output item
 * in the folder named by OutputFolderType. SetOutputParameters then passes that item's workspace
 * and the output name to m_baboFunction, and CompleteExecution saves the produced layer into the
 * item. An item assigned through OutputRepositoryItem takes precedence over the one InitFunction
 * creates, which CleanUpFunction clears.
 */
using System;
using BACommonInterfacesLib;
using dalraRa.Common;
using dalraRa.Common.DataAccess;
using dalraRa.FunctionFactory;
using dalraRa.GpFunctions;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geoprocessor;

namespace dalraRa.GpFunctions
{
    public abstract class ServerRepositoryGPFunction: BaseGPFunction
    {
        #region Fields

        /// <summary>
        /// outputItem is set by callers; internalOutputItem is created by InitFunction and reset
        /// during cleanup.
        /// </summary>
        private FolderItem outputItem;
        private FolderItem internalOutputItem;

        #endregion

        #region abstract members

        protected abstract string OutputFolderType { get; }

        #endregion

        private string OutputParameterName
        {
            get { return "OutputFeatureClass"; }
        }

        public FolderItem OutputRepositoryItem
        {
            get { return outputItem ?? internalOutputItem; }
            set { outputItem = value; }
        }

        /// <summary>
        /// Reads the output parameter's catalog path and returns only the feature class name part
        /// of it.
        /// </summary>
        private string GetOutputFeatureClassName()
        {
            string outputParameterName = OutputParameterName;
            var dataElement =
                m_paramsSupport.UnpackDataElement(outputParameterName);
            string catalogPath = dataElement.CatalogPath;
            var name =
                (IDatasetName)
                m_ipGPUtilities.CreateFeatureClassName(catalogPath);
            return name.Name;
        }

        /// <summary>
        /// OutputRepositoryItem must already be resolved and be a MultiLayerItem, because its main
        /// layer's workspace is cast and used.
        /// </summary>
        protected void SetOutputParameters()
        {
            ((IOutputParameters)m_baboFunction).AnalysisWS = (IWorkspace)((MultiLayerItem)OutputRepositoryItem).MainLayer.Workspace;
            ((IOutputParameters)m_baboFunction).AnalysisFCName = GetOutputFeatureClassName();
        }

        /// <summary>
        /// Writes into the output parameter an unused feature class name, derived from the item's
        /// name in its parent folder.
        /// </summary>
        public void SetOutputParameterValue()
        {
            Folder folder = OutputRepositoryItem.ParentFolder;
            IDatasetName featureClassName = folder.GetUnusedFeatureClassName(OutputRepositoryItem.Name);
            IDataElement dataElement =
                m_ipGPUtilities.MakeDataElementFromNameObject((IName)featureClassName);
            m_paramsSupport.PackGPValue((IGPValue)dataElement, OutputParameterName);
        }

        protected override void CleanUpFunction()
        {
            internalOutputItem = null;
            base.CleanUpFunction();
        }

        protected override void CompleteExecution()
        {
            if (GlobalProperties.ServerRepository)
            {
                // The function's output layer replaces the item's main layer and is saved before
                // base completion.
                IFeatureLayer outputLayer = ((IOutputParameters)m_baboFunction).AnalysisFL;
                BALayer outputBALayer = ((MultiLayerItem)OutputRepositoryItem).MainLayer;
                outputBALayer.Layer = outputLayer;
                outputBALayer.Save();
            }
            base.CompleteExecution();
        }

        protected override bool InitFunction(IGPMessages messages)
        {
            bool ret = base.InitFunction(messages);
            if (GlobalProperties.ServerRepository)
            {
                // A new item is resolved only when none was assigned from outside.
                if (OutputRepositoryItem == null)
                {
                    Project proj = Repository2.GetProjectOf(null);
                    string nameParam = m_paramsSupport.GetGPValueAsText(OutputParameterName);

                    string itemName;
                    var folder = proj.Folders[OutputFolderType];
                    // For a geography model repository, the item is named after the folder that
                    // contains the output path, so a\Proj\out gives Proj. For a spatial model
                    // repository, it gets an unused name based on Name. Data schema and other
                    // types throw.
                    switch(Repository2.Type)
                    {
                        case Common.RepositoryType.GeographyModelRepository:
                            itemName = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(nameParam));
                            break;
                        case Common.RepositoryType.SpatialModelRepository:
                            itemName = folder.GetUnusedItemName(Name);
                            break;
                        default:
                        case Common.RepositoryType.DataSchemaRepository:
                            throw new NotImplementedException();
                    }


                    // An existing item with that name is reused instead of adding a duplicate.
                    if (folder.Items.Contains(itemName))
                        internalOutputItem = folder.Items[itemName];
                    else
                        internalOutputItem = folder.Items.Add(itemName);
                }
            }
            return ret;
        }

        public override IGPMessages Validate
            (IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            IGPMessages messages =
                base.Validate(paramvalues, updateValues, envMgr);
            // Only an empty output parameter gets a generated value, so a name chosen by the user
            // is kept.
            if (GlobalProperties.ServerRepository &&
                m_paramsSupport.IsParameterEmpty(OutputParameterName))
            {
                string parName = OutputParameterName;
                Folder folder = Repository2.ActiveProject.Folders[OutputFolderType];
                string itemName = folder.GetUnusedItemName(Name);
                IDatasetName featureClassName =
                    folder.GetUnusedFeatureClassName(itemName);
                IDataElement dataElement =
                    m_ipGPUtilities.MakeDataElementFromNameObject(
                        (IName)featureClassName);
                m_paramsSupport.PackGPValue((IGPValue)dataElement, parName);
            }
            return messages;
        }
    }
}
