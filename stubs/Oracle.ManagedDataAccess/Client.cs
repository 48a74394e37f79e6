// Stand-in for Oracle.ManagedDataAccess.Client (Oracle's ADO.NET provider, not served; no Oracle
// server here). The types KSClientDAO uses exist, and opening a connection fails the way an
// unreachable Oracle server does, so nothing is ever read or written.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Oracle.ManagedDataAccess.Client
{
    /// <summary>
    /// A connection here never opens: Open always throws OracleException and State stays Closed, so
    /// command execution always throws InvalidOperationException, unlike the real provider, which
    /// connects to the server named by Data Source.
    /// </summary>
    public sealed class OracleException : DbException
    {
        public OracleException(string message) : base(message)
        {
        }
    }

    public sealed class OracleConnectionStringBuilder : DbConnectionStringBuilder
    {
    }

    public sealed class OracleConnection : DbConnection
    {
        private string _connectionString;

        public OracleConnection()
        {
        }

        public OracleConnection(string connectionString)
        {
            _connectionString = connectionString;
        }

        public override string ConnectionString
        {
            get { return _connectionString; }
            set { _connectionString = value; }
        }

        public override string Database
        {
            get { return string.Empty; }
        }

        public override string DataSource
        {
            get
            {
                var builder = new DbConnectionStringBuilder();
                builder.ConnectionString = _connectionString ?? string.Empty;
                object source;
                return builder.TryGetValue("Data Source", out source) ? Convert.ToString(source) : string.Empty;
            }
        }

        public override string ServerVersion
        {
            get { throw new InvalidOperationException("Connection must be open for this operation"); }
        }

        public override ConnectionState State
        {
            get { return ConnectionState.Closed; }
        }

        /// <summary>No Oracle server can be reached from here.</summary>
        public override void Open()
        {
            throw new OracleException("Connection request timed out: the Oracle server '" + DataSource + "' could not be reached");
        }

        public override void Close()
        {
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new InvalidOperationException("Connection must be open for this operation");
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            throw new InvalidOperationException("Connection must be open for this operation");
        }

        protected override DbCommand CreateDbCommand()
        {
            throw new InvalidOperationException("Connection must be open for this operation");
        }
    }

    public sealed class OracleParameter
    {
        public OracleParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public string ParameterName { get; set; }
        public object Value { get; set; }
    }

    public sealed class OracleParameterCollection : List<OracleParameter>
    {
    }

    public sealed class OracleDataReader : IDisposable
    {
        private OracleDataReader()
        {
        }

        public DataTable GetSchemaTable()
        {
            throw new InvalidOperationException("Invalid operation on a closed object");
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Unlike the real OracleCommand, this type does not derive from DbCommand, and its parameter
    /// collection is a plain list rather than a DbParameterCollection.
    /// </summary>
    public sealed class OracleCommand : IDisposable
    {
        public OracleCommand(string commandText, OracleConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public string CommandText { get; set; }
        public OracleConnection Connection { get; set; }
        public OracleParameterCollection Parameters { get; } = new OracleParameterCollection();

        /// <summary>A command needs an open connection, which this stand-in never has.</summary>
        public int ExecuteNonQuery()
        {
            throw new InvalidOperationException("Connection must be open for this operation");
        }

        public OracleDataReader ExecuteReader()
        {
            throw new InvalidOperationException("Connection must be open for this operation");
        }

        public void Dispose()
        {
        }
    }
}
