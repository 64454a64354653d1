/*
 * Holds one help-file entry as four strings that the constructor sets and read-only properties
 * return; no member of this class changes them afterwards.
 */
using System;

namespace Agilent.TMFramework.InstrumentIO.Tracing
{
    /// <summary>
    /// Util class to hold Target Help File Entry information. 
    /// </summary>
    internal class ContextHelpItem
    {
        private String m_helpAvailableLayer;
        /// <summary>
        /// Prefix and suffix are stored as separate strings; this class never joins them to each
        /// other or to the file path.
        /// </summary>
        private String m_helpTopicPrefix;
        private String m_helpTopicSuffix;
        private String m_helpFilePath;

        public String AvailableLayer
        {
            get { return m_helpAvailableLayer; }
        }
        public String TopicPrefix
        {
            get { return m_helpTopicPrefix; }
        }
        public String TopicSuffix
        {
            get { return m_helpTopicSuffix; }
        }
        public String FilePath
        {
            get { return m_helpFilePath; }
        }

        /// <summary>
        /// Stores each argument as given, with no null or empty checks, so a getter returns null
        /// when null was passed.
        /// </summary>
        public ContextHelpItem(String helpAvailableLayer,
                                String helpTopicPrefix,
                                String helpTopicSuffix,
                                String helpFilePath)
        {
            m_helpAvailableLayer = helpAvailableLayer;
            m_helpTopicPrefix = helpTopicPrefix;
            m_helpTopicSuffix = helpTopicSuffix;
            m_helpFilePath = helpFilePath;
        }
    }
}
