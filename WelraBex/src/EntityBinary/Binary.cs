namespace WelraBex.EntityBinary {
    using System.Xml.Serialization;
    using System;
    using System.ServiceModel;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.exactsoftware.com/services/entities/", ConfigurationName="EntityBinary.Binary")]
    public interface Binary {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Binary/Create", ReplyAction="http://www.exactsoftware.com/services/entities/Binary/CreateResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/Binary/CreateEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        BinaryData Create(BinaryData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Binary/Create", ReplyAction="http://www.exactsoftware.com/services/entities/Binary/CreateResponse")]
        System.Threading.Tasks.Task<BinaryData> CreateAsync(BinaryData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Binary/Retrieve", ReplyAction="http://www.exactsoftware.com/services/entities/Binary/RetrieveResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/Binary/RetrieveEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        BinaryData Retrieve(BinaryData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Binary/Retrieve", ReplyAction="http://www.exactsoftware.com/services/entities/Binary/RetrieveResponse")]
        System.Threading.Tasks.Task<BinaryData> RetrieveAsync(BinaryData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Binary/Update", ReplyAction="http://www.exactsoftware.com/services/entities/Binary/UpdateResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/Binary/UpdateEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        void Update(BinaryData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Binary/Update", ReplyAction="http://www.exactsoftware.com/services/entities/Binary/UpdateResponse")]
        System.Threading.Tasks.Task UpdateAsync(BinaryData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Binary/Delete", ReplyAction="http://www.exactsoftware.com/services/entities/Binary/DeleteResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/Binary/DeleteEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        void Delete(BinaryData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Binary/Delete", ReplyAction="http://www.exactsoftware.com/services/entities/Binary/DeleteResponse")]
        System.Threading.Tasks.Task DeleteAsync(BinaryData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Binary/OpenNew", ReplyAction="http://www.exactsoftware.com/services/entities/Binary/OpenNewResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/Binary/OpenNewEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        BinaryData OpenNew(BinaryData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Binary/OpenNew", ReplyAction="http://www.exactsoftware.com/services/entities/Binary/OpenNewResponse")]
        System.Threading.Tasks.Task<BinaryData> OpenNewAsync(BinaryData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Binary/Validate", ReplyAction="http://www.exactsoftware.com/services/entities/Binary/ValidateResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/Binary/ValidateEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        BinaryData Validate(BinaryData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Binary/Validate", ReplyAction="http://www.exactsoftware.com/services/entities/Binary/ValidateResponse")]
        System.Threading.Tasks.Task<BinaryData> ValidateAsync(BinaryData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Binary/Save", ReplyAction="http://www.exactsoftware.com/services/entities/Binary/SaveResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/Binary/SaveEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        BinaryData Save(BinaryData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Binary/Save", ReplyAction="http://www.exactsoftware.com/services/entities/Binary/SaveResponse")]
        System.Threading.Tasks.Task<BinaryData> SaveAsync(BinaryData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Binary/RetrieveSet", ReplyAction="http://www.exactsoftware.com/services/entities/Binary/RetrieveSetResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/Binary/RetrieveSetEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        DataSet RetrieveSet(RetrieveCriteria data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/Binary/RetrieveSet", ReplyAction="http://www.exactsoftware.com/services/entities/Binary/RetrieveSetResponse")]
        System.Threading.Tasks.Task<DataSet> RetrieveSetAsync(RetrieveCriteria data);
    }
}
