using System;

namespace MitaVel
{
    /// <summary>
    /// Represents a join between two tables.
    /// </summary>
    public class TableJoin
    {
        /// <summary>
        /// The types of join operations that can occur between two tables.
        /// </summary>
        public enum JoinTypes { 
            /// <summary>
            /// JOIN is synonymous with INNER JOIN, however, when parsing, one might represent the other.
            /// </summary>
            Join = 1, 
            /// <summary>
            /// INNER JOIN is synonymous with JOIN, however, when parsing, one might represent the other.
            /// </summary>
            InnerJoin = 2, 
            /// <summary>
            /// FULL OUTER JOIN is synonymous with FULL JOIN, however, when parsing, one might represent the other.
            /// </summary>
            FullOuterJoin = 3, 
            /// <summary>
            /// LEFT OUTER JOIN is synonymous with LEFT JOIN, however, when parsing, one might represent the other.
            /// </summary>
            LeftOuterJoin = 4, 
            /// <summary>
            /// RIGHT OUTER JOIN is synonymous with RIGHT JOIN, however, when parsing, one might represent the other.
            /// </summary>
            RightOuterJoin = 5
        };
        private string table1;
        /// <summary>
        /// Gets or sets the table.
        /// </summary>
        public string Table { get { return table1; } set { table1 = value; } }

        private string table1Name;
        /// <summary>
        /// Gets or sets the "Name" of the record.
        /// </summary>
        public string TableName { get { return table1Name; } set { table1Name = value; } }

        private string table2;
        /// <summary>
        /// Gets or sets the second table.
        /// </summary>
        public string LinkedToTable { get { return table2; } set { table2 = value; } }

        private string table2Name;
        /// <summary>
        /// Gets or sets the "Name" of the record.
        /// </summary>
        public string LinkedToTableName { get { return table2Name; } set { table2Name = value; } }

        private string column1;
        /// <summary>
        /// Gets or sets the column from which the join is to take place.
        /// </summary>
        public string Column { get { return column1; } set { column1 = value; } }

        private string column2;
        /// <summary>
        /// Gets or sets the linking column that may affect records for this particular query.
        /// </summary>
        public string LinkedToColumn { get { return column2; } set { column2 = value; } }

        private JoinTypes joinType;
        /// <summary>
        /// Gets or sets the type of join used to related the data within the tables.
        /// </summary>
        public JoinTypes JoinTypeEnum
        {
            get { return joinType; }
            set { joinType = value; }
        }

        /// <summary>
        /// A more object-oriented method to represent the type of join that this data represents.
        /// </summary>
        public KSEntity JoinType
        {
            get
            {
                switch (joinType)
                {
                    // Ids 1 to 5 here map Join, Inner, Left, Right, Full; keep in step with any
                    // list that offers these choices.
                    case JoinTypes.Join:
                        return new KSEntity()
                        {
                            Id = 1,
                            Text = "Join",
                            Items = null
                        };
                    case JoinTypes.FullOuterJoin:
                        return new KSEntity()
                        {
                            Id = 5,
                            Text = "Full Outer Join",
                            Items = null
                        };
                    case JoinTypes.RightOuterJoin:
                        return new KSEntity()
                        {
                            Id = 4,
                            Text = "Right Outer Join",
                            Items = null
                        };
                    case JoinTypes.LeftOuterJoin:
                        return new KSEntity()
                        {
                            Id = 3,
                            Text = "Left Outer Join",
                            Items = null
                        };
                    case JoinTypes.InnerJoin:
                        return new KSEntity()
                        {
                            Id = 2,
                            Text = "Inner Join",
                            Items = null
                        };
                    // Covers an unset joinType of 0, showing it as a plain Join.
                    default:
                        return new KSEntity()
                        {
                            Id = 1,
                            Text = "Join",
                            Items = null
                        };
                }
            }
            // Matching is by Text only; the Id of the incoming entity is ignored.
            set
            {
                //NOTE: An INNER JOIN will be used if no other joinType is specified.
                if (value == null) return;
                // A null Text throws here; any unknown text becomes InnerJoin.
                switch (value.Text.ToUpper())
                {
                    case "JOIN":
                        joinType = JoinTypes.Join;
                        break;
                    case "FULL OUTER JOIN":
                        joinType = JoinTypes.FullOuterJoin;
                        break;
                    case "RIGHT OUTER JOIN":
                        joinType = JoinTypes.RightOuterJoin;
                        break;
                    case "LEFT OUTER JOIN":
                        joinType = JoinTypes.LeftOuterJoin;
                        break;
                    case "INNER JOIN":
                    default:
                        joinType = JoinTypes.InnerJoin;
                        break;
                }
            }
        }

        public string JoinTypeString
        {
            get
            {
                switch (joinType)
                {
                    case JoinTypes.Join:
                        return "JOIN";
                    case JoinTypes.FullOuterJoin:
                        return "FULL OUTER JOIN";
                    case JoinTypes.RightOuterJoin:
                        return "RIGHT OUTER JOIN";
                    case JoinTypes.LeftOuterJoin:
                        return "LEFT OUTER JOIN";
                    case JoinTypes.InnerJoin:
                        return "INNER JOIN";
                    // An unset joinType of 0 yields an empty string rather than a join keyword.
                    default:
                        return "";
                }
            }
        }

        private int _id = -1;

        /// <summary>
        /// Gets or sets the ID for this TableJoin instance.
        /// </summary>
        public int Id
        {
            get { return _id; } 
            set { _id = value; }
        }


        /// <summary>
        /// Obtains the left join notation for this join. Because the connection type is needed in order to determine the
        /// correct notation, the left join notation is kept in a separate method.
        /// </summary>
        /// <param name="conn">The connection the join is used with.</param>
        /// <returns>Returns the left JOIN operation as a string.</returns>
        public string getLeftJoinString(ClientConnection conn)
        {
            // For a Providex connection the left outer join gets no suffix at all; other
            // connections get the "(+)" marker only for left outer joins.
            if (joinType == TableJoin.JoinTypes.LeftOuterJoin && conn.IsProvidex()) { return ""; }
            switch (joinType)
            {
                case TableJoin.JoinTypes.Join:
                    return "";
                case TableJoin.JoinTypes.FullOuterJoin:
                    return "";
                case TableJoin.JoinTypes.RightOuterJoin:
                    return "";
                case TableJoin.JoinTypes.LeftOuterJoin:
                    return "(+)";
                case TableJoin.JoinTypes.InnerJoin:
                    return "";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Creates an instance of the TableJoin class.
        /// </summary>
        /// <param name="table1">The name of the first table (from the SQL perspective, left).</param>
        /// <param name="table2">The name of the second table (from the SQL perspective, right).</param>
        /// <param name="column1">The column in the first table used for the join.</param>
        /// <param name="column2">The column in the second table used for the join.</param>
        /// <param name="jt">The type of join.</param>
        /// <param name="alias1">The alias of the first table.</param>
        /// <param name="alias2">The alias of the second table.</param>
        public TableJoin(string table1, string table2, string column1, string column2, JoinTypes jt, string alias1, string alias2)
        {
            this.table1 = alias1;
            this.table2 = alias2;
            this.column1 = column1;
            this.column2 = column2;
            this.joinType = jt;
            this.table1Name = table1;
            this.table2Name = table2;
        }
    }
}
