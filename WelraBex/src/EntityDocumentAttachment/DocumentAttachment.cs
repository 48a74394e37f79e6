namespace WelraBex.EntityDocumentAttachment
{
    using System;
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.exactsoftware.com/services/entities/", ConfigurationName="EntityDocumentAttachment.DocumentAttachment")]
    public interface DocumentAttachment
    {
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/DocumentAttachment/Create", ReplyAction="http://www.exactsoftware.com/services/entities/DocumentAttachment/CreateResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(WelraBex.EntityDocumentAttachment.EntityFault), Action="http://www.exactsoftware.com/services/entities/DocumentAttachment/CreateEntityFaultFault"+"", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        WelraBex.EntityDocumentAttachment.DocumentAttachmentData Create(WelraBex.EntityDocumentAttachment.DocumentAttachmentData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/DocumentAttachment/Create", ReplyAction="http://www.exactsoftware.com/services/entities/DocumentAttachment/CreateResponse")]
        System.Threading.Tasks.Task<WelraBex.EntityDocumentAttachment.DocumentAttachmentData> CreateAsync(WelraBex.EntityDocumentAttachment.DocumentAttachmentData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/DocumentAttachment/Retrieve", ReplyAction="http://www.exactsoftware.com/services/entities/DocumentAttachment/RetrieveResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(WelraBex.EntityDocumentAttachment.EntityFault), Action="http://www.exactsoftware.com/services/entities/DocumentAttachment/RetrieveEntityFaultFault"+"", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        WelraBex.EntityDocumentAttachment.DocumentAttachmentData Retrieve(WelraBex.EntityDocumentAttachment.DocumentAttachmentData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/DocumentAttachment/Retrieve", ReplyAction="http://www.exactsoftware.com/services/entities/DocumentAttachment/RetrieveResponse")]
        System.Threading.Tasks.Task<WelraBex.EntityDocumentAttachment.DocumentAttachmentData> RetrieveAsync(WelraBex.EntityDocumentAttachment.DocumentAttachmentData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/DocumentAttachment/Update", ReplyAction="http://www.exactsoftware.com/services/entities/DocumentAttachment/UpdateResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(WelraBex.EntityDocumentAttachment.EntityFault), Action="http://www.exactsoftware.com/services/entities/DocumentAttachment/UpdateEntityFaultFault"+"", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        void Update(WelraBex.EntityDocumentAttachment.DocumentAttachmentData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/DocumentAttachment/Update", ReplyAction="http://www.exactsoftware.com/services/entities/DocumentAttachment/UpdateResponse")]
        System.Threading.Tasks.Task UpdateAsync(WelraBex.EntityDocumentAttachment.DocumentAttachmentData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/DocumentAttachment/Delete", ReplyAction="http://www.exactsoftware.com/services/entities/DocumentAttachment/DeleteResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(WelraBex.EntityDocumentAttachment.EntityFault), Action="http://www.exactsoftware.com/services/entities/DocumentAttachment/DeleteEntityFaultFault"+"", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        void Delete(WelraBex.EntityDocumentAttachment.DocumentAttachmentData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/DocumentAttachment/Delete", ReplyAction="http://www.exactsoftware.com/services/entities/DocumentAttachment/DeleteResponse")]
        System.Threading.Tasks.Task DeleteAsync(WelraBex.EntityDocumentAttachment.DocumentAttachmentData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/DocumentAttachment/OpenNew", ReplyAction="http://www.exactsoftware.com/services/entities/DocumentAttachment/OpenNewResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(WelraBex.EntityDocumentAttachment.EntityFault), Action="http://www.exactsoftware.com/services/entities/DocumentAttachment/OpenNewEntityFaultFault"+"", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        WelraBex.EntityDocumentAttachment.DocumentAttachmentData OpenNew(WelraBex.EntityDocumentAttachment.DocumentAttachmentData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/DocumentAttachment/OpenNew", ReplyAction="http://www.exactsoftware.com/services/entities/DocumentAttachment/OpenNewResponse")]
        System.Threading.Tasks.Task<WelraBex.EntityDocumentAttachment.DocumentAttachmentData> OpenNewAsync(WelraBex.EntityDocumentAttachment.DocumentAttachmentData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/DocumentAttachment/Validate", ReplyAction="http://www.exactsoftware.com/services/entities/DocumentAttachment/ValidateResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(WelraBex.EntityDocumentAttachment.EntityFault), Action="http://www.exactsoftware.com/services/entities/DocumentAttachment/ValidateEntityFaultFault"+"", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        WelraBex.EntityDocumentAttachment.DocumentAttachmentData Validate(WelraBex.EntityDocumentAttachment.DocumentAttachmentData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/DocumentAttachment/Validate", ReplyAction="http://www.exactsoftware.com/services/entities/DocumentAttachment/ValidateResponse")]
        System.Threading.Tasks.Task<WelraBex.EntityDocumentAttachment.DocumentAttachmentData> ValidateAsync(WelraBex.EntityDocumentAttachment.DocumentAttachmentData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/DocumentAttachment/Save", ReplyAction="http://www.exactsoftware.com/services/entities/DocumentAttachment/SaveResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(WelraBex.EntityDocumentAttachment.EntityFault), Action="http://www.exactsoftware.com/services/entities/DocumentAttachment/SaveEntityFaultFault"+"", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        WelraBex.EntityDocumentAttachment.DocumentAttachmentData Save(WelraBex.EntityDocumentAttachment.DocumentAttachmentData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/DocumentAttachment/Save", ReplyAction="http://www.exactsoftware.com/services/entities/DocumentAttachment/SaveResponse")]
        System.Threading.Tasks.Task<WelraBex.EntityDocumentAttachment.DocumentAttachmentData> SaveAsync(WelraBex.EntityDocumentAttachment.DocumentAttachmentData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/DocumentAttachment/RetrieveSet", ReplyAction="http://www.exactsoftware.com/services/entities/DocumentAttachment/RetrieveSetResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(WelraBex.EntityDocumentAttachment.EntityFault), Action="http://www.exactsoftware.com/services/entities/DocumentAttachment/RetrieveSetEntityFaultFault"+"", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        System.Data.DataSet RetrieveSet(WelraBex.EntityDocumentAttachment.RetrieveCriteria data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/DocumentAttachment/RetrieveSet", ReplyAction="http://www.exactsoftware.com/services/entities/DocumentAttachment/RetrieveSetResponse")]
        System.Threading.Tasks.Task<System.Data.DataSet> RetrieveSetAsync(WelraBex.EntityDocumentAttachment.RetrieveCriteria data);
    }
}
