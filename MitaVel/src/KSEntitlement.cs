/*
 * An entitlement record whose equality depends on its name alone. List lookups such as
 * KSLicenseType.IsAllowed rely on this, because List.Contains calls Equals.
 */
using Newtonsoft.Json;

namespace MitaVel
{
    public class KSEntitlement
    {
        private bool _isChecked;

        [JsonProperty("entitlementId")]
        public int EntitlementId { get; set; }

        [JsonProperty("entitlementName")]
        public string EntitlementName { get; set; }

        [JsonProperty("entitlementDescription")]
        public string EntitlementDescription { get; set; }

        [JsonProperty("entitlementLevel")]
        public string EntitlementLevel { get; set; }

        [JsonProperty("entitlementCategory")]
        public string EntitlementCategory { get; set; }

        [JsonProperty("checked")]
        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                _isChecked = value;
            }
        }

        /// <summary>
        /// Ids, descriptions, levels, categories and the checked flag are ignored, so two
        /// entitlements with the same name compare equal, and so do two with null names.
        /// </summary>
        public override bool Equals(object obj)
        {
            KSEntitlement entitlement = obj as KSEntitlement;
            if(entitlement == null)
            {
                return false;
            }
            return EntitlementName == entitlement.EntitlementName;            
        }

        public override int GetHashCode()
        {
            // Hashes the same field that Equals compares and returns 0 for a null name, so
            // entitlements that compare equal also hash alike.
            return EntitlementName == null ? 0 : EntitlementName.GetHashCode();
        }
    }
}
