-- What the Web API's start-up (App_Start/Startup.Configuration) and sign-in need beyond the
-- settings, licence and login procedures of 10_settings.sql, 30_licenses.sql and 40_login.sql.
--
-- Start-up, in order: EncryptionKeys reads/creates the "EncryptionKeys" setting (getAppSettingByKey,
-- updateStatusModuleStatus); when "EncryptionType" is not yet AES it is set, and EncryptKsToAes
-- re-encrypts the stored credentials with text commands over the tables below (SELECT id, <cols>
-- FROM [t] / UPDATE [t] SET <col>=@<col> WHERE id = @id / SELECT id, name, value FROM [t] WHERE ..);
-- then the "Portal" and "OAuth2" settings (getAppSettingParams), the licences (getLicenses, none
-- shipped) and the log settings KSLoggerFileManager prunes the portal's log folder with.

-- Tables EncryptKsToAes reads and rewrites (credential columns; kept encrypted by the code).
-- Only the columns the code names so far; the parts that own these rows add theirs.
CREATE TABLE "user" (
    id            serial PRIMARY KEY,
    ftp_username1 text,
    ftp_username2 text,
    ftp_password1 text,
    ftp_password2 text
);
CREATE TABLE computer (
    id            serial PRIMARY KEY,
    ftp_username1 text,
    ftp_username2 text,
    ftp_password1 text,
    ftp_password2 text
);
CREATE TABLE email (
    id       serial PRIMARY KEY,
    password text
);
CREATE TABLE es (
    id       serial PRIMARY KEY,
    username text,
    password text
);
-- SSRS report servers (ReportDAO.GetReportServerDetails reads these columns).
CREATE TABLE reportserver (
    id                  serial PRIMARY KEY,
    ukey                varchar(64),
    epak_id             int,
    description         varchar(128),
    active              boolean NOT NULL DEFAULT true,
    reportserverurl     text,
    reportserver2010url text,
    username            text,
    password            text
);
CREATE TABLE webapi (
    id       serial PRIMARY KEY,
    epak_id  int,
    username text,
    password text
);
CREATE TABLE webapi_authorization (
    id        serial PRIMARY KEY,
    webapi_id int,
    name      varchar(128),
    value     text
);

-- Settings start-up and the sign-in screen read. OEM values come from here per request
-- (UtilityDAO.GetOEMConfiguration: app setting first, then getParamSetting);
-- TreatAllEmailsAsPlainText must be a boolean text (Convert.ToBoolean). The portal's log settings
-- name the folder of DataWebApi/log4net.config, which start-up prunes to the newest files.
-- SynergyModule is a Portal setting: start-up copies those into the app settings, where
-- login/getOEMConfiguration reads it; the engine reads it through GetOEMConfiguration.
-- Not shipped: EncryptionKeys and EncryptionType (created by the first start), licences.
INSERT INTO param (type, code, codevalue, description, created_user, created_version) VALUES
    ('OEM', 'CompanyName', 'KS', 'Company name shown by the portal', 'install', '2018.10.0'),
    ('OEM', 'ProductName', 'KS Portal', 'Product name shown by the portal', 'install', '2018.10.0'),
    ('OEM', 'TreatAllEmailsAsPlainText', 'false', 'Send every e-mail as plain text', 'install', '2018.10.0'),
    ('Portal', 'SynergyModule', '1', 'ERP (Synergy) actions: 1 = on', 'install', '2018.10.0'),
    ('Portal', 'LogFilePathPortal', '/var/log/ks/portal/KSPortal.log', 'Portal log file', 'install', '2018.10.0'),
    ('Portal', 'LogMaxSizeRollBackupsPortal', '10', 'Portal log files kept', 'install', '2018.10.0'),
    ('Portal', 'LogRollingStylePortal', 'Size', 'Portal log rolling style', 'install', '2018.10.0')
ON CONFLICT DO NOTHING;

-- The first user, as an installation leaves it: the administrator role (id 1, the role
-- LoginDAO.SaveLoginDetails gives new users) and user "admin" with the initial password "admin"
-- stored as plain text. Stored passwords are compared by LoginDAO through KSCrypt.DecryptPassword
-- (AES with the PassKey of the "EncryptionKeys" setting); the first start of the Web API, finding
-- EncryptionType not yet AES, creates the keys and re-encrypts admin.passwd with them
-- (EncryptKsToAes: a value that is neither legacy V9 nor encrypted is taken as plain text).
-- Change the password after signing in.
INSERT INTO role (id, rolename, roledescription, system_entity, created_user)
VALUES (1, 'Administrator', 'Administrator', true, 'install');
DO $$ BEGIN PERFORM setval(pg_get_serial_sequence('role', 'id'), (SELECT max(id) FROM role)); END $$;
INSERT INTO admin (username, passwd, description, role_id, active, system_entity, created_user, created_version)
VALUES ('admin', 'admin', 'Administrator', 1, true, true, 'install', '2018.10.0');
