namespace BACommonInterfacesLib
{
    public partial interface IDSDataset
    {
        IDSTasks Tasks { get; }
    }

    /// <summary>The data sets installed for the product.</summary>
    public partial interface IDSManager
    {
        IDSDatasets Datasets { get; }
    }

    public partial interface IDSDatasets
    {
        int Count { get; }
        IDSDataset get_Dataset(int index);
    }

    public partial interface IDSTasks
    {
        /// <summary>The task with the ID, null when the data set has none.</summary>
        IDSTask FindTaskByID(string id);
        /// <summary>The task of the type, null when the data set has none.</summary>
        IDSTask FindTaskByType(string type);
    }

    /// <summary>What a data set offers for one kind of analysis, with its settings.</summary>
    public partial interface IDSTask
    {
        string ID { get; }
        IDSSimpleProperties SimpleProperties { get; }
        IDSArrayProperties ArrayProperties { get; }
        IDSTasks SubTasks { get; }
    }

    public partial interface IDSSimpleProperties
    {
        int Count { get; }
        string get_PropertyName(int index);
        string get_PropertyValue(int index);
        /// <summary>The value, null when there is no such property.</summary>
        string GetValueByName(string name);
    }

    public partial interface IDSArrayProperties
    {
        /// <summary>The list, null when there is none of that name.</summary>
        IDSArrayProperty GetPropertyByName(string name);
    }

    public partial interface IDSArrayProperty
    {
        int Count { get; }
        IDSComplexProperty GetProperty(int index);
    }

    public partial interface IDSComplexProperty
    {
        string Name { get; }
        string Caption { get; }
        IDSSimpleProperties SimpleProperties { get; }
    }

    /// <summary>Finds the data of a data set.</summary>
    public partial interface IDataQuery
    {
        string get_FullPath(string layerID, string datasetID);
    }

    public partial interface IServiceAreaSolverInfo
    {
        string SolverID { get; }
    }

    public partial interface IServiceAreaSolver
    {
    }

}
