namespace WelraBex.DocumentReference {
    using System.Xml.Serialization;
    using System;
    using System.ServiceModel;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.exactsoftware.com/services/entities/", ConfigurationName="DocumentReference.Document")]
    public interface Document {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Document/Create", ReplyAction="http://www.exactsoftware.com/services/entities/Document/CreateResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/Document/CreateEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        DocumentData Create(DocumentData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Document/Create", ReplyAction="http://www.exactsoftware.com/services/entities/Document/CreateResponse")]
        System.Threading.Tasks.Task<DocumentData> CreateAsync(DocumentData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Document/Retrieve", ReplyAction="http://www.exactsoftware.com/services/entities/Document/RetrieveResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/Document/RetrieveEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        DocumentData Retrieve(DocumentData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Document/Retrieve", ReplyAction="http://www.exactsoftware.com/services/entities/Document/RetrieveResponse")]
        System.Threading.Tasks.Task<DocumentData> RetrieveAsync(DocumentData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Document/Update", ReplyAction="http://www.exactsoftware.com/services/entities/Document/UpdateResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/Document/UpdateEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        void Update(DocumentData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Document/Update", ReplyAction="http://www.exactsoftware.com/services/entities/Document/UpdateResponse")]
        System.Threading.Tasks.Task UpdateAsync(DocumentData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Document/Delete", ReplyAction="http://www.exactsoftware.com/services/entities/Document/DeleteResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/Document/DeleteEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        void Delete(DocumentData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Document/Delete", ReplyAction="http://www.exactsoftware.com/services/entities/Document/DeleteResponse")]
        System.Threading.Tasks.Task DeleteAsync(DocumentData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Document/OpenNew", ReplyAction="http://www.exactsoftware.com/services/entities/Document/OpenNewResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/Document/OpenNewEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        DocumentData OpenNew(DocumentData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Document/OpenNew", ReplyAction="http://www.exactsoftware.com/services/entities/Document/OpenNewResponse")]
        System.Threading.Tasks.Task<DocumentData> OpenNewAsync(DocumentData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Document/Validate", ReplyAction="http://www.exactsoftware.com/services/entities/Document/ValidateResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/Document/ValidateEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        DocumentData Validate(DocumentData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Document/Validate", ReplyAction="http://www.exactsoftware.com/services/entities/Document/ValidateResponse")]
        System.Threading.Tasks.Task<DocumentData> ValidateAsync(DocumentData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Document/Save", ReplyAction="http://www.exactsoftware.com/services/entities/Document/SaveResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/Document/SaveEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        DocumentData Save(DocumentData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Document/Save", ReplyAction="http://www.exactsoftware.com/services/entities/Document/SaveResponse")]
        System.Threading.Tasks.Task<DocumentData> SaveAsync(DocumentData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Document/RetrieveSet", ReplyAction="http://www.exactsoftware.com/services/entities/Document/RetrieveSetResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/Document/RetrieveSetEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        DataSet RetrieveSet(RetrieveCriteria data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Document/RetrieveSet", ReplyAction="http://www.exactsoftware.com/services/entities/Document/RetrieveSetResponse")]
        System.Threading.Tasks.Task<DataSet> RetrieveSetAsync(RetrieveCriteria data);
    }
}
