using System;

namespace Agilent.TMFramework.InstrumentIO.Tracing
{
    /// <summary>
    /// Provides the ability to events to send messages from unpackers to the listeners.
    /// </summary>
    internal class MessageReceivedEventArgs
    {
        #region Member Data
        /// <summary>The message source (the Unpacker.TypeName of the unpacker that created this event arg)</summary>
        public String messageSource;
        /// <summary>The message type</summary>
        public MessageType messageType;
        /// <summary>The message</summary>
        public IMessage message;
        #endregion

        /// <summary>
        /// constructor - create a MessageReceivedEventArgs instance
        /// </summary>
        /// <param name="messageSource">the message source</param>
        /// <param name="messageType">the message type</param>
        /// <param name="message">the message</param>
        public MessageReceivedEventArgs(String messageSource,
                                        MessageType messageType,
                                        IMessage message)
        {
            // The fields are public and can be changed after construction.
            this.messageSource = messageSource;
            this.messageType = messageType;
            this.message = message;
        }
    }
}
