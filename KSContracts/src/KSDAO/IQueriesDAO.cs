/*
 * Fetches a query's details, fills its parameters for an event id, saves queries and lists those
 * for a connection id.
 */
using System.Collections.Generic;
using MitaVel;

namespace KSContracts.KSDAO
{
    /// <summary>
    /// Query definitions (KSDAO.QueriesDAO).
    /// </summary>
    public interface IQueriesDAO
    {
        Query GetQueryDetails(Query inQuery);
        void FillQueryParameters(int eventId, Query query);
        int SaveQuery(Query q);
        List<Query> GetQueriesByConnectionId(int connectionId);
    }
}
