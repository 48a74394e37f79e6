/*
 * Loads, saves, duplicates and deletes query definitions through stored procedures on the
 * inherited connection string, mapping reader rows onto Query objects. Each public method opens
 * its own SqlConnection and closes it in finally, except GetEventDefinitionByQueryID, which uses
 * the connection its caller passes in. Column lists, tables, links, filters and SQL text go
 * through protectString on write and readProtectedString on read, both keyed by the query's Ukey.
 * SaveQuery generates the SQL text with SQLGenerator unless an override is set, then writes the
 * row in a transaction. For an existing query, the same transaction also updates the event
 * definitions and chart parameters that depend on it before commit.
 */
using KSContracts;
using KSContracts.KSDAO;
using MitaVel;
using KSEnum;
using GarbeTec;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace KSDAO
{
	/// <summary>
	/// Query data access; most logging goes under _class, while the private helpers and a few
	/// methods log under _className, so entries from this type appear under two source names.
	/// </summary>
	public class QueriesDAO : KSDAOBase, IQueriesDAO
	{
		/// <summary>
		/// Logging source name used by most public methods here; it is not the class name set in
		/// the constructor.
		/// </summary>
		private static string _class = "SQLGenerator";
		/// <summary>
		/// Used only by SaveQuery, to load the client connection details that SQL generation needs.
		/// </summary>
		private ConnectionDAO _connectionDAO;
		/// <summary>
		/// Used by UpdateChartParameterByQueryId to find the charts that are built on a query.
		/// </summary>
		private readonly ReportDAO _reportDao;
		public QueriesDAO(IKSLogger logger)
			: base(logger)
		{
			_className = "QueriesDAO";
			_connectionDAO = new ConnectionDAO(logger);
			_reportDao = new ReportDAO(logger);
		}

		/// <summary>
		/// Runs dbo.getListOfQueries for app.Id and builds one Query per row. A row that fails to
		/// map is logged and skipped, so the list can be shorter than the result set. No rows
		/// yields an empty list, not null. Application.Id comes from the argument rather than the
		/// row, and both Text and Description are filled from appName.
		/// </summary>
		public List<Query> GetListOfQueries(KS_Application app)
		{
			List<Query> list = new List<Query>();
			string methodName = "GetListOfQueries";
			SqlDataReader sqlDataReader = null;
			SqlConnection sqlConnection = null;
			try
			{
				_logger.EntryMessage(_class, methodName);
				sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
				SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getListOfQueries", sqlConnection);
				sqlCommand.Parameters.Add("@applicationID", SqlDbType.Int).Value = app.Id;
				sqlDataReader = sqlCommand.ExecuteReader();
				if (sqlDataReader.HasRows)
				{
					// The using disposes the reader after the loop, so finally sees IsClosed and
					// skips Close. When there are no rows, the reader is not disposed here and
					// finally closes it instead.
					using (sqlDataReader)
					{
						while (sqlDataReader.Read())
						{
							// This per-row try keeps one bad row from aborting the whole list;
							// only errors outside the loop reach the outer catch and are rethrown.
							try
							{
								Query query = new Query();
								query.Id = readInt(sqlDataReader, "ID", -1);
								query.Description = readString(sqlDataReader, "Description", "");
								query.Type = KSEntity.EntityTypes.KSSQLSERVERQUERY;
								query.Application.Id = app.Id;
								query.Application.Text = readString(sqlDataReader, "appName", "");
								query.Application.Description = readString(sqlDataReader, "appName", "");
								query.Active = readBoolean(sqlDataReader, "active", false);
								query.Epak_id = readInt(sqlDataReader, "epak_id", -1);
								query.Ukey = readString(sqlDataReader, "ukey", "");
								// Tables, parameters and column definitions are filled only when
								// the row's ukey is empty. Rows with a ukey keep whatever defaults
								// Query gives those properties.
								if (string.IsNullOrEmpty(query.Ukey))
								{
									query.SelectedTablesDB = readString(sqlDataReader, "Selected_Tables", "");
									query.ParametersDB = readString(sqlDataReader, "Parameters", "");
									// Column names and aliases go through readProtectedString with
									// the row's ukey, while style, type and unique flags are
									// stored as plain strings.
									string columnsDB = readProtectedString(sqlDataReader, query.Ukey, "columns");
									string columnAliasesDB = readProtectedString(sqlDataReader, query.Ukey, "columns_text");
									string columnStylesDB = readString(sqlDataReader, "columns_style", "");
									string columnTypesDB = readString(sqlDataReader, "columns_type", "");
									string columnUniquesDB = readString(sqlDataReader, "columns_unique", "");
									query.setColumnDefinitions(columnsDB, columnAliasesDB, columnStylesDB, columnTypesDB, columnUniquesDB);
								}
								list.Add(query);
							}
							catch (Exception ex)
							{
								_logger.Error(_class, "GetListOfQueries", ex);
							}
						}
					}
				}

				return list;

			}
			catch (Exception ex2)
			{
				// Logs the full exception text and rethrows, after finally has closed the reader
				// and connection.
				_logger.Error(_class, methodName, ex2.ToString());
				throw ex2;
			}
			finally
			{
				if (sqlDataReader != null && !sqlDataReader.IsClosed)
				{
					sqlDataReader.Close();
				}
				KSSQLHelper.CloseSQLConnection(sqlConnection);
				_logger.ExitMessage(_class, methodName);
			}
		}

		/// <summary>
		/// Same row mapping as GetListOfQueries, filtered by connection id through
		/// dbo.getQueriesByConnectionId, but it fills no description or application fields.
		/// </summary>
		public List<Query> GetQueriesByConnectionId(int connectionId)
		{
			List<Query> list = new List<Query>();
			string methodName = "GetQueriesByConnectionId";
			SqlDataReader sqlDataReader = null;
			SqlConnection sqlConnection = null;
			try
			{
				_logger.EntryMessage(_class, methodName);
				sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
				SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getQueriesByConnectionId", sqlConnection);
				sqlCommand.Parameters.Add("@connection_id", SqlDbType.Int).Value = connectionId;
				sqlDataReader = sqlCommand.ExecuteReader();
				if (sqlDataReader.HasRows)
				{
					using (sqlDataReader)
					{
						while (sqlDataReader.Read())
						{
							try
							{
								Query query = new Query();
								query.Id = readInt(sqlDataReader, "ID", -1);
								query.Type = KSEntity.EntityTypes.KSSQLSERVERQUERY;
								query.Active = readBoolean(sqlDataReader, "active", false);
								query.Epak_id = readInt(sqlDataReader, "epak_id", -1);
								query.Ukey = readString(sqlDataReader, "ukey", "");
								// As in GetListOfQueries, the table, parameter and column strings
								// are filled only for rows whose ukey is empty.
								if (string.IsNullOrEmpty(query.Ukey))
								{
									query.SelectedTablesDB = readString(sqlDataReader, "Selected_Tables", "");
									query.ParametersDB = readString(sqlDataReader, "Parameters", "");
									string columnsDB = readProtectedString(sqlDataReader, query.Ukey, "columns");
									string columnAliasesDB = readProtectedString(sqlDataReader, query.Ukey, "columns_text");
									string columnStylesDB = readString(sqlDataReader, "columns_style", "");
									string columnTypesDB = readString(sqlDataReader, "columns_type", "");
									string columnUniquesDB = readString(sqlDataReader, "columns_unique", "");
									query.setColumnDefinitions(columnsDB, columnAliasesDB, columnStylesDB, columnTypesDB, columnUniquesDB);
								}
								list.Add(query);
							}
							catch (Exception ex)
							{
								_logger.Error(_class, methodName, ex);
							}
						}
					}
				}


				return list;

			}
			catch (Exception ex2)
			{
				_logger.Error(_class, methodName, ex2.ToString());
				throw ex2;
			}
			finally
			{
				if (sqlDataReader != null && !sqlDataReader.IsClosed)
				{
					sqlDataReader.Close();
				}
				KSSQLHelper.CloseSQLConnection(sqlConnection);
				_logger.ExitMessage(_class, methodName);
			}
		}

		/// <summary>
		/// Key check in front of the one-argument overload. When the query has a Ukey, the supplied
		/// key must be non-empty. It is AES-decrypted, trimmed and re-encrypted with
		/// KSCrypt.EncryptUKey, then compared with the trimmed stored Ukey. An empty key and a
		/// wrong key both throw the same message. A query without a Ukey skips the check and
		/// ignores key.
		/// </summary>
		public Query GetQueryDetails(Query inQuery, string key)
		{
			string methodName = "GetQueryDetails";
			_logger.EntryMessage(_class, methodName);
			try
			{
				if (inQuery == null)
				{
					throw new Exception("Query is null in getQueryDetails");
				}

				if (!string.IsNullOrEmpty(inQuery.Ukey))
				{
					if (string.IsNullOrEmpty(key))
					{
						throw new Exception("Entered Key does not match.");
					}

					key = AESCryption.DecryptStringAES(key, null, null);
					key = key.Trim();
					if (!KSCrypt.EncryptUKey(key).Equals(inQuery.Ukey.Trim()))
					{
						throw new Exception("Entered Key does not match.");
					}
				}
			}
			catch (Exception ex)
			{
				_logger.Error(_class, methodName, ex.ToString());
				throw ex;
			}

			// Exit is logged before delegating; the overload logs its own entry and exit, so one
			// call produces two entry/exit pairs.
			_logger.ExitMessage(_class, methodName);
			return GetQueryDetails(inQuery);
		}

		/// <summary>
		/// Reads dbo.getQueryDetails for inQuery.Id into a new Query and returns that object, not
		/// inQuery. Id is copied before reading, so a missing row still returns a Query with that
		/// Id and no other fields set from the row. If several rows come back, each overwrites the
		/// previous one, so the last row wins.
		/// </summary>
		public Query GetQueryDetails(Query inQuery)
		{
			string methodName = "GetQueryDetails";
			SqlDataReader sqlDataReader = null;
			Query query = new Query();
			SqlConnection sqlConnection = null;
			try
			{
				_logger.EntryMessage(_class, methodName);
				if (inQuery == null)
				{
					throw new Exception("Query is null in getQueryDetails");
				}

				sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
				SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getQueryDetails", sqlConnection);
				sqlCommand.Parameters.Add("@id", SqlDbType.Int).Value = inQuery.Id;
				sqlDataReader = sqlCommand.ExecuteReader();
				query.Id = inQuery.Id;
				if (sqlDataReader.HasRows)
				{
					using (sqlDataReader)
					{
						while (sqlDataReader.Read())
						{
							// isNew is cleared only when a row is actually read.
							query.isNew = false;
							query.Description = readString(sqlDataReader, "description", "");
							query.Display = readString(sqlDataReader, "display", "");
							query.Active = readBoolean(sqlDataReader, "active", false);
							query.Notes = readString(sqlDataReader, "notes", "");
							query.CreateDate = readDateTime(sqlDataReader, "created_dt");
							query.CreatedBy = readString(sqlDataReader, "created_user", "");
							query.ModifiedDate = readDateTime(sqlDataReader, "changed_dt");
							query.ModifiedBy = readString(sqlDataReader, "changed_user", "");
							query.ConnectionId = readInt(sqlDataReader, "connection_id", -1);
							query.DistinctRows = readBoolean(sqlDataReader, "distinct_rows", false);
							query.Application.Name = readString(sqlDataReader, "appName", "");
							query.Application.Description = readString(sqlDataReader, "appName", "");
							// Ukey must be read before every readProtectedString call below,
							// because each of them takes it as the key.
							query.Ukey = readString(sqlDataReader, "ukey", "");
							query.Epak_id = readInt(sqlDataReader, "epak_id", -1);
							query.SelectedTablesDB = readProtectedString(sqlDataReader, query.Ukey, "tablelist");
							string columnsDB = readProtectedString(sqlDataReader, query.Ukey, "columns");
							string columnAliasesDB = readProtectedString(sqlDataReader, query.Ukey, "columns_text");
							string columnStylesDB = readString(sqlDataReader, "columns_style", "");
							string columnTypesDB = readString(sqlDataReader, "columns_type", "");
							string columnUniquesDB = readString(sqlDataReader, "columns_unique", "");
							query.setColumnDefinitions(columnsDB, columnAliasesDB, columnStylesDB, columnTypesDB, columnUniquesDB);
							string sortingDB = readString(sqlDataReader, "sorting", "");
							query.SortingDB = sortingDB;
							query.LinksDB = readProtectedString(sqlDataReader, query.Ukey, "links");
							// The reader's string indexer throws if the result set has no column
							// of that name, so these lookups require the procedure to return both
							// link override columns.
							if (sqlDataReader["linkoverride"] != null)
							{
								query.LinkOverride = readBoolean(sqlDataReader, "linkoverride", false);
							}

							if (sqlDataReader["linkoverridedata"] != null)
							{
								query.LinkOverrideData = readProtectedString(sqlDataReader, query.Ukey, "linkoverridedata");
							}

							query.HavingFiltersDB = readProtectedString(sqlDataReader, query.Ukey, "filterhaving");
							query.WhereFiltersDB = readProtectedString(sqlDataReader, query.Ukey, "filter");
							// Builds the table label stamped on every filter: the first
							// comma-separated entry of Selected_Tables, followed by a space and
							// UniqueColumnTable when the two differ. For example, tables
							// "Orders,Customers" with UniqueColumnTable "o" give "Orders o", while
							// UniqueColumnTable "Orders" gives "Orders". It stays after the table,
							// column and filter strings are read so that both filter lists are
							// stamped from the loaded data.
							var tableName = query.Selected_Tables.ToString().Split(',')[0];
							tableName = tableName == query.UniqueColumnTable ? tableName : tableName + " " + query.UniqueColumnTable;
							query.FilterList.ForEach(item => item.Table = tableName);
							query.HavingFilters.ForEach(item => item.Table = tableName);
							query.ParametersDB = readProtectedString(sqlDataReader, query.Ukey, "parameters");
							query.ChangesDB = readString(sqlDataReader, "changes", "");
							query.SqlText = readProtectedString(sqlDataReader, query.Ukey, "sql");
							query.SqlOverride = readBoolean(sqlDataReader, "sqloverride", false);
							query.SqlOverrideText = readProtectedString(sqlDataReader, query.Ukey, "sqloverridedata");
						}
					}
				}


				return query;

			}
			catch (Exception ex)
			{
				_logger.Error(_class, methodName, ex.ToString());
				throw ex;
			}
			finally
			{
				if (sqlDataReader != null && !sqlDataReader.IsClosed)
				{
					sqlDataReader.Close();
				}
				KSSQLHelper.CloseSQLConnection(sqlConnection);
				_logger.ExitMessage(_class, methodName);
			}
		}

		public int SaveQuery(Query q)
		{
			string methodName = "SaveQuery";
			SqlTransaction transaction = null;
			SqlConnection sqlConnection = null;
			try
			{
				_logger.EntryMessage(_class, methodName);
				if (q == null)
				{
					throw new Exception("Query is null in saveQuery");
				}

				sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
				string rawText = "";
				if (!q.SqlOverride)
				{
					ClientConnection clientConnection = new ClientConnection();
					clientConnection.Id = q.ConnectionId;
					// Connection details are loaded before the transaction starts, so this read is
					// not part of the save transaction.
					_connectionDAO.GetConnectionDetails(clientConnection);
					rawText = GenerateSQL(q, clientConnection);
				}

				SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.saveQuery", sqlConnection);
				// A command on a connection with a pending local transaction must have its
				// Transaction set, which is why the command is enlisted right after
				// BeginTransaction.
				transaction = sqlConnection.BeginTransaction("Query Save Transaction");
				sqlCommand.Connection = sqlConnection;
				sqlCommand.Transaction = transaction;
				sqlCommand.Parameters.Add("@isNew", SqlDbType.Int).Value = q.isNew;
				sqlCommand.Parameters.Add("@KSVersion", SqlDbType.NVarChar).Value = _ksVersion;
				// New queries send -1 as @queryID, and the procedure's scalar result later becomes
				// their Id.
				if (q.isNew)
				{
					q.Id = -1;
				}

				sqlCommand.Parameters.Add("@queryID", SqlDbType.Int).Value = q.Id;
				sqlCommand.Parameters.Add("@user", SqlDbType.NVarChar).Value = q.isNew ? q.CreatedBy : q.ModifiedBy;
				sqlCommand.Parameters.Add("@applicationID", SqlDbType.Int).Value = q.Application.Id;
				sqlCommand.Parameters.Add("connectionID", SqlDbType.Int).Value = q.ConnectionId;
				sqlCommand.Parameters.Add("@active", SqlDbType.Int).Value = q.ActiveDB;
				sqlCommand.Parameters.Add("@distinct_rows", SqlDbType.Int).Value = q.DistinctDB;
				// Description and Display back each other up. Description "" with Display "Sales"
				// stores "Sales" for both, and Description "Sales" with Display "" does the same.
				// When both are empty, both are sent as "".
				if (string.IsNullOrEmpty(q.Description))
				{
					q.Description = ((!string.IsNullOrEmpty(q.Display)) ? q.Display : "");
				}

				sqlCommand.Parameters.Add("@description", SqlDbType.NVarChar).Value = q.Description;
				if (string.IsNullOrEmpty(q.Display))
				{
					q.Display = q.Description;
				}

				sqlCommand.Parameters.Add("@display", SqlDbType.NVarChar).Value = q.Display;
				sqlCommand.Parameters.Add("@notes", SqlDbType.NVarChar).Value = q.Notes;
				sqlCommand.Parameters.Add("@type", SqlDbType.Int).Value = 3;
				sqlCommand.Parameters.Add("@multiple", SqlDbType.Int).Value = 0;
				// An empty or missing table list is stored as NULL rather than as a protected
				// empty string.
				if (q.SelectedTables == null || q.SelectedTables.Count == 0)
				{
					sqlCommand.Parameters.Add("@tablelist", SqlDbType.VarChar).Value = DBNull.Value;
				}
				else
				{
					sqlCommand.Parameters.Add("@tablelist", SqlDbType.VarChar).Value = protectString(q.Ukey, q.SelectedTablesDB);
				}

				// The null-safe unique column name is also passed later to
				// UpdateEventdefinitionByQueryID.
				string value = q.UniqueColumnName == null ? "" : q.UniqueColumnName;
				sqlCommand.Parameters.Add("@unique_column", SqlDbType.VarChar).Value = value;
				sqlCommand.Parameters.Add("@unique_type", SqlDbType.Int).Value = q.UniqueColumnType;
				// With no columns, all five column parameters are sent as NULL together, so the
				// stored column strings stay in step.
				if (q.ColumnList == null || q.ColumnList.Count == 0)
				{
					sqlCommand.Parameters.Add("@columns", SqlDbType.VarChar).Value = DBNull.Value;
					sqlCommand.Parameters.Add("@columns_style", SqlDbType.VarChar).Value = DBNull.Value;
					sqlCommand.Parameters.Add("@columns_type", SqlDbType.VarChar).Value = DBNull.Value;
					sqlCommand.Parameters.Add("@columns_text", SqlDbType.NVarChar).Value = DBNull.Value;
					sqlCommand.Parameters.Add("@columns_unique", SqlDbType.VarChar).Value = DBNull.Value;
				}
				else
				{
					sqlCommand.Parameters.Add("@columns", SqlDbType.VarChar).Value = protectString(q.Ukey, q.ColumnsDB);
					sqlCommand.Parameters.Add("@columns_style", SqlDbType.VarChar).Value = q.ColumnStylesDB;
					sqlCommand.Parameters.Add("@columns_type", SqlDbType.VarChar).Value = q.ColumnTypesDB;
					sqlCommand.Parameters.Add("@columns_text", SqlDbType.NVarChar).Value = protectString(q.Ukey, q.ColumnAliasesDB);
					sqlCommand.Parameters.Add("@columns_unique", SqlDbType.VarChar).Value = q.ColumnUniquesDB;
				}

				sqlCommand.Parameters.Add("@sorting", SqlDbType.VarChar).Value = q.SortingDB;
				sqlCommand.Parameters.Add("@sql", SqlDbType.NVarChar).Value = protectString(q.Ukey, rawText);
				sqlCommand.Parameters.Add("@sqloverride", SqlDbType.Int).Value = q.SqlOverride;
				// A null override text or link override data is stored as a plain "", without
				// protectString.
				sqlCommand.Parameters.Add("@sqloverridedata", SqlDbType.NVarChar).Value = ((q.SqlOverrideText == null) ? "" : protectString(q.Ukey, q.SqlOverrideText));
				sqlCommand.Parameters.Add("@links", SqlDbType.VarChar).Value = protectString(q.Ukey, q.LinksDB);
				sqlCommand.Parameters.Add("@linkoverride", SqlDbType.VarChar).Value = q.LinkOverrideDB;
				sqlCommand.Parameters.Add("@linkoverridedata", SqlDbType.VarChar).Value = ((q.LinkOverrideData == null) ? "" : protectString(q.Ukey, q.LinkOverrideData));
				sqlCommand.Parameters.Add("@filters", SqlDbType.VarChar).Value = protectString(q.Ukey, q.WhereFiltersDB);
				sqlCommand.Parameters.Add("@havingfilters", SqlDbType.VarChar).Value = protectString(q.Ukey, q.HavingFiltersDB);
				sqlCommand.Parameters.Add("@parameters", SqlDbType.NVarChar).Value = q.ParametersDB;
				sqlCommand.Parameters.Add("@changes", SqlDbType.NVarChar).Value = q.ChangesDB;
				// The cast requires the procedure to return an int scalar; a null or differently
				// typed result throws, which rolls back and returns -1.
				int num = (int)sqlCommand.ExecuteScalar();
				if (q.isNew)
				{
					q.Id = num;
				}

				// Dependent updates run only for existing queries and share the transaction, so a
				// failure in either one rolls back the query row too.
				if (q.Id > 0 && !q.isNew)
				{
					UpdateEventdefinitionByQueryID(q.Id, value, q.UniqueColumnType, transaction, sqlConnection);
					UpdateChartParameterByQueryId(q, transaction, sqlConnection);
				}

				transaction.Commit();
				return q.Id;
			}
			catch (Exception ex)
			{
				_logger.Error(_class, methodName, ex.ToString());
				try
				{
					transaction.Rollback();
					return -1;
				}
				catch (Exception ex2)
				{
					_logger.Error(_className, methodName, ex2);
					throw ex2;
				}
			}
			finally
			{
				KSSQLHelper.CloseSQLConnection(sqlConnection);
				_logger.ExitMessage(_class, methodName);
			}
		}

		/// <summary>
		/// Pushes the query's unique column name and type to its event definitions, using the
		/// caller's connection and transaction. The scalar result is converted but not used. Errors
		/// are rethrown so that SaveQuery rolls back.
		/// </summary>
		private void UpdateEventdefinitionByQueryID(int queryDefinitionID, string uniqueColumnValue, int uniqueType, SqlTransaction transaction, SqlConnection con)
		{
			string methodName = "UpdateEventdefinitionByQueryID";
			try
			{
				_logger.EntryMessage(_className, methodName);
				SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.updateEventUniqueIDByQueryID", con);
				sqlCommand.Parameters.Clear();
				sqlCommand.Parameters.Add("@queryDefinitionID", SqlDbType.Int).Value = queryDefinitionID;
				sqlCommand.Parameters.Add("@uniqueColumnValue", SqlDbType.NVarChar).Value = uniqueColumnValue;
				sqlCommand.Parameters.Add("@uniqueTypeValue", SqlDbType.Int).Value = uniqueType;
				sqlCommand.Transaction = transaction;
				Convert.ToInt32(sqlCommand.ExecuteScalar());
			}
			catch (Exception ex)
			{
				_logger.Error(_className, methodName, ex.ToString());
				throw ex;
			}
			finally
			{
				_logger.ExitMessage(_className, methodName);
			}
		}

		/// <summary>
		/// Compares the unique columns stored for this Id with those on queryDefinition. When they
		/// differ, it returns the event definitions that reference the query; otherwise it returns
		/// an empty list. An Id of 0 or less returns an empty list without touching the database.
		/// </summary>
		public List<EventDefinition> ValidationPreviousSaveQuery(Query queryDefinition)
		{
			string methodName = "ValidationPreviousSaveQuery";
			SqlDataReader sqlDataReader = null;
			Query query = new Query();
			SqlConnection sqlConnection = null;
			try
			{
				if (queryDefinition.Id > 0)
				{
					_logger.EntryMessage(_class, methodName);
					if (queryDefinition == null)
					{
						throw new Exception("Query is null in ValidationPreviousSaveQuery");
					}

					sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
					SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getQueryDetails", sqlConnection);
					sqlCommand.Parameters.Add("@id", SqlDbType.Int).Value = queryDefinition.Id;
					sqlDataReader = sqlCommand.ExecuteReader();
					query.Id = queryDefinition.Id;
					if (sqlDataReader.HasRows)
					{
						using (sqlDataReader)
						{
							while (sqlDataReader.Read())
							{
								// Only the ukey and column strings are read, since the comparison
								// below needs nothing else.
								query.Ukey = readString(sqlDataReader, "ukey", "");
								string columnsDB = readProtectedString(sqlDataReader, query.Ukey, "columns");
								string columnAliasesDB = readProtectedString(sqlDataReader, query.Ukey, "columns_text");
								string columnStylesDB = readString(sqlDataReader, "columns_style", "");
								string columnTypesDB = readString(sqlDataReader, "columns_type", "");
								string columnUniquesDB = readString(sqlDataReader, "columns_unique", "");
								query.setColumnDefinitions(columnsDB, columnAliasesDB, columnStylesDB, columnTypesDB, columnUniquesDB);
							}
						}
					}
					// If no row was read, the stored side is a Query with no column definitions
					// set.
					if (!query.IsEquals(query.GetUniqueColumns(), queryDefinition.GetUniqueColumns()))
					{
						// The event lookup runs on this method's connection, which finally closes
						// after the lookup returns.
						return GetEventDefinitionByQueryID(queryDefinition.Id, sqlConnection);
					}
				}

				return new List<EventDefinition>();
			}
			catch (Exception ex)
			{
				_logger.Error(_class, methodName, ex.ToString());
				throw ex;
			}
			finally
			{
				if (sqlDataReader != null && !sqlDataReader.IsClosed)
				{
					sqlDataReader.Close();
				}
				KSSQLHelper.CloseSQLConnection(sqlConnection);
				_logger.ExitMessage(_class, methodName);
			}
		}

		/// <summary>
		/// Reads the event definitions linked to a query on a connection the caller owns, and
		/// neither opens nor closes it. A negative id throws, but 0 is accepted. No rows yields an
		/// empty list.
		/// </summary>
		public List<EventDefinition> GetEventDefinitionByQueryID(int queryDefinitionId, SqlConnection con)
		{
			string methodName = "GetEventDefinitionByQueryID";
			SqlDataReader sqlDataReader = null;
			List<EventDefinition> list = new List<EventDefinition>();
			try
			{
				_logger.EntryMessage(_class, methodName);
				if (queryDefinitionId < 0)
				{
					throw new Exception("Query ID is not valid in GetEventDefinitionByQueryID");
				}

				SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getEventDefinitionByQueryID", con);
				sqlCommand.Parameters.Add("@queryID", SqlDbType.Int).Value = queryDefinitionId;
				sqlDataReader = sqlCommand.ExecuteReader();
				if (sqlDataReader.HasRows)
				{
					using (sqlDataReader)
					{
						while (sqlDataReader.Read())
						{
							EventDefinition eventDefinition = new EventDefinition();
							eventDefinition.Text = readString(sqlDataReader, "description", "");
							eventDefinition.Active = readBoolean(sqlDataReader, "active", false);
							eventDefinition.Notes = readString(sqlDataReader, "notes", "");
							eventDefinition.CreateDate = readDateTime(sqlDataReader, "created_dt");
							eventDefinition.CreatedBy = readString(sqlDataReader, "created_user", "");
							eventDefinition.ModifiedDate = readDateTime(sqlDataReader, "changed_dt");
							eventDefinition.ModifiedBy = readString(sqlDataReader, "changed_user", "");
							eventDefinition.Created_version = readString(sqlDataReader, "created_version", "");
							eventDefinition.Modified_version = readString(sqlDataReader, "changed_version", "");
							eventDefinition.Application.Text = readString(sqlDataReader, "application", "");
							list.Add(eventDefinition);
						}
					}
				}

				return list;

			}
			catch (Exception ex)
			{
				_logger.Error(_class, methodName, ex.ToString());
				throw ex;
			}
			finally
			{
				if (sqlDataReader != null && !sqlDataReader.IsClosed)
				{
					sqlDataReader.Close();
				}
				_logger.ExitMessage(_class, methodName);
			}
		}

		/// <summary>
		/// For every chart built on the query, rebuilds and saves the chart's parameter list to
		/// match the query's parameters. When at least one chart exists, the caller's
		/// query.Parameters is replaced by a list parsed from ParametersDB through a scratch Query,
		/// so the charts follow the parameter string being saved.
		/// </summary>
		private void UpdateChartParameterByQueryId(Query query, SqlTransaction transaction, SqlConnection con)
		{
			Dictionary<int, List<KSReportParameter>> chartsByQueryId = _reportDao.GetChartsByQueryId(query.Id);
			if (chartsByQueryId.Count > 0)
			{
				Query query2 = new Query();
				query2.ParametersDB = query.ParametersDB;
				query.Parameters = query2.Parameters;
			}

			foreach (KeyValuePair<int, List<KSReportParameter>> item in chartsByQueryId)
			{
				List<KSReportParameter> chartParameters = GetChartParameters(query, item.Value);
				SaveChartParameters(item.Key, chartParameters, transaction, con);
			}
		}

		/// <summary>
		/// New chart parameters copy name, prompt and current value from the query parameter, with
		/// an empty default and the list parameter type.
		/// </summary>
		private KSReportParameter GetChartParamBasedOnQueryParam(QueryParameter queryParam)
		{
			KSReportParameter kSReportParameter = new KSReportParameter();
			kSReportParameter.Name = queryParam.Name;
			kSReportParameter.Prompt = queryParam.Prompt;
			kSReportParameter.Type = KSEntity.EntityTypes.KSCHART_PARAM_LIST;
			kSReportParameter.Default = "";
			kSReportParameter.Value = queryParam.Value;
			return kSReportParameter;
		}

		/// <summary>
		/// Result order follows query.Parameters. A chart parameter whose name matches
		/// (case-sensitive Equals) is kept unchanged, each unmatched query parameter gets a new
		/// chart parameter, and chart parameters with no query counterpart are dropped. For
		/// example, query parameters A,B and chart parameters B,C give a new A followed by the
		/// existing B.
		/// </summary>
		private List<KSReportParameter> GetChartParameters(Query query, List<KSReportParameter> originalChartParameters)
		{
			List<KSReportParameter> list = new List<KSReportParameter>();
			foreach (QueryParameter parameter in query.Parameters)
			{
				KSReportParameter kSReportParameter = (from rparam in originalChartParameters
													   where rparam.Name.Equals(parameter.Name)
													   select rparam).FirstOrDefault();
				if (kSReportParameter == null)
				{
					list.Add(GetChartParamBasedOnQueryParam(parameter));
				}
				else
				{
					list.Add(kSReportParameter);
				}
			}

			return list;
		}

		/// <summary>
		/// Uses a scratch KSReportParameter as a carrier: setting its ParameterList makes its *DB
		/// properties produce the name, value, type, default and prompt strings sent to
		/// dbo.updateChartParametersById. A negative scalar is treated as failure and thrown. On
		/// success the chart id is returned, not the scalar.
		/// </summary>
		private int SaveChartParameters(int id, List<KSReportParameter> reportParameters, SqlTransaction transaction, SqlConnection con)
		{
			string methodName = "SaveChartParameters";
			int num = -1;
			try
			{
				_logger.EntryMessage(_className, methodName);
				SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.updateChartParametersById", con);
				KSReportParameter kSReportParameter = new KSReportParameter();
				sqlCommand.Parameters.Clear();
				kSReportParameter.ParameterList = reportParameters;
				sqlCommand.Parameters.Add("@id", SqlDbType.Int).Value = id;
				sqlCommand.Parameters.Add("@parameter_names", SqlDbType.NVarChar).Value = kSReportParameter.ParameterNamesDB;
				sqlCommand.Parameters.Add("@parameter_values", SqlDbType.NVarChar).Value = kSReportParameter.ParameterValuesDB;
				sqlCommand.Parameters.Add("@parameter_types", SqlDbType.NVarChar).Value = kSReportParameter.ParameterTypesDB;
				sqlCommand.Parameters.Add("@parameter_defaults", SqlDbType.NVarChar).Value = kSReportParameter.ParameterDefaultsDB;
				sqlCommand.Parameters.Add("@parameter_prompts", SqlDbType.NVarChar).Value = kSReportParameter.ParameterPromptsDB;
				sqlCommand.Transaction = transaction;
				num = Convert.ToInt32(sqlCommand.ExecuteScalar());
				if (num < 0)
				{
					throw new Exception("Error while saving Chart Parameter.");
				}

				num = id;

				return num;

			}
			catch (Exception ex)
			{
				_logger.Error(_className, methodName, ex);
				throw ex;
			}
			finally
			{
				_logger.ExitMessage(_className, methodName);
			}
		}

		/// <summary>
		/// Rejects only Id 0 and returns the row count from ExecuteNonQuery. That count can be -1
		/// when the procedure turns off row counting.
		/// </summary>
		public int DeleteQuery(Query q)
		{
			SqlConnection sqlConnection = null;
			try
			{
				_logger.EntryMessage(_class, "DeleteQuery");
				if (q.Id == 0)
				{
					throw new Exception("Query id is not mentioned in DeleteQuery.");
				}

				sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
				SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.deleteQuery", sqlConnection);
				sqlCommand.Parameters.Add("@id", SqlDbType.Int).Value = q.Id;
				return sqlCommand.ExecuteNonQuery();
			}
			catch (Exception ex)
			{
				_logger.Error(_class, "DeleteQuery", ex);
				throw ex;
			}
			finally
			{
				KSSQLHelper.CloseSQLConnection(sqlConnection);
				_logger.ExitMessage(_class, "DeleteQuery");
			}
		}

		/// <summary>
		/// Builds the SQL text with SQLGenerator for the given client connection; forPreview is
		/// passed through unchanged. Generation errors are logged and swallowed, so callers receive
		/// an empty string, and SaveQuery then stores an empty protected SQL text.
		/// </summary>
		public string GenerateSQL(Query q, ClientConnection clientConn, bool forPreview = false)
		{
			string result = "";
			string methodName = "GenerateSQL";
			try
			{
				_logger.EntryMessage(_className, methodName);
				SQLGenerator sQLGenerator = new SQLGenerator(clientConn, q, forPreview, _logger);
				result = sQLGenerator.GetSQL();

				return result;

			}
			catch (Exception ex)
			{
				_logger.Error(_className, methodName, ex.ToString());
				return result;
			}
			finally
			{
				_logger.ExitMessage(_className, methodName);
			}
		}

		/// <summary>
		/// Only q.Id is read from the query; the procedure copies it into targetApplicationID for
		/// the user and returns the copy's ID as its scalar.
		/// </summary>
		public int DuplicateQuery(Query q, int targetApplicationID, KSUser user)
		{
			string methodName = "DuplicateQuery";
			SqlConnection sqlConnection = null;
			try
			{
				_logger.EntryMessage(_class, methodName);
				if (q == null)
				{
					throw new Exception("Query is null in duplicateQuery");
				}

				sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
				SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.duplicateQuery", sqlConnection);
				sqlCommand.Parameters.Add("@queryID", SqlDbType.Int).Value = q.Id;
				sqlCommand.Parameters.Add("@KSVersion", SqlDbType.NVarChar).Value = _ksVersion;
				sqlCommand.Parameters.Add("@userID", SqlDbType.Int).Value = user.Id;
				sqlCommand.Parameters.Add("@applicationID", SqlDbType.Int).Value = targetApplicationID;
				int num = Convert.ToInt32(sqlCommand.ExecuteScalar());
				_logger.Info(_className, methodName, "dbo.duplicateQuery call successful. Duplicate Query created, ID = " + num);
				return num;
			}
			catch (Exception ex)
			{
				_logger.Error(_class, methodName, ex.ToString());
				throw ex;
			}
			finally
			{
				KSSQLHelper.CloseSQLConnection(sqlConnection);
				_logger.ExitMessage(_class, methodName);
			}
		}

		/// <summary>
		/// Applies the stored event parameters for this event and query to the query object by
		/// calling EventQueryLink.setParameters once per row. The link object itself is discarded
		/// each time. With no rows the query is left unchanged. The method logs under the name
		/// GetEventParameters.
		/// </summary>
		public void FillQueryParameters(int eventId, Query query)
		{
			string methodName = "GetEventParameters";
			SqlDataReader sqlDataReader = null;
			SqlConnection sqlConnection = null;
			try
			{
				_logger.EntryMessage(_className, methodName);
				sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
				SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getEventParameters", sqlConnection);
				sqlCommand.Parameters.Add("@event_id", SqlDbType.Int).Value = eventId;
				sqlCommand.Parameters.Add("@trigger_id", SqlDbType.Int).Value = query.Id;
				// The link type parameter is the same entity type constant that the row readers
				// above assign to Query.Type.
				sqlCommand.Parameters.Add("@link_type", SqlDbType.Char).Value = KSEntity.EntityTypes.KSSQLSERVERQUERY;
				sqlDataReader = sqlCommand.ExecuteReader();
				if (sqlDataReader.HasRows)
				{
					using (sqlDataReader)
					{
						while (sqlDataReader.Read())
						{
							EventQueryLink eventQueryLink = new EventQueryLink();
							string backendValue = readString(sqlDataReader, "parameters", "");
							string names = readString(sqlDataReader, "parameter_names", "");
							string values = readString(sqlDataReader, "parameter_values", "");
							eventQueryLink.setParameters(backendValue, names, values, query);
						}
					}
				}
			}
			catch (Exception ex)
			{
				_logger.Error(_className, methodName, ex.ToString());
				throw ex;
			}
			finally
			{
				if (sqlDataReader != null)
				{
					sqlDataReader.Close();
				}
				KSSQLHelper.CloseSQLConnection(sqlConnection);
				_logger.ExitMessage(_className, methodName);
			}
		}
	}
}
