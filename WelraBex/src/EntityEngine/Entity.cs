namespace WelraBex.EntityEngine {
    using System.Xml.Serialization;
    using System.ServiceModel;
    using System;
    
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
	[System.ServiceModel.ServiceContractAttribute(Namespace="http://www.exactsoftware.com/services/entities/", ConfigurationName="EntityEngine.entity")]
	public interface entity
	{
		
		[System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/entity/Create", ReplyAction="http://www.exactsoftware.com/services/entities/entity/CreateResponse")]
		[System.ServiceModel.FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/entity/CreateEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
		EntityData Create(EntityData data);

		[System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/entity/Create", ReplyAction="http://www.exactsoftware.com/services/entities/entity/CreateResponse")]
		System.Threading.Tasks.Task<EntityData> CreateAsync(EntityData data);
		
		[System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/entity/Retrieve", ReplyAction="http://www.exactsoftware.com/services/entities/entity/RetrieveResponse")]
		[System.ServiceModel.FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/entity/RetrieveEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
		EntityData Retrieve(EntityData data);
		
		[System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/entity/Retrieve", ReplyAction="http://www.exactsoftware.com/services/entities/entity/RetrieveResponse")]
		System.Threading.Tasks.Task<EntityData> RetrieveAsync(EntityData data);
		
		[System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/entity/Update", ReplyAction="http://www.exactsoftware.com/services/entities/entity/UpdateResponse")]
		[System.ServiceModel.FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/entity/UpdateEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
		void Update(EntityData data);
		
		[System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/entity/Update", ReplyAction="http://www.exactsoftware.com/services/entities/entity/UpdateResponse")]
		System.Threading.Tasks.Task UpdateAsync(EntityData data);
		
		[System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/entity/Delete", ReplyAction="http://www.exactsoftware.com/services/entities/entity/DeleteResponse")]
		[System.ServiceModel.FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/entity/DeleteEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
		void Delete(EntityData data);
		
		[System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/entity/Delete", ReplyAction="http://www.exactsoftware.com/services/entities/entity/DeleteResponse")]
		System.Threading.Tasks.Task DeleteAsync(EntityData data);
		
		[System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/entity/Save", ReplyAction="http://www.exactsoftware.com/services/entities/entity/SaveResponse")]
		[System.ServiceModel.FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/entity/SaveEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
		EntityData Save(EntityData data);
		
		[System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/entity/Save", ReplyAction="http://www.exactsoftware.com/services/entities/entity/SaveResponse")]
		System.Threading.Tasks.Task<EntityData> SaveAsync(EntityData data);
		
		[System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/entity/Validate", ReplyAction="http://www.exactsoftware.com/services/entities/entity/ValidateResponse")]
		[System.ServiceModel.FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/entity/ValidateEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
		EntityData Validate(EntityData data);
		
		[System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/entity/Validate", ReplyAction="http://www.exactsoftware.com/services/entities/entity/ValidateResponse")]
		System.Threading.Tasks.Task<EntityData> ValidateAsync(EntityData data);
		
		[System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/entity/OpenNew", ReplyAction="http://www.exactsoftware.com/services/entities/entity/OpenNewResponse")]
		[System.ServiceModel.FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/entity/OpenNewEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
		EntityData OpenNew(EntityData data);
		
		[System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/entity/OpenNew", ReplyAction="http://www.exactsoftware.com/services/entities/entity/OpenNewResponse")]
		System.Threading.Tasks.Task<EntityData> OpenNewAsync(EntityData data);
	}
}
