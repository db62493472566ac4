/*
 * COM contract: run batch reports from parameters, then read errors and result report strings.
 */
using System;
using System.Runtime.InteropServices;

namespace dalraRa.GpFunctions
{
    [Guid("D4E2D600-2899-4BB0-84D7-2D61B420E6D8")]
    [ComVisible(true)]
    public interface IBatchReports
    {
        void Execute(IBatchReportsParameters parameters);
        string ExecutionErrors { get; }
        string[] ResultReports { get; }
    }
}
