// Stand-in for the ERP server's WCF service proxies: the generic entity-set service
// (services/exact.entities.svc), the generic entity service (Create, Retrieve) and the metadata
// service, calling the ERP stand-in (ServiceClient.Call).
using System.Linq;
using WelraBex.StandIn;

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
        public EntitiesData RetrieveSet(RetrieveCriteria data)
        {
            return new EntitiesData { Entities = Call("RetrieveSet", Criteria(data)).Entities.Select(EntityEngine.EntityData.FromWire).ToArray() };
        }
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

        internal WireEntity ToWire()
        {
            return new WireEntity { EntityName = EntityName, Properties = (Properties ?? new PropertyData[0]).Select(p => new WireProperty { Name = p.Name, Value = WireValue.From(p.Value) }).ToList() };
        }

        internal static EntityData FromWire(WireEntity entity)
        {
            return new EntityData { EntityName = entity.EntityName, Properties = entity.Properties.Select(p => new PropertyData { Name = p.Name, Value = WireValue.ToObject(p.Value) }).ToArray() };
        }
    }

    public class entityClient : ServiceClient
    {
        public entityClient() : base("entity") { }
        public EntityData Create(EntityData data) { return EntityData.FromWire(Call("Create", new WireRequest { Entity = data.ToWire() }).Entity); }
        public EntityData Retrieve(EntityData data) { return EntityData.FromWire(Call("Retrieve", new WireRequest { Entity = data.ToWire() }).Entity); }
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
        public MetadataEntity Retrieve(string entity) { return new MetadataEntity { Name = Call("Retrieve", new WireRequest { Name = entity }).Entity.EntityName }; }
    }
}
