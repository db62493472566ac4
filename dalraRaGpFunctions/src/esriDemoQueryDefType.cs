/*
 * Two query definition kinds: standard or custom.
 */
namespace dalraRa.GpFunctions
{
    public enum esriDemoQueryDefType
    {
        esriDQDTypeStandard,
        esriDQDTypeCustom
    };

}
