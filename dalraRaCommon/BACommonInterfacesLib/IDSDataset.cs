namespace BACommonInterfacesLib
{
    /// <summary>A data set of the product: demographic and geography data with its settings.</summary>
    public partial interface IDSDataset
    {
        string ID { get; }
        string Caption { get; }
    }
}
