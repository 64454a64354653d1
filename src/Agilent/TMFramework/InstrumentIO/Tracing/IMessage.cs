namespace Agilent.TMFramework.InstrumentIO.Tracing
{
    /// <summary>
    /// One trace event as an unpacker hands it to the coordinator.
    /// </summary>
    internal interface IMessage
    {
        /// <summary>
        /// The layer the event came from; a key of the Sources table.
        /// </summary>
        string MessageSource
        {
            get;
        }

        MessageType Type
        {
            get;
        }
    }
}
