namespace WelraBex.RequestFieldReference {
    using System.CodeDom.Compiler;
    using System.Data;
    using System.ServiceModel;
    using System.Threading.Tasks;
    using System.Xml.Serialization;
    using WelraBex.EntityEngine;
    
    
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [ServiceContractAttribute(Namespace="http://www.exactsoftware.com/services/entities/", ConfigurationName="RequestFieldReference.RequestField")]
    public interface RequestField {
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/RequestField/Create", ReplyAction="http://www.exactsoftware.com/services/entities/RequestField/CreateResponse")]
        [FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/RequestField/CreateEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        RequestFieldData Create(RequestFieldData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/RequestField/Create", ReplyAction="http://www.exactsoftware.com/services/entities/RequestField/CreateResponse")]
        System.Threading.Tasks.Task<RequestFieldData> CreateAsync(RequestFieldData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/RequestField/Retrieve", ReplyAction="http://www.exactsoftware.com/services/entities/RequestField/RetrieveResponse")]
        [FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/RequestField/RetrieveEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        RequestFieldData Retrieve(RequestFieldData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/RequestField/Retrieve", ReplyAction="http://www.exactsoftware.com/services/entities/RequestField/RetrieveResponse")]
        System.Threading.Tasks.Task<RequestFieldData> RetrieveAsync(RequestFieldData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/RequestField/Update", ReplyAction="http://www.exactsoftware.com/services/entities/RequestField/UpdateResponse")]
        [FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/RequestField/UpdateEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        void Update(RequestFieldData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/RequestField/Update", ReplyAction="http://www.exactsoftware.com/services/entities/RequestField/UpdateResponse")]
        System.Threading.Tasks.Task UpdateAsync(RequestFieldData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/RequestField/Delete", ReplyAction="http://www.exactsoftware.com/services/entities/RequestField/DeleteResponse")]
        [FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/RequestField/DeleteEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        void Delete(RequestFieldData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/RequestField/Delete", ReplyAction="http://www.exactsoftware.com/services/entities/RequestField/DeleteResponse")]
        System.Threading.Tasks.Task DeleteAsync(RequestFieldData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/RequestField/OpenNew", ReplyAction="http://www.exactsoftware.com/services/entities/RequestField/OpenNewResponse")]
        [FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/RequestField/OpenNewEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        RequestFieldData OpenNew(RequestFieldData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/RequestField/OpenNew", ReplyAction="http://www.exactsoftware.com/services/entities/RequestField/OpenNewResponse")]
        System.Threading.Tasks.Task<RequestFieldData> OpenNewAsync(RequestFieldData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/RequestField/Validate", ReplyAction="http://www.exactsoftware.com/services/entities/RequestField/ValidateResponse")]
        [FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/RequestField/ValidateEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        RequestFieldData Validate(RequestFieldData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/RequestField/Validate", ReplyAction="http://www.exactsoftware.com/services/entities/RequestField/ValidateResponse")]
        System.Threading.Tasks.Task<RequestFieldData> ValidateAsync(RequestFieldData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/RequestField/Save", ReplyAction="http://www.exactsoftware.com/services/entities/RequestField/SaveResponse")]
        [FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/RequestField/SaveEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        RequestFieldData Save(RequestFieldData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/RequestField/Save", ReplyAction="http://www.exactsoftware.com/services/entities/RequestField/SaveResponse")]
        System.Threading.Tasks.Task<RequestFieldData> SaveAsync(RequestFieldData data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/RequestField/RetrieveSet", ReplyAction="http://www.exactsoftware.com/services/entities/RequestField/RetrieveSetResponse")]
        [FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/RequestField/RetrieveSetEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        DataSet RetrieveSet(RetrieveCriteria data);
        
        [OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/RequestField/RetrieveSet", ReplyAction="http://www.exactsoftware.com/services/entities/RequestField/RetrieveSetResponse")]
        System.Threading.Tasks.Task<DataSet> RetrieveSetAsync(RetrieveCriteria data);
    }
}
