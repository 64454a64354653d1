/*
 * Checks the trace helper on its own: two events written through agtTraceWrite, one of them with
 * non-ASCII characters, are expected back from ReadBlock whole and in the order they were written.
 * Once both have been read, a further read is expected to return Timeout and an empty string.
 * TracePipe.Use comes before agtTraceInitialize because the helper takes the pipe when it is first
 * initialized.
 */
namespace Agilent.TMFramework.InstrumentIO.Tracing.Tests
{
    using System.Text;
    using Xunit;

    public class AgtTraceHelperTests
    {
        [Fact]
        public void ReadBlockGivesWrittenEventsInOrderAndTimesOutWhenEmpty()
        {
            TracePipe.Use();
            AgtTraceHelper.agtTraceInitialize();
            AgtTraceHelper.LogToIoMonitor = true;
            AgtTraceHelper.GlobalEnabled = true;
            string readBuf;
            uint written;

            foreach (string esEvent in new string[] { "<Event>first</Event>", "<Event>r\u00e9sum\u00e9 \u2126</Event>" })
            {
                StringBuilder outBuf = new StringBuilder(esEvent);
                // A return of 0 counts as success, and the buffer's capacity is passed as its
                // length.
                Assert.Equal(0, AgtTraceHelper.agtTraceWrite(outBuf, (uint)outBuf.Capacity, out written));
            }

            Assert.Equal(AgtTraceHelper.Status.NoError, AgtTraceHelper.ReadBlock(out readBuf, 1000));
            Assert.Equal("<Event>first</Event>", readBuf);
            Assert.Equal(AgtTraceHelper.Status.NoError, AgtTraceHelper.ReadBlock(out readBuf, 1000));
            Assert.Equal("<Event>r\u00e9sum\u00e9 \u2126</Event>", readBuf);
            // Both events have been read by now, so this short read finds nothing.
            Assert.Equal(AgtTraceHelper.Status.Timeout, AgtTraceHelper.ReadBlock(out readBuf, 100));
            Assert.Equal(string.Empty, readBuf);
        }
    }
}
