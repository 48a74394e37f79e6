/*
 * Stores and checks OAuth2 mail account tokens in SQL Server, using stored procedures on the
 * "KS_Object" connection. GetClientCredentials loads the decrypted client id, secret and tenant
 * for an account, along with its saved tokens and expiry. The token methods take those credentials
 * to OutlookMailService or GmailMailService for a new access token, then pass the result to
 * SaveAccessTokenInDatabase. ExecuteActionToAccessToken combines these steps: GetEmailTransport
 * merges stored and incoming credentials, expired tokens are refreshed, and the method returns one
 * of two failure messages, or an empty string when the checks pass.
 */
using KSContracts;
using KSDAO;
using PrinoNor;
using MitaVel;
using MitaVel.ERS;
using OAuth2 = MitaVel.OAuth2;
using KSEnum;
using GarbeTec;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;




namespace BelveRel
{
    /// <summary>
    /// Mail Service Account Data Access Object
    /// </summary>
    public class MailServiceAccountDAO : KSDAOBase
    {
        /// <summary>
        /// Returned by ExecuteActionToAccessToken when a refresh fails outside the AuthCode flow,
        /// or when the account is not new and is expired or marked invalid.
        /// </summary>
        private const string TEST_FAILED_CREDENTIAL = "Test connection failed. Please review your OAuth2 Credentials.";
        /// <summary>
        /// Returned by ExecuteActionToAccessToken when a refresh fails in the AuthCode flow, or
        /// when a stored, non-default expiry has already passed.
        /// </summary>
        private const string TEST_FAILED_ACCESS = "Test connection failed. Access token has expired or is not yet valid.";

        public MailServiceAccountDAO(IKSLogger logger)
            : base(logger)
        {
            _logger = logger;
            // Every query in this class opens its connection from this named connection string.
            _connectionString = KSSQLHelper.GetConnectionStringByName("KS_Object");

        }


        /// <summary>
        /// Fills ClientId, ClientSecret and TenantId from the database before a token request. When
        /// no row exists, the empty defaults returned by GetClientCredentials are written over the
        /// incoming values.
        /// </summary>
        private EmailTransport GetEmailWithCredentials(EmailTransport email)
        {
            var email2 = email;
            // GetClientCredentials also writes the stored expiry, validity flag and tokens onto
            // this argument.
            OAuth2.ClientCredentials credentials = this.GetClientCredentials(email2);

            email2.ClientId = credentials.ClientId;
            email2.ClientSecret = credentials.ClientSecret;
            email2.TenantId = credentials.TenantId;

            return email2;
        }

        /// <summary>
        /// Save access token in database
        /// </summary>
        /// <param name="email"></param>
        public Task SaveAccessTokenWithClientCredentials(EmailTransport email)
        {
            // Credentials come from the database, so any credentials set on the incoming object
            // are replaced before the token request is made.
            var tempEmail = GetEmailWithCredentials(email);
            return this.SaveAccessToken(tempEmail);
        }

        /// <summary>
        /// Save access token in database
        /// </summary>
        /// <param name="email"></param>
        public async Task SaveAccessToken(EmailTransport email)
        {
            try
            {
                // Any failure, whether from the provider call or the save, is logged and swallowed
                // here, so callers cannot tell whether a token was stored.
                var accessTokenObject = await this.GetAccessTokenObject(email);
                this.SaveAccessTokenInDatabase(email, accessTokenObject);
            }
            catch (Exception ex)
            {
                _logger.Error(_className, "SaveAccessToken", ex);
            }
        }

        /// <summary>
        /// Get AccessTokenObject from Provider and return ErrorMessage
        /// </summary>
        /// <param name="email"></param>
        /// <returns></returns>
        public async Task<string> GetAccessTokenErrorMessage(EmailTransport email)
        {
            // Unlike SaveAccessToken, this method does not catch exceptions, so provider and
            // database errors reach the caller. An empty or null result means the provider
            // reported no error.
            var tempEmail = GetEmailWithCredentials(email);
            var accessTokenObject = await this.GetAccessTokenObject(tempEmail);
            return accessTokenObject.ErrorMessage;
        }

