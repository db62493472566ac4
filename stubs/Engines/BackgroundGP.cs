// Stand-in for the product's background geoprocessing process: no second process is started here; it reports this
// process as its own, so the tools that would hand their run to it run in the foreground.
using System.Diagnostics;
using System.Threading;

namespace BABackgroundGP
{
    public partial interface IBABackgroundGP
    {
        void GetProcessThreadID(out int processId, out int threadId);
        void AddToolbox(string toolboxPath);
        object Execute(string toolboxAlias, string toolName, string[] parameters, object trackCancel);
        void Shutdown();
    }

    public partial class BABackgroundGPClass : IBABackgroundGP
    {
        public void GetProcessThreadID(out int processId, out int threadId)
        {
            processId = Process.GetCurrentProcess().Id;
            threadId = Thread.CurrentThread.ManagedThreadId;
        }

        public void AddToolbox(string toolboxPath) { }

        public object Execute(string toolboxAlias, string toolName, string[] parameters, object trackCancel)
        {
            throw new System.InvalidOperationException("No background geoprocessing process: " + toolName + " runs in the foreground.");
        }

        public void Shutdown() { }
    }
}
