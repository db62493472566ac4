using System;

namespace dalraRa.Common
{
    /// <summary>An error the user can mend (a wrong input), with the ID of its text.</summary>
    public partial class BAUserInfoException : BAException
    {
        public int ID { get; private set; }
        public BAUserInfoException(string message) : base(message) { }
        public BAUserInfoException(int id) : base(MessageManager.GetMessage(id)) { ID = id; }
        public BAUserInfoException(int id, Exception inner) : base(MessageManager.GetMessage(id), inner) { ID = id; }
    }

    /// <summary>A tool's error the user can mend, with the code of its message.</summary>
    public partial class BAGPUserInfoException : BAGPException
    {
        public BAGPUserInfoException(int errorCode) : base(errorCode) { }
        public BAGPUserInfoException(int errorCode, Exception inner) : base(errorCode, inner) { }
    }
}
