/*
 * Turns a document type set up on a remote server into a list of RequestField entries that say
 * which inputs a form shows and which are mandatory. GetDocumentTypeFields queries the
 * DocumentType web service by ID and passes each returned record to FillFieldsBasedOnDocumentType.
 * That method maps the record's Use* flags to standard fields. It then fetches the same record
 * through the entity client created in the constructor, and PopulateColumns appends the CNF_*
 * columns from _extendedFields that are switched on. The constructor must succeed first, because
 * _metaEntity and _entity are read while the fields are mapped.
 */
using MitaVel.Synergy;
using WelraBex.DocumentTypeReference;
using WelraBex.Entities;
using WelraBex.EntityEngine;
using WelraBex.Metamodel;
using GarbeTec;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.ServiceModel;


namespace WelraBex.Services
{
    public class DocumentTypeService:BaseService
    {
        /// <summary>
        /// The service contract and service configuration defaults are compared with this value as
        /// text; a default that matches it is sent as an empty string instead.
        /// </summary>
        private const string DefaultGuid = "00000000-0000-0000-0000-000000000000";
        /// <summary>
        /// Gets the document type fields.
        /// </summary>
        /// <param name="documentTypeId">The document type identifier.</param>
        /// <param name="synergyServer">The synergy server.</param>
        public List<RequestField> GetDocumentTypeFields(int documentTypeId,SynergyWorkflowDef synergyServer,bool isFromUI=false)
        {
            var requestFieldList = new List<RequestField>();
            // The filter matches on the ID property only, so the query targets the one document
            // type asked for.
            QueryProperty prpDocumentTypeID = new QueryProperty { PropertyName = "ID", PropertyValue = documentTypeId, Operation = "=" };
            FilterQuery typeFilter = new FilterQuery { Properties = new [] { prpDocumentTypeID } };
            RetrieveCriteria critDocumentType = new RetrieveCriteria
            {
                FilterQuery = typeFilter,
                BatchSize = 6666666,
                EntityName = "DocumentType",
                
            };
            DocumentTypeClient clientRequestingDocTypes = new DocumentTypeClient();
            // Windows credentials are set only when a username or password is present; otherwise
            // the client's credentials are left as they are.
            if (!string.IsNullOrWhiteSpace(synergyServer.Username) || !string.IsNullOrWhiteSpace(synergyServer.Password))
            {
                // When isFromUI is true the stored password is decrypted before use; otherwise it
                // goes into the credential exactly as given.
                string pwd = isFromUI ? AESCryption.DecryptStringAES(synergyServer.Password, null, null) : synergyServer.Password;
                clientRequestingDocTypes.ChannelFactory.Credentials.Windows.ClientCredential = new NetworkCredential(synergyServer.Username, pwd);
            }
            clientRequestingDocTypes.ClientCredentials.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Impersonation;
            // The service path is appended directly to Url, so Url needs a trailing slash for the
            // address to be well formed.
            clientRequestingDocTypes.Endpoint.Address = new EndpointAddress(synergyServer.Url + "services/Exact.Entity.DocumentType.svc");
            clientRequestingDocTypes.Open();
            var optDocumentType = clientRequestingDocTypes.RetrieveSet(critDocumentType);
            // Each returned entity's list replaces the previous one. The result is therefore the
            // list for the last entity returned, and it stays empty when the query finds nothing.
            foreach (var dType in optDocumentType.Entities)
            {
                requestFieldList = FillFieldsBasedOnDocumentType(dType);

            }
            clientRequestingDocTypes.Close();
            return requestFieldList;
        }

        /// <summary>
        /// Metadata for the DocumentType entity, loaded once in the constructor; only its Name is
        /// read, when PopulateDocumentData builds a lookup request.
        /// </summary>
        readonly MetadataEntity _metaEntity;
        /// <summary>
        /// Entity client created in the constructor; FillFieldsBasedOnDocumentType uses it to fetch
        /// the full document type record with its CNF_* columns.
        /// </summary>
        readonly entityClient _entity;

