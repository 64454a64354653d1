/*
 * Each test starts the built program through MonitorProcess with a settings file path that is new
 * for each instance, feeds it events and reads what it prints. A printed line is source, type and
 * method name separated by tabs. NextLine gives the first line that is not viOpen's, and the
 * events are fed in order. So when the expected line belongs to the last event fed, none of the
 * events fed before it was printed.
 */
namespace Agilent.TMFramework.InstrumentIO.Tracing.Tests
{
    using System;
    using System.IO;
    using System.Threading;
    using Xunit;

    /// <summary>
    /// The monitoring jobs, through the built program as a process.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private string m_settingsFile = Path.Combine(Path.GetTempPath(), "IOMonitorSettings-" + Guid.NewGuid().ToString("N") + ".xml");

        /// <summary>
        /// Builds the shape VisaSiclMessage.Create reads, with the Method element as the first
        /// child of the root's first child. The arguments are inserted without escaping, so a quote
        /// or an angle bracket in them makes the XML unreadable.
        /// </summary>
        private static string Event(string methodName, string type, string info)
        {
            return "<TraceEvent><Call><Method MethodName=\"" + methodName + "\" Type=\"" + type + "\"/></Call><Info>" + info + "</Info></TraceEvent>";
        }

        /// <summary>
        /// Writes a file with one row, with every flag true except CrashFilter, before the program
        /// starts, so the program loads it at start-up.
        /// </summary>
        private void SaveMonitoredSource(string source, string displayName)
        {
            IOMonitorSettings settings = new IOMonitorSettings(this.m_settingsFile);
            settings.Sources.Sources.AddSourcesRow(source, displayName, true, true, true, true, false);
            settings.Save();
        }

        public void Dispose()
        {
            File.Delete(this.m_settingsFile);
        }

        /// <summary>
        /// After a clean exit (code 0), the file is expected to hold five rows. Agilent VISA is
        /// expected to be monitored even though no choice was saved for it, SICL top keeps its
        /// saved choice, and the other three layers are off.
        /// </summary>
        [Fact]
        public void RegistersFiveLayersAndKeepsSavedChoice()
        {
            this.SaveMonitoredSource("Agilent SICL top", "SICL");
            using (MonitorProcess monitor = new MonitorProcess(this.m_settingsFile))
            {
                Assert.Equal(0, monitor.Exit());
            }

            OptionSources.SourcesDataTable sources = new IOMonitorSettings(this.m_settingsFile).Sources.Sources;
            Assert.Equal(5, sources.Rows.Count);
            Assert.True(sources.FindBySource("Agilent VISA").Monitor);
            Assert.True(sources.FindBySource("Agilent SICL top").Monitor);
            Assert.False(sources.FindBySource("Agilent SICL Bottom").Monitor);
            Assert.False(sources.FindBySource("VisaCom").Monitor);
            Assert.False(sources.FindBySource("Instrument Driver IVI-COM").Monitor);
        }

        [Fact]
        public void PrintsEventsOfMonitoredLayersOnly()
        {
            using (MonitorProcess monitor = new MonitorProcess(this.m_settingsFile))
            {
                monitor.Start();
                // Neither of the next two lines is expected to print anything: SICL top is not
                // monitored in this test, and "not an event" cannot be read.
                monitor.Feed(Event("Agilent SICL top:sicl32:iopen", "Entry", ""));
                monitor.Feed("not an event");
                monitor.Feed(Event("Agilent VISA:visa32:viWrite", "Exit", ""));

                Assert.Equal("Agilent VISA\tExit\tAgilent VISA:visa32:viWrite", monitor.NextLine(10000));
                monitor.Exit();
            }
        }

        [Fact]
        public void DropsDeviceCommandsThatAreNotListed()
        {
            this.SaveMonitoredSource("Agilent SICL Bottom", "SICL Detail");
            using (MonitorProcess monitor = new MonitorProcess(this.m_settingsFile))
            {
                monitor.Start();
                // Only the value of the cmd parameter differs between these two events: the one
                // with 99 is expected to be dropped and the one with 3 printed.
                monitor.Feed(Event("Agilent SICL Bottom:sicl32:tulip_docmd", "Entry", "<Param Name=\"cmd\"><Value Data=\"99\"/></Param>"));
                monitor.Feed(Event("Agilent SICL Bottom:sicl32:tulip_docmd", "Exit", "<Param Name=\"cmd\"><Value Data=\"3\"/></Param>"));

                Assert.Equal("Agilent SICL Bottom\tExit\tAgilent SICL Bottom:sicl32:tulip_docmd", monitor.NextLine(10000));
                monitor.Exit();
            }
        }

        [Fact]
        public void PrintsNothingWhileStopped()
        {
            using (MonitorProcess monitor = new MonitorProcess(this.m_settingsFile))
            {
                monitor.Start();
                monitor.Command("stop");
                // The pause gives the program time to act on stop before viRead is fed; Start then
                // sends start again.
                Thread.Sleep(1000);
                monitor.Feed(Event("Agilent VISA:visa32:viRead", "Entry", ""));
                monitor.Start();
                monitor.Feed(Event("Agilent VISA:visa32:viClose", "Entry", ""));

                Assert.Equal("Agilent VISA\tEntry\tAgilent VISA:visa32:viClose", monitor.NextLine(10000));
                monitor.Exit();
            }
        }
    }
}
