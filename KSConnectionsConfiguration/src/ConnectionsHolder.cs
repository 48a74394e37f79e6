/*
 * Keeps a list of the client connections in use and limits how many distinct connections may be
 * held. Callers go through ValidateNumberOfConnections. Under one static lock, it checks whether
 * the connection is already held, which may first set its server from the decrypted connection
 * string. It then either records the connection, or logs the held list and throws. The same lock
 * guards the singleton and the count properties, and C# locks are reentrant, so the nested locking
 * from one thread does not block.
 */
using MitaVel;
using GarbeTec;
using KSContracts;
using KSLogger;
using System;
using System.Collections.Generic;

namespace KSConnectionsConfiguration
{
    public class ConnectionsHolder
    {
        #region Instance

        private static ConnectionsHolder instance = null;

        public static ConnectionsHolder Instance
        {
            // Built lazily inside the lock so concurrent first callers share one object; it
            // receives whatever the static Logger holds at that moment.
            get
            {
                lock (_connectionLock)
                {
                    if (instance == null)
                    {
                        instance = new ConnectionsHolder(Logger);
                    }

                    return instance;
                }
            }
        }

        #endregion

        #region Enums

        /// <summary>
        /// Only picks the wording of the error raised when the limit is reached; a value outside
        /// these five leaves the message prefix empty.
        /// </summary>
        public enum OperationType
        {
            SQLTrigger = 0,
            SQLScript = 1,
            WebApiTrigger = 2,
            Report = 3,
            WebApiAction = 4,
        }

        #endregion

        #region Properties

        public int NumberOfAllowedConnections { get; set; }
        public List<ClientConnection> ClientConnections { get; set; }
        public int ActiveConnections
        {
            get
            {
                lock (_connectionLock)
                {
                    return ClientConnections.Count;
                }
            }
        }
        public bool CanMakeNewConnection
        {
            get
            {
                lock (_connectionLock)
                {
                    // 0 and -1 is no limit
                    if (NumberOfAllowedConnections == 0 || NumberOfAllowedConnections == -1)
                    {
                        return true;
                    }

                    // Example: with a limit of 3 and 2 held, 3 > 2 allows one more, while at 3
                    // held it is refused; a negative limit other than -1 never allows one.
                    return (NumberOfAllowedConnections > ClientConnections.Count);
                }
            }
        }

        #endregion

        #region Variables

        /// <summary>
        /// Static, so each constructor call replaces the logger seen by every instance.
        /// </summary>
        public static IKSLogger Logger;
        private string _className;
        /// <summary>
        /// Static, so one lock covers the singleton getter, the count properties and the public
        /// methods of every instance.
        /// </summary>
        private static readonly object _connectionLock = new object();
        private static char[] separator = new char[] { ';' };
        #endregion

        #region Constructors

        public ConnectionsHolder()
        {
            this.ClientConnections = new List<ClientConnection>();

            Logger = KSLoggerFactory.getInstance().getKSLogger("DB");

            this._className = "ConnectionsHolder";
        }

        public ConnectionsHolder(IKSLogger logger)
        {
            this.ClientConnections = new List<ClientConnection>();

            Logger = logger;

            this._className = "ConnectionsHolder";
        }

        #endregion

        #region Public Functions
        /// <summary>
        /// Matches through ClientConnection.Equals against each non-null held entry. When the
        /// candidate overrides its connection string, its Server is filled in before comparing;
        /// with an empty list that step never runs and false is returned.
        /// </summary>
        public bool ContainsConnection(ClientConnection clientConnection)
        {
            lock (_connectionLock)
            {
                foreach (ClientConnection con in ClientConnections)
                {
                    if (con != null)
                    {
                        if (clientConnection.ConnStrOverride)
                        {
                            GetServerFromConnString(clientConnection);
                        }

                        if (con.Equals(clientConnection))
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Decrypts ConnStrData and writes the value of the first server-naming key to Server; a
        /// null or empty ConnStrData, or no such key, leaves Server unchanged. Example: "Data
        /// Source = db1 ; Initial Catalog=app" trims to key "data source" and value "db1", so
        /// Server becomes "db1" and the loop stops.
        /// </summary>
        public void GetServerFromConnString(ClientConnection clientConnection)
        {
            if (!string.IsNullOrEmpty(clientConnection.ConnStrData))
            {
                string connectionString = AESCryption.DecryptStringAES(clientConnection.ConnStrData, null, null);
                string[] segments = connectionString.Split(separator, StringSplitOptions.RemoveEmptyEntries);

                foreach (string segment in segments)
                {
                    string[] keyValue = segment.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);

                    // A value containing '=' splits into more than two parts, and a pair with an
                    // empty side splits into fewer, so both are skipped.
                    if (keyValue.Length == 2)
                    {
                        string key = keyValue[0].Trim().ToLower();
                        string value = keyValue[1].Trim();

                        if (key == "data source" || key == "server" || key == "address" || key == "addr" || key == "network address")
                        {
                            clientConnection.Server = value;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds a new connection when the limit allows, otherwise throws; a connection already held
        /// passes unchanged. The check and the add share one lock, so two threads cannot both take
        /// the last free slot.
        /// </summary>
        public void ValidateNumberOfConnections(ClientConnection clientConnection, OperationType operation)
        {
            string methodName = "ValidateNumberOfConnections";

            string msg;

            lock (_connectionLock)
            {
                msg = string.Format("Active Connections: {0}, Max Connections: {1}", ActiveConnections, NumberOfAllowedConnections);

                Logger.Info(_className, methodName, msg);

                if (!ContainsConnection(clientConnection))
                {
                    if (CanMakeNewConnection)
                    {
                        //Add the new connection to Client Connections List
                        this.ClientConnections.Add(clientConnection);

                        Logger.Info(_className, methodName, "New connection was added");
                        Logger.Info(_className, methodName, "New connection DSN: " + clientConnection.Dsn);
                        Logger.Info(_className, methodName, "New connection Server: " + clientConnection.Server);
                        Logger.Info(_className, methodName, "New connection WebApiURI: " + clientConnection.WebApiURI);
                        Logger.Info(_className, methodName, "New connection DataBase: " + clientConnection.Database);

                        msg = string.Format("Active Connections: {0}, Max Connections: {1}", ActiveConnections, NumberOfAllowedConnections);

                        Logger.Info(_className, methodName, msg);
                    }
                    else
                    {
                        string err = string.Empty;

                        switch (operation)
                        {
                            case OperationType.SQLTrigger:
                                err = "Error executing SQL trigger.";
                                break;
                            case OperationType.SQLScript:
                                err = "Error executing SQL Script.";
                                break;
                            case OperationType.WebApiTrigger:
                                err = "Error executing Web API trigger.";
                                break;
                            case OperationType.Report:
                                err = "Error generating report.";
                                break;
                            case OperationType.WebApiAction:
                                err = "Error executing Web API Action.";
                                break;
                        }

                        err += " Maximum number of connections reached.\nPlease reach out to your licensing contact to purchase additional connections.";

                        Logger.Error(_className, methodName, err);

                        // Numbers the held entries from 1 so the log shows what occupies every
                        // slot.
                        for (int i = 1; i <= ClientConnections.Count; i++)
                        {
                            Logger.Error(_className, methodName, string.Format("{0}. {1} ", i, ClientConnections[i - 1]));
                        }

                        // Raised inside the lock, which is released as the exception leaves the
                        // block; the connection is not added.
                        throw new Exception(err);
                    }
                }
            }
        }

        #endregion
    }
}
