/*
 * A role with an id, name, description and two entitlement lists, one for admin and setup and one
 * for event design. Every backing field is initialized, so a new role returns an empty description
 * and empty lists.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace MitaVel
{
    public class KSRole : KSEntity
    {
        private string description = string.Empty;
        private List<KSEntitlement> _adminAndSetupEntitlements = new List<KSEntitlement>();

        private List<KSEntitlement> _eventManagerEntitlements = new List<KSEntitlement>();


        [JsonProperty("roleId")]
        public int RoleId { get; set; }

        [JsonProperty("loggedInRoleId")]
        public int LoggedInRoleId { get; set; }

        [JsonProperty("roleName")]
        public string RoleName { get; set; }

        [JsonProperty("description")]
        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                description = value;
            }
        }

        [JsonProperty("adminAndSetupEntitlements")]
        public List<KSEntitlement> AdminAndSetupEntitlements
        {
            get
            {
                return _adminAndSetupEntitlements;
            }
            // The setter stores whatever is assigned, including null, so the non-null default
            // holds only until a caller replaces the list.
            set
            {
                _adminAndSetupEntitlements = value;
            }
        }

        /// <summary>
        /// The JSON key eventDesignerEntitlements maps to the _eventManagerEntitlements field; both
        /// names refer to the same list.
        /// </summary>
        [JsonProperty("eventDesignerEntitlements")]
        public List<KSEntitlement> EventDesignerEntitlements
        {
            get
            {
                return _eventManagerEntitlements;
            }

            set
            {
                _eventManagerEntitlements = value;
            }
        }
    }
}
