namespace BACommonInterfacesLib
{
    public partial interface IDSDataset
    {
        /// <summary>The .bds file of the data set's default hierarchy of geography levels, "" when it names none.</summary>
        string DefaultHierarchy { get; }
        IDSLayers Layers { get; }
    }

    /// <summary>The data set's layers.</summary>
    public partial interface IDSLayers
    {
        /// <summary>The layer with the ID, null when the data set has none.</summary>
        IDSLayer FindLayerByID(string id);
    }

    public partial interface IDSLayer
    {
        string ID { get; }
        IDSFieldsInfo Fields { get; }
    }

    /// <summary>The data fields of a layer: each field's name and the base type it counts.</summary>
    public partial interface IDSFieldsInfo
    {
        int Count { get; }
        string get_Name(int index);
        string get_BaseType(int index);
    }
}
