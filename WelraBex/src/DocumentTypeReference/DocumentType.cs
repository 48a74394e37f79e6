namespace WelraBex.DocumentTypeReference {
    using System.Xml.Serialization;
    using System;
    using System.ServiceModel;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.exactsoftware.com/services/entities/", ConfigurationName="DocumentTypeReference.DocumentType")]
    public interface DocumentType {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/DocumentType/Create", ReplyAction="http://www.exactsoftware.com/services/entities/DocumentType/CreateResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/DocumentType/CreateEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        DocumentTypeData Create(DocumentTypeData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/DocumentType/Create", ReplyAction="http://www.exactsoftware.com/services/entities/DocumentType/CreateResponse")]
        System.Threading.Tasks.Task<DocumentTypeData> CreateAsync(DocumentTypeData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/DocumentType/Retrieve", ReplyAction="http://www.exactsoftware.com/services/entities/DocumentType/RetrieveResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/DocumentType/RetrieveEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        DocumentTypeData Retrieve(DocumentTypeData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/DocumentType/Retrieve", ReplyAction="http://www.exactsoftware.com/services/entities/DocumentType/RetrieveResponse")]
        System.Threading.Tasks.Task<DocumentTypeData> RetrieveAsync(DocumentTypeData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/DocumentType/Update", ReplyAction="http://www.exactsoftware.com/services/entities/DocumentType/UpdateResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/DocumentType/UpdateEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        void Update(DocumentTypeData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/DocumentType/Update", ReplyAction="http://www.exactsoftware.com/services/entities/DocumentType/UpdateResponse")]
        System.Threading.Tasks.Task UpdateAsync(DocumentTypeData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/DocumentType/Delete", ReplyAction="http://www.exactsoftware.com/services/entities/DocumentType/DeleteResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/DocumentType/DeleteEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        void Delete(DocumentTypeData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/DocumentType/Delete", ReplyAction="http://www.exactsoftware.com/services/entities/DocumentType/DeleteResponse")]
        System.Threading.Tasks.Task DeleteAsync(DocumentTypeData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/DocumentType/OpenNew", ReplyAction="http://www.exactsoftware.com/services/entities/DocumentType/OpenNewResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/DocumentType/OpenNewEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        DocumentTypeData OpenNew(DocumentTypeData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/DocumentType/OpenNew", ReplyAction="http://www.exactsoftware.com/services/entities/DocumentType/OpenNewResponse")]
        System.Threading.Tasks.Task<DocumentTypeData> OpenNewAsync(DocumentTypeData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/DocumentType/Validate", ReplyAction="http://www.exactsoftware.com/services/entities/DocumentType/ValidateResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/DocumentType/ValidateEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        DocumentTypeData Validate(DocumentTypeData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/DocumentType/Validate", ReplyAction="http://www.exactsoftware.com/services/entities/DocumentType/ValidateResponse")]
        System.Threading.Tasks.Task<DocumentTypeData> ValidateAsync(DocumentTypeData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/DocumentType/Save", ReplyAction="http://www.exactsoftware.com/services/entities/DocumentType/SaveResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/DocumentType/SaveEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        DocumentTypeData Save(DocumentTypeData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/DocumentType/Save", ReplyAction="http://www.exactsoftware.com/services/entities/DocumentType/SaveResponse")]
        System.Threading.Tasks.Task<DocumentTypeData> SaveAsync(DocumentTypeData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/DocumentType/RetrieveSet", ReplyAction="http://www.exactsoftware.com/services/entities/DocumentType/RetrieveSetResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/DocumentType/RetrieveSetEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        DataSet RetrieveSet(RetrieveCriteria data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/DocumentType/RetrieveSet", ReplyAction="http://www.exactsoftware.com/services/entities/DocumentType/RetrieveSetResponse")]
        System.Threading.Tasks.Task<DataSet> RetrieveSetAsync(RetrieveCriteria data);
    }
}
