/*
 * Each instance gets a settings file path that does not exist yet, so the Sources table starts
 * empty until AddMessageSourcesToSettings fills it in the constructor. StartMonitoring starts the
 * coordinator's thread, then monitoring, and waits up to 5 seconds on UIResetEvent. Tests skip the
 * pipe: they push events straight into AgtTracePipeListener's shared queue and signal
 * QueueNotEmpty. Each test ends its coordinator through AppExiting or the error event and waits
 * for AppCloseReady.
 */
namespace Agilent.TMFramework.InstrumentIO.Tracing.Tests
{
    using System;
    using System.IO;
    using System.Threading;
    using Xunit;

    /// <summary>
    /// ESMonitoringCoordinator in this process, joined as the program joins it. Each test that
    /// ends a coordinator aborts the trace helper's reads for good, so this class runs after
    /// AgtTraceHelperTests (see ClassNameOrderer).
    /// </summary>
    public class CoordinatorTests : IDisposable
    {
        private string m_settingsFile = Path.Combine(Path.GetTempPath(), "IOMonitorSettings-" + Guid.NewGuid().ToString("N") + ".xml");
        private IOMonitorSettings m_settings;
        private ESMonitoringCoordinator m_coordinator;

        public CoordinatorTests()
        {
            TracePipe.Use();
            this.m_settings = new IOMonitorSettings(this.m_settingsFile);
            this.m_coordinator = new ESMonitoringCoordinator(this.m_settings);
            this.m_coordinator.AddMessageSourcesToSettings();
        }

        public void Dispose()
        {
            // File.Delete does not throw when the file was never written.
            File.Delete(this.m_settingsFile);
        }

        private void StartMonitoring()
        {
            this.m_coordinator.StartESMonitoringCoordinatorThread();
            this.m_coordinator.StartMonitoring();
            Assert.True(this.m_coordinator.UIResetEvent.WaitOne(5000));
        }

        [Fact]
        public void SetMonitoringOptionsHandsSettingsToHelper()
        {
            // This row exists only because the constructor ran AddMessageSourcesToSettings;
            // without it FindBySource gives null and the indexer throws. VISA is expected on as
            // well, although only SICL top is switched on here.
            this.m_settings.Sources.Sources.FindBySource("Agilent SICL top")["Monitor"] = true;

            this.m_coordinator.SetMonitoringOptions();

            Assert.Equal((uint)this.m_settings.ParameterBufferSize, AgtTraceHelper.ParamBufferSize);
            Assert.True(AgtTraceHelper.VisaEnabled);
            Assert.True(AgtTraceHelper.SiclEnabled);
            Assert.False(AgtTraceHelper.SiclDetailEnabled);
            Assert.False(AgtTraceHelper.VisaComEnabled);
            Assert.False(AgtTraceHelper.IviComDriverEnabled);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FlushWhenStoppedDecidesWhetherQueuedMessagesAreDelivered(bool flushWhenStopped)
        {
            ManualResetEvent received = new ManualResetEvent(false);
            // The handler only signals, so the test checks whether any message arrived, not what
            // it holds.
            this.m_coordinator.MessageReceived += delegate(object source, MessageReceivedEventArgs args) { received.Set(); };
            this.m_coordinator.FlushWhenStopped = flushWhenStopped;
            this.StartMonitoring();

            this.m_coordinator.StopMonitoring();
            // The processor sees a stop only after its 5-second wait.
            Thread.Sleep(5500);
            // ViOpen is a well-formed Entry event of the Agilent VISA layer.
            AgtTracePipeListener.SynchronizedMessageQueue.Enqueue(MonitorProcess.ViOpen);
            AgtTracePipeListener.QueueNotEmpty.Set();

            // With FlushWhenStopped true, no message is expected within a second; with false, one
            // is expected.
            Assert.Equal(!flushWhenStopped, received.WaitOne(1000));
            this.m_coordinator.AppExiting();
            // Waiting for AppCloseReady lets this coordinator finish before the next test builds
            // one.
            Assert.True(this.m_coordinator.AppCloseReady.WaitOne(5000));
        }

        [Fact]
        public void UnreadableLastMessageLeavesProcessorWaiting()
        {
            this.StartMonitoring();
            AgtTracePipeListener.SynchronizedMessageQueue.Enqueue("not an event");
            AgtTracePipeListener.QueueNotEmpty.Set();
            // Polls for up to 5 seconds (50 × 100 ms) until the processor has taken the item, then
            // waits half a second more for it to reset the event.
            for (int tries = 0; AgtTracePipeListener.SynchronizedMessageQueue.Count > 0 && tries < 50; tries++)
            {
                Thread.Sleep(100);
            }
            Thread.Sleep(500);

            // Left signalled, it would keep the processor's loop spinning on an empty queue.
            Assert.False(AgtTracePipeListener.QueueNotEmpty.WaitOne(0));
            this.m_coordinator.AppExiting();
            Assert.True(this.m_coordinator.AppCloseReady.WaitOne(5000));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ExitOrErrorEndsMonitoringWithTracingOff(bool error)
        {
            this.StartMonitoring();
            Assert.True(AgtTraceHelper.GlobalEnabled);

            try
            {
                if (error)
                {
                    // The handler is called directly, because a real unhandled exception would end
                    // the test process.
                    IOMonitorExceptionHandler.UnhandledException(this, new UnhandledExceptionEventArgs(new Exception(), false));
                }
                else
                {
                    this.m_coordinator.AppExiting();
                }

                // Either way, the coordinator is expected to signal AppCloseReady, turn tracing
                // off globally and let its thread end.
                Assert.True(this.m_coordinator.AppCloseReady.WaitOne(5000));
                Assert.False(AgtTraceHelper.GlobalEnabled);
                Assert.True(this.m_coordinator.ESMonitoringCoordinatorThread.Join(5000));
            }
            finally
            {
                // ErrorOccurred is static and stays set until it is reset; otherwise every later
                // coordinator in this process would find an error already signalled.
                IOMonitorExceptionHandler.ErrorOccurred.Reset();
            }
        }
    }
}