        /// <summary>
        /// Get access token from email service provider api
        /// </summary>
        /// <param name="email"></param>
        /// <returns></returns>
        public async Task<OAuth2.AccessTokenObject> GetAccessTokenObject(EmailTransport email)
        {
            // Uses the client credentials already on the email object, so callers must fill them
            // first, as GetEmailWithCredentials does.
            var service = new OutlookMailService(email, _logger);
            var accessTokenObject = await service.GetAccessToken();

            return accessTokenObject;
        }

        /// <summary>
        /// Save access token in database
        /// </summary>
        /// <param name="email"></param>
        /// <param name="clientCredentials"></param>
        public async Task SaveAccessTokenWithAuthorizationCode(EmailTransport email, OAuth2.ClientCredentials clientCredentials)
        {
            try
            {
                // Errors are logged and swallowed, as in SaveAccessToken, so a failed exchange
                // leaves the stored token unchanged.
                var accessTokenObject = await GetAccessTokenByAuthorizationCode(email, clientCredentials);

                this.SaveAccessTokenInDatabase(email, accessTokenObject);
            }
            catch (Exception ex)
            {
                _logger.Error(_className, "SaveAccessTokenWithAuthorizationCode", ex);
            }
        }

        /// <summary>
        /// Save access token in database
        /// </summary>
        /// <param name="email"></param>
        /// <param name="clientCredentials"></param>
        public async Task SaveAccessTokenWithAuthorizationCodeGmail(EmailTransport email, OAuth2.ClientCredentials clientCredentials)
        {
            try
            {
                // Same flow as SaveAccessTokenWithAuthorizationCode, but the token comes from the
                // Gmail service instead of the Outlook one.
                var accessTokenObject = await GetAccessTokenByAuthorizationCodeGmail(email, clientCredentials);

                this.SaveAccessTokenInDatabase(email, accessTokenObject);
            }
            catch (Exception ex)
            {
                _logger.Error(_className, "SaveAccessTokenWithAuthorizationCodeGmail", ex);
            }
        }

        /// <summary>
        /// Get access token from email service provider api
        /// </summary>
        /// <param name="email"></param>
        /// <param name="clientCredentials"></param>
        /// <returns></returns>
        public async Task<OAuth2.AccessTokenObject> GetAccessTokenByAuthorizationCode(EmailTransport email, OAuth2.ClientCredentials clientCredentials)
        {
            var service = new OutlookMailService(email, _logger);
            // The stored refresh token is passed to the provider as the value it exchanges for a
            // new access token.
            var refreshToken = email.RefreshToken;

            var accessTokenObject = await service.GetAccessTokenByAuthorizationCode(refreshToken, clientCredentials);

            return accessTokenObject;
        }

        /// <summary>
        /// Get access token from email service provider api
        /// </summary>
        /// <param name="email"></param>
        /// <param name="clientCredentials"></param>
        /// <returns></returns>
        public async Task<OAuth2.AccessTokenObject> GetAccessTokenByAuthorizationCodeGmail(EmailTransport email, OAuth2.ClientCredentials clientCredentials)
        {
            // Copies the account fields into the transport type GmailMailService expects. TenantId
            // maps to TenantGuid, LoginName fills both LoginName and AccountName, and PopDelete
            // and Poprefuseatt map to DeleteMessage and RefuseAttachments.
            PELVONORTranportGmail transport = new PELVONORTranportGmail();
            transport.AccessToken = email.AccessToken;
            transport.RefreshToken = email.RefreshToken;
            transport.LoginName = email.LoginName;
            transport.TenantGuid = email.TenantId;
            transport.RefreshToken = email.RefreshToken;
            transport.AccountName = email.LoginName;
            transport.AccountId = email.Id;
            transport.History = email.History;
            transport.ClientId = email.ClientId;
            transport.ClientSecret = email.ClientSecret;
            transport.DeleteMessage = email.PopDelete;
            transport.RefuseAttachments = email.Poprefuseatt;
            transport.OAUTH2MessageFormat = email.OAUTH2MessageFormat;
            var service = new GmailMailService(transport, _logger);
            // As in the Outlook variant, the stored refresh token is what gets exchanged for the
            // new access token.
            var refreshToken = email.RefreshToken;

            var accessTokenObject = await service.GetAccessTokenByAuthorizationCode(refreshToken, clientCredentials);

            return accessTokenObject;
        }

