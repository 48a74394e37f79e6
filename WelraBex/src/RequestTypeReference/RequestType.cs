namespace WelraBex.RequestTypeReference {
    using System.CodeDom.Compiler;
    using System.Data;
    using System.ServiceModel;
    using System.Threading.Tasks;
    using System.Xml.Serialization;
    using WelraBex.EntityEngine;
    
    
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [ServiceContractAttribute(Namespace="http://www.exactsoftware.com/services/entities/", ConfigurationName="RequestTypeReference.RequestType")]
    public interface RequestType {
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/RequestType/Create", ReplyAction="http://www.exactsoftware.com/services/entities/RequestType/CreateResponse")]
        [FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/RequestType/CreateEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        RequestTypeData Create(RequestTypeData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/RequestType/Create", ReplyAction="http://www.exactsoftware.com/services/entities/RequestType/CreateResponse")]
        System.Threading.Tasks.Task<RequestTypeData> CreateAsync(RequestTypeData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/RequestType/Retrieve", ReplyAction="http://www.exactsoftware.com/services/entities/RequestType/RetrieveResponse")]
        [FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/RequestType/RetrieveEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        RequestTypeData Retrieve(RequestTypeData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/RequestType/Retrieve", ReplyAction="http://www.exactsoftware.com/services/entities/RequestType/RetrieveResponse")]
        System.Threading.Tasks.Task<RequestTypeData> RetrieveAsync(RequestTypeData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/RequestType/Update", ReplyAction="http://www.exactsoftware.com/services/entities/RequestType/UpdateResponse")]
        [FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/RequestType/UpdateEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        void Update(RequestTypeData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/RequestType/Update", ReplyAction="http://www.exactsoftware.com/services/entities/RequestType/UpdateResponse")]
        System.Threading.Tasks.Task UpdateAsync(RequestTypeData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/RequestType/Delete", ReplyAction="http://www.exactsoftware.com/services/entities/RequestType/DeleteResponse")]
        [FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/RequestType/DeleteEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        void Delete(RequestTypeData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/RequestType/Delete", ReplyAction="http://www.exactsoftware.com/services/entities/RequestType/DeleteResponse")]
        System.Threading.Tasks.Task DeleteAsync(RequestTypeData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/RequestType/OpenNew", ReplyAction="http://www.exactsoftware.com/services/entities/RequestType/OpenNewResponse")]
        [FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/RequestType/OpenNewEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        RequestTypeData OpenNew(RequestTypeData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/RequestType/OpenNew", ReplyAction="http://www.exactsoftware.com/services/entities/RequestType/OpenNewResponse")]
        System.Threading.Tasks.Task<RequestTypeData> OpenNewAsync(RequestTypeData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/RequestType/Validate", ReplyAction="http://www.exactsoftware.com/services/entities/RequestType/ValidateResponse")]
        [FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/RequestType/ValidateEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        RequestTypeData Validate(RequestTypeData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/RequestType/Validate", ReplyAction="http://www.exactsoftware.com/services/entities/RequestType/ValidateResponse")]
        System.Threading.Tasks.Task<RequestTypeData> ValidateAsync(RequestTypeData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/RequestType/Save", ReplyAction="http://www.exactsoftware.com/services/entities/RequestType/SaveResponse")]
        [FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/RequestType/SaveEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        RequestTypeData Save(RequestTypeData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/RequestType/Save", ReplyAction="http://www.exactsoftware.com/services/entities/RequestType/SaveResponse")]
        System.Threading.Tasks.Task<RequestTypeData> SaveAsync(RequestTypeData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/RequestType/RetrieveSet", ReplyAction="http://www.exactsoftware.com/services/entities/RequestType/RetrieveSetResponse")]
        [FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/RequestType/RetrieveSetEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        DataSet RetrieveSet(RetrieveCriteria data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/RequestType/RetrieveSet", ReplyAction="http://www.exactsoftware.com/services/entities/RequestType/RetrieveSetResponse")]
        System.Threading.Tasks.Task<DataSet> RetrieveSetAsync(RetrieveCriteria data);
    }
}
