/*
 * Builds a SELECT statement by joining the SQL fragments that a Query produces for the held
 * ClientConnection and preview flag. GetSQL first assigns the query's parameter sequence numbers.
 * It then appends the column list, from-list and where clause; the group-by and having clauses
 * only for aggregate queries; and finally the order-by. The finished text is logged before it is
 * returned.
 */
using System;
using System.Linq;

using KSContracts;
using KSEnum;
using MitaVel;
using System.Data.SqlClient;

namespace KSDAO
{
    /// <summary>
    /// Nothing is cached. Every GetSQL call rebuilds the text from the current connection, query
    /// and preview values, which the properties allow to be swapped between calls.
    /// </summary>
    public class SQLGenerator
    {
        #region Private Members

        private ClientConnection _clientConn;
        private Query _query;

        private bool _isPreview = false;

        private static string _class = "SQLGenerator";

        private IKSLogger _logger;

        # endregion Private Members

        # region Constructors

        public SQLGenerator(ClientConnection clientConn, Query q,
            bool isPreview, IKSLogger logger)
        {
            _clientConn = clientConn;
            _query = q;
            _isPreview = isPreview;
            _logger = logger;
        }

        # endregion Constructors

        # region Accessors / Mutators

        public ClientConnection clientConnection
        {
            get { return _clientConn; }
            set { _clientConn = value; }
        }

        public Query query
        {
            get { return _query; }
            set { _query = value; }
        }

        public bool IsPreview
        {
            get { return _isPreview; }
            set { _isPreview = value; }
        }

        # endregion Accessors / Mutators

        # region Public Methods

        /// <summary>
        /// Builds and returns the SQL for the current query.
        /// </summary>
        /// <returns>The generated SQL</returns>
        public string GetSQL()
        {
            // strSQL grows by plain concatenation with no separator added between fragments, so
            // each fragment from Query must carry its own spacing and line breaks.
            string strSQL = "";
            string strMethodName = "GetSQL";
            _logger.EntryMessage(_class, strMethodName);

            try
            {
                // generate the parameter sequence numbers
                _query.assignParameterSequenceNumbers();

                // build the SQL
                strSQL += "SELECT \r\n";

                // the column list
                strSQL += _query.getColumnListSQL(_clientConn, _isPreview);

                // the from-part and the where clause
                strSQL += _query.getFromList(_clientConn, _isPreview);
                strSQL += _query.getWhereClause(_clientConn, _isPreview);

                // Group-by needs both HasAggregates and NeedsGroupBy. A having clause is appended
                // for every aggregate query, even when no group-by was added.
                if (_query.HasAggregates())
                {
                    // only insert the group by clause if the query flag denotes it
                    if (_query.NeedsGroupBy())
                    {
                        strSQL += _query.getGroupByClause(_clientConn, _isPreview);
                    }

                    // add the having clause
                    strSQL += _query.getHavingClause(_clientConn, _isPreview);
                }

                // the order-by clause
                strSQL += _query.getOrderByClause(_clientConn, _isPreview);

                _logger.Info(_class, "getSQL", "SQL Generated for Query: " +
                    _query.Id.ToString() + "\r\n" + strSQL);
            }
            catch (Exception e)
            {
                // A failure in any fragment is logged with the full exception text and rethrown,
                // so callers never receive partial SQL.
                _logger.Error(_class, strMethodName, e.ToString());
                throw;
            }
            finally
            {
                _logger.ExitMessage(_class, strMethodName);
            }

            return strSQL;
        }
        # endregion Public Methods
    }

}
