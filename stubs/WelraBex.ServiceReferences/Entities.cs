// Stand-in for the ERP server's WCF service proxies: the generic entity-set service
// (services/exact.entities.svc) and the generic entity service (Create, Retrieve).
namespace WelraBex.Entities
{
    /// <summary>One filter term: property, operation ("=", ">", "!=", ...) and value.</summary>
    public class QueryProperty
    {
        public string PropertyName { get; set; }
        public object PropertyValue { get; set; }
        public string Operation { get; set; }
    }

    public class EntitiesData
    {
        public EntityEngine.EntityData[] Entities { get; set; }
    }

    public class entitysetClient : ServiceClient
    {
        public entitysetClient() : base("entityset") { }
        public EntitiesData RetrieveSet(RetrieveCriteria data) { return Call<EntitiesData>("RetrieveSet"); }
    }
}

namespace WelraBex.EntityEngine
{
    public class PropertyData
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class EntityData
    {
        public string EntityName { get; set; }
        public PropertyData[] Properties { get; set; }
    }

    public class entityClient : ServiceClient
    {
        public entityClient() : base("entity") { }
        public EntityData Create(EntityData data) { return Call<EntityData>("Create"); }
        public EntityData Retrieve(EntityData data) { return Call<EntityData>("Retrieve"); }
    }
}

namespace WelraBex.Metamodel
{
    public class MetadataEntity
    {
        public string Name { get; set; }
    }

    public class DefinedEntity
    {
        public string Name { get; set; }
    }

    public class entitiesClient : ServiceClient
    {
        public entitiesClient() : base("entities") { }
        public MetadataEntity Retrieve(string entity) { return Call<MetadataEntity>("Retrieve"); }
    }
}