        /// <summary>
        /// Each entry is a property name and a display name joined by '!'. PopulateColumns picks
        /// the first entry that contains a returned property name and uses the text after '!' as
        /// the display name. For example, property CNF_UPC_Use becomes a field named "UPC Code".
        /// Entries are checked in list order, so the first entry that contains the name wins.
        /// </summary>
        readonly List<string> _extendedFields = new List<string>()
        {
			"CNF_BillOfLading_Use!Bill Of Loading",
			"CNF_WorkOrder_Use!Work Order No",
			"CNF_ControlNo_Use!Control No",
			"CNF_SerialLotNo_Use! Serial Lot No",
			"CNF_BinNo_Use!Bin No",
			"CNF_UPC_Use!UPC Code",
			"CNF_Boolean02_Use!Boolean 02",
			"CNF_Boolean01_Use!Boolean 01",
			"CNF_PurchaseOrder_Use!Purchase Order",
			"CNF_InvoiceNo_Use!Invoice No",
			"CNF_QuoteNo_Use!Quote No",
			"CNF_SalesOrder_Use!Sales Order No",
			"CNF_ReceiverNo_Use!Receiver No",
			"CNF_VoucherNo_Use!Voucher No",
			"CNF_CheckNo_Use!Check No",
			"CNF_Date01_Use!Date 01",
			"CNF_Date02_Use!Date 02",
			"CNF_Number01_Use!Number 01",
			"CNF_Number02_Use!Number 02",
			"CNF_Text01_Use!Text 01",
			"CNF_Text02_Use!Text 02",
			"CNF_Text03_Use!Text 03",
			"CNF_Text04_Use!Text 04",
			"CNF_Text05_Use!Text 05",
			"CNF_Text06_Use!Text 06",
			"CNF_Text07_Use!Text 07",
			"CNF_Text08_Use!Text 08",
			"CNF_Text09_Use!Text 09",
			"CNF_Text10_Use!Text 10",
			"CNF_Amount01_Use!Amount 1 USD",
			"CNF_Amount02_Use!Amount 2 USD",
			"CNF_Amount03_Use!Amount 3 USD",
			"CNF_Amount04_Use!Amount 4 USD",
			"CNF_Amount05_Use!Amount 5 USD"
        };

        /// <summary>
        /// Initializes a new instance of the <see cref="DocumentTypeService"/> class.
        /// </summary>
        /// <param name="synergyServer">The synergy server.</param>
        public DocumentTypeService(SynergyWorkflowDef synergyServer)
        {
            // Unlike GetDocumentTypeFields, the constructor always decrypts the stored password,
            // so synergyServer.Password must hold the encrypted form when this runs.
            var server = new SynServer
            {
                Username = synergyServer.Username,
                Password = AESCryption.DecryptStringAES(synergyServer.Password, null, null),
                Url = synergyServer.Url
            };

            // The metadata client is used only to load the DocumentType definition; _entity gets
            // its own client afterwards.
            var metaClient = InitMetadata(server);
            _metaEntity = new MetadataEntity();
            _metaEntity = metaClient.Retrieve("DocumentType");
            _entity = InitEntity(server);

        }
        /// <summary>
        /// Populates the document data.
        /// </summary>
        /// <param name="synergyDocumentId">The synergy document identifier.</param>
        EntityData PopulateDocumentData(int synergyDocumentId)
        {
            // The request carries only the entity name and the ID, which _entity.Retrieve uses to
            // find the record.
            var data = new EntityData { EntityName = _metaEntity.Name };
            var properties = new List<PropertyData>
            {
            GetProperty("ID", synergyDocumentId)
            };
            data.Properties = properties.ToArray();
            return data;
        }

