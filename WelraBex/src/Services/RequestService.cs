/*
 * Builds and stores a Request record from mapped XML fields. The constructor sets up the Request
 * metadata, the entity client and a binary service. Create parses the XML into MappingInfo, and
 * PopulateERData turns each non-empty field into a renamed property before the entity client
 * creates the record. Date and time fields are held back during the loop and joined by
 * AddDateTimeValues afterwards. Comment fields are first stored through the binary service, and
 * only the ids it returns go into the record.
 */
using System;
using KSConstants = GarbeTec.Constants;
using System.Collections.Generic;
using MitaVel.Synergy;
using WelraBex.EntityEngine;
using EntityDataPayload = WelraBex.EntityEngine.EntityData;
using WelraBex.Metamodel;
using PayLoad = WelraBex.EntityEngine.PropertyData;
using System.Linq;

namespace WelraBex.Services {
	public class RequestService : BaseService
    {
        entitiesClient       metaEngine;
        MetadataEntity       metaEntity;
        entityClient         myEntity;
        BinaryService        _binaryService;
        public RequestService(SynServer synergyServer)
        {
            metaEngine = InitMetadata(synergyServer);
            metaEntity = new MetadataEntity();
            // The Request metadata supplies the entity name that PopulateERData writes into every
            // payload.
            metaEntity = metaEngine.Retrieve("Request");
            myEntity = InitEntity(synergyServer);
            _binaryService = new BinaryService(synergyServer);
        }

        /// <summary>
        /// Date text used when a start or end time arrives without its matching date, so the stored
        /// value still has a date part.
        /// </summary>
        const string defaultDate = "12/30/1899";

        /// <summary>
        /// Parsing, field conversion and creation happen in one call, so an exception from GetTime
        /// or from the clients stops the record from being created.
        /// </summary>
        public void Create(string xmlRequest, SynServer synergyServer)
        {
            MappingInfo mapping = SynergyHelper.GetMappingInfo(xmlRequest);
            EntityDataPayload loadEntity = PopulateERData(mapping);
            myEntity.Create(loadEntity);
        }

