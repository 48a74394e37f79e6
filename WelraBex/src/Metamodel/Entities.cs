namespace WelraBex.Metamodel {
    using System.Xml.Serialization;
    using System.ServiceModel;
    using System;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
	[System.ServiceModel.ServiceContractAttribute(Namespace="http://www.exactsoftware.com/services/metadata/", ConfigurationName="Metamodel.entities")]
	public interface entities
	{
		
		[System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/metadata/entities/Retrieve", ReplyAction="http://www.exactsoftware.com/services/metadata/entities/RetrieveResponse")]
		MetadataEntity Retrieve(string entity);
		
		[System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/metadata/entities/Retrieve", ReplyAction="http://www.exactsoftware.com/services/metadata/entities/RetrieveResponse")]
		System.Threading.Tasks.Task<MetadataEntity> RetrieveAsync(string entity);
		
		[System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/metadata/entities/DefinedEntities", ReplyAction="http://www.exactsoftware.com/services/metadata/entities/DefinedEntitiesResponse")]
		DefinedEntity[] DefinedEntities();
		
		[System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/metadata/entities/DefinedEntities", ReplyAction="http://www.exactsoftware.com/services/metadata/entities/DefinedEntitiesResponse")]
		System.Threading.Tasks.Task<DefinedEntity[]> DefinedEntitiesAsync();
	}
}