        /// <summary>
        /// Save access token in database
        /// </summary>
        /// <param name="email"></param>
        /// <param name="accessTokenObject"></param>
        public void SaveAccessTokenInDatabase(EmailTransport email, OAuth2.AccessTokenObject accessTokenObject)
        {
            var methodName = "SaveAccessTokenInDatabase";

            SqlConnection sqlConnection = null;
            try
            {
                _logger.EntryMessage(_className, methodName);
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                var cmd = KSSQLHelper.GetSqlCommand("dbo.saveAccessTokenForMail", sqlConnection);
                // Three outcomes. A non-blank token saves the token, refresh token, expiry and a
                // valid flag. A blank token with an error message only marks the account invalid.
                // A blank token with no error message runs no command at all.
                if (!string.IsNullOrWhiteSpace(accessTokenObject.AccessToken))
                {
                    cmd.Parameters.Add("@access_token", System.Data.SqlDbType.NVarChar).Value = SetValue(accessTokenObject.AccessToken);
                    cmd.Parameters.Add("@refresh_token", System.Data.SqlDbType.NVarChar).Value = SetValue(accessTokenObject.RefreshToken);
                    cmd.Parameters.Add("@expires_on", System.Data.SqlDbType.DateTime).Value = SetValue(accessTokenObject.ExpiresOn);
                    cmd.Parameters.Add("@email_id", System.Data.SqlDbType.Int).Value = SetValue(email.Id);
                    cmd.Parameters.Add("@is_credential_valid", System.Data.SqlDbType.Bit).Value = true;
                    cmd.ExecuteNonQuery();
                }
                else
                {
                    if (!string.IsNullOrEmpty(accessTokenObject.ErrorMessage))
                    {
                        // Only the id and the invalid flag are sent, so the stored procedure
                        // receives no token or expiry parameters in this case.
                        cmd.Parameters.Add("@email_id", System.Data.SqlDbType.Int).Value = SetValue(email.Id);
                        cmd.Parameters.Add("@is_credential_valid", System.Data.SqlDbType.Bit).Value = false;

                        cmd.ExecuteNonQuery();
                    }
                }

                return;
            }
            catch (SqlException sqlException)
            {
                // Only SqlException is caught here; other exceptions, such as a null
                // accessTokenObject, propagate to the caller after the finally block runs.
                _logger.Error(_className, methodName, sqlException.Message);
            }
            finally
            {
                //If the connection is not null then close the connection
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                // Runs on every path, including the early return, so each entry log has a matching
                // exit log.
                _logger.ExitMessage(_className, methodName);
            }
        }

        /// <summary>
        /// Get client credentials (clientId, clientSecret, tenantId)
        /// </summary>
        /// <param name="email"></param>
        /// <returns></returns>
        public OAuth2.ClientCredentials GetClientCredentials(EmailTransport email)
        {
            var methodName = "GetClientCredentials";

            SqlConnection sqlConnection = null;
            SqlDataReader dataReader = null;
            // With no matching row, this object is returned with its default values, and the email
            // argument keeps its old token fields.
            var clientCredentials = new OAuth2.ClientCredentials();
            try
            {
                _logger.EntryMessage(_className, methodName);
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getClientCredentials", sqlConnection);
                // Only the account id is sent, so Id must be set on the email before this call.
                sqlCommand.Parameters.Add("@email_id", System.Data.SqlDbType.Int).Value = email.Id;
                dataReader = sqlCommand.ExecuteReader();

                // The using block closes the reader only when rows exist; when there are none, the
                // finally block closes it instead.
                if (dataReader.HasRows)
                {
                    using (dataReader)
                    {
                        // If the procedure returns several rows, each one overwrites the previous
                        // values, so the last row wins.
                        while (dataReader.Read())
                        {
                            // Client id, secret and tenant are stored encrypted and decrypted with
                            // KSCrypt; the access and refresh tokens are read as they are stored.
                            clientCredentials.ClientId = KSCrypt.DecryptEmailPassword(readString(dataReader, "client_id", ""));
                            clientCredentials.ClientSecret = KSCrypt.DecryptEmailPassword(readString(dataReader, "client_secret", ""));
                            clientCredentials.TenantId = KSCrypt.DecryptEmailPassword(readString(dataReader, "tenant_id", ""));
                            email.ExpiresOn = readDateTime(dataReader, "expires_on");
                            email.IsCredentialValid = readBoolean(dataReader, "is_credential_valid", false);
                            email.AccessToken = readString(dataReader, "access_token", "");
                            email.RefreshToken = readString(dataReader, "refresh_token", "");
                        }
                    }
                }
                return clientCredentials;
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                // Unlike the other database methods, this one rethrows after logging, so
                // GetEmailWithCredentials and GetEmailTransport fail along with it.
                throw ex;
            }
            finally
            {
                //If the data reader is not null then check if it is closed, if not close it.
                if (dataReader != null && !dataReader.IsClosed)
                {
                    dataReader.Close();
                }

                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }
        }

