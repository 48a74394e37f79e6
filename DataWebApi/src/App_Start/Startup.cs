namespace DataWebApi.App_Start
{
	using System;
	using Microsoft.Owin;
	using Owin;
	using KSLogger;
	using System.Configuration;
	using System.Web.Http;
	using KSContracts;
	using Microsoft.Owin.Cors;
	using Microsoft.Owin.Security.OAuth;
	using System.Net;
	using BelveRel;
	using MitaVel;
	using KSDAO;
	using GarbeTec;
	using System.Linq;
	using KSClientDAO;
	using DataWebApi.KSApiHandlers;

	public class Startup
	{
		private string _className = "Startup";
		private const string _defaultExpiredTime = "1";
		private ModuleDAO _settingDAO;
		
		public void Configuration(IAppBuilder app)
		{
			// Set portal enviroment variables such as CATALINA_HOME if doesn't exist
			GarbeTec.KSEnvironment.SetVariables();

			// Get Logger
			IKSLogger logger = KSLoggerFactory.getInstance().getKSLogger("KSPortalLogger");
			// Default the %X{user_name} context variable to N/A
			log4net.ThreadContext.Properties["user_name"] = "N/A";

			// Toggle Connection to database to have Encrypt=True
			KSSQLHelper.TogglePortalConnectionEncrypt(logger);

			// Get DB Settings
			_settingDAO = new ModuleDAO(logger);

			// Load the sessionState section.
			ConfigurationManager.GetSection("system.web/sessionState");

			// Allow Cors for origins
			app.UseCors(CorsOptions.AllowAll);

			// Authorization server provider
			var AuthorizationServerProvider = new AuthorizationServiceProvider();

			// Load Encryption
			LoadEncryption(logger);

			// Updating portal version by default until the installer does it.
			ConfigurationManager.AppSettings["Version"] = "10.06.09";

			// Setting up portal configuration parameters.
			var appSettingsList = _settingDAO.GetAppSettingParams("Portal").FindAll(setting => !setting.Name.Contains("Log"));
			foreach (var setting in appSettingsList)
			{
				string paramValue = setting.Current;
				var substringValue = setting.Name.Length - 4;

				if (setting.Name.Substring(substringValue) == "Path")
				{
					paramValue = paramValue.GetFolderWithBackslash();
					paramValue.ProcessDirectory();
				}

				ConfigurationManager.AppSettings[setting.Name] = paramValue;
			}
			
			// Update config file to change logger rules.
			_settingDAO.ChangeConfigurationInLoggerForPortal();

			// Check the Install Path
			string installPath = _settingDAO.GetAppSettingByKey("PortalInstallPath");

			LoadOAuthKeys();

			logger.Info(this._className, "Configuration", "Portal Install Path: " + installPath);
			
			string dbServerName = KSSQLHelper.GetSqlServerName("KS_Object");
			logger.Info(this._className, "Configuration", "SQL Server Name: " + dbServerName);
			
			var user = new KSUser();

			var licenseDAO = new LicenseDAO(logger);
			user.LicenseByUser = licenseDAO.GetLicenses();

			logger.Info(this._className, "Configuration", "License Owner Name: " + user.MasterLicense?.Owner);
			logger.Info(this._className, "Configuration", string.Format("License Expiration Date: {0}", user.MasterLicense?.ExpirationDate));
			logger.Info(this._className, "Configuration", "License Server: " + user.MasterLicense?.Server);
			logger.Info(this._className, "Configuration", "License Type: " + user.MasterLicense?.LicenseType);
			logger.Info(this._className, "Configuration", string.Format("License Max Connections: {0}", user.MasterLicense?.NumConnections));
			logger.Info(this._className, "Configuration", string.Format("License Max Users: {0}", user.MasterLicense?.MaxUsers));

			// Delete Old Portal and Service Logs
			KSLoggerFileManager.GetInstance(logger).DeleteLogsForServiceAndPortal();

			// Access token time from the app settings if present, otherwise the default.
			string accessTokenTime = ConfigurationManager.AppSettings["accessTokenTime"] != null ? ConfigurationManager.AppSettings["accessTokenTime"] : _defaultExpiredTime;

			// To generate the tokens from WebApi / Setting up the token endpoint.
			OAuthAuthorizationServerOptions oAuthServerOptions = new OAuthAuthorizationServerOptions
			{
				AllowInsecureHttp = Convert.ToBoolean(ConfigurationManager.AppSettings["allowInsecureHttp"]),
				TokenEndpointPath = new PathString("/token"),
				AccessTokenExpireTimeSpan = TimeSpan.FromMinutes(Convert.ToDouble(accessTokenTime)),
				Provider = AuthorizationServerProvider,
				RefreshTokenProvider = new RefreshTokenProvider()
			};
			// OAuth 2.0 tokens --> Bearer.
			app.UseOAuthAuthorizationServer(oAuthServerOptions);
			app.UseOAuthBearerAuthentication(new OAuthBearerAuthenticationOptions());

			app.Use((context, next) =>
			{
				LogUserData(context);

				return next();
			});
		}

		private void LoadOAuthKeys()
		{
			var keys = _settingDAO.GetAppSettingParams("OAuth2");

			foreach (Status s in keys)
			{
				string paramValue = s.Current;
				ConfigurationManager.AppSettings[s.Name] = paramValue;
			}
		}

		/// <summary>
		/// This Method makes sure there is an "EncryptionType" in the App.Config
		/// </summary>
		/// <param name="logger">KS Logger</param>
		/// <returns>bool: returns true if it's empty</returns>
		private bool LoadEncryption(IKSLogger logger)
		{
			var typeEncryption = "EncryptionType";
			var keys = new EncryptionKeys(logger);


			ConfigurationManager.AppSettings["UiKey"] = keys.UIKey;
			ConfigurationManager.AppSettings["UserKey"] =  keys.UserKey;
			ConfigurationManager.AppSettings["PassKey"] = keys.PassKey;
			ConfigurationManager.AppSettings["OAuthKey"] = keys.OAuthKey;

			var databaseValue = _settingDAO.GetAppSettingByKey(typeEncryption);

			Status s = new Status() { Name = typeEncryption, Current = "AES", ModifiedBy = "admin", Modified_version = "10" };

			// Convert the stored encryption to AES when it is not AES yet.
			if (string.IsNullOrWhiteSpace(databaseValue) || databaseValue != "AES")
			{
				_settingDAO.UpdateSetting(s);
				ConfigurationManager.AppSettings[typeEncryption] = "AES";

				// Convert to AES Process
				KSDAO.EncryptKsToAes encryptor = new KSDAO.EncryptKsToAes(logger);
				encryptor.EncryptTableToAes();
			}
			else
			{
				ConfigurationManager.AppSettings[typeEncryption] = databaseValue;

				// Update the data encryption when the keys were added to the database.
				if (keys.KeysAddedToDatabase)
				{	
					keys.UpdateDataEncryption();
				}

			}

			return string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings[typeEncryption]);
		}

		private void LogUserData(IOwinContext context)
		{
			string userName = context.Request.User.Identity.Name;
			log4net.ThreadContext.Properties["user_name"] = userName != "" ? userName : "N/A";
		}
	}
}