        EntityDataPayload PopulateERData(MappingInfo mapping)
        {
            var myEntityData = new EntityDataPayload();
            myEntityData.EntityName = metaEntity.Name;

            bool hasDate =false;

            List<PayLoad> listProp = new List<PayLoad>();
            // Every payload gets a fresh GUID as RequestID, so calling Create twice with the same
            // XML makes two records.
            listProp.Add( GetProperty("RequestID", Guid.NewGuid().ToString()) );

            foreach (Field item in mapping.Fields)
            {
                // Empty fields add nothing. An empty date or time field skipped here is still
                // found later by AddDateTimeValues, which then falls back to defaultDate or leaves
                // out the time.
                if (String.IsNullOrEmpty(item.Text))
                    continue;

                // Any name containing these parts, including the Actual variants, is held back.
                // The continue comes before the prefix removal below, so these fields keep their
                // rSyn names, which AddDateTimeValues matches exactly.
                if (item.Name.Contains("StartDate") || item.Name.Contains("EndDate") ||
                        item.Name.Contains("StartTime") || item.Name.Contains("EndTime"))
                {
                    hasDate = true;
                    continue;
                }

                
                // Names are changed on the Field objects themselves, so this method alters the
                // caller's mapping list.
                item.Name = item.Name.Replace("rSyn", "");
                switch (item.Name)
                {
                    case "Type": item.Name = "RequestType"; break;

                    case "FinancialEntryKey": item.Name = "FinancialEntry"; break;

                    // Comment fields become two properties through CreateRemarks, and continue
                    // skips the plain property add at the end of the loop.
                    case "RequestComments":
                        CreateRemarks(listProp,item.Name, item.Text);
                        continue;

                    case "WorkflowComments":
                        CreateRemarks(listProp, item.Name, item.Text);
                        continue;
                    case "DocID": item.Name = "DocumentID"; break;
                    case "CustomerID": item.Name = "AccountID"; break;
                    case "EmployeeID": item.Name = "ResourceID"; break;
                    case "CustomerContactID": item.Name = "AccountContactID"; break;

                    case "Hours": item.Name = "DurationInHour"; break;
                    case "ReferenceNumber": item.Name = "YourReference"; break;
                    case "ProcessNumber": item.Name = "OurReference"; break;
                    case "BillCustomer": item.Name = "InvoiceTo"; break;
                    case "DocumentsReceived": item.Name = "IsDocumentReceived"; break;
                    case "HoursActual": item.Name = "DurationInHourRealized"; break;
                    // Amount keeps its name and also adds CurrencyCode from the field's currency;
                    // the amount itself is added after the switch.
                    case "Amount": listProp.Add( GetProperty("CurrencyCode", item.Currency)); break;
                    case "AmountFCActual":
                        item.Name = "AmountRealized";
                        listProp.Add( GetProperty("CurrencyCodeRealized", item.Currency));
                        break;
                    case "ItemCount":  item.Name = "Quantity"; break;
                    case "ItemCount_2":item.Name = "Quantity2"; break;
                    case "ItemCode_2": item.Name = "ItemCode2"; break;
                    case "ItemCountActual": item.Name = "QuantityRealized"; break;
                    case "ItemCountActual_2": item.Name = "QuantityRealized2"; break;
                    case "PurchaseNumber": item.Name = "PurchaseOrderNumber"; break;
                    case "OrderNumber": item.Name = "SalesOrderNumber"; break;
                    case "ReleaseID_2": item.Name = "ReleaseID2"; break;
                    case "ItemNumberID": item.Name = "SerialNumberID"; break;
                    case "ItemNumberID_2": item.Name = "SerialNumberID2"; break;
                    case "Division": item.Name = "RequestDivision"; break;
                    default: break;
                }
                // The _0 forms run first, so single-digit suffixes lose their leading zero:
                // FreeTextField_05 becomes TextFreeField5, while FreeTextField_10 matches only the
                // second check and becomes TextFreeField10. Int, Bool, Number and Date fields have
                // only the _0 replacement; Text and GUID fields have both.
                if (item.Name.Contains("FreeTextField_0"))
                {
                    item.Name = item.Name.Replace("FreeTextField_0", "TextFreeField"); 
                }
                if (item.Name.Contains("FreeTextField_"))
                {
                    item.Name = item.Name.Replace("FreeTextField_", "TextFreeField");
                }
                if (item.Name.Contains("FreeIntField_0"))
                {
                    item.Name = item.Name.Replace("FreeIntField_0", "NumberFreeField");
                }
                if (item.Name.Contains("FreeBoolField_0"))
                {
                    item.Name = item.Name.Replace("FreeBoolField_0", "YesNoFreeField");
                }
                if (item.Name.Contains("FreeGUIDField_0"))
                {
                    item.Name = item.Name.Replace("FreeGUIDField_0", "GuidFreeField");
                }
                if (item.Name.Contains("FreeGUIDField_"))
                {
                    item.Name = item.Name.Replace("FreeGUIDField_", "GuidFreeField");
                }
                if (item.Name.Contains("FreeNumberField_0"))
                {
                    item.Name = item.Name.Replace("FreeNumberField_0", "AmountFreeField");
                }
                if (item.Name.Contains("FreeDateField_0"))
                {
                    item.Name = item.Name.Replace("FreeDateField_0", "DateFreeField");
                }
                listProp.Add( GetProperty(item.Name, item.Text));
            }

            // The four date-time pairs are added only when at least one non-empty date or time
            // field was seen in the loop.
            if (hasDate)
            {
                AddDateTimeValues(mapping.Fields, listProp);
            }

            myEntityData.Properties = listProp.ToArray();
            return myEntityData;
        }

