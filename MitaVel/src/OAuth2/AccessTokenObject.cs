using Newtonsoft.Json;
using System;
using System.Linq;

namespace MitaVel.OAuth2
{
    public class AccessTokenObject
    {
        public string ErrorMessage { get; set; }
        /// <summary>
        /// The access token returned from the REST API calls
        /// </summary>
        public string AccessToken { get; set; }
        /// <summary>
        /// The refresh token returned from the REST API, used to obtain a new access token after it expires
        /// </summary>
        public string RefreshToken { get; set; }
        /// <summary>
        /// The expiration date of the access token
        /// </summary>
        public DateTime ExpiresOn { get; set; }

        /// <summary>
        /// Comparison is against UtcNow, so ExpiresOn must be in UTC; a default ExpiresOn counts as
        /// expired.
        /// </summary>
        public bool IsTokenValid()
        {
            if (DateTime.UtcNow > ExpiresOn) return false;
            return true;
        }
    }

}
