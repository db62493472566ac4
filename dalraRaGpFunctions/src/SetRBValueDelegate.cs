/*
 * Callback receiving a field name and the value to set.
 */
namespace dalraRa.GpFunctions
{
    internal delegate void SetRBValueDelegate(string fieldName, object fieldValue);
}
