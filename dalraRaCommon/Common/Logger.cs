using System.Diagnostics;

namespace dalraRa.Common
{
    /// <summary>The product's trace log: written to the trace listeners when its level is on.</summary>
    public static partial class Logger
    {
        private static readonly TraceSwitch s_switch = new TraceSwitch("dalraRa", "dalraRa trace level", "Warning");

        public static void Trace(string message)
        {
            Trace(message, "dalraRa", TraceLevel.Info);
        }

        public static void Trace(string message, string category, TraceLevel level)
        {
            if (s_switch.Level >= level)
                System.Diagnostics.Trace.WriteLine(message, category);
        }
    }
}
