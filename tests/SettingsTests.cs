namespace Agilent.TMFramework.InstrumentIO.Tracing.Tests
{
    using System.IO;
    using Xunit;

    public class SettingsTests
    {
        [Fact]
        public void SettingsFileKeepsMonitorChoice()
        {
            string fileName = Path.GetTempFileName();
            File.Delete(fileName);
            IOMonitorSettings settings = new IOMonitorSettings(fileName);
            settings.Sources.Sources.AddSourcesRow("Agilent SICL top", "SICL", true, false, false, false, false);
            settings.Save();

            IOMonitorSettings reloaded = new IOMonitorSettings(fileName);
            File.Delete(fileName);

            Assert.True(reloaded.Sources.Sources.FindBySource("Agilent SICL top").Monitor);
        }
    }
}
