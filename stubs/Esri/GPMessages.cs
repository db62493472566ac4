// Stand-in for the desktop GIS host's geoprocessing messages (part of its geodatabase library).
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.esriSystem;

namespace ESRI.ArcGIS.Geodatabase
{
    public enum esriGPMessageType
    {
        esriGPMessageTypeEmpty = 0,
        esriGPMessageTypeInformative = 1,
        esriGPMessageTypeProcessDefinition = 2,
        esriGPMessageTypeProcessStart = 3,
        esriGPMessageTypeProcessStop = 4,
        esriGPMessageTypeWarning = 50,
        esriGPMessageTypeError = 100,
        esriGPMessageTypeAbort = 101,
        esriGPMessageTypeGDBError = 102,
    }

    public enum esriGPMessageSeverity
    {
        esriGPMessageSeverityInformative = 0,
        esriGPMessageSeverityWarning = 1,
        esriGPMessageSeverityError = 2,
    }

    public partial interface IGPMessage
    {
        esriGPMessageType Type { get; set; }
        int ErrorCode { get; set; }
        string Description { get; set; }
        bool IsError();
        bool IsWarning();
        bool IsInformational();
        bool IsAbort();
    }

    public partial class GPMessageClass : IGPMessage, IClone
    {
        public esriGPMessageType Type { get; set; }
        public int ErrorCode { get; set; }
        public string Description { get; set; } = "";
        public bool IsError() { return Type == esriGPMessageType.esriGPMessageTypeError || Type == esriGPMessageType.esriGPMessageTypeGDBError; }
        public bool IsWarning() { return Type == esriGPMessageType.esriGPMessageTypeWarning; }
        public bool IsInformational() { return Type == esriGPMessageType.esriGPMessageTypeInformative; }
        public bool IsAbort() { return Type == esriGPMessageType.esriGPMessageTypeAbort; }
        public bool IsEqual(IClone other) { return other is IGPMessage m && m.Type == Type && m.ErrorCode == ErrorCode && m.Description == Description; }
        public IClone Clone() { return new GPMessageClass { Type = Type, ErrorCode = ErrorCode, Description = Description }; }
        public override string ToString() { return Description; }
    }

    public partial interface IGPMessages
    {
        int Count { get; }
        esriGPMessageSeverity MaxSeverity { get; }
        IGPMessage GetMessage(int index);
        void Add(IGPMessage message);
        void AddMessage(string text);
        void AddWarning(string text);
        void AddError(int errorCode, string text);
        void AddAbort(string text);
        void AddMessages(IGPMessages messages);
        void Replace(int index, IGPMessage message);
        void ReplaceError(int index, int errorCode, string text);
        void ReplaceWarning(int index, string text);
        void Remove(int index);
        void Clear();
    }

    /// <summary>
    /// A list of messages. When it stands for a tool's parameters (one message per parameter),
    /// an empty message means the parameter is fine.
    /// </summary>
    public partial class GPMessagesClass : IGPMessages, IClone
    {
        private readonly List<IGPMessage> m_messages = new List<IGPMessage>();

        /// <summary>Called with each message as it is added (the host prints them while a tool runs).</summary>
        public static event Action<IGPMessage> MessageAdded;

        public int Count { get { return m_messages.Count; } }

        public esriGPMessageSeverity MaxSeverity
        {
            get
            {
                if (m_messages.Any(m => m.IsError() || m.IsAbort())) return esriGPMessageSeverity.esriGPMessageSeverityError;
                if (m_messages.Any(m => m.IsWarning())) return esriGPMessageSeverity.esriGPMessageSeverityWarning;
                return esriGPMessageSeverity.esriGPMessageSeverityInformative;
            }
        }

        public IGPMessage GetMessage(int index) { return m_messages[index]; }

        /// <summary>
        /// MessageAdded belongs only to this stub, not to the host's message list. Replace,
        /// ReplaceError and ReplaceWarning change entries without raising it.
        /// </summary>
        public void Add(IGPMessage message)
        {
            m_messages.Add(message);
            MessageAdded?.Invoke(message);
        }

        public void AddMessage(string text) { Add(new GPMessageClass { Type = esriGPMessageType.esriGPMessageTypeInformative, Description = text }); }
        public void AddWarning(string text) { Add(new GPMessageClass { Type = esriGPMessageType.esriGPMessageTypeWarning, Description = text }); }
        public void AddError(int errorCode, string text) { Add(new GPMessageClass { Type = esriGPMessageType.esriGPMessageTypeError, ErrorCode = errorCode, Description = text }); }
        public void AddAbort(string text) { Add(new GPMessageClass { Type = esriGPMessageType.esriGPMessageTypeAbort, Description = text }); }

        public void AddMessages(IGPMessages messages)
        {
            for (int i = 0; i < messages.Count; i++) Add(messages.GetMessage(i));
        }

        public void Replace(int index, IGPMessage message) { m_messages[index] = message; }
        public void ReplaceError(int index, int errorCode, string text) { m_messages[index] = new GPMessageClass { Type = esriGPMessageType.esriGPMessageTypeError, ErrorCode = errorCode, Description = text }; }
        public void ReplaceWarning(int index, string text) { m_messages[index] = new GPMessageClass { Type = esriGPMessageType.esriGPMessageTypeWarning, Description = text }; }
        public void Remove(int index) { m_messages.RemoveAt(index); }
        public void Clear() { m_messages.Clear(); }

        public bool IsEqual(IClone other) { return ReferenceEquals(this, other); }
        public IClone Clone()
        {
            var copy = new GPMessagesClass();
            foreach (var m in m_messages) copy.m_messages.Add((IGPMessage)((IClone)m).Clone());
            return copy;
        }
    }
}
