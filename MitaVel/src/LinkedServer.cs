/*
 * Holds the connection settings and linked table names for one linked server, plus whether it may
 * be edited.
 */
using System.Collections.Generic;

namespace MitaVel
{
    public class LinkedServer : KSEntity
    {
        public string Name { get; set; }
        public string OdbcDsn { get; set; }
        public string SqlServerName { get; set; }
        public string SqlUserName { get; set; }
        public string SqlPassword { get; set; }

        /// <summary>
        /// Not initialized here, so it stays null until assigned.
        /// </summary>
        public List<string> LinkedTables { get; set; }

        public string CompanyPrefix { get; set; }
        public string TableLogs { get; set; }
        public bool IsEditable { get; set; }
    }
}
