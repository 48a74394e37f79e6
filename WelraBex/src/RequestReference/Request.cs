namespace WelraBex.RequestReference {
    using System.CodeDom.Compiler;
    using System.Data;
    using System.ServiceModel;
    using System.Threading.Tasks;
    using System.Xml.Serialization;
    using WelraBex.EntityEngine;
    
    
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [ServiceContractAttribute(Namespace="http://www.exactsoftware.com/services/entities/", ConfigurationName="RequestReference.Request")]
    public interface Request {
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Request/Create", ReplyAction="http://www.exactsoftware.com/services/entities/Request/CreateResponse")]
        [FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/Request/CreateEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        RequestData Create(RequestData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Request/Create", ReplyAction="http://www.exactsoftware.com/services/entities/Request/CreateResponse")]
        System.Threading.Tasks.Task<RequestData> CreateAsync(RequestData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Request/Retrieve", ReplyAction="http://www.exactsoftware.com/services/entities/Request/RetrieveResponse")]
        [FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/Request/RetrieveEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        RequestData Retrieve(RequestData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Request/Retrieve", ReplyAction="http://www.exactsoftware.com/services/entities/Request/RetrieveResponse")]
        System.Threading.Tasks.Task<RequestData> RetrieveAsync(RequestData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Request/Update", ReplyAction="http://www.exactsoftware.com/services/entities/Request/UpdateResponse")]
        [FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/Request/UpdateEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        void Update(RequestData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Request/Update", ReplyAction="http://www.exactsoftware.com/services/entities/Request/UpdateResponse")]
        System.Threading.Tasks.Task UpdateAsync(RequestData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Request/Delete", ReplyAction="http://www.exactsoftware.com/services/entities/Request/DeleteResponse")]
        [FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/Request/DeleteEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        void Delete(RequestData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Request/Delete", ReplyAction="http://www.exactsoftware.com/services/entities/Request/DeleteResponse")]
        System.Threading.Tasks.Task DeleteAsync(RequestData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Request/OpenNew", ReplyAction="http://www.exactsoftware.com/services/entities/Request/OpenNewResponse")]
        [FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/Request/OpenNewEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        RequestData OpenNew(RequestData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Request/OpenNew", ReplyAction="http://www.exactsoftware.com/services/entities/Request/OpenNewResponse")]
        System.Threading.Tasks.Task<RequestData> OpenNewAsync(RequestData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Request/Validate", ReplyAction="http://www.exactsoftware.com/services/entities/Request/ValidateResponse")]
        [FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/Request/ValidateEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        RequestData Validate(RequestData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Request/Validate", ReplyAction="http://www.exactsoftware.com/services/entities/Request/ValidateResponse")]
        System.Threading.Tasks.Task<RequestData> ValidateAsync(RequestData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Request/Save", ReplyAction="http://www.exactsoftware.com/services/entities/Request/SaveResponse")]
        [FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/Request/SaveEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        RequestData Save(RequestData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Request/Save", ReplyAction="http://www.exactsoftware.com/services/entities/Request/SaveResponse")]
        System.Threading.Tasks.Task<RequestData> SaveAsync(RequestData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Request/RetrieveSet", ReplyAction="http://www.exactsoftware.com/services/entities/Request/RetrieveSetResponse")]
        [FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/Request/RetrieveSetEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        DataSet RetrieveSet(RetrieveCriteria data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Request/RetrieveSet", ReplyAction="http://www.exactsoftware.com/services/entities/Request/RetrieveSetResponse")]
        System.Threading.Tasks.Task<DataSet> RetrieveSetAsync(RetrieveCriteria data);
    }
}