        /// <summary>
        /// Get list of Oauth2 email configuration
        /// </summary>
        /// <returns></returns>
        public List<EmailTransport> GetEmailOAuth2List()
        {
            string methodName = "GetEmailOAuth2List";
            _logger.EntryMessage(_className, methodName);
            var emailList = new List<EmailTransport>();
            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand sqlCommand = KSSQLHelper.GetSqlCommand("dbo.getEmailOauth2List", sqlConnection);

                using (SqlDataReader dataReader = sqlCommand.ExecuteReader())
                {
                    if (dataReader.HasRows)
                    {
                        while (dataReader.Read())
                        {
                            var email = new EmailTransport();
                            // An id of -1 marks a row whose id column could not be read.
                            email.Id = readInt(dataReader, "id", -1);
                            email.Description = readString(dataReader, "description", "");
                            email.LoginName = readString(dataReader, "loginname", "");
                            email.SMTPServerName = readString(dataReader, "smtpservername", "");
                            email.ClientId = KSCrypt.DecryptEmailPassword(readString(dataReader, "client_id", ""));
                            email.ClientSecret = KSCrypt.DecryptEmailPassword(readString(dataReader, "client_secret", ""));
                            email.TenantId = KSCrypt.DecryptEmailPassword(readString(dataReader, "tenant_id", ""));
                            email.AccessToken = readString(dataReader, "access_token", "");
                            email.RefreshToken = readString(dataReader, "refresh_token", "");
                            email.ExpiresOn = readDateTime(dataReader, "expires_on");
                            emailList.Add(email);
                        }
                    }
                    // Returns an empty list when the procedure gives no rows.
                    return emailList;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged but not rethrown, so the caller gets the entries read before
                // the error, which may be an empty list.
                _logger.Error(_className, methodName, ex);
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(sqlConnection);
                _logger.ExitMessage(_className, methodName);
            }

            return emailList;
        }

        /// <summary>
        /// To get access token only if Oauth2 requirement is fullfilled
        /// </summary>
        /// <param name="email"></param>
        /// <param name="action"></param>
        /// <param name="clientCredentials"></param>
        /// <returns></returns>
        public async Task<string> ExecuteActionToAccessToken(EmailTransport email, string action, OAuth2.ClientCredentials clientCredentials)
        {
            string errorMessage = string.Empty;

            // Item2 is true when the caller sent any encrypted credential, meaning the account's
            // credentials are being replaced rather than checked.
            var emails = GetEmailTransport(email);
            var emailTransport = emails.Item1;
            var isNewData = emails.Item2;


            // A refresh is attempted only for existing data whose expiry has passed, and never for
            // the "load" action. For example, action "test" with an expiry one hour in the past
            // and no new credentials calls GetAccessToken, which also saves the result.
            if (!isNewData && DateTime.UtcNow > emailTransport.ExpiresOn && action != "load")
            {

                OAuth2.AccessTokenObject accessTokenObject = await GetAccessToken(emailTransport, clientCredentials);
                if (!string.IsNullOrEmpty(accessTokenObject.ErrorMessage))
                {
                    email.IsCredentialValid = false;
                    // The message depends on the account's AuthFlow, not on the GrantType that
                    // GetAccessToken used to pick the flow.
                    errorMessage = email.AuthFlow == KSOAuthFlow.AuthCode ? TEST_FAILED_ACCESS : TEST_FAILED_CREDENTIAL;

                    // The log labels the action "Reconnect" for "get" and "TestConnection" for any
                    // other action.
                    _logger.Error(_className, action.Equals("get") ? "Reconnect" : "TestConnection", errorMessage + " " + accessTokenObject.ErrorMessage);
                }
                else
                {
                    //Set the input value same to access token object before save to database due to expire on is being used.
                    email.IsCredentialValid = true;
                    email.ExpiresOn = accessTokenObject.ExpiresOn;
                }
            }
            // The expiry test skips DateTime.MinValue, which is treated as no stored expiry. When
            // this branch matches, it overwrites any message set by the refresh step above.
            if (!isNewData && !action.Equals("get") && emailTransport.ExpiresOn != DateTime.MinValue && DateTime.UtcNow > emailTransport.ExpiresOn)
            {
                errorMessage = TEST_FAILED_ACCESS;
                email.IsCredentialValid = false;
            }
            else if (!emailTransport.IsNew && !action.Equals("get"))
            {
                if (DateTime.UtcNow > emailTransport.ExpiresOn || !emailTransport.IsCredentialValid)
                {
                    errorMessage = TEST_FAILED_CREDENTIAL;
                    email.IsCredentialValid = false;
                }
            }
            // An empty string means all checks passed for the given action.
            return errorMessage;
        }

