/*
 * Describes an electronic package product as a JSON-bound record extending KSApplicationBase. It
 * covers the description, company and address, the sales, support, engineering and administrative
 * contacts, version, release date and notes. It also holds the list of event package applications,
 * the vendor type, a branding flag and the output file name. The JsonProperty attributes fix each
 * serialized key, so C# property names can change without breaking existing payloads, while
 * changing a key string breaks them.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace MitaVel
{
    //All the properties are the same for the Electronic Package.
    public class KSEPak : KSApplicationBase
    {
        /// <summary>
        /// Leaves every property at its default, so EventPakApplications is null and Release is
        /// DateTime.MinValue until set.
        /// </summary>
        public KSEPak() { }
        [JsonProperty("description")]
        public string Description { get; set; }
        /// <summary>
        /// License and VendorType carry no JsonProperty, so Newtonsoft.Json uses their C# names as
        /// keys under default settings.
        /// </summary>
        public string License { get; set; }
        [JsonProperty("company")]
        public string Company { get; set; }
        [JsonProperty("division")]
        public string Division { get; set; }
        /// <summary>
        /// Address1 and Address2 are exchanged as companyAddress1 and companyAddress2, so JSON
        /// producers must use those keys.
        /// </summary>
        [JsonProperty("companyAddress1")]
        public string Address1 { get; set; }
        [JsonProperty("companyAddress2")]
        public string Address2 { get; set; }
        [JsonProperty("city_town")]
        public string CityTown { get; set; }
        [JsonProperty("state_province")]
        public string StateProvince { get; set; }
        [JsonProperty("zip_postalCode")]
        public string ZipPostalCode { get; set; }
        [JsonProperty("country")]
        public string Country { get; set; }
        [JsonProperty("salesContactName")]
        public string ContactSalesName { get; set; }
        [JsonProperty("salesPhoneNumber")]
        public string ContactSalesPhone { get; set; }
        /// <summary>
        /// ContactFaxNumber is bound to salesFaxNumber, placing it with the sales contact keys.
        /// </summary>
        [JsonProperty("salesFaxNumber")]
        public string ContactFaxNumber { get; set; }
        [JsonProperty("salesEmailAddress")]
        public string ContactSalesEmail { get; set; }
        [JsonProperty("salesWebsite")]
        public string ContactSalesWebSite { get; set; }
        [JsonProperty("supportContactName")]
        public string SupportContactName { get; set; }
        [JsonProperty("supportPhoneNumber")]
        public string SupportPhoneNumber { get; set; }
        [JsonProperty("supportFaxNumber")]
        public string SupportFaxNumber { get; set; }
        [JsonProperty("supportEmailAddress")]
        public string SupportEmailAddres { get; set; }
        [JsonProperty("engineeringContactName")]
        public string EngineeringContactName { get; set; }
        [JsonProperty("engineeringPhoneNumber")]
        public string EngineeringPhoneNumber { get; set; }
        [JsonProperty("engineeringFaxAddress")]
        public string EngineeringFaxAddress { get; set; }
        [JsonProperty("engineeringEmailAddress")]
        public string EngineeringEmailAddress { get; set; }
        [JsonProperty("administrativeContactName")]
        public string AdministrativeContactName { get; set; }
        [JsonProperty("administrativePhoneNumber")]
        public string AdministrativePhoneNumber { get; set; }
        [JsonProperty("administrativeFaxAddress")]
        public string AdministrativeFaxAddress { get; set; }
        [JsonProperty("administrativeEmailAddress")]
        public string AdministrativeEmailAddress { get; set; }
        [JsonProperty("version")]
        public string Version { get; set; }
        /// <summary>
        /// Serialized as releaseDate, and stays DateTime.MinValue when that key is absent on
        /// deserialization.
        /// </summary>
        [JsonProperty("releaseDate")]
        public DateTime Release { get; set; }
        [JsonProperty("notes")]
        public string Notes { get; set; }
        /// <summary>
        /// Null when the key is absent, so code iterating EventPakApplications must check for null.
        /// </summary>
        [JsonProperty("eventPakApps")]
        public List<KSEventPakApplication> EventPakApplications { get; set; }
        public VendorTypeEnum VendorType { get; set; }

        [JsonProperty("brandVendor")]
        public bool BrandVendor { get; set; }
        [JsonProperty("outputFileName")]
        public string OutputFileName { get; set; }
    }
}
