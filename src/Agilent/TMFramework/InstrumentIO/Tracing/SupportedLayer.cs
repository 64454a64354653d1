namespace Agilent.TMFramework.InstrumentIO.Tracing
{
    /// <summary>
    /// Util class to hold information for one supported layer.
    /// 
    /// Keeps IO_TRANS_LAYER IDs/Names together in case 
    /// these values overlap.
    /// </summary>
    internal class SupportedLayer
    {
        private string m_ID;
        private string m_Name;
        private string m_DisplayName;

        /// <summary>
        /// The internal ID for this supported layer. This corresponds to the
        /// LAYERID attribute in the TRANSID_PACKAGE table. Refer to the TSSA Database
        /// Reference Guide for more information.
        /// </summary>
        public string ID
        {
            get { return this.m_ID; }
        }

        /// <summary>
        /// Provides the layer name as expected by IO Monitor. Also serves as the
        /// String value for the IO_TRANS_LAYER.IO_TRANS_COMP_DECL attribute.
        /// </summary>
        public string Name
        {
            get { return this.m_Name; }
        }

        /// <summary>
        /// A unique value to be displayed by IO Monitor. Typically, this will be the same
        /// as the Name, unless a conflict exists.
        /// </summary>
        public string DisplayName
        {
            get { return this.m_DisplayName; }
        }

        /// <summary>
        /// Creates an instance of the SupportedLayer class.
        /// </summary>
        /// <param name="ID">Internal ID</param>
        /// <param name="Name">Layer Name</param>
        /// <param name="DisplayName">Display name for IO Monitor</param>
        public SupportedLayer(string ID, string Name, string DisplayName)
        {
            // The values are stored as given and are never checked for uniqueness here, even
            // though DisplayName is meant to be unique.
            this.m_ID = ID;
            this.m_Name = Name;
            this.m_DisplayName = DisplayName;
        }
    }
}
