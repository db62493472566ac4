using System;
using System.IO;

namespace dalraRa.ReportingRuntime
{
    public static partial class ReportFrameworkUtilities
    {
        /// <summary>The default folder for reports of that name, under the user's documents.</summary>
        public static string GetDefaultReportPathWithReportName(string reportName)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Business Analyst", "Reports", reportName);
        }
    }
}
