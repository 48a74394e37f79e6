using DatabaseSchemaReader;
using KSContracts;
using MitaVel;
using System.Data;

namespace KSClientDAO
{
    /// <summary>
    /// Data access to one client database: the public surface of DbProvider, which every
    /// provider-specific repository (SqlClient, Npgsql, Oracle, OleDb, Odbc) derives from.
    /// DbFactory hands these out by the connection's data provider.
    /// </summary>
    public interface IDbRepository
    {
        IEventExecutionContext ExecutionContext { get; set; }

        void FillConnPropertiesFromConfigFile();
        IDataReader ExecuteCommand(string _connStr, ClientConnection clientConnection, string queryString);
        void CloseConnection();
        string GetDistinctColumnQuery(string columnName, string tableName);
        string GetMultiColumnQuery(string[] columnNames, string tableName);
        string GetConnectionString(ClientConnection conn);
        bool CheckTableExists(string tableName, string connectionString);
        int Upsert(DataTable table, string connectionString, EmailTransport emailTransport);
        bool TestConnection(ClientConnection conn);
        DatabaseReader GetDatabaseReader();
    }
}