        /// <summary>
        /// Get access token and save it in database
        /// </summary>
        /// <param name="emailTransport"></param>
        /// <param name="clientCredentials"></param>
        /// <returns></returns>
        public async Task<OAuth2.AccessTokenObject> GetAccessToken(EmailTransport emailTransport, OAuth2.ClientCredentials clientCredentials)
        {
            OAuth2.AccessTokenObject accessTokenObject;
            // Compares against the enum member's name, so GrantType must be exactly "AuthCode" for
            // the authorization-code path. Every other value, including null, falls through to the
            // client-credentials request.
            if (clientCredentials.GrantType.Equals(KSOAuthFlow.AuthCode.ToString()))
            {
                accessTokenObject = await GetAccessTokenByAuthorizationCode(emailTransport, clientCredentials);
            }
            else
            {
                accessTokenObject = await GetAccessTokenObject(emailTransport);
            }
            // The result is saved whether the request succeeded or not. SaveAccessTokenInDatabase
            // then decides whether to store the token, mark the account invalid, or do nothing.
            SaveAccessTokenInDatabase(emailTransport, accessTokenObject);
            return accessTokenObject;
        }

        /// <summary>
        /// Helper method to decrypt the client credentials sent from frontend
        /// </summary>
        /// <param name="email"></param>
        /// <returns></returns>
        private Tuple<EmailTransport, bool> GetEmailTransport(EmailTransport email)
        {
            // The incoming values are captured before the database credentials overwrite them, so
            // the decryption below still sees what the frontend sent.
            var clientId = email.ClientId;
            var clientSecret = email.ClientSecret;
            var tenantId = email.TenantId;

            var emailTransport = email;

            // This call also loads the stored expiry, validity flag and tokens onto the email, and
            // ExecuteActionToAccessToken relies on those values.
            var clientCredentials = GetClientCredentials(email);
            if (!string.IsNullOrEmpty(clientCredentials.ClientId))
            {
                emailTransport.ClientId = clientCredentials.ClientId;
                emailTransport.ClientSecret = clientCredentials.ClientSecret;
                emailTransport.TenantId = clientCredentials.TenantId;
            }

            var isNewData = false;
            // Each incoming value is decrypted and takes precedence over the stored one. For
            // example, if only ClientSecret is sent, ClientId and TenantId keep their database
            // values, the secret is decrypted from the input, and isNewData becomes true.
            if (!string.IsNullOrEmpty(clientId))
            {
                isNewData = true;
                emailTransport.ClientId = AESCryption.DecryptStringAES(clientId, null, null);
            }

            if (!string.IsNullOrEmpty(clientSecret))
            {
                isNewData = true;
                emailTransport.ClientSecret = AESCryption.DecryptStringAES(clientSecret, null, null);
            }

            if (!string.IsNullOrEmpty(tenantId))
            {
                isNewData = true;
                emailTransport.TenantId = AESCryption.DecryptStringAES(tenantId, null, null);
            }

            return new Tuple<EmailTransport, bool>(emailTransport, isNewData);

        }
    }
}
