/*
 * Internal yes/no flag and three output kinds: Excel, report, table.
 */
namespace dalraRa.GpFunctions
{
    internal enum Optional
    {
        Yes,
        No
    }

    internal enum OutFormats
    {
        createExcel,
        createReport,
        createTable
    }
}
