/*
 * Holds a typed DataSet with a single table, Sources, which has one row for each message source: a
 * display name and five flags. The constructor names the set and adds the table, so that the
 * inherited ReadXml and WriteXml, which IOMonitorSettings calls, fill and save this table.
 * GetRowType and NewRowFromBuilder make NewRow and Rows.Find hand back SourcesRow objects, which
 * AddSourcesRow and FindBySource then cast, and whose getters read cells by column name.
 */
namespace Agilent.TMFramework.InstrumentIO.Tracing
{
    using System;
    using System.Data;

    /// <summary>
    /// Typed DataSet of the user's choices for each message source (layer), kept in the settings
    /// file.
    /// </summary>
    internal class OptionSources : DataSet
    {
        private SourcesDataTable m_sources;

        public OptionSources()
        {
            this.DataSetName = "OptionSources";
            this.m_sources = new SourcesDataTable();
            // The table must be in Tables for ReadXml to load rows into it and for WriteXml to
            // write them; a table kept only in the field would be left out of the file.
            this.Tables.Add(this.m_sources);
        }

        public SourcesDataTable Sources
        {
            get { return this.m_sources; }
        }

        /// <summary>
        /// One row a source, keyed by Source.
        /// </summary>
        internal class SourcesDataTable : DataTable
        {
            public SourcesDataTable()
                : base("Sources")
            {
                DataColumn source = this.Columns.Add("Source", typeof(string));
                this.Columns.Add("DisplayName", typeof(string));
                this.Columns.Add("Monitor", typeof(bool));
                this.Columns.Add("Capture", typeof(bool));
                this.Columns.Add("Display", typeof(bool));
                this.Columns.Add("Log", typeof(bool));
                this.Columns.Add("CrashFilter", typeof(bool));
                // With Source as the primary key, Rows.Find can look up a row by source name, and
                // adding a second row with the same Source throws a ConstraintException.
                this.PrimaryKey = new DataColumn[] { source };
            }

            /// <summary>
            /// Gives null when no row has this Source.
            /// </summary>
            public SourcesRow FindBySource(string source)
            {
                return (SourcesRow)this.Rows.Find(source);
            }

            public SourcesRow AddSourcesRow(string source, string displayName, bool monitor,
                                            bool capture, bool display, bool log, bool crashFilter)
            {
                SourcesRow row = (SourcesRow)this.NewRow();
                // The ItemArray values go to the columns by position, so their order must match
                // the order of the Columns.Add calls in the constructor.
                row.ItemArray = new object[] { source, displayName, monitor, capture, display, log, crashFilter };
                this.Rows.Add(row);
                return row;
            }

            protected override Type GetRowType()
            {
                return typeof(SourcesRow);
            }

            /// <summary>
            /// Without this override NewRow would build a plain DataRow, and the cast in
            /// AddSourcesRow would fail.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new SourcesRow(builder);
            }
        }

        internal class SourcesRow : DataRow
        {
            internal SourcesRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public bool Monitor
            {
                // Unboxing throws if the cell holds DBNull, for example in a row read from a file
                // that has no Monitor value.
                get { return (bool)this["Monitor"]; }
            }

            public string DisplayName
            {
                get { return (string)this["DisplayName"]; }
            }
        }
    }
}
