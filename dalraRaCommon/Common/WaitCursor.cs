using System;

namespace dalraRa.Common
{
    /// <summary>The busy cursor of the desktop while a tool works; with no desktop there is none to show.</summary>
    public sealed partial class WaitCursor : IDisposable
    {
        public void Dispose() { }
    }
}
