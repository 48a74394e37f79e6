namespace WelraBex.Entities {
    using System.Xml.Serialization;
    using System;
    using System.ServiceModel;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.exactsoftware.com/services/entities/", ConfigurationName="Entities.entityset")]
    public interface entityset {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/entityset/RetrieveSet", ReplyAction="http://www.exactsoftware.com/services/entities/entityset/RetrieveSetResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(EntityFault), Action="http://www.exactsoftware.com/services/entities/entityset/RetrieveSetEntityFaultFault", Name="EntityFault", Namespace="http://www.exactsoftware.com/schemas/faults/")]
        EntitiesData RetrieveSet(RetrieveCriteria data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.exactsoftware.com/services/entities/entityset/RetrieveSet", ReplyAction="http://www.exactsoftware.com/services/entities/entityset/RetrieveSetResponse")]
        System.Threading.Tasks.Task<EntitiesData> RetrieveSetAsync(RetrieveCriteria data);
    }
}
