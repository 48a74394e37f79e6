/*
 * Carries the parameters of one data read as a plain settable object with no logic or validation:
 * the application name, connection id, table, column and SQL text. Each property simply stores and
 * returns its backing field, and ConnectionId is 0 until set.
 */
namespace MitaVel
{
    //itegration interface
    public class DbDataReader
    {
        public DbDataReader()
        {
        }

        private string applicationName;
        public string ApplicationName
        {
            get
            {
                return this.applicationName;
            }
            set
            {
                this.applicationName = value;
            }
        }

        private int connection_id;
        public int ConnectionId
        {
            get
            {
                return this.connection_id;
            }
            set
            {
                this.connection_id = value;
            }
        }

        private string columnName;
        public string ColumnName
        {
            get
            {
                return this.columnName;
            }
            set
            {
                this.columnName = value;
            }
        }

        private string tableName;
        public string TableName
        {
            get
            {
                return this.tableName;
            }
            set
            {
                this.tableName = value;
            }
        }

        /// <summary>
        /// Stored exactly as given; nothing here checks it against TableName or ColumnName.
        /// </summary>
        private string sqlText;
        public string SqlText
        {
            get
            {
                return this.sqlText;
            }
            set
            {
                this.sqlText = value;
            }
        }
    }
}
