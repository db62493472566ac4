using System.Globalization;
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.Common
{
    /// <summary>
    /// The product's numbered tool messages. The text of a code is the string resource named by the
    /// code; a message with arguments formats that text with them.
    /// </summary>
    public partial class MessageManager
    {
        public static string GetMessage(int code)
        {
            return RMW.GetStr(code.ToString(CultureInfo.InvariantCulture), typeof(MessageManager));
        }

        public static string FormatMessage(int code, params object[] args)
        {
            var text = GetMessage(code);
            return args == null || args.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, args);
        }

        public static void AddMessage(esriGPMessageType type, int code, IGPMessages messages)
        {
            AddMessageText(type, code, GetMessage(code), messages);
        }

        public static void AddMessage1Args(esriGPMessageType type, int code, object arg, IGPMessages messages)
        {
            AddMessageText(type, code, FormatMessage(code, arg), messages);
        }

        public static void AddMessageText(esriGPMessageType type, int code, string text, IGPMessages messages)
        {
            if (messages == null) return;
            messages.Add(new GPMessageClass { Type = type, ErrorCode = code, Description = text });
        }
    }
}
