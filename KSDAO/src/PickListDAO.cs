/*
 * Loads pick lists from the database as description-to-value dictionaries through one stored
 * procedure.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using KSContracts;
using MitaVel;

#endregion

namespace KSDAO
{
    public class PickListDAO: KSDAOBase
    {
        public PickListDAO(IKSLogger logger) : base(logger) {
            _className = "PickListDAO";
        }

        public PickListDAO(IKSLogger logger, string connectionString) : base(logger, connectionString) {
            _className = "PickListDAO";
        }

        /// <summary>
        /// Returns a map from each row's description to its value, passing "" as the fallback for
        /// either column, and returns an empty map when there are no rows. Two rows with the same
        /// description make Dictionary.Add throw an ArgumentException. Like any error here, it is
        /// logged and rethrown with its stack trace intact.
        /// </summary>
        public Dictionary<string, string> GetPickListByTableName(string tableName, string paramName = null)
        {
            string fName = "GetPickListByParamName";
            _logger.EntryMessage(_className, fName);
            SqlConnection connection = null;
            Dictionary<string, string> keyValue = new Dictionary<string, string>();
            try
            {
                connection = KSSQLHelper.GetSqlConnection(_connectionString);
                var command = KSSQLHelper.GetSqlCommand("dbo.getPickListByTableName", connection);
                command.Parameters.Add("@table_name", SqlDbType.NVarChar).Value = tableName;
                command.Parameters.Add("@param_name", SqlDbType.NVarChar).Value = paramName;
                using (var reader = command.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            keyValue.Add(readString(reader, "description", ""), readString(reader, "value", ""));
                        }
                    }
                     
                }

            }
            catch (Exception ex)
            {
                _logger.Error(_className, fName, ex);
                throw;
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, fName);
            }

            return keyValue;
        }
        
    }
}
