/*
 * Reads per-server message rows and marks a server's messages as read, following the same open,
 * command, close and log pattern as the other KSDAOBase classes. GetMessageDetail maps each row of
 * dbo.getMessageDetails to a Message holding read status, server id, pause flag and server name.
 * MarkModuleReadComplete sends a server id to dbo.updateMessageDetails with the read flag set.
 * Both methods log failures and swallow them instead of throwing.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;

using MitaVel;
using KSContracts;

namespace KSDAO
{
    public class ServiceDAO : KSDAOBase
    {
        public ServiceDAO(IKSLogger logger):base(logger)
        {
            _className = "ServiceDAO";
        }

        /// <summary>
        /// An empty result set and a failure both produce an empty or partial list, so callers
        /// cannot tell the two apart from the return value.
        /// </summary>
        public List<Message> GetMessageDetail()
        {
            string _action = "GetMessageDetail";
            _logger.EntryMessage(_className, _action);

            List<Message> messageList = new List<Message>();

            SqlDataReader reader = null;
            SqlConnection connection = null;

            try
            {
                connection = KSSQLHelper.GetSqlConnection(_connectionString);
                reader = KSSQLHelper.GetSqlCommand("dbo.getMessageDetails", connection).ExecuteReader();

                if (reader.HasRows)
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            Message message = new Message();
                            message.Read = readBoolean(reader, "ReadStatus");
                            message.Server_ID = readInt(reader, "serverID");
                            message.IsServerPaused = readBoolean(reader, "serverPause");
                            message.ServerName = readString(reader, "serverName");
                            messageList.Add(message);
                        }
                    }
                }
            }
            catch (Exception ex) { _logger.Error(_className, _action, ex); }
            finally
            {
                if (reader != null && !reader.IsClosed)
                    reader.Close();

                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, _action);
            }
            return messageList;
        }

        public void MarkModuleReadComplete(int serverId)
        {
            string _action = "MarkModuleReadComplete";
            _logger.EntryMessage(_className, _action);

            SqlConnection connection = null;

            try
            {
                connection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand command = KSSQLHelper.GetSqlCommand("dbo.updateMessageDetails", connection);
                command.Parameters.Add(new SqlParameter("@SERVERID", SqlDbType.Int)).Value = serverId.ToString();
                // The flag is fixed at 1, so this method can only mark messages as read, never as
                // unread.
                command.Parameters.Add(new SqlParameter("@READ", SqlDbType.Bit)).Value = 1;
                command.ExecuteNonQuery();
            }
            catch (Exception ex) { _logger.Error(_className, _action, ex.ToString()); }
            finally
            {
                KSSQLHelper.CloseSQLConnection(connection);
                _logger.ExitMessage(_className, _action);
            }
        }
    }
}
