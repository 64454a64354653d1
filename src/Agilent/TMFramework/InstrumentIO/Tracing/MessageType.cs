namespace Agilent.TMFramework.InstrumentIO.Tracing
{
    /// <summary>
    /// The kind of trace event: a traced call is logged on its way in and on its way out.
    /// </summary>
    internal enum MessageType
    {
        Entry,
        Exit
    }
}
