/*
 * Builds selection lists from a remote entity service. GetEntityList maps an entity type name to
 * one filter condition and to the names of the properties that hold the code and display text,
 * then hands both to GetEntityListByType. That method turns the filter into a one-condition query
 * through GetQueryProperty, opens a WCF client against the def's Url with optional Windows
 * credentials, and retrieves one set of records. It then converts each record into an Entity with
 * Code, Id, Description and CompleteDescription. The SynergyWorkflowDef passed in is shared state:
 * GetEntityList overwrites its EntityName and filter fields, and the later steps read them back
 * from it. Failures are logged rather than thrown, so callers get whatever entries were built
 * before the error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using WelraBex.Entities;
using GarbeTec;
using System.ServiceModel;
using System.Security.Principal;
using System.ServiceModel.Configuration;

namespace WelraBex.Services
{
    /// <summary>
    /// Loads lookup lists for selection, each entity turned into a code plus display text.
    /// </summary>
    public class EntitiesService
    {
        /// <summary>
        /// Receives every exception caught in GetEntityListByType.
        /// </summary>
        readonly KSContracts.IKSLogger _logger;

        /// <summary>
        /// Passed as the class name with each logged error.
        /// </summary>
        readonly string _className;

        /// <summary>
        /// The logger is the only injected dependency, and a new service client is created on each
        /// call rather than kept in a field.
        /// </summary>
        public EntitiesService(KSContracts.IKSLogger logger)
        {
            _className = "EntitiesService";
            _logger = logger;
        }

        /// <summary>
        /// Gets the entity list.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="def">The definition.</param>
        public List<Entities.Entity> GetEntityList(string type, SynergyWorkflowDef def, bool isFromUI = false)
        {
            // The def is changed in place, so the caller sees the new EntityName and filter after
            // the call, and GetEntityListByType reads the entity name back from it.
            def.EntityName = type;
            // Used only to carry property names into the mapping step, never returned as a result.
            var keys = new Entities.Entity();
            // Description, AnotherDescription and Code name the properties read from each returned
            // entity. Cases that do not set PropOperation keep the value the def already holds. A
            // blank value is treated as "=".
            switch (type)
            {
                case "Resource":
                    def.PropName = "ID";
                    def.PropValue = "0";
                    def.PropOperation = ">";
                    keys.Description = "FullName";
                    keys.Code = "ID";
                    break;
                case "Currency":
                    def.PropName = "Enabled";
                    def.PropValue = "1";
                    keys.Description = "Description";
                    keys.Code = "CurrencyCode";
                    break;
                case "Project":
                    def.PropName = "Creator";
                    def.PropValue = "0";
                    def.PropOperation = ">";
                    keys.Description = "Description";
                    keys.Code = "ProjectNumber";
                    break;
                case "RequestType":
                    def.PropName = "Hidden";
                    def.PropValue = "0";
                    keys.Description = "Description";
                    keys.Code = "ID";
                    break;
                case "Document":
                    // The caller's PropName and PropValue win. Only when they are blank is
                    // "#SELECT" sent with a comma-separated list of columns.
                    def.PropName = string.IsNullOrWhiteSpace(def.PropName) ? "#SELECT" : def.PropName; 
                    // Unlike the name and value, the operation is forced to "=" even when the
                    // caller set another one.
                    def.PropOperation = "=";
                    def.PropValue = string.IsNullOrWhiteSpace(def.PropValue) ? "ID,Subject,TypeName" : def.PropValue;
                    keys.Description = "Subject";
                    keys.AnotherDescription = "CreatedDate";
                    keys.Code = "ID";
                    break;
                case "Account":
                    def.PropName = "CustomerStatus";
                    def.PropValue = "A";
                    keys.Description = "AccountCode";
                    keys.AnotherDescription = "AccountName";
                    keys.Code = "ID";
                    break;
                case "ContactPerson":
                    def.PropName = "Active";
                    def.PropValue = "1";
                    keys.Description = "AccountName";
                    keys.AnotherDescription = "FullName";
                    keys.Code = "ContactID";
                    break;
                case "ItemNumber":
                    def.PropName = "Active";
                    def.PropValue = "1";
                    keys.Description = "ItemCode";
                    keys.AnotherDescription = "Description";
                    keys.Code = "ID";
                    break;
                case "Item":
                    def.PropName = "Condition";
                    def.PropValue = "A";
                    keys.Description = "Description0";
                    keys.AnotherDescription = "AssortmentDescription";
                    keys.Code = "ItemCode";
                    break;
                case "Opportunity":
                    def.PropName = "SecurityLevel";
                    def.PropValue = "0";
                    def.PropOperation = ">=";
                    keys.Description = "Description";
                    keys.AnotherDescription = "Owner";
                    keys.Code = "Code";
                    break;
                case "Request":
                    // Same rule as Document: the caller's filter is used first, and the column
                    // list only when the filter is blank.
                    def.PropName = string.IsNullOrWhiteSpace(def.PropName) ? "#SELECT" : def.PropName; 
                    def.PropValue = string.IsNullOrWhiteSpace(def.PropValue) ? "RequestID,Description" : def.PropValue;
                    // As for Document, the operation is forced to "=" whatever the caller set.
                    def.PropOperation = "=";
                    keys.Description = "Description";
                    keys.AnotherDescription = "CreatedDate";
                    keys.Code = "RequestID";
                    break;
                case "DocumentType":
                    def.PropName = "Active";
                    def.PropValue = "1";
                    keys.Description = "TypeDescription";
                    keys.AnotherDescription = "Description";
                    keys.Code = "ID";
                    break;
                case "ItemTranslation":
                    def.PropName = "ID";
                    def.PropValue = "";
                    def.PropOperation = "!=";
                    keys.Description = "LanguageCode";
                    keys.AnotherDescription = "Description";
                    keys.Code = "LanguageCode";
                    break;
                case "Division":
                    def.PropName = "Hide";
                    def.PropValue = "0";
                    keys.Description = "Code";
                    keys.AnotherDescription = "Name";
                    keys.Code = "Code";
                    break;
                case "CostCenter":
                    def.PropName = "Active";
                    def.PropValue = "1";
                    keys.Description = "Code";
                    keys.AnotherDescription = "Description";
                    keys.Code = "Code";
                    break;
                case "ItemAssortment":
                    def.PropName = "Assortment";
                    def.PropValue = "0";
                    def.PropOperation = ">=";
                    keys.Description = "Code";
                    keys.AnotherDescription = "Description";
                    keys.Code = "Assortment";
                    break;
                case "ItemRelease":
                    def.PropName = "Status";
                    def.PropValue = "0";
                    def.PropOperation = ">=";
                    keys.Description = "ProductRelease";
                    keys.AnotherDescription = "ProductLine";
                    keys.Code = "ID";
                    break;
                case "SMSContract":
                    def.PropName = "Status";
                    def.PropValue = "A";
                    keys.Description = "ID";
                    keys.AnotherDescription = "Number";
                    keys.Code = "ID";
                    break;
                case "SMSConfiguration":
                    def.PropName = "Active";
                    def.PropValue = "1";
                    keys.Description = "ID";
                    keys.AnotherDescription = "ItemCode";
                    keys.Code = "ID";
                    break;
                case "PayrollTransactionHeader":
                    def.PropName = "PayrollYear";
                    def.PropValue = "0";
                    def.PropOperation = ">=";
                    keys.Description = "PayrollYear";
                    keys.AnotherDescription = "PayrollPeriod";
                    keys.Code = "ID";
                    break;
                case "UserRole":
                    def.PropName = "RoleID";
                    def.PropValue = "0";
                    def.PropOperation = ">=";
                    keys.Description = "RoleID";
                    keys.AnotherDescription = "RoleDescription";
                    keys.Code = "RoleID";
                    break;
            }
            // A type with no matching case reaches here unchanged: the def's filter stays as the
            // caller left it and keys keeps its defaults.
            return GetEntityListByType(def, keys, isFromUI);
        }

        /// <summary>
        /// Gets the entity list by type.
        /// </summary>
        /// <param name="def">The definition.</param>
        /// <param name="keys">The keys.</param>
        List<WelraBex.Entities.Entity> GetEntityListByType(SynergyWorkflowDef def, Entities.Entity keys, bool isFromUI = false)
        {
            var entityList = new List<WelraBex.Entities.Entity>();
            const string methodName = "GetEntityListByType";
            try
            {
                // A PageSize of -1 returns an empty list without calling the service.
                if (def.PageSize == -1)
                    return entityList;
                // The query always carries exactly one condition, built from the def's PropName,
                // PropValue and PropOperation.
                FilterQuery tilFilter = new FilterQuery();
                tilFilter.Properties = new QueryProperty[1];
                tilFilter.Properties.SetValue(GetQueryProperty(def), 0);
                // PageIndex is sent as the SessionId. A PageSize of 0 or below, other than -1, is
                // replaced by the fixed batch size, so PageSize 50 asks for 50 records and
                // PageSize 0 asks for 6666666.
                RetrieveCriteria id1 = new RetrieveCriteria {
                 FilterQuery = tilFilter,
                    BatchSize = def.PageSize > 0 ? def.PageSize : 6666666,
                    EntityName = def.EntityName,
                    SessionId = def.PageIndex
                };
                entitysetClient client = new entitysetClient();
                // Explicit credentials are assigned when either the user name or the password is
                // non-blank; otherwise none are set here.
                if (!string.IsNullOrWhiteSpace(def.Username) || !string.IsNullOrWhiteSpace(def.Password))
                {
                    // When isFromUI is true, the password is decrypted with AESCryption before
                    // use; otherwise it is used as given.
                    var pwd = isFromUI ? AESCryption.DecryptStringAES(def.Password, null, null) : def.Password;
                    client.ChannelFactory.Credentials.Windows.ClientCredential = new NetworkCredential(def.Username, pwd);
                }
                // The impersonation level is set on every call, whether or not explicit
                // credentials were supplied.
                client.ClientCredentials.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Impersonation;
                // The service path is appended directly to Url with no separator added, so Url
                // must already end with a slash for the path to be well formed.
                client.Endpoint.Address = new EndpointAddress(def.Url + "services/exact.entities.svc");
                client.Open();
                // The whole list comes from this single RetrieveSet call; no further batches are
                // requested here.
                var data = client.RetrieveSet(id1);

                // Each returned record yields exactly one Entity, added in the order the service
                // returned them.
                foreach (var entityData in data.Entities)
                {
                    // Properties are matched by exact, case-sensitive name against the names
                    // chosen in GetEntityList, and the first match wins.
                    var description = entityData.Properties.FirstOrDefault(e => e.Name == keys.Description);
                    var anotherDescription = entityData.Properties.FirstOrDefault(e => e.Name == keys.AnotherDescription);
                    // A missing property or a null value gives empty text.
                    var descriptionValue = description == null || description.Value == null ? string.Empty : description.Value.ToString();
                    var anotherDescriptionValue = anotherDescription != null && anotherDescription.Value != null ? anotherDescription.Value.ToString() : string.Empty;
                    var entity = new WelraBex.Entities.Entity();

                    // The code property is looked up separately because it feeds Code, Id and, for
                    // most types, the start of the display text.
                    var code = entityData.Properties.FirstOrDefault(e => e.Name == keys.Code);

                    // A missing code property gives an empty Code.
                    entity.Code = code != null ? code.Value.ToString() : string.Empty;

                    // Stays empty for the five excluded types, so their display text starts with
                    // the description.
                    var completeDesc = string.Empty;
                    // For these five types the code is left out of the display text and Id keeps
                    // its default.
                    if (def.EntityName != "Document" && def.EntityName != "Account" && def.EntityName != "ContactPerson" && def.EntityName != "ItemNumber" && def.EntityName != "Request")
                    {
                        // Id is filled only when the code property is named "id" in any case;
                        // otherwise it is -1.
                        entity.Id = code != null && string.Equals(code.Name, "id", StringComparison.CurrentCultureIgnoreCase) ? (int)code.Value : -1;
                        // For example, code 12, description "Sales" and another description
                        // "North" give "12 - Sales - North".
                        completeDesc = code != null ? code.Value.ToString() + " - " : string.Empty;
                    }

                    // Description holds only the first property's text, without the code or the
                    // second description.
                    entity.Description = descriptionValue;
                    // The second description is added only when it is not empty. For an Account,
                    // "C100" and "Main" give "C100 - Main".
                    entity.CompleteDescription = completeDesc + (descriptionValue ?? string.Empty) + (!string.IsNullOrEmpty(anotherDescriptionValue) ? " - " + anotherDescriptionValue : string.Empty);
                    // Entities are added one by one, so an exception part-way through leaves the
                    // earlier ones in the list.
                    entityList.Add(entity);
                }
                // Close is reached only when retrieval and mapping both succeed.
                client.Close();
            }
            catch (Exception e)
            {
                // The exception is not rethrown after logging, so the method returns entityList,
                // which is empty or holds the entries added before the failure.
                this._logger.Error(this._className, methodName, e);
            }
            // The same list object is returned on success, after an error, and for a PageSize of
            // -1.
            return entityList;
        }

        /// <summary>
        /// Gets the query property.
        /// </summary>
        /// <param name="def">The definition.</param>
        WelraBex.Entities.QueryProperty GetQueryProperty(SynergyWorkflowDef def)
        {
            // A blank operation becomes "=", while the name and value are passed through
            // unchanged, even when blank.
            return new QueryProperty { PropertyName = def.PropName, PropertyValue = def.PropValue, Operation = string.IsNullOrWhiteSpace(def.PropOperation) ? "=" : def.PropOperation };
        }
    }
}
