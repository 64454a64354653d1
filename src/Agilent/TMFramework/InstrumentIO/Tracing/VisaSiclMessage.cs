namespace Agilent.TMFramework.InstrumentIO.Tracing
{
    using System;
    using System.Xml;

    /// <summary>
    /// A trace event of one of the VISA/SICL layers, read from its XML:
    /// &lt;TraceEvent&gt;&lt;Call&gt;&lt;Method MethodName="layer:module:function" Type="Entry"/&gt;&lt;/Call&gt;...&lt;/TraceEvent&gt;
    /// </summary>
    internal class VisaSiclMessage : IMessage
    {
        private string m_messageSource;
        private MessageType m_type;
        private string m_methodName;

        private VisaSiclMessage(string messageSource, MessageType type, string methodName)
        {
            this.m_messageSource = messageSource;
            this.m_type = type;
            this.m_methodName = methodName;
        }

        public string MessageSource
        {
            get { return this.m_messageSource; }
        }

        public MessageType Type
        {
            get { return this.m_type; }
        }

        /// <summary>
        /// The event's MethodName, layer:module:function.
        /// </summary>
        public override string ToString()
        {
            return this.m_methodName;
        }

        /// <summary>
        /// Reads one trace event. The method element is the root's first child's first child, as
        /// DoCmdsFilter reads it; the layer is the first of the three tokens of its MethodName.
        /// Returns null for an event that cannot be read.
        /// </summary>
        public static IMessage Create(string esEvent)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.LoadXml(esEvent);
            }
            catch (XmlException)
            {
                return null;
            }

            XmlNode call = doc.DocumentElement.FirstChild;
            XmlElement method = (call == null) ? null : call.FirstChild as XmlElement;
            if (method == null)
            {
                return null;
            }

            string methodName = method.GetAttribute("MethodName");
            string[] tokens = methodName.Split(new char[] { ':' }, 3);
            string type = method.GetAttribute("Type");
            if (tokens.Length != 3 || !Enum.IsDefined(typeof(MessageType), type))
            {
                return null;
            }
            return new VisaSiclMessage(tokens[0], (MessageType)Enum.Parse(typeof(MessageType), type), methodName);
        }
    }
}
