using System;
using BDSLib;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.Common
{
    public partial class FeatureLayerWrap
    {
        /// <summary>The reader of the layer when it is a business data layer, else null.</summary>
        public IBDSReader BdsReader { get { return Utilities.GetBDSReader(FeatureClass_); } }
    }

    public static partial class Utilities
    {
        /// <summary>The alias of the reader's summarization of that name; the name when it has none.</summary>
        public static string GetFieldAliasFromBDS(IBDSReader reader, string name)
        {
            int index = reader == null ? -1 : reader.Summarizations.FindSummarization(name);
            return index < 0 ? name : reader.Summarizations.GetSum(index).Alias;
        }
    }

    public static partial class GPFunctionUtilities
    {
        /// <summary>The "use selected customers" parameter takes the choice.</summary>
        public static void SetUseSelectedCustomers(bool useSelected, IGPParameter parameter)
        {
            ((IGPParameterEdit)parameter).Value = new GPBooleanClass { Value = useSelected };
        }
    }

    public abstract partial class BaseGPFunction
    {
        public partial class GPParametersSupport
        {
            /// <summary>The layer parameter's value becomes a layer of the feature class.</summary>
            public void SetFeatureClass(string name, IFeatureClass featureClass)
            {
                GPFunctionUtilities.SetFeatureLayer(new FeatureLayerClass { FeatureClass = featureClass, Name = ((IDataset)featureClass).Name }, Name2Parameter(name));
            }
        }
    }

    /// <summary>An error of the spreadsheet output of a report.</summary>
    public partial class ExcelException : BAException
    {
        public ExcelException(string message) : base(message) { }
    }
}