        /// <summary>
        /// Populates the columns.
        /// </summary>
        /// <param name="docTypeData">The document type data.</param>
        List<RequestField> PopulateColumns(EntityData docTypeData)
        {
            var requestList = new List<RequestField>();
            // Walks every property returned for the document type and keeps only those named in
            // _extendedFields whose value marks them as used.
            for (int i = 0; i <= docTypeData.Properties.Length - 1; i++)
            {
                string propertyName = docTypeData.Properties[i].Name;
                // Contains is tested against the whole entry, so the match can also hit the
                // display-name part after '!'.
                var feildData = _extendedFields.FirstOrDefault(e => e.Contains(propertyName));
                if (feildData != null)
                {
                    string fieldValue = Convert.ToString(docTypeData.Properties[i].Value);
                    // Array values are skipped. The value is tested as text: "1" adds an optional
                    // field and "2" a mandatory one, while "0" or an empty value adds nothing. A
                    // value containing both digits, such as "12", is included and marked
                    // mandatory.
                    if (!(docTypeData.Properties[i].Value is Array) && (fieldValue.Contains("2") || fieldValue.Contains("1")))
                    {
                        // An entry without '!' splits into a single element, and the whole entry
                        // then becomes the display name.
                        string[] fields = feildData.Split('!');
                        var request = new RequestField
                        {
                            Name = fields.Length > 1 ? fields[1] : fields[0],
                            Property = propertyName,
                            Value = fieldValue,
                            Mandatory = fieldValue.Contains("2")
                        };
                        requestList.Add(request);
                    }
                }
            }
            return requestList;
        }

