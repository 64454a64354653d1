namespace Agilent.TMFramework.InstrumentIO.Tracing.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;

    /// <summary>
    /// Gives this test process a trace pipe of its own: the trace helper takes AGT_TRACE_PIPE when
    /// it is first initialized, so every test that reaches the helper calls Use first.
    /// </summary>
    internal static class TracePipe
    {
        public static void Use()
        {
            Environment.SetEnvironmentVariable("AGT_TRACE_PIPE",
                Path.Combine(Path.GetTempPath(), "agtTracePipe-test-" + Process.GetCurrentProcess().Id));
        }
    }
}
