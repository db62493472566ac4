using System;

namespace dalraRa.Common
{
    /// <summary>
    /// Messages meant for the user. With no desktop application to show a dialog, they go to the
    /// console (errors to the error stream), so a tool run by a host never waits on a dialog.
    /// </summary>
    public static partial class MsgUtilities
    {
        public static void ShowErrorDlg(Exception ex)
        {
            Logger.Trace(ex.ToString(), "dalraRa", System.Diagnostics.TraceLevel.Error);
            Console.Error.WriteLine(ex.Message);
        }

        public static void ShowMessage(string message)
        {
            Console.WriteLine(message);
        }
    }
}
