/*
 * Fetches every request type whose Hidden property equals 0 through a RequestTypeClient and
 * returns each one as an Entity holding its id, its description and a combined id - description
 * text.
 */
using WelraBex.RequestTypeReference;
using System.Collections.Generic;

namespace WelraBex.Services
{
    public class RequestTypeService
    {
        public List<Entities.Entity> GetRequestTypes()
        {
            List<Entities.Entity> requestTypes = new List<Entities.Entity>();

            QueryProperty queryProperty = new QueryProperty();

            queryProperty.PropertyName = "Hidden";
            queryProperty.PropertyValue = "0";
            queryProperty.Operation = "=";

            FilterQuery mainFilter = new FilterQuery();
            mainFilter.Properties = new QueryProperty[] { queryProperty };

            RetrieveCriteria retrieveCriteria = new RetrieveCriteria();
            retrieveCriteria.FilterQuery = mainFilter;
            // The batch size is set on the criteria before the single RetrieveSet call; only the
            // entities in that one result are read.
            retrieveCriteria.BatchSize = 6666666;
            retrieveCriteria.EntityName = "RequestType";

            RequestTypeClient client = new RequestTypeClient();
            client.Open();

            foreach (RequestTypeData reqType in client.RetrieveSet(retrieveCriteria).Entities)
            {
                // CompleteDescription joins the id and description, so id 3 with description
                // Support gives 3 - Support.
                requestTypes.Add(new Entities.Entity() { Id = reqType.ID.Value, Description = reqType.Description.Value, CompleteDescription = reqType.ID.Value.ToString() + " - " + reqType.Description.Value});
            }

            client.Close();

            return requestTypes;
        }
    }
}
