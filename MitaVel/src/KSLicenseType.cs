using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;


namespace MitaVel
{
    /// <summary>
    /// The KSLicenseType class contains a collection of names and values
    /// that describe the entitlements to a software license.
    /// </summary>
    public class KSLicenseType
    {
        /// <summary>
        /// Returns true if the supplied entitlemnt is on the allowed entitlements list
        /// </summary>
        /// <param name="e">The name-value pair containing the entity to check</param>
        /// <returns>True if the entitlement is on the allowed entitlements list, false otherwise</returns>
        public bool IsAllowed(KSEntitlement e)
        {
            // A missing list denies everything rather than throwing.
            if (AllowedEntitlements == null)
            {
                return false;
            }

            // Contains uses KSEntitlement.Equals, so only EntitlementName must match.
            return AllowedEntitlements.Contains(e);
        }

        /// <summary>
        /// The name of the license type
        /// </summary>
        [XmlElement("Name")]
        public string Name { get; set; }

        /// <summary>
        /// Name-value pairs describing the allowed entitlements
        /// </summary>
        [XmlArray("Entitlement")]
        public List<KSEntitlement> AllowedEntitlements { get; set; }

        /// <summary>
        /// Returns true if the supplied entitlemnt is on the allowed entitlements list after expiration
        /// </summary>
        /// <param name="e">The name-value pair containing the entity to check</param>
        /// <returns>True if the entitlement is on the allowed entitlements list, false otherwise</returns>
        public bool IsAllowedAfterExpiration(KSEntitlement e)
        {
            // A null list means nothing stays allowed once the licence expires.
            if (AllowedEntitlementsAfterExpiration == null)
            {
                return false;
            }

            return AllowedEntitlementsAfterExpiration.Contains(e);
        }


        /// <summary>
        /// Name-value pairs describing the allowed entitlements after expiration
        /// </summary>
        public List<KSEntitlement> AllowedEntitlementsAfterExpiration { get; set; }
    }
}
