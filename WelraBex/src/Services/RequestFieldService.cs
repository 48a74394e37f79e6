/*
 * Reads the field definitions of a request type from the RequestField web service and turns those
 * that are editable on a new, open request into RequestField entries. GetRequestFields builds an
 * equality filter on RequestType and sets up the WCF client the same way as the document type
 * lookup. It then maps each qualifying record, calling GetDefault to pick a single default from
 * the record's typed default values.
 */
using System.Collections.Generic;
using WelraBex.Entities;
using GarbeTec;
using WelraBex.RequestFieldReference;
using System.Net;
using System.Security.Principal;
using System.ServiceModel;
using System;
using System.Linq;

namespace WelraBex.Services
{
    public class RequestFieldService
    {
        /// <summary>
        /// Gets the request fields.
        /// </summary>
        /// <param name="requestTypeId">The request type identifier.</param>
        /// <param name="synergyServer">The synergy server.</param>
        public List<RequestField> GetRequestFields(int requestTypeId, SynergyWorkflowDef synergyServer, bool isFromUI = false)
        {
            var requestFields = new List<RequestField>();

            QueryProperty prpDocumentTypeID = new QueryProperty();
            // Filters on RequestType rather than ID, so every field that belongs to the request
            // type comes back.
            prpDocumentTypeID.PropertyName = "RequestType";
            prpDocumentTypeID.PropertyValue = requestTypeId;
            prpDocumentTypeID.Operation = "=";

            FilterQuery typeFilter = new FilterQuery();
            typeFilter.Properties = new QueryProperty[] { prpDocumentTypeID };

            RetrieveCriteria critRequestType = new RetrieveCriteria();
            critRequestType.FilterQuery = typeFilter;
            critRequestType.BatchSize = 6666666;
            critRequestType.EntityName = "RequestField";

            RequestFieldClient client = new RequestFieldClient();
            // Credentials are set only when a username or password is present. The password is
            // decrypted only when isFromUI is true; otherwise it is used as given.
            if (!string.IsNullOrWhiteSpace(synergyServer.Username) || !string.IsNullOrWhiteSpace(synergyServer.Password))
            {
                var pwd = isFromUI ? AESCryption.DecryptStringAES(synergyServer.Password, null, null) : synergyServer.Password;
                client.ChannelFactory.Credentials.Windows.ClientCredential = new NetworkCredential(synergyServer.Username, pwd);
            }
            client.ClientCredentials.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Impersonation;
            // Url is joined directly to the service path, so it needs a trailing slash.
            client.Endpoint.Address = new EndpointAddress(synergyServer.Url + "services/exact.entity.requestField.svc");
            client.Open();
            var optRequestType = client.RetrieveSet(critRequestType);
            foreach (var entity in optRequestType.Entities)
            {
                // A field is returned only when it is both visible on new requests and editable
                // while open; every other record is dropped.
                if (entity.VisibleNew.Value)
                {
                    if (entity.EditOpen.Value)
                    {
                        RequestField reqField = new RequestField();
                        reqField.Id = (int)entity.ID.Value;
                        reqField.FieldId = (int)entity.FieldID.Value;
                        reqField.Mandatory = entity.MandatoryOpen.Value;
                        reqField.Caption = entity.Caption.Value;
                        reqField.DataType = entity.ReferenceType.Value.ToString();
                        reqField.Default = GetDefault(entity);
                        // Selection values are stored as one ";"-separated string. Empty pieces
                        // are removed, so "Low;;High;" becomes two options, Low and High.
                        reqField.SelectionValues = entity.SelectionValues.Value.Split(new string[] { ";" },
                                    StringSplitOptions.RemoveEmptyEntries);

                        // Field names containing "time" in any letter case keep the same display
                        // name but get "Date" replaced by "Time" in the property, so a
                        // FieldProperty of "StartDate" becomes "StartTime".
                        if (entity.FieldName.Value.ToLower().Contains("time"))
                        {
                            reqField.Name = entity.FieldName.Value + " " + entity.FieldNameSuffix.Value;
                            reqField.Property = entity.FieldProperty.Value.Replace("Date", "Time");
                        }
                        else
                        {
                            reqField.Name = entity.FieldName.Value + " " + entity.FieldNameSuffix.Value;
                            reqField.Property = entity.FieldProperty.Value;
                        }
                        requestFields.Add(reqField);
                    }
                }
            }

            client.Close();
            return requestFields;
        }

        /// <summary>
        /// Gets the default.
        /// </summary>
        /// <param name="entity">The entity.</param>
        string GetDefault(RequestFieldData entity)
        {
            // Defaults are checked in a fixed order: a non-blank string wins, then a date later
            // than DateTime.MinValue, then a non-zero integer. If none is set, the result is
            // empty. For example, a record with a blank string, an unset date and DefaultInteger 5
            // yields "5".
            var entityDefault = string.Empty;
            if (!string.IsNullOrWhiteSpace(entity.DefaultString.Value))
            {
                entityDefault = entity.DefaultString.Value;
            }
            else if (entity.DefaultDate.Value > new DateTime(1, 1, 1))
            {
                // The date is formatted with the current culture's default pattern, so the text
                // depends on the culture the service runs under.
                entityDefault = entity.DefaultDate.Value.ToString();
            }
            else if (entity.DefaultInteger.Value != 0)
            {
                entityDefault = entity.DefaultInteger.Value.ToString();
            }
            return entityDefault;
        }
    }
}
