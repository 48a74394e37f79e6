// Stand-in for CrystalDecisions.CrystalReports.Engine (the Crystal Reports renderer, not served).
// A document can be created and inspected empty, but no report engine is present: loading,
// verifying or exporting a report fails the way it does on a machine without the runtime.
using System;
using System.Collections;
using System.Collections.Generic;
using CrystalDecisions.Shared;

namespace CrystalDecisions.CrystalReports.Engine
{
    /// <summary>Raised for every operation that needs the report engine.</summary>
    public class EngineRuntimeMissingException : Exception
    {
        public EngineRuntimeMissingException(string what)
            : base("The Crystal Reports runtime is not installed; cannot " + what + ".")
        {
        }
    }

    public class ReportDocument : IDisposable
    {
        public string Name { get; set; } = string.Empty;
        public bool IsSubreport { get; protected set; }
        public ParameterFields ParameterFields { get; } = new ParameterFields();
        public DataDefinition DataDefinition { get; } = new DataDefinition();
        public Database Database { get; } = new Database();
        public Subreports Subreports { get; } = new Subreports();
        public DataSourceConnections DataSourceConnections { get; } = new DataSourceConnections();
        public ExportOptions ExportOptions { get; } = new ExportOptions();

        /// <summary>
        /// Always throws EngineRuntimeMissingException in this stub. The real Load opens the named
        /// report file, so here the document's tables, parameters and subreports stay empty.
        /// </summary>
        public void Load(string filename)
        {
            throw new EngineRuntimeMissingException("load report '" + filename + "'");
        }

        public void VerifyDatabase()
        {
            throw new EngineRuntimeMissingException("verify the report database");
        }

        public void Export()
        {
            throw new EngineRuntimeMissingException("export the report");
        }

        /// <summary>
        /// Always throws in this stub. The real method writes the report to the file in the given
        /// export format.
        /// </summary>
        public void ExportToDisk(ExportFormatType formatType, string fileName)
        {
            throw new EngineRuntimeMissingException("export the report to '" + fileName + "'");
        }

        public void Dispose()
        {
        }
    }

    public class ParameterFieldDefinition
    {
        public string Name { get; set; }
        public bool Linked { get; set; }

        public bool IsLinked()
        {
            return Linked;
        }
    }

    public class ParameterFieldDefinitions : IEnumerable<ParameterFieldDefinition>
    {
        private readonly List<ParameterFieldDefinition> _items = new List<ParameterFieldDefinition>();

        public int Count { get { return _items.Count; } }
        public ParameterFieldDefinition this[int index] { get { return _items[index]; } }

        public IEnumerator<ParameterFieldDefinition> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class DataDefinition
    {
        public ParameterFieldDefinitions ParameterFields { get; } = new ParameterFieldDefinitions();
    }

    public class Table
    {
        public string Name { get; set; }
        public string Location { get; set; }
        public TableLogOnInfo LogOnInfo { get; private set; } = new TableLogOnInfo();

        public void ApplyLogOnInfo(TableLogOnInfo logOnInfo)
        {
            LogOnInfo = logOnInfo;
        }

        /// <summary>Without an engine no table can be reached.</summary>
        public bool TestConnectivity()
        {
            return false;
        }
    }

    /// <summary>
    /// Nothing ever adds a table, so this collection is always empty. In the real library it lists
    /// the tables of the loaded report.
    /// </summary>
    public class Tables : IEnumerable<Table>
    {
        private readonly List<Table> _items = new List<Table>();

        public int Count { get { return _items.Count; } }
        public Table this[int index] { get { return _items[index]; } }

        public IEnumerator<Table> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Database
    {
        public Tables Tables { get; } = new Tables();
    }

    public class Subreports : IEnumerable<ReportDocument>
    {
        private readonly List<ReportDocument> _items = new List<ReportDocument>();

        public int Count { get { return _items.Count; } }

        public IEnumerator<ReportDocument> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class DataSourceConnections : IEnumerable<IConnectionInfo>
    {
        private readonly List<IConnectionInfo> _items = new List<IConnectionInfo>();

        public int Count { get { return _items.Count; } }
        public IConnectionInfo this[int index] { get { return _items[index]; } }

        public IEnumerator<IConnectionInfo> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
