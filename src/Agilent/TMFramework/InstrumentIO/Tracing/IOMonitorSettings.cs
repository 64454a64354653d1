namespace Agilent.TMFramework.InstrumentIO.Tracing
{
    using System.IO;

    /// <summary>
    /// The monitor's settings. The Sources table is kept in an XML settings file, so the user's
    /// choice for each layer outlives the program.
    /// </summary>
    internal class IOMonitorSettings
    {
        private string m_fileName;
        private OptionSources m_sources = new OptionSources();

        /// <summary>
        /// Loads the Sources table from fileName when that file exists.
        /// </summary>
        public IOMonitorSettings(string fileName)
        {
            this.m_fileName = fileName;
            if (File.Exists(fileName))
            {
                this.m_sources.ReadXml(fileName);
            }
        }

        /// <summary>
        /// The largest parameter, in bytes, that the trace helper logs.
        /// </summary>
        public int ParameterBufferSize
        {
            get { return 1024; }
        }

        public OptionSources Sources
        {
            get { return this.m_sources; }
        }

        /// <summary>
        /// Writes the Sources table back to the settings file.
        /// </summary>
        public void Save()
        {
            this.m_sources.WriteXml(this.m_fileName);
        }
    }
}
