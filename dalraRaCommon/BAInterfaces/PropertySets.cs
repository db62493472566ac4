using BACommonInterfacesLib;

namespace BAInterfaces
{
    /// <summary>Named settings of the product (global or of one data set).</summary>
    public partial interface IBA9PropertySet
    {
        /// <summary>The value, null when the property is not set.</summary>
        object GetProperty(string name);
        void SetProperty(string name, object value);
    }

    /// <summary>A property set with nested groups, a group named by a backslash path.</summary>
    public partial interface IBA9PropertySet1 : IBA9PropertySet
    {
        object GetSubProperty(string path, string name);
        void SetSubProperty(string path, string name, object value);
    }

    /// <summary>The product's settings as the desktop extension hands them out.</summary>
    public partial interface IBA9Properties
    {
        IBA9PropertySet GlobalProperties { get; }
        IBA9PropertySet get_DatasetProperties(string datasetID);
    }

    /// <summary>The product's extension of the desktop application.</summary>
    public partial interface IBAExtension
    {
        IDSDataset CurrentDataset { get; }
    }

    /// <summary>The tree of the product's projects and outputs.</summary>
    public partial interface IProjectExplorer
    {
        void ReloadTree();
    }
}

namespace dalraRa.BAInterfaces
{
    /// <summary>The nested property set under the name the newer files use.</summary>
    public partial interface IBA9PropertySet1 : global::BAInterfaces.IBA9PropertySet1
    {
    }
}

namespace dalraRa.BAInterfaces
{
    /// <summary>The locator receiver under the name files in the dalraRa namespaces reach.</summary>
    public partial interface IBALocatorReceiver : global::BAInterfaces.IBALocatorReceiver
    {
    }

    /// <summary>The locator manager under the name files in the dalraRa namespaces reach.</summary>
    public partial interface IBALocatorManager : global::BAInterfaces.IBALocatorManager
    {
    }

    /// <summary>How a tool chooses the points it works on (the same values as the global enum).</summary>
    public enum PointsSelectionMethodEnum
    {
        Neares_k_Points_From_Point,
        CIRCLE,
        DeterminedAsAResultOfFunctionExecution,
        BySelection,
        SA,
        SpatialFilter,
        ExistingPoints,
    }

    public partial interface IGPFunctionParams
    {
        PointsSelectionMethodEnum PointsSelectionMethod { get; set; }
    }
}
