/*
 * Chooses the IDbRepository implementation from a connection's DataProvider string, with
 * DbProvider as the fallback for any other name. GetRepository first loads the stored connection
 * details into the passed ClientConnection and decrypts its username and password. It then returns
 * the repository together with that same object. The other two methods pick a repository by
 * provider name alone and load nothing.
 */
using KSContracts;
using KSDAO;
using MitaVel;
using GarbeTec;
using System;

namespace KSClientDAO
{
    public sealed class DbFactory
    {
        /// <summary>
        /// Mutates conn in place: GetConnectionDetails fills it, and the tuple's second item is
        /// that same object. Username and password are both decrypted only when Username is
        /// non-null.
        /// </summary>
        public static Tuple<IDbRepository, ClientConnection> GetRepository(IKSLogger logger, ClientConnection conn)
        {
            new ConnectionDAO(logger).GetConnectionDetails(conn);
            if (conn.Username != null) {
                conn.Username = AESCryption.DecryptStringAES(conn.Username, null, null);
                conn.Password = AESCryption.DecryptStringAES(conn.Password, null, null);
            }
            // Provider names are matched exactly and case-sensitively. Both Oracle names share one
            // repository, and an unmatched or null name falls to DbProvider.
            switch (conn.DataProvider)
            {
                case "System.Data.SqlClient":
                    return Tuple.Create<IDbRepository, ClientConnection>(new SqlDbRepository(logger, conn), conn);

                case "Oracle.ManagedDataAccess.Client":
                case "System.Data.OracleClient":
                    return Tuple.Create<IDbRepository, ClientConnection>(new OracleDbRepository(logger, conn), conn);

                case "System.Data.OleDb":
                    return Tuple.Create<IDbRepository, ClientConnection>(new OleDbRepository(logger, conn), conn);

                case "System.Data.Odbc":
                    return Tuple.Create<IDbRepository, ClientConnection>(new OdbcRepository(logger, conn), conn);

                case "Npgsql":
                    return Tuple.Create<IDbRepository, ClientConnection>(new NpgsqlRepository(logger, conn), conn);

                default:
                    return Tuple.Create<IDbRepository, ClientConnection>(new DbProvider(logger, conn), conn);
            }
        }

        /// <summary>
        /// Known providers get a repository built with only the logger. The DbProvider fallback
        /// gets a new ClientConnection that carries only the provider name.
        /// </summary>
        public static IDbRepository GetDbRepository(IKSLogger logger, string dataProvider) 
        {
           
            switch (dataProvider)
            {
                case "System.Data.SqlClient":
                    return new SqlDbRepository(logger);

                case "Oracle.ManagedDataAccess.Client":
                case "System.Data.OracleClient":
                    return new OracleDbRepository(logger);

                case "System.Data.OleDb":
                    return new OleDbRepository(logger);

                case "System.Data.Odbc":
                    return new OdbcRepository(logger);

                case "Npgsql":
                    return new NpgsqlRepository(logger);

                default:
                    ClientConnection conn=new ClientConnection();
                    conn.DataProvider = dataProvider;
                    return new DbProvider(logger, conn);
            }
        }

        /// <summary>
        /// Same mapping as GetDbRepository, except that the fallback DbProvider receives the
        /// caller's connection. conn must be non-null because DataProvider is read directly.
        /// </summary>
        public static IDbRepository GetRepositoryByDataProvider(IKSLogger logger, ClientConnection conn)
        {
            switch (conn.DataProvider)
            {
                case "System.Data.SqlClient":
                    return  new SqlDbRepository(logger);

                case "Oracle.ManagedDataAccess.Client":
                case "System.Data.OracleClient":
                    return  new OracleDbRepository(logger);

                case "System.Data.OleDb":
                    return  new OleDbRepository(logger);

                case "System.Data.Odbc":
                    return  new OdbcRepository(logger);

                case "Npgsql":
                    return  new NpgsqlRepository(logger);

                default:
                    return new DbProvider(logger, conn);
            }
        }

    }
}
