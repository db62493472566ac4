using System;

namespace dalraRa.Common
{
    /// <summary>An error of the product with a text for the user.</summary>
    public partial class BAException : Exception
    {
        public BAException() { }
        public BAException(string message) : base(message) { }
        public BAException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>An error of a geoprocessing tool, with the code of its message.</summary>
    public partial class BAGPException : BAException
    {
        public int ErrorCode { get; private set; }

        public BAGPException(int errorCode) : base(MessageManager.GetMessage(errorCode))
        {
            ErrorCode = errorCode;
        }

        public BAGPException(int errorCode, Exception inner) : base(MessageManager.GetMessage(errorCode), inner)
        {
            ErrorCode = errorCode;
        }
    }
}

namespace dalraRa.Common
{
    public partial class BAGPException
    {
        /// <summary>An error whose message text takes the arguments.</summary>
        public BAGPException(int errorCode, Exception inner, params object[] args) : base(MessageManager.FormatMessage(errorCode, args), inner)
        {
            ErrorCode = errorCode;
        }
    }
}