        /// <summary>
        /// Filling the complete data.
        /// </summary>
        /// <param name="documentTypeData">The document type data.</param>
        List<RequestField> FillFieldsBasedOnDocumentType(DocumentTypeData documentTypeData)
        {
            var requestFieldList = new List<RequestField>();
            // A null record yields an empty list instead of an exception.
            if (documentTypeData == null)
            {
                return requestFieldList;
            }
            // Security level is added for every document type and is always mandatory. Its
            // Readonly flag is copied directly from AllowEditSecurityLevel.
            requestFieldList.Add(new RequestField { Name = "Security Level", Property = "SecurityLevel", Default = documentTypeData.DefaultSecurityLevel.Value.ToString(), Readonly = documentTypeData.AllowEditSecurityLevel.Value, Mandatory = true });
            // Each Use* flag follows the same rule: 0 hides the field, any positive value shows
            // it, and exactly 2 makes it mandatory. For example, UseAccount = 2 adds a mandatory
            // Account plus an optional Contact, while UseAccount = 1 adds both as optional.
            if (documentTypeData.UseAccount.Value > 0)
            {
                requestFieldList.Add(new RequestField { Name = "Account", Property = "AssociateID", Caption = documentTypeData.AccountLabel.Value, Mandatory = documentTypeData.UseAccount.Value == 2 });
                requestFieldList.Add(new RequestField { Name = "Contact", Property = "AccountContactID" });
            }
            if (documentTypeData.UseTransaction.Value > 0)
            {
                requestFieldList.Add(new RequestField { Name = "Transaction", Property = "YourRef", Mandatory = documentTypeData.UseTransaction.Value == 2 });
            }
            if (documentTypeData.UseItem.Value > 0)
            {
                requestFieldList.Add(new RequestField { Name = "Item", Property = "ItemCode", Caption = documentTypeData.ItemLabel.Value, Default = documentTypeData.ItemDefault.Value, Mandatory = documentTypeData.UseItem.Value == 2 });
            }

            if (documentTypeData.UseLanguageID.Value > 0)
            {
                requestFieldList.Add(new RequestField { Name = "Language", Property = "LanguageID", Mandatory = documentTypeData.UseLanguageID.Value == 2, Default = "EN" });
            }

            // Deletion Date is added for every document type with an empty default, whatever the
            // flags say.
            requestFieldList.Add(new RequestField { Name = "Deletion Date", Property = "ExpiryDate", Default = string.Empty });

            if (documentTypeData.UseCompany.Value > 0)
            {
                requestFieldList.Add(new RequestField { Name = "Division", Property = "CompanyCode", Mandatory = documentTypeData.UseCompany.Value == 2 });
            }

            if (documentTypeData.UseResource.Value > 0)
            {
                requestFieldList.Add(new RequestField { Name = "Person", Property = "PersonID", Mandatory = documentTypeData.UseResource.Value == 2, Caption = documentTypeData.ResourceLabel.Value });
            }

            if (documentTypeData.UseProject.Value > 0)
            {
                requestFieldList.Add(new RequestField { Name = "Project", Property = "ProjectNumber", Mandatory = documentTypeData.UseProject.Value == 2, Default = documentTypeData.ProjectDefault.Value });
            }

            if (documentTypeData.UseOpportunity.Value > 0)
            {
                // An opportunity default of zero or below counts as no default and is sent as an
                // empty string.
                requestFieldList.Add(new RequestField { Name = "Opportunity", Property = "OpportunityID", Mandatory = documentTypeData.UseOpportunity.Value == 2, Default = documentTypeData.OpportunityDefault.Value > 0 ? documentTypeData.OpportunityDefault.Value.ToString() : string.Empty });
            }

            if (documentTypeData.Sms_Contract_Use.Value > 0)
            {
                requestFieldList.Add(new RequestField { Name = "Service Contract", Property = "SMSContractID", Mandatory = documentTypeData.Sms_Contract_Use.Value == 2, Default = documentTypeData.Sms_Contract_Default.Value.ToString() != DefaultGuid ? documentTypeData.Sms_Contract_Default.Value.ToString() : string.Empty });
            }

            if (documentTypeData.Sms_Config_Use.Value > 0)
            {
                requestFieldList.Add(new RequestField { Name = "Service Configuration", Property = "SMSConfigurationID", Mandatory = documentTypeData.Sms_Config_Use.Value == 2, Default = documentTypeData.Sms_Config_Default.Value.ToString() != DefaultGuid ? documentTypeData.Sms_Config_Default.Value.ToString() : string.Empty });

            }
            if (documentTypeData.UseSerialNumber.Value > 0)
            {
                requestFieldList.Add(new RequestField { Name = "Serial Number", Property = "ItemSerialNumberCode", Mandatory = documentTypeData.UseSerialNumber.Value == 2 });
            }
            if (documentTypeData.UseSerialNumber.Value > 0)
            {
                requestFieldList.Add(new RequestField { Name = "Serial Number", Property = "ItemSerialNumberCode", Mandatory = documentTypeData.UseSerialNumber.Value == 2 });
            }
            if (documentTypeData.UseAssortment.Value > 0)
            {
                // The assortment default is used only when the source value is set. Release On and
                // Release Til are added with it and are never mandatory.
                requestFieldList.Add(new RequestField { Name = "Assortment", Property = "Assortment", Mandatory = documentTypeData.UseAssortment.Value == 2, Default = !documentTypeData.AssortmentDefault.IsNothing ? documentTypeData.AssortmentDefault.Value.ToString() : string.Empty });
                requestFieldList.Add(new RequestField { Name = "Release On", Property = "ProductReleaseOn" });
                requestFieldList.Add(new RequestField { Name = "Release Til", Property = "ProductReleaseTil" });
            }
            // Here Property holds the AllowAttachment boolean as text, such as "True", rather than
            // a property name, so the setting travels in Property.
            requestFieldList.Add(new RequestField { Name = "AllowAttachment", Property = documentTypeData.AllowAttachment.Value.ToString() });
            // A second lookup through the entity client fetches the record by ID with all its
            // columns. PopulateColumns filters these down to the enabled CNF_* entries, which go
            // at the end of the list.
            var Enity = _entity.Retrieve(PopulateDocumentData(documentTypeData.ID.Value));
            var columnCol=PopulateColumns(Enity);
            if (columnCol.Count > 0)
            {
                requestFieldList.AddRange(columnCol);
            }
            return requestFieldList;
        }
        

    }
}