        /// <summary>
        /// Looks up each date and time pair by its exact prefixed name. Planned and Actual pairs go
        /// to separate keys such as StartDate and StartDateRealized. FirstOrDefault takes the first
        /// match if a name repeats and returns null if the name is absent.
        /// </summary>
        void AddDateTimeValues(List<Field> fields, List<PayLoad> vals)
        {
            Field date = fields.FirstOrDefault(field => field.Name.Equals("rSynStartDate"));
            Field time = fields.FirstOrDefault(field => field.Name.Equals("rSynStartTime"));
            AddDateTime("StartDate", date, time, vals);

            date = fields.FirstOrDefault(field => field.Name.Equals("rSynEndDate"));
            time = fields.FirstOrDefault(field => field.Name.Equals("rSynEndTime"));
            AddDateTime("EndDate", date, time, vals);



            date = fields.FirstOrDefault(field => field.Name.Equals("rSynStartDateActual"));
            time = fields.FirstOrDefault(field => field.Name.Equals("rSynStartTimeActual"));
            AddDateTime("StartDateRealized", date, time, vals);

            date = fields.FirstOrDefault(field => field.Name.Equals("rSynEndDateActual"));
            time = fields.FirstOrDefault(field => field.Name.Equals("rSynEndTimeActual"));
            AddDateTime("EndDateRealized", date, time, vals);
        }

        void AddDateTime(string key, Field date, Field time, List<PayLoad> vals)
        {
            // A pair with neither field present adds nothing. A pair with only a time uses
            // defaultDate, and a date with an empty or missing time is stored as the date text
            // alone.
            if(date != null || time != null)
            {
                string val = date != null && !String.IsNullOrWhiteSpace(date.Text) ? date.Text : defaultDate;

                if( time != null && !String.IsNullOrWhiteSpace(time.Text))
                {
                    // For date text D and time text 7:5 this yields D 07:05. GetTime throws on bad
                    // parts, which aborts the whole Create.
                    var timeArray = time.Text.Split(':');
                    val = val +" "+ GetTime(timeArray);
                }

                vals.Add(GetProperty(key, val));
            }
        }

        /// <summary>
        /// Parses the hour and the optional minute from the split time text, checks them against
        /// 0-23 and 0-59, and pads each to two digits: 14 gives 14:00 and 9:30 gives 09:30. Parts
        /// after the minute, such as seconds, are ignored.
        /// </summary>
        string GetTime(string[] timeArray)
        {
            int hours;
            if (!int.TryParse(timeArray[0], out hours))
            {
                throw new ArgumentException("'" + timeArray[0] + "' hours is invalid.");
            }
            if (hours > 23 || hours < 0)
            {
                throw new ArgumentOutOfRangeException(string.Format("'{0}' hours is invalid.", hours));
            }

            string time;
            if (timeArray.Length > 1)
            {
                int minutes;
                if (!int.TryParse(timeArray[1], out minutes))
                {
                    throw new ArgumentException("'" + timeArray[1] + "' minutes is invalid.");
                }
                if (minutes > 59 || minutes < 0)
                {
                    throw new ArgumentOutOfRangeException(string.Format("'{0}' minutes is invalid.", minutes));
                }

                time = (hours < 10 ? string.Format("0{0}", hours) : string.Format("{0}", hours)) + (minutes < 10 ? string.Format(":0{0}", minutes) : string.Format(":{0}", minutes));
            }
            else
            {
                time = (hours < 10 ? string.Format("0{0}", hours) : string.Format("{0}", hours)) + ":00";
            }
            return time;
        }

        /// <summary>
        /// Stores the remark text through the binary service and records the returned id under
        /// MessageID plus the field name, along with a PrepareDownload flag set to true. For
        /// RequestComments the keys are MessageIDRequestComments and
        /// PrepareDownloadRequestComments.
        /// </summary>
        public void CreateRemarks(List<PayLoad> props, string fieldName, string remarksValue)
        {
            // Line feeds become CRLF before storing; null or empty text is passed on unchanged.
            if (!String.IsNullOrEmpty(remarksValue))
                remarksValue = remarksValue.Replace(KSConstants.LF, KSConstants.CRLF);
            
            var remarksId = _binaryService.CreateRemarks(remarksValue);
            // The first and last characters of the returned id are dropped, so the id must be at
            // least two characters long or Substring throws.
            remarksId = remarksId.Substring(1, remarksId.Length -2);
            var key = "MessageID" + fieldName;
            props.Add( GetProperty(key, remarksId));
            key = "PrepareDownload" + fieldName;
            props.Add( GetProperty(key, true));
        }

    }
}
