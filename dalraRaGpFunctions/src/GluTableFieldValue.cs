/*
 * Plain holder pairing a value with its GluTableFieldName and UsedFromSummarization flag.
 */
namespace dalraRa.GpFunctions
{
public class GluTableFieldValue
{
    public object Value;
    public bool UsedFromSummarization;
    public string GluTableFieldName;
}
}
