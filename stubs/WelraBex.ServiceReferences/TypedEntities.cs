// Stand-in for the ERP server's WCF service proxies: the typed entity services WelraBex reads
// (request fields, request types, document types, binaries) with the properties it reads, and the
// data types the other service contracts name. The ERP stand-in answers with generic entities; the
// typed data is filled from them by property name (StandIn.TypedData).
using System;
using System.Linq;
using WelraBex.StandIn;

namespace WelraBex.RequestFieldReference
{
    public class RequestFieldData
    {
        public DataProperty<int> ID { get; set; }
        public DataProperty<int> FieldID { get; set; }
        public DataProperty<string> FieldName { get; set; }
        public DataProperty<string> FieldNameSuffix { get; set; }
        public DataProperty<string> FieldProperty { get; set; }
        public DataProperty<string> Caption { get; set; }
        public DataProperty<int> ReferenceType { get; set; }
        public DataProperty<string> SelectionValues { get; set; }
        public DataProperty<bool> VisibleNew { get; set; }
        public DataProperty<bool> EditOpen { get; set; }
        public DataProperty<bool> MandatoryOpen { get; set; }
        public DataProperty<string> DefaultString { get; set; }
        public DataProperty<DateTime> DefaultDate { get; set; }
        public DataProperty<int> DefaultInteger { get; set; }
    }

    public class DataSet
    {
        public RequestFieldData[] Entities { get; set; }
    }

    public class RequestFieldClient : ServiceClient
    {
        public RequestFieldClient() : base("RequestField") { }
        public DataSet RetrieveSet(RetrieveCriteria data) { return new DataSet { Entities = Call("RetrieveSet", Criteria(data)).Entities.Select(TypedData.FromWire<RequestFieldData>).ToArray() }; }
    }
}

namespace WelraBex.RequestTypeReference
{
    /// <summary>The request-type service's name for a filter term.</summary>
    public class QueryProperty : Entities.QueryProperty { }

    public class RequestTypeData
    {
        public DataProperty<int> ID { get; set; }
        public DataProperty<string> Description { get; set; }
    }

    public class DataSet
    {
        public RequestTypeData[] Entities { get; set; }
    }

    public class RequestTypeClient : ServiceClient
    {
        public RequestTypeClient() : base("RequestType") { }
        public DataSet RetrieveSet(RetrieveCriteria data) { return new DataSet { Entities = Call("RetrieveSet", Criteria(data)).Entities.Select(TypedData.FromWire<RequestTypeData>).ToArray() }; }
    }
}

namespace WelraBex.DocumentTypeReference
{
    public class DocumentTypeData
    {
        public DataProperty<int> ID { get; set; }
        public DataProperty<int> DefaultSecurityLevel { get; set; }
        public DataProperty<bool> AllowEditSecurityLevel { get; set; }
        public DataProperty<bool> AllowAttachment { get; set; }
        public DataProperty<int> UseAccount { get; set; }
        public DataProperty<string> AccountLabel { get; set; }
        public DataProperty<int> UseTransaction { get; set; }
        public DataProperty<int> UseItem { get; set; }
        public DataProperty<string> ItemLabel { get; set; }
        public DataProperty<string> ItemDefault { get; set; }
        public DataProperty<int> UseLanguageID { get; set; }
        public DataProperty<int> UseCompany { get; set; }
        public DataProperty<int> UseResource { get; set; }
        public DataProperty<string> ResourceLabel { get; set; }
        public DataProperty<int> UseProject { get; set; }
        public DataProperty<string> ProjectDefault { get; set; }
        public DataProperty<int> UseOpportunity { get; set; }
        public DataProperty<int> OpportunityDefault { get; set; }
        public DataProperty<int> Sms_Contract_Use { get; set; }
        public DataProperty<Guid> Sms_Contract_Default { get; set; }
        public DataProperty<int> Sms_Config_Use { get; set; }
        public DataProperty<Guid> Sms_Config_Default { get; set; }
        public DataProperty<int> UseSerialNumber { get; set; }
        public DataProperty<int> UseAssortment { get; set; }
        public DataProperty<int> AssortmentDefault { get; set; }
    }

    public class DataSet
    {
        public DocumentTypeData[] Entities { get; set; }
    }

    public class DocumentTypeClient : ServiceClient
    {
        public DocumentTypeClient() : base("DocumentType") { }
        public DataSet RetrieveSet(RetrieveCriteria data) { return new DataSet { Entities = Call("RetrieveSet", Criteria(data)).Entities.Select(TypedData.FromWire<DocumentTypeData>).ToArray() }; }
    }
}

namespace WelraBex.EntityBinary
{
    /// <summary>A stored binary (e.g. a remark's text); the server gives it a MessageID.</summary>
    public class BinaryData
    {
        public DataProperty<Guid> MessageID { get; set; }
        public DataProperty<byte[]> Data { get; set; }
    }

    public class DataSet
    {
        public BinaryData[] Entities { get; set; }
    }

    public class BinaryClient : ServiceClient
    {
        public BinaryClient() : base("Binary") { }
        public BinaryData Create(BinaryData data) { return TypedData.FromWire<BinaryData>(Call("Create", new WireRequest { Entity = TypedData.ToWire(data, "Binary") }).Entity); }
    }
}

namespace WelraBex.DocumentReference
{
    public class DocumentData { }
    public class DataSet { public DocumentData[] Entities { get; set; } }
}

namespace WelraBex.RequestReference
{
    public class RequestData { }
}

namespace WelraBex.EntityDocumentAttachment
{
    public class DocumentAttachmentData { }
    public class EntityFault { public string Message { get; set; } }
    public class RetrieveCriteria { }
}
