-- Web API administration (AdminController, SMSController, AppSettingController, KlfController,
-- ModuleStatusController, LicenseController): roles and users with what each user may reach,
-- e-mail accounts, webcast locations, SMS providers, the admin tests (a package and one outgoing
-- e-mail / webcast / SMS row under the shared test event), linked servers, module pause flags,
-- licences. Result columns are named and typed as the DAOs read them.

-- What a user may reach besides the role's entitlements: "all" flags per kind, else the listed
-- objects (kind: role, email, webcast, ssrs, sms, application, subscriber, connection).
-- Users made by an installation or LoginDAO.SaveLoginDetails (administrators) reach everything.
ALTER TABLE admin ADD COLUMN IF NOT EXISTS allroles        boolean NOT NULL DEFAULT true;
ALTER TABLE admin ADD COLUMN IF NOT EXISTS allaccounts     boolean NOT NULL DEFAULT true;
ALTER TABLE admin ADD COLUMN IF NOT EXISTS allapplications boolean NOT NULL DEFAULT true;
ALTER TABLE admin ADD COLUMN IF NOT EXISTS allsubscribers  boolean NOT NULL DEFAULT true;
ALTER TABLE admin ADD COLUMN IF NOT EXISTS allconnections  boolean NOT NULL DEFAULT true;
CREATE TABLE admin_access (
    user_id   int NOT NULL,
    kind      varchar(16) NOT NULL,
    object_id int NOT NULL,
    PRIMARY KEY (user_id, kind, object_id)
);

-- Whether user may reach object of kind (no user, i.e. id <= 0 or null: everything), and whether
-- the object is listed for the user (the isSelected columns). Other parts' lists use them too.
CREATE FUNCTION ks_access_can(userid int, kind text, objectid int)
RETURNS boolean LANGUAGE sql STABLE AS $$
    SELECT coalesce(ks_access_can.userid, 0) <= 0
        OR coalesce((SELECT CASE ks_access_can.kind WHEN 'role' THEN a.allroles
                                 WHEN 'application' THEN a.allapplications
                                 WHEN 'subscriber' THEN a.allsubscribers
                                 WHEN 'connection' THEN a.allconnections ELSE a.allaccounts END
                     FROM admin a WHERE a.id = ks_access_can.userid), false)
        OR EXISTS (SELECT 1 FROM admin_access x WHERE x.user_id = ks_access_can.userid
                   AND x.kind = ks_access_can.kind AND x.object_id = ks_access_can.objectid)
$$;
CREATE FUNCTION ks_access_selected(userid int, kind text, objectid int)
RETURNS int LANGUAGE sql STABLE AS $$
    SELECT CASE WHEN EXISTS (SELECT 1 FROM admin_access x WHERE x.user_id = ks_access_selected.userid
                AND x.kind = ks_access_selected.kind AND x.object_id = ks_access_selected.objectid)
           THEN 1 ELSE 0 END
$$;
-- The creator of an object keeps reaching it when not allowed everything of that kind.
CREATE FUNCTION ks_access_grant(userid int, kind text, objectid int)
RETURNS void LANGUAGE sql AS $$
    INSERT INTO admin_access (user_id, kind, object_id)
    SELECT ks_access_grant.userid, ks_access_grant.kind, ks_access_grant.objectid
    WHERE coalesce(ks_access_grant.userid, 0) > 0 AND NOT ks_access_can(ks_access_grant.userid, ks_access_grant.kind, ks_access_grant.objectid)
    ON CONFLICT DO NOTHING
$$;
-- Replaces a user's objects of one kind with the ids of a "1,2,3," list (none when "all").
CREATE FUNCTION ks_access_set(userid int, kind text, alltoo boolean, ids text)
RETURNS void LANGUAGE sql AS $$
    DELETE FROM admin_access x WHERE x.user_id = ks_access_set.userid AND x.kind = ks_access_set.kind;
    INSERT INTO admin_access (user_id, kind, object_id)
    SELECT DISTINCT ks_access_set.userid, ks_access_set.kind, trim(v)::int
    FROM unnest(string_to_array(coalesce(ks_access_set.ids, ''), ',')) v
    WHERE NOT coalesce(ks_access_set.alltoo, false) AND trim(v) ~ '^-?[0-9]+$';
$$;

-- The entitlements a role can hold (LoginDAO / KSUser.GetEntitlementsMapping names; the role
-- editor shows category "admin" and "event"); the installed Administrator role holds them all.
INSERT INTO entitlement (name, description, category)
SELECT v.name, replace(v.name, '_', ' '), v.category
FROM (VALUES ('Login', 'admin'), ('Admin_View', 'admin'), ('Admin_View_Settings', 'admin'),
    ('Admin_Users_Edit', 'admin'), ('Admin_Users_Create', 'admin'), ('Admin_Roles_Edit', 'admin'),
    ('Admin_Roles_Create', 'admin'), ('Admin_Configuration_Edit', 'admin'), ('Admin_CorrectiveAction', 'admin'),
    ('Admin_Update_License', 'admin'), ('Admin_Update_Settings', 'admin'), ('Admin_KLF_View', 'admin'),
    ('Admin_KLF_Create', 'admin'), ('Admin_KLF_Edit', 'admin'), ('Admin_Synergy_View', 'admin'),
    ('Admin_Synergy_Create', 'admin'), ('Admin_Synergy_Edit', 'admin'), ('Admin_Holiday_View', 'admin'),
    ('Admin_Holiday_Create', 'admin'), ('Admin_Holiday_Edit', 'admin'), ('Monitor_Status_View', 'admin'),
    ('Monitor_Scheduler_View', 'admin'), ('Monitor_Events_View', 'admin'), ('Monitor_Reports_View', 'admin'),
    ('Monitor_Email_View', 'admin'), ('Monitor_Files_View', 'admin'), ('Monitor_SMS_View', 'admin'),
    ('Monitor_Webcast_View', 'admin'), ('Monitor_CreateFile_Action_View', 'admin'),
    ('Monitor_RunProgram_Action_View', 'admin'), ('Monitor_RunBasicScript_Action_View', 'admin'),
    ('Monitor_SubmitSQL_Action_View', 'admin'), ('Monitor_WebAPI_Action_View', 'admin'),
    ('Monitor_Synergy_Action_View', 'admin'), ('Monitor_EmailResponse_View', 'admin'),
    ('Monitor_WebAPI_View', 'admin'), ('ClientDashboard_View', 'admin'), ('ClientDashboard_Edit', 'admin'),
    ('EventPak_Build', 'admin'), ('EventPak_Install', 'admin'),
    ('Applications_View', 'event'), ('Applications_Edit', 'event'), ('Applications_Create', 'event'),
    ('Connection_View', 'event'), ('Connection_Edit', 'event'), ('Connection_Create', 'event'),
    ('Queries_View', 'event'), ('Queries_Edit', 'event'), ('Queries_Create', 'event'),
    ('Reports_View', 'event'), ('Reports_Edit', 'event'), ('Reports_Create', 'event'),
    ('WebAPI_View', 'event'), ('WebAPI_Edit', 'event'), ('WebAPI_Create', 'event'),
    ('Events_View', 'event'), ('Events_Edit', 'event'), ('Events_Create', 'event'),
    ('Events_DB_Trigger', 'event'), ('Events_Script_Trigger', 'event'), ('Events_WebAPI_Trigger', 'event'),
    ('Events_Email_Alert', 'event'), ('Events_SMS_Alert', 'event'), ('Events_Webcast_Alert', 'event'),
    ('Events_Attach_Files', 'event'), ('Events_Reports', 'event'), ('Events_CreateFile_Action', 'event'),
    ('Events_RunProgram_Action', 'event'), ('Events_RunBasicScript_Action', 'event'),
    ('Events_SubmitSQL_Action', 'event'), ('Events_WebAPI_Action', 'event'), ('Events_Synergy_Action', 'event'),
    ('Events_Schedule_Edit', 'event'), ('Events_Subscribers', 'event'), ('Subscribers_View', 'event'),
    ('Subscribers_Edit', 'event'), ('Subscribers_Create', 'event')) AS v (name, category)
WHERE NOT EXISTS (SELECT 1 FROM entitlement);
INSERT INTO role_entitlement (role_id, entitlement_id)
SELECT r.id, e.id FROM role r CROSS JOIN entitlement e WHERE r.id = 1 ON CONFLICT DO NOTHING;

------------------------------------------------------------------------------------------------
-- Roles (AdminDAO)

CREATE FUNCTION getlistofroles(loggedinuserid int DEFAULT NULL, selecteduserid int DEFAULT NULL)
RETURNS TABLE ("roleId" int, "RoleName" varchar, "RoleDescription" text, system_entity boolean,
               created_user varchar, created_dt timestamp, changed_user varchar, changed_dt timestamp,
               is_selected int)
LANGUAGE sql STABLE AS $$
    SELECT r.id, r.rolename, r.roledescription, r.system_entity, r.created_user, r.created_dt,
           r.changed_user, r.changed_dt, ks_access_selected(getlistofroles.selecteduserid, 'role', r.id)
    FROM role r WHERE ks_access_can(getlistofroles.loggedinuserid, 'role', r.id)
    ORDER BY lower(r.rolename), r.id
$$;

-- Every entitlement, checked when the role holds it (a role that does not exist: none checked).
CREATE FUNCTION getentitlementsofrole(roleid int DEFAULT NULL)
RETURNS TABLE ("RoleId" int, "RoleName" varchar, "RoleDescription" text, "EntitlementId" int,
               "EntitlementName" varchar, "EntitlementDescription" text, "EntitlementCategory" varchar,
               "isChecked" boolean, "EntitlementLevel" varchar)
LANGUAGE sql STABLE AS $$
    SELECT r.id, r.rolename, r.roledescription, e.id, e.name, e.description, e.category,
           re.role_id IS NOT NULL, e.level
    FROM entitlement e
    LEFT JOIN role r ON r.id = getentitlementsofrole.roleid
    LEFT JOIN role_entitlement re ON re.role_id = r.id AND re.entitlement_id = e.id
    ORDER BY e.id
$$;

-- The role's id; -3 a system role, -4 no such role (changes only). entitlements: [[id], ...].
CREATE FUNCTION saveupdaterole(id int DEFAULT NULL, isnew boolean DEFAULT NULL, name text DEFAULT NULL,
                               description text DEFAULT NULL, entitlements jsonb DEFAULT NULL,
                               "user" text DEFAULT NULL, userid text DEFAULT NULL, ksversion text DEFAULT NULL)
RETURNS TABLE (result int) LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE rid int := saveupdaterole.id;
BEGIN
    IF trim(coalesce(saveupdaterole.name, '')) = '' THEN
        RAISE EXCEPTION 'The role name is required.';
    END IF;
    IF EXISTS (SELECT 1 FROM role r WHERE lower(r.rolename) = lower(trim(saveupdaterole.name))
               AND (coalesce(saveupdaterole.isnew, false) OR r.id <> rid)) THEN
        RAISE EXCEPTION 'A role named "%" already exists.', trim(saveupdaterole.name);
    END IF;
    IF coalesce(saveupdaterole.isnew, false) THEN
        INSERT INTO role (rolename, roledescription, created_user)
        VALUES (trim(saveupdaterole.name), saveupdaterole.description, saveupdaterole."user")
        RETURNING role.id INTO rid;
        PERFORM ks_access_grant(nullif(saveupdaterole.userid, '')::int, 'role', rid);
    ELSE
        IF NOT EXISTS (SELECT 1 FROM role r WHERE r.id = rid) THEN RETURN QUERY SELECT -4; RETURN; END IF;
        IF (SELECT r.system_entity FROM role r WHERE r.id = rid) THEN RETURN QUERY SELECT -3; RETURN; END IF;
        UPDATE role SET rolename = trim(saveupdaterole.name), roledescription = saveupdaterole.description,
                        changed_user = saveupdaterole."user", changed_dt = LOCALTIMESTAMP
        WHERE role.id = rid;
        DELETE FROM role_entitlement re WHERE re.role_id = rid;
    END IF;
    INSERT INTO role_entitlement (role_id, entitlement_id)
    SELECT DISTINCT rid, e.id FROM jsonb_array_elements(coalesce(saveupdaterole.entitlements, '[]')) v
    JOIN entitlement e ON e.id = (v->>0)::int
    ON CONFLICT DO NOTHING;
    RETURN QUERY SELECT rid;
END $$;

-- A copy named "<name> - Copy" (numbered when taken) with the given entitlements; 1 row, or 0
-- when the role does not exist.
CREATE FUNCTION duplicaterole(roleid int DEFAULT NULL, "user" text DEFAULT NULL, userid text DEFAULT NULL,
                              version text DEFAULT NULL, roleentitlements jsonb DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE src role; newname text; n int := 1; rid int;
BEGIN
    SELECT * INTO src FROM role r WHERE r.id = duplicaterole.roleid;
    IF NOT FOUND THEN RETURN QUERY SELECT 0; RETURN; END IF;
    newname := src.rolename || ' - Copy';
    WHILE EXISTS (SELECT 1 FROM role r WHERE lower(r.rolename) = lower(newname)) LOOP
        n := n + 1;
        newname := src.rolename || ' - Copy ' || n;
    END LOOP;
    INSERT INTO role (rolename, roledescription, created_user)
    VALUES (newname, src.roledescription, duplicaterole."user") RETURNING role.id INTO rid;
    INSERT INTO role_entitlement (role_id, entitlement_id)
    SELECT DISTINCT rid, e.id FROM jsonb_array_elements(coalesce(duplicaterole.roleentitlements, '[]')) v
    JOIN entitlement e ON e.id = (v->>0)::int
    ON CONFLICT DO NOTHING;
    PERFORM ks_access_grant(nullif(duplicaterole.userid, '')::int, 'role', rid);
    RETURN QUERY SELECT 1;
END $$;

-- 1 when deleted; -2 users hold the role, -3 a system role, -4 no such role.
CREATE FUNCTION deleterole(id int DEFAULT NULL)
RETURNS TABLE (result int) LANGUAGE plpgsql AS $$
#variable_conflict use_column
BEGIN
    IF NOT EXISTS (SELECT 1 FROM role r WHERE r.id = deleterole.id) THEN RETURN QUERY SELECT -4; RETURN; END IF;
    IF (SELECT r.system_entity FROM role r WHERE r.id = deleterole.id) THEN RETURN QUERY SELECT -3; RETURN; END IF;
    IF EXISTS (SELECT 1 FROM admin a WHERE a.role_id = deleterole.id) THEN RETURN QUERY SELECT -2; RETURN; END IF;
    DELETE FROM role_entitlement re WHERE re.role_id = deleterole.id;
    DELETE FROM admin_access x WHERE x.kind = 'role' AND x.object_id = deleterole.id;
    DELETE FROM role r WHERE r.id = deleterole.id;
    RETURN QUERY SELECT 1;
END $$;

------------------------------------------------------------------------------------------------
-- Users (AdminDAO). User names are stored as entered (getLoginInfo compares them so), passwords
-- as KSCrypt left them.

-- Users allowed by the master licence (level M) against the active ones; no row without one.
CREATE FUNCTION getquantityuserinfo(userid int DEFAULT NULL)
RETURNS TABLE (max_users int, active_users int, unlimited int, no_more_active_users int, current_active_user int)
LANGUAGE sql STABLE AS $$
    WITH l AS (SELECT coalesce(maxusers, 0) AS maxusers FROM license WHERE upper(liclevel) = 'M' ORDER BY licid LIMIT 1),
         c AS (SELECT count(*)::int AS active FROM admin WHERE active)
    SELECT l.maxusers, c.active, (l.maxusers <= 0)::int, (l.maxusers > 0 AND c.active >= l.maxusers)::int,
           coalesce((SELECT a.active::int FROM admin a WHERE a.id = getquantityuserinfo.userid), 0)
    FROM l, c
$$;

-- The users whose role the signed-in user may reach, and the signed-in user.
CREATE FUNCTION getlistofksusers(loggedinuserid int DEFAULT NULL)
RETURNS TABLE (id int, username text, description text, "roleId" int, "roleName" varchar,
               "roleDescription" text, active boolean, system_entity boolean)
LANGUAGE sql STABLE AS $$
    SELECT a.id, a.username, a.description, a.role_id, r.rolename, r.roledescription, a.active, a.system_entity
    FROM admin a LEFT JOIN role r ON r.id = a.role_id
    WHERE a.id = getlistofksusers.loggedinuserid OR ks_access_can(getlistofksusers.loggedinuserid, 'role', a.role_id)
    ORDER BY lower(a.username), a.id
$$;

-- The "all" flags of the user and, as permissions, those of the signed-in user.
CREATE FUNCTION getksuserdefinition(selecteduser int DEFAULT NULL, loggedinuser int DEFAULT NULL)
RETURNS TABLE (id int, ukey varchar, epak_id int, username text, description text, active boolean,
               role_id int, "accessAllRoles" int, "accessAllAccounts" int, "accessAllApps" int,
               "accessAllSubscribers" int, "accessAllConnections" int, "allRolesPermission" int,
               "allAccountsPermission" int, "allApplicationsPermission" int, "allSubscribersPermission" int,
               "allConnectionsPermission" int, created_user varchar, created_dt timestamp,
               changed_user varchar, changed_dt timestamp, created_version varchar, changed_version varchar)
LANGUAGE sql STABLE AS $$
    SELECT a.id, NULL::varchar, NULL::int, a.username, a.description, a.active, a.role_id,
           a.allroles::int, a.allaccounts::int, a.allapplications::int, a.allsubscribers::int, a.allconnections::int,
           ks_access_can(getksuserdefinition.loggedinuser, 'role', NULL)::int,
           ks_access_can(getksuserdefinition.loggedinuser, 'email', NULL)::int,
           ks_access_can(getksuserdefinition.loggedinuser, 'application', NULL)::int,
           ks_access_can(getksuserdefinition.loggedinuser, 'subscriber', NULL)::int,
           ks_access_can(getksuserdefinition.loggedinuser, 'connection', NULL)::int,
           a.created_user, a.created_dt, a.changed_user, a.changed_dt, a.created_version, a.changed_version
    FROM admin a WHERE a.id = getksuserdefinition.selecteduser
$$;

-- The user's id; -3 a system user, -4 no such user (changes only). A password left out keeps the
-- stored one; the id lists ("1,2,") replace what the user may reach unless "all" is set.
CREATE FUNCTION saveupdateksuser(id int DEFAULT NULL, isnew boolean DEFAULT NULL, username text DEFAULT NULL,
                                 password text DEFAULT NULL, description text DEFAULT NULL,
                                 active boolean DEFAULT NULL, roleid int DEFAULT NULL,
                                 allroles boolean DEFAULT NULL, roleidsstring text DEFAULT NULL,
                                 allaccounts boolean DEFAULT NULL, emailidsstring text DEFAULT NULL,
                                 webcastidsstring text DEFAULT NULL, ssrsidsstring text DEFAULT NULL,
                                 smsidsstring text DEFAULT NULL, allapplications boolean DEFAULT NULL,
                                 appidsstring text DEFAULT NULL, allsubscribers boolean DEFAULT NULL,
                                 subidsstring text DEFAULT NULL, allconnections boolean DEFAULT NULL,
                                 connectionidsstring text DEFAULT NULL, "user" text DEFAULT NULL,
                                 ksversion text DEFAULT NULL)
RETURNS TABLE (result int) LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE uid int := saveupdateksuser.id;
BEGIN
    IF trim(coalesce(saveupdateksuser.username, '')) = '' THEN
        RAISE EXCEPTION 'The user name is required.';
    END IF;
    IF NOT EXISTS (SELECT 1 FROM role r WHERE r.id = saveupdateksuser.roleid) THEN
        RAISE EXCEPTION 'The role % does not exist.', coalesce(saveupdateksuser.roleid::text, '(none)');
    END IF;
    IF EXISTS (SELECT 1 FROM admin a WHERE a.username = trim(saveupdateksuser.username)
               AND (coalesce(saveupdateksuser.isnew, false) OR a.id <> uid)) THEN
        RAISE EXCEPTION 'A user named "%" already exists.', trim(saveupdateksuser.username);
    END IF;
    IF coalesce(saveupdateksuser.isnew, false) THEN
        INSERT INTO admin (username, passwd, description, role_id, active, created_user, created_version)
        VALUES (trim(saveupdateksuser.username), saveupdateksuser.password, saveupdateksuser.description,
                saveupdateksuser.roleid, coalesce(saveupdateksuser.active, true), saveupdateksuser."user",
                saveupdateksuser.ksversion)
        RETURNING admin.id INTO uid;
    ELSE
        IF NOT EXISTS (SELECT 1 FROM admin a WHERE a.id = uid) THEN RETURN QUERY SELECT -4; RETURN; END IF;
        IF (SELECT a.system_entity FROM admin a WHERE a.id = uid) THEN RETURN QUERY SELECT -3; RETURN; END IF;
        UPDATE admin SET username = trim(saveupdateksuser.username),
                         passwd = coalesce(saveupdateksuser.password, admin.passwd),
                         description = saveupdateksuser.description, role_id = saveupdateksuser.roleid,
                         active = coalesce(saveupdateksuser.active, admin.active),
                         changed_user = saveupdateksuser."user", changed_dt = LOCALTIMESTAMP,
                         changed_version = saveupdateksuser.ksversion
        WHERE admin.id = uid;
    END IF;
    UPDATE admin SET allroles = coalesce(saveupdateksuser.allroles, false),
                     allaccounts = coalesce(saveupdateksuser.allaccounts, false),
                     allapplications = coalesce(saveupdateksuser.allapplications, false),
                     allsubscribers = coalesce(saveupdateksuser.allsubscribers, false),
                     allconnections = coalesce(saveupdateksuser.allconnections, false)
    WHERE admin.id = uid;
    PERFORM ks_access_set(uid, 'role', saveupdateksuser.allroles, saveupdateksuser.roleidsstring);
    PERFORM ks_access_set(uid, 'email', saveupdateksuser.allaccounts, saveupdateksuser.emailidsstring);
    PERFORM ks_access_set(uid, 'webcast', saveupdateksuser.allaccounts, saveupdateksuser.webcastidsstring);
    PERFORM ks_access_set(uid, 'ssrs', saveupdateksuser.allaccounts, saveupdateksuser.ssrsidsstring);
    PERFORM ks_access_set(uid, 'sms', saveupdateksuser.allaccounts, saveupdateksuser.smsidsstring);
    PERFORM ks_access_set(uid, 'application', saveupdateksuser.allapplications, saveupdateksuser.appidsstring);
    PERFORM ks_access_set(uid, 'subscriber', saveupdateksuser.allsubscribers, saveupdateksuser.subidsstring);
    PERFORM ks_access_set(uid, 'connection', saveupdateksuser.allconnections, saveupdateksuser.connectionidsstring);
    RETURN QUERY SELECT uid;
END $$;

-- A copy of user userid under a new name and password (role, description, state and what it may
-- reach); the new id, or -4 when there is no such user.
CREATE FUNCTION duplicateksuser(username text DEFAULT NULL, userid int DEFAULT NULL,
                                newuserpassword text DEFAULT NULL, userinsession text DEFAULT NULL,
                                loggedinuserid int DEFAULT NULL, version text DEFAULT NULL)
RETURNS TABLE (result int) LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE uid int;
BEGIN
    IF NOT EXISTS (SELECT 1 FROM admin a WHERE a.id = duplicateksuser.userid) THEN RETURN QUERY SELECT -4; RETURN; END IF;
    IF trim(coalesce(duplicateksuser.username, '')) = '' THEN
        RAISE EXCEPTION 'The user name is required.';
    END IF;
    IF EXISTS (SELECT 1 FROM admin a WHERE a.username = trim(duplicateksuser.username)) THEN
        RAISE EXCEPTION 'A user named "%" already exists.', trim(duplicateksuser.username);
    END IF;
    INSERT INTO admin (username, passwd, description, role_id, active, allroles, allaccounts, allapplications,
                       allsubscribers, allconnections, created_user, created_version)
    SELECT trim(duplicateksuser.username), duplicateksuser.newuserpassword, a.description, a.role_id, a.active,
           a.allroles, a.allaccounts, a.allapplications, a.allsubscribers, a.allconnections,
           duplicateksuser.userinsession, duplicateksuser.version
    FROM admin a WHERE a.id = duplicateksuser.userid
    RETURNING admin.id INTO uid;
    INSERT INTO admin_access (user_id, kind, object_id)
    SELECT uid, x.kind, x.object_id FROM admin_access x WHERE x.user_id = duplicateksuser.userid;
    RETURN QUERY SELECT uid;
END $$;

-- 1 when deleted; -3 a system user, -4 no such user.
CREATE FUNCTION deleteksuser(id int DEFAULT NULL)
RETURNS TABLE (result int) LANGUAGE plpgsql AS $$
#variable_conflict use_column
BEGIN
    IF NOT EXISTS (SELECT 1 FROM admin a WHERE a.id = deleteksuser.id) THEN RETURN QUERY SELECT -4; RETURN; END IF;
    IF (SELECT a.system_entity FROM admin a WHERE a.id = deleteksuser.id) THEN RETURN QUERY SELECT -3; RETURN; END IF;
    DELETE FROM admin_access x WHERE x.user_id = deleteksuser.id;
    DELETE FROM login_status l WHERE l.user_id = deleteksuser.id;
    DELETE FROM admin a WHERE a.id = deleteksuser.id;
    RETURN QUERY SELECT 1;
END $$;

------------------------------------------------------------------------------------------------
-- E-mail accounts (AdminDAO, MailServiceAccountDAO): table email (80_webapi.sql). Passwords and
-- OAuth2 client credentials arrive encrypted by the code (KSCrypt); tokens as the servers gave them.
ALTER TABLE email ADD COLUMN IF NOT EXISTS ukey                  varchar(64);
ALTER TABLE email ADD COLUMN IF NOT EXISTS epak_id               int;
ALTER TABLE email ADD COLUMN IF NOT EXISTS description           varchar(128);
ALTER TABLE email ADD COLUMN IF NOT EXISTS mail_type             varchar(32);
ALTER TABLE email ADD COLUMN IF NOT EXISTS loginname             text;
ALTER TABLE email ADD COLUMN IF NOT EXISTS active                boolean NOT NULL DEFAULT true;
ALTER TABLE email ADD COLUMN IF NOT EXISTS smtpservername        text;
ALTER TABLE email ADD COLUMN IF NOT EXISTS smtpport              varchar(16);
ALTER TABLE email ADD COLUMN IF NOT EXISTS smtpfromname          text;
ALTER TABLE email ADD COLUMN IF NOT EXISTS popservername         text;
ALTER TABLE email ADD COLUMN IF NOT EXISTS popport               varchar(16);
ALTER TABLE email ADD COLUMN IF NOT EXISTS notes                 text;
ALTER TABLE email ADD COLUMN IF NOT EXISTS postoffice            text;
ALTER TABLE email ADD COLUMN IF NOT EXISTS authmethod            text;
ALTER TABLE email ADD COLUMN IF NOT EXISTS istlsenabled          boolean NOT NULL DEFAULT false;
ALTER TABLE email ADD COLUMN IF NOT EXISTS popchar               text;
ALTER TABLE email ADD COLUMN IF NOT EXISTS popload               boolean NOT NULL DEFAULT false;
ALTER TABLE email ADD COLUMN IF NOT EXISTS poprefuseatt          boolean NOT NULL DEFAULT false;
ALTER TABLE email ADD COLUMN IF NOT EXISTS popdelete             boolean NOT NULL DEFAULT false;
ALTER TABLE email ADD COLUMN IF NOT EXISTS poppost               boolean NOT NULL DEFAULT false;
ALTER TABLE email ADD COLUMN IF NOT EXISTS popcycle              int;
ALTER TABLE email ADD COLUMN IF NOT EXISTS popkeep               int;
ALTER TABLE email ADD COLUMN IF NOT EXISTS poptable              text;
ALTER TABLE email ADD COLUMN IF NOT EXISTS popconnection_id      int;
ALTER TABLE email ADD COLUMN IF NOT EXISTS history               text;
ALTER TABLE email ADD COLUMN IF NOT EXISTS session_state         text;
ALTER TABLE email ADD COLUMN IF NOT EXISTS access_token          text;
ALTER TABLE email ADD COLUMN IF NOT EXISTS refresh_token         text;
ALTER TABLE email ADD COLUMN IF NOT EXISTS expires_on            timestamp;
ALTER TABLE email ADD COLUMN IF NOT EXISTS client_id             text;
ALTER TABLE email ADD COLUMN IF NOT EXISTS tenant_id             text;
ALTER TABLE email ADD COLUMN IF NOT EXISTS client_secret         text;
ALTER TABLE email ADD COLUMN IF NOT EXISTS oauth2_message_format varchar(32);
ALTER TABLE email ADD COLUMN IF NOT EXISTS grant_type            varchar(64);
ALTER TABLE email ADD COLUMN IF NOT EXISTS is_credential_valid   boolean NOT NULL DEFAULT true;
ALTER TABLE email ADD COLUMN IF NOT EXISTS created_user          varchar(64);
ALTER TABLE email ADD COLUMN IF NOT EXISTS created_dt            timestamp DEFAULT LOCALTIMESTAMP;
ALTER TABLE email ADD COLUMN IF NOT EXISTS created_version       varchar(32);
ALTER TABLE email ADD COLUMN IF NOT EXISTS changed_user          varchar(64);
ALTER TABLE email ADD COLUMN IF NOT EXISTS changed_dt            timestamp;
ALTER TABLE email ADD COLUMN IF NOT EXISTS changed_version       varchar(32);
-- The sending account of an event (updateEmailIdInSqlalert).
ALTER TABLE event ADD COLUMN IF NOT EXISTS email_id int;

CREATE FUNCTION getlistofemailtransportsforuser(loggedinuserid int DEFAULT NULL, selecteduserid int DEFAULT NULL)
RETURNS TABLE (id int, ukey varchar, epak_id int, created_dt timestamp, created_user varchar,
               changed_dt timestamp, changed_user varchar, created_version varchar, changed_version varchar,
               description varchar, mail_type varchar, loginname text, active boolean, smtpservername text,
               password text, smtpport varchar, smtpfromname text, popservername text, popport varchar,
               authmethod text, popchar text, "isTLSEnabled" boolean, "isSelected" int, popload boolean)
LANGUAGE sql STABLE AS $$
    SELECT e.id, e.ukey, e.epak_id, e.created_dt, e.created_user, e.changed_dt, e.changed_user,
           e.created_version, e.changed_version, e.description, e.mail_type, e.loginname, e.active,
           e.smtpservername, e.password, e.smtpport, e.smtpfromname, e.popservername, e.popport,
           e.authmethod, e.popchar, e.istlsenabled,
           ks_access_selected(getlistofemailtransportsforuser.selecteduserid, 'email', e.id), e.popload
    FROM email e WHERE ks_access_can(getlistofemailtransportsforuser.loggedinuserid, 'email', e.id)
    ORDER BY lower(e.description), e.id
$$;

CREATE FUNCTION getemailtransport(id int DEFAULT NULL)
RETURNS TABLE (description varchar, active boolean, mail_type varchar, loginname text, notes text,
               smtpservername text, smtpfromname text, smtpport varchar, postoffice text, authmethod text,
               "isTLSEnabled" boolean, popservername text, popport varchar, popchar text,
               created_dt timestamp, created_user varchar, created_version varchar, changed_dt timestamp,
               changed_user varchar, changed_version varchar, popcycle int, popkeep int, popload boolean,
               poprefuseatt boolean, popdelete boolean, poppost boolean, popconnection_id int, poptable text,
               oauth2_message_format varchar, grant_type varchar, access_token text, refresh_token text,
               history text, session_state text)
LANGUAGE sql STABLE AS $$
    SELECT e.description, e.active, e.mail_type, e.loginname, e.notes, e.smtpservername, e.smtpfromname,
           e.smtpport, e.postoffice, e.authmethod, e.istlsenabled, e.popservername, e.popport, e.popchar,
           e.created_dt, e.created_user, e.created_version, e.changed_dt, e.changed_user, e.changed_version,
           e.popcycle, e.popkeep, e.popload, e.poprefuseatt, e.popdelete, e.poppost, e.popconnection_id,
           e.poptable, e.oauth2_message_format, e.grant_type, e.access_token, e.refresh_token, e.history,
           e.session_state
    FROM email e WHERE e.id = getemailtransport.id
$$;

-- The account's id (0 when the account to change does not exist). Values the DAO leaves out
-- (password, tokens, client credentials) keep the stored ones.
CREATE FUNCTION saveemailtransport(id int DEFAULT NULL, isnew boolean DEFAULT NULL, description text DEFAULT NULL,
        mailtype text DEFAULT NULL, loginname text DEFAULT NULL, password text DEFAULT NULL,
        active boolean DEFAULT NULL, smtpservername text DEFAULT NULL, smtpport text DEFAULT NULL,
        smtpfromname text DEFAULT NULL, popservername text DEFAULT NULL, popport text DEFAULT NULL,
        notes text DEFAULT NULL, postoffice text DEFAULT NULL, authmethod text DEFAULT NULL,
        istlsenabled boolean DEFAULT NULL, "user" text DEFAULT NULL, userid int DEFAULT NULL,
        ksversion text DEFAULT NULL, popchar text DEFAULT NULL, popload boolean DEFAULT NULL,
        poprefuseatt boolean DEFAULT NULL, popdelete boolean DEFAULT NULL, poppost boolean DEFAULT NULL,
        popcycle int DEFAULT NULL, popkeep int DEFAULT NULL, poptable text DEFAULT NULL,
        popconnection_id int DEFAULT NULL, history text DEFAULT NULL, session_state text DEFAULT NULL,
        access_token text DEFAULT NULL, refresh_token text DEFAULT NULL, expires_on timestamp DEFAULT NULL,
        client_id text DEFAULT NULL, tenant_id text DEFAULT NULL, client_secret text DEFAULT NULL,
        oauth2_message_format text DEFAULT NULL, grant_type text DEFAULT NULL,
        is_credential_valid boolean DEFAULT NULL)
RETURNS TABLE (result int) LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE eid int := saveemailtransport.id;
BEGIN
    IF trim(coalesce(saveemailtransport.description, '')) = '' THEN
        RAISE EXCEPTION 'The e-mail account description is required.';
    END IF;
    IF coalesce(saveemailtransport.isnew, false) THEN
        INSERT INTO email (description) VALUES (trim(saveemailtransport.description)) RETURNING email.id INTO eid;
        UPDATE email SET created_user = saveemailtransport."user", created_version = saveemailtransport.ksversion
        WHERE email.id = eid;
        PERFORM ks_access_grant(saveemailtransport.userid, 'email', eid);
    ELSIF NOT EXISTS (SELECT 1 FROM email e WHERE e.id = eid) THEN
        RETURN QUERY SELECT 0; RETURN;
    ELSE
        UPDATE email SET changed_user = saveemailtransport."user", changed_dt = LOCALTIMESTAMP,
                         changed_version = saveemailtransport.ksversion
        WHERE email.id = eid;
    END IF;
    UPDATE email SET description = trim(saveemailtransport.description), mail_type = saveemailtransport.mailtype,
        loginname = saveemailtransport.loginname, password = coalesce(saveemailtransport.password, email.password),
        active = coalesce(saveemailtransport.active, true), smtpservername = saveemailtransport.smtpservername,
        smtpport = saveemailtransport.smtpport, smtpfromname = saveemailtransport.smtpfromname,
        popservername = saveemailtransport.popservername, popport = saveemailtransport.popport,
        notes = saveemailtransport.notes, postoffice = saveemailtransport.postoffice,
        authmethod = saveemailtransport.authmethod, istlsenabled = coalesce(saveemailtransport.istlsenabled, false),
        popchar = saveemailtransport.popchar, popload = coalesce(saveemailtransport.popload, false),
        poprefuseatt = coalesce(saveemailtransport.poprefuseatt, false),
        popdelete = coalesce(saveemailtransport.popdelete, false), poppost = coalesce(saveemailtransport.poppost, false),
        popcycle = saveemailtransport.popcycle, popkeep = saveemailtransport.popkeep,
        poptable = saveemailtransport.poptable, popconnection_id = saveemailtransport.popconnection_id,
        history = saveemailtransport.history, session_state = saveemailtransport.session_state,
        access_token = coalesce(saveemailtransport.access_token, email.access_token),
        refresh_token = coalesce(saveemailtransport.refresh_token, email.refresh_token),
        expires_on = coalesce(saveemailtransport.expires_on, email.expires_on),
        client_id = coalesce(saveemailtransport.client_id, email.client_id),
        tenant_id = coalesce(saveemailtransport.tenant_id, email.tenant_id),
        client_secret = coalesce(saveemailtransport.client_secret, email.client_secret),
        oauth2_message_format = coalesce(saveemailtransport.oauth2_message_format, email.oauth2_message_format),
        grant_type = coalesce(saveemailtransport.grant_type, email.grant_type),
        is_credential_valid = coalesce(saveemailtransport.is_credential_valid, email.is_credential_valid)
    WHERE email.id = eid;
    RETURN QUERY SELECT eid;
END $$;

CREATE FUNCTION deleteemailtransport(id int DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    DELETE FROM admin_access x WHERE x.kind = 'email' AND x.object_id = deleteemailtransport.id;
    UPDATE event SET email_id = NULL WHERE event.email_id = deleteemailtransport.id;
    WITH d AS (DELETE FROM email e WHERE e.id = deleteemailtransport.id RETURNING 1)
    SELECT count(*)::int FROM d;
$$;

-- The account registered under an OAuth2 session (its id first: GetEmailTransportIdBySessionId).
CREATE FUNCTION getemailtransportbysessionstate(session_state text DEFAULT NULL)
RETURNS TABLE (id int, access_token text, refresh_token text, loginname text)
LANGUAGE sql STABLE AS $$
    SELECT e.id, e.access_token, e.refresh_token, e.loginname FROM email e
    WHERE e.session_state = getemailtransportbysessionstate.session_state ORDER BY e.id
$$;

CREATE FUNCTION getclientcredentials(email_id int DEFAULT NULL)
RETURNS TABLE (client_id text, client_secret text, tenant_id text, expires_on timestamp,
               is_credential_valid boolean, access_token text, refresh_token text)
LANGUAGE sql STABLE AS $$
    SELECT e.client_id, e.client_secret, e.tenant_id, e.expires_on, e.is_credential_valid, e.access_token,
           e.refresh_token
    FROM email e WHERE e.id = getclientcredentials.email_id
$$;

-- A new token (tokens, expiry, valid), or only "not valid" after a failed request.
CREATE FUNCTION saveaccesstokenformail(access_token text DEFAULT NULL, refresh_token text DEFAULT NULL,
                                       expires_on timestamp DEFAULT NULL, email_id int DEFAULT NULL,
                                       is_credential_valid boolean DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH u AS (
        UPDATE email e
        SET access_token = coalesce(saveaccesstokenformail.access_token, e.access_token),
            refresh_token = coalesce(saveaccesstokenformail.refresh_token, e.refresh_token),
            expires_on = coalesce(saveaccesstokenformail.expires_on, e.expires_on),
            is_credential_valid = coalesce(saveaccesstokenformail.is_credential_valid, e.is_credential_valid),
            changed_dt = LOCALTIMESTAMP
        WHERE e.id = saveaccesstokenformail.email_id RETURNING 1)
    SELECT count(*)::int FROM u
$$;

-- An event's sending account (saving an account with "senderFrom" event ids).
CREATE FUNCTION updateemailidinsqlalert(event_id int DEFAULT NULL, email_id int DEFAULT NULL)
RETURNS TABLE (id int) LANGUAGE sql AS $$
    UPDATE event ev SET email_id = updateemailidinsqlalert.email_id, changed_dt = LOCALTIMESTAMP
    WHERE ev.id = updateemailidinsqlalert.event_id RETURNING ev.id
$$;

------------------------------------------------------------------------------------------------
-- Webcast locations (AdminDAO): where the webcast module publishes.
CREATE TABLE webcaster (
    id               serial PRIMARY KEY,
    ukey             varchar(64),
    epak_id          int,
    description      varchar(128),
    active           boolean NOT NULL DEFAULT true,
    stage_location   text,
    publish_location text,
    html_spec        text,
    ftp              boolean NOT NULL DEFAULT false,
    ftp_host         text,
    loginname        text,
    password         text,
    notes            text,
    created_user     varchar(64),
    created_dt       timestamp DEFAULT LOCALTIMESTAMP,
    created_version  varchar(32),
    changed_user     varchar(64),
    changed_dt       timestamp,
    changed_version  varchar(32)
);

-- GetWebcastLocations sends the signed-in and the edited user, GetWebcastDetailsForUser only the
-- signed-in user.
CREATE FUNCTION getwebcastersforuser(loggedinuserid int DEFAULT NULL, selecteduserid int DEFAULT NULL)
RETURNS TABLE (id int, ukey varchar, epak_id int, description varchar, active boolean, stage_location text,
               publish_location text, html_spec text, ftp boolean, ftp_host text, loginname text, notes text,
               created_user varchar, created_dt timestamp, changed_user varchar, changed_dt timestamp,
               created_version varchar, changed_version varchar, "isSelected" int)
LANGUAGE sql STABLE AS $$
    SELECT w.id, w.ukey, w.epak_id, w.description, w.active, w.stage_location, w.publish_location, w.html_spec,
           w.ftp, w.ftp_host, w.loginname, w.notes, w.created_user, w.created_dt, w.changed_user, w.changed_dt,
           w.created_version, w.changed_version,
           ks_access_selected(getwebcastersforuser.selecteduserid, 'webcast', w.id)
    FROM webcaster w
    WHERE ks_access_can(getwebcastersforuser.loggedinuserid, 'webcast', w.id)
    ORDER BY lower(w.description), w.id
$$;

-- 1 row saved (0: the location to change does not exist).
CREATE FUNCTION saveupdatewebcaster(isnew boolean DEFAULT NULL, id int DEFAULT NULL, epak_id int DEFAULT NULL,
        description text DEFAULT NULL, active boolean DEFAULT NULL, stage_location text DEFAULT NULL,
        publish_location text DEFAULT NULL, html_spec text DEFAULT NULL, ftp boolean DEFAULT NULL,
        ftp_host text DEFAULT NULL, loginname text DEFAULT NULL, password text DEFAULT NULL,
        notes text DEFAULT NULL, user_id int DEFAULT NULL, "user" text DEFAULT NULL, ksversion text DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE wid int;
BEGIN
    IF trim(coalesce(saveupdatewebcaster.description, '')) = '' THEN
        RAISE EXCEPTION 'The webcast location description is required.';
    END IF;
    IF coalesce(saveupdatewebcaster.isnew, false) THEN
        INSERT INTO webcaster (epak_id, description, active, stage_location, publish_location, html_spec, ftp,
                               ftp_host, loginname, password, notes, created_user, created_version)
        VALUES (saveupdatewebcaster.epak_id, trim(saveupdatewebcaster.description),
                coalesce(saveupdatewebcaster.active, true), saveupdatewebcaster.stage_location,
                saveupdatewebcaster.publish_location, saveupdatewebcaster.html_spec,
                coalesce(saveupdatewebcaster.ftp, false), saveupdatewebcaster.ftp_host,
                saveupdatewebcaster.loginname, saveupdatewebcaster.password, saveupdatewebcaster.notes,
                saveupdatewebcaster."user", saveupdatewebcaster.ksversion)
        RETURNING webcaster.id INTO wid;
        PERFORM ks_access_grant(saveupdatewebcaster.user_id, 'webcast', wid);
        RETURN QUERY SELECT 1;
    ELSE
        UPDATE webcaster SET description = trim(saveupdatewebcaster.description),
            active = coalesce(saveupdatewebcaster.active, true), stage_location = saveupdatewebcaster.stage_location,
            publish_location = saveupdatewebcaster.publish_location, html_spec = saveupdatewebcaster.html_spec,
            ftp = coalesce(saveupdatewebcaster.ftp, false), ftp_host = saveupdatewebcaster.ftp_host,
            loginname = saveupdatewebcaster.loginname, password = saveupdatewebcaster.password,
            notes = saveupdatewebcaster.notes, changed_user = saveupdatewebcaster."user",
            changed_dt = LOCALTIMESTAMP, changed_version = saveupdatewebcaster.ksversion
        WHERE webcaster.id = saveupdatewebcaster.id;
        RETURN QUERY SELECT (CASE WHEN FOUND THEN 1 ELSE 0 END);
    END IF;
END $$;

CREATE FUNCTION deletewebcaster(id int DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    DELETE FROM admin_access x WHERE x.kind = 'webcast' AND x.object_id = deletewebcaster.id;
    WITH d AS (DELETE FROM webcaster w WHERE w.id = deletewebcaster.id RETURNING 1)
    SELECT count(*)::int FROM d;
$$;

------------------------------------------------------------------------------------------------
-- SMS providers (SMSDAO; provider_type: SMSProviderType).
CREATE TABLE sms_provider (
    id                   serial PRIMARY KEY,
    provider_type        int,
    provider_description varchar(128),
    provider_sid         text,
    provider_auth        text,
    provider_active      boolean NOT NULL DEFAULT true,
    created_user         varchar(64),
    created_dt           timestamp DEFAULT LOCALTIMESTAMP,
    created_version      varchar(32),
    changed_user         varchar(64),
    changed_dt           timestamp,
    changed_version      varchar(32)
);

-- A provider id <= 0 adds one; the provider's id is returned (the DAO keeps it as the "ID").
CREATE FUNCTION saveupdatesmsprovider(userid int DEFAULT NULL, ksversion text DEFAULT NULL,
        provider_id int DEFAULT NULL, provider_type int DEFAULT NULL, provider_description text DEFAULT NULL,
        provider_sid text DEFAULT NULL, provider_auth text DEFAULT NULL, provider_active boolean DEFAULT NULL,
        "user" text DEFAULT NULL, version text DEFAULT NULL)
RETURNS TABLE (id int) LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE pid int;
BEGIN
    IF trim(coalesce(saveupdatesmsprovider.provider_description, '')) = '' THEN
        RAISE EXCEPTION 'The SMS provider description is required.';
    END IF;
    IF coalesce(saveupdatesmsprovider.provider_id, 0) <= 0 THEN
        INSERT INTO sms_provider (provider_type, provider_description, provider_sid, provider_auth,
                                  provider_active, created_user, created_version)
        VALUES (saveupdatesmsprovider.provider_type, trim(saveupdatesmsprovider.provider_description),
                saveupdatesmsprovider.provider_sid, saveupdatesmsprovider.provider_auth,
                coalesce(saveupdatesmsprovider.provider_active, true), saveupdatesmsprovider."user",
                saveupdatesmsprovider.ksversion)
        RETURNING sms_provider.id INTO pid;
        PERFORM ks_access_grant(saveupdatesmsprovider.userid, 'sms', pid);
        RETURN QUERY SELECT pid;
    ELSE
        UPDATE sms_provider SET provider_type = saveupdatesmsprovider.provider_type,
            provider_description = trim(saveupdatesmsprovider.provider_description),
            provider_sid = saveupdatesmsprovider.provider_sid, provider_auth = saveupdatesmsprovider.provider_auth,
            provider_active = coalesce(saveupdatesmsprovider.provider_active, true),
            changed_user = saveupdatesmsprovider."user", changed_dt = LOCALTIMESTAMP,
            changed_version = saveupdatesmsprovider.ksversion
        WHERE sms_provider.id = saveupdatesmsprovider.provider_id;
        IF FOUND THEN
            RETURN QUERY SELECT saveupdatesmsprovider.provider_id;
        END IF;
    END IF;
END $$;

CREATE FUNCTION getsmslistforksuser(loggedinuserid int DEFAULT NULL, selecteduserid int DEFAULT NULL)
RETURNS TABLE (provider_id int, provider_type int, provider_description varchar, "provider_SID" text,
               "provider_Auth" text, provider_active boolean, created_dt timestamp, created_user varchar,
               changed_dt timestamp, changed_user varchar, created_version varchar, changed_version varchar,
               is_selected int)
LANGUAGE sql STABLE AS $$
    SELECT p.id, p.provider_type, p.provider_description, p.provider_sid, p.provider_auth, p.provider_active,
           p.created_dt, p.created_user, p.changed_dt, p.changed_user, p.created_version, p.changed_version,
           ks_access_selected(getsmslistforksuser.selecteduserid, 'sms', p.id)
    FROM sms_provider p WHERE ks_access_can(getsmslistforksuser.loggedinuserid, 'sms', p.id)
    ORDER BY lower(p.provider_description), p.id
$$;

-- The SMS module's provider of a message (SMSDAO.GetSMSProvidersById).
CREATE FUNCTION getsmsproviderbyid(id int DEFAULT NULL)
RETURNS TABLE (provider_id int, provider_type int, provider_description varchar, "provider_SID" text,
               "provider_Auth" text, provider_active boolean, created_dt timestamp, created_user varchar,
               changed_dt timestamp, changed_user varchar, created_version varchar, changed_version varchar)
LANGUAGE sql STABLE AS $$
    SELECT p.id, p.provider_type, p.provider_description, p.provider_sid, p.provider_auth, p.provider_active,
           p.created_dt, p.created_user, p.changed_dt, p.changed_user, p.created_version, p.changed_version
    FROM sms_provider p WHERE p.id = getsmsproviderbyid.id
$$;

CREATE FUNCTION deletesmsprovider(provider_id int DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    DELETE FROM admin_access x WHERE x.kind = 'sms' AND x.object_id = deletesmsprovider.provider_id;
    WITH d AS (DELETE FROM sms_provider p WHERE p.id = deletesmsprovider.provider_id RETURNING 1)
    SELECT count(*)::int FROM d;
$$;

------------------------------------------------------------------------------------------------
-- The admin tests (e-mail, webcast, SMS): each queues one outgoing row under a package of the
-- shared test event (lookup KSTESTEVENT, made the first time) for its module.
CREATE FUNCTION retrievetestevent(active boolean DEFAULT NULL, description text DEFAULT NULL,
        lookup text DEFAULT NULL, priority int DEFAULT NULL, report_schedule boolean DEFAULT NULL,
        holidays boolean DEFAULT NULL, schedule_type int DEFAULT NULL, recordset boolean DEFAULT NULL,
        reset boolean DEFAULT NULL, application text DEFAULT NULL, unique_type int DEFAULT NULL,
        unique_column text DEFAULT NULL, ksuser text DEFAULT NULL, ksversion text DEFAULT NULL)
RETURNS TABLE (id int) LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE eid int;
BEGIN
    SELECT ev.id INTO eid FROM event ev WHERE lower(ev.lookup) = lower(retrievetestevent.lookup) ORDER BY ev.id LIMIT 1;
    IF eid IS NULL THEN
        INSERT INTO event (description, lookup, active, priority, schedule_type, holidays, created_user,
                           created_version)
        VALUES (retrievetestevent.description, retrievetestevent.lookup, coalesce(retrievetestevent.active, true),
                coalesce(retrievetestevent.priority, 0), coalesce(retrievetestevent.schedule_type, 0),
                coalesce(retrievetestevent.holidays, false), retrievetestevent.ksuser, retrievetestevent.ksversion)
        RETURNING event.id INTO eid;
    END IF;
    RETURN QUERY SELECT eid;
END $$;

------------------------------------------------------------------------------------------------
-- Linked servers (KlfDAO). SQL Server's linked servers over ODBC (provider MSDASQL) can't be had
-- here: klf_server keeps the registrations createLinkedServer makes (as sys.servers would), klf
-- the definitions the portal saves. Building the local copy of the linked tables reports every
-- table as failed, with the reason.
CREATE TABLE klf_server (
    name        varchar(128) PRIMARY KEY,
    product     text,
    provider    text,
    data_source text,
    created_dt  timestamp DEFAULT LOCALTIMESTAMP
);
CREATE TABLE klf (
    id                serial PRIMARY KEY,
    name              varchar(128) NOT NULL,
    odbc_dsn          text,
    linked_tables     text,
    company_prefix    text,
    sql_servername    text,
    sql_username      text,
    sql_password      text,
    error_information text,
    created_user      varchar(64),
    created_dt        timestamp DEFAULT LOCALTIMESTAMP,
    created_version   varchar(32),
    changed_user      varchar(64),
    changed_dt        timestamp,
    changed_version   varchar(32)
);

-- 1 when registered; a name already registered is refused as sp_addlinkedserver does.
CREATE FUNCTION createlinkedserver(servername text DEFAULT NULL, productname text DEFAULT NULL,
                                   providername text DEFAULT NULL, datasource text DEFAULT NULL)
RETURNS TABLE (result int) LANGUAGE plpgsql AS $$
#variable_conflict use_column
BEGIN
    IF trim(coalesce(createlinkedserver.servername, '')) = '' THEN
        RAISE EXCEPTION 'The linked server name is required.';
    END IF;
    IF EXISTS (SELECT 1 FROM klf_server s WHERE lower(s.name) = lower(trim(createlinkedserver.servername))) THEN
        RAISE EXCEPTION 'The server ''%'' already exists.', trim(createlinkedserver.servername);
    END IF;
    INSERT INTO klf_server (name, product, provider, data_source)
    VALUES (trim(createlinkedserver.servername), createlinkedserver.productname, createlinkedserver.providername,
            createlinkedserver.datasource);
    RETURN QUERY SELECT 1;
END $$;

CREATE FUNCTION checklinkedserver(servername text DEFAULT NULL)
RETURNS TABLE (result boolean) LANGUAGE sql STABLE AS $$
    SELECT EXISTS (SELECT 1 FROM klf_server s WHERE lower(s.name) = lower(trim(checklinkedserver.servername)))
$$;

CREATE FUNCTION getlinkedservers()
RETURNS TABLE (id int, name varchar, odbc_dsn text, linked_tables text, company_prefix text,
               created_user varchar, changed_user varchar, created_dt timestamp, changed_dt timestamp,
               sql_servername text, sql_username text, sql_password text, error_information text)
LANGUAGE sql STABLE AS $$
    SELECT k.id, k.name, k.odbc_dsn, k.linked_tables, k.company_prefix, k.created_user, k.changed_user,
           k.created_dt, k.changed_dt, k.sql_servername, k.sql_username, k.sql_password, k.error_information
    FROM klf k ORDER BY lower(k.name), k.id
$$;

-- The tables kept for the linked server (its saved definition's list, joined with U+0001).
CREATE FUNCTION getlinkedservertables(linkedserver text DEFAULT NULL)
RETURNS TABLE ("tableName" text) LANGUAGE sql STABLE AS $$
    SELECT DISTINCT t FROM klf k, unnest(string_to_array(coalesce(k.linked_tables, ''), chr(1))) t
    WHERE lower(k.name) = lower(getlinkedservertables.linkedserver) AND trim(t) <> ''
    ORDER BY 1
$$;

-- One row per table that could not be copied from the linked server into the local database.
CREATE FUNCTION createdatabasefromlinkedserver(databasename text DEFAULT NULL, linkedtables jsonb DEFAULT NULL,
                                               trackcolumnprefix text DEFAULT NULL)
RETURNS TABLE ("tableName" text, "Error" text) LANGUAGE sql STABLE AS $$
    SELECT v->>0, CASE WHEN s.name IS NULL
                       THEN 'The linked server ''' || coalesce(createdatabasefromlinkedserver.databasename, '') || ''' does not exist.'
                       ELSE 'The ODBC data source ''' || coalesce(s.data_source, '') || ''' (provider ' || coalesce(s.provider, '')
                            || ') of linked server ''' || s.name || ''' can''t be reached from this database server.' END
    FROM jsonb_array_elements(coalesce(createdatabasefromlinkedserver.linkedtables, '[]')) v
    LEFT JOIN klf_server s ON lower(s.name) = lower(createdatabasefromlinkedserver.databasename)
$$;

CREATE FUNCTION updatelinkedservererror(id int DEFAULT NULL, errorinformation text DEFAULT NULL)
RETURNS TABLE (id int) LANGUAGE sql AS $$
    UPDATE klf k SET error_information = updatelinkedservererror.errorinformation
    WHERE k.id = updatelinkedservererror.id RETURNING k.id
$$;

-- The definition's id (0 when the one to change does not exist).
CREATE FUNCTION savelinkedserver(id int DEFAULT NULL, isnew boolean DEFAULT NULL, name text DEFAULT NULL,
        "user" text DEFAULT NULL, odbcdsn text DEFAULT NULL, linkedtables text DEFAULT NULL,
        companyprefix text DEFAULT NULL, sqlservername text DEFAULT NULL, sqlusername text DEFAULT NULL,
        sqlpassword text DEFAULT NULL, created_version text DEFAULT NULL, changed_version text DEFAULT NULL,
        errorinformation text DEFAULT NULL)
RETURNS TABLE (result int) LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE kid int;
BEGIN
    IF trim(coalesce(savelinkedserver.name, '')) = '' THEN
        RAISE EXCEPTION 'The linked server name is required.';
    END IF;
    IF coalesce(savelinkedserver.isnew, false) THEN
        INSERT INTO klf (name, odbc_dsn, linked_tables, company_prefix, sql_servername, sql_username, sql_password,
                         error_information, created_user, created_version)
        VALUES (trim(savelinkedserver.name), savelinkedserver.odbcdsn, savelinkedserver.linkedtables,
                savelinkedserver.companyprefix, savelinkedserver.sqlservername, savelinkedserver.sqlusername,
                savelinkedserver.sqlpassword, savelinkedserver.errorinformation, savelinkedserver."user",
                savelinkedserver.created_version)
        RETURNING klf.id INTO kid;
    ELSE
        UPDATE klf SET name = trim(savelinkedserver.name), odbc_dsn = savelinkedserver.odbcdsn,
            linked_tables = savelinkedserver.linkedtables, company_prefix = savelinkedserver.companyprefix,
            sql_servername = savelinkedserver.sqlservername, sql_username = savelinkedserver.sqlusername,
            sql_password = savelinkedserver.sqlpassword, error_information = savelinkedserver.errorinformation,
            changed_user = savelinkedserver."user", changed_dt = LOCALTIMESTAMP,
            changed_version = savelinkedserver.changed_version
        WHERE klf.id = savelinkedserver.id RETURNING klf.id INTO kid;
    END IF;
    RETURN QUERY SELECT coalesce(kid, 0);
END $$;

-- The definition and the registration of its name: the rows removed.
CREATE FUNCTION deletelinkedserver(id int DEFAULT NULL, server_name text DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH d AS (DELETE FROM klf k WHERE k.id = deletelinkedserver.id RETURNING 1),
         s AS (DELETE FROM klf_server s WHERE lower(s.name) = lower(deletelinkedserver.server_name) RETURNING 1)
    SELECT ((SELECT count(*) FROM d) + (SELECT count(*) FROM s))::int
$$;

------------------------------------------------------------------------------------------------
-- Module status (ModuleDAO): the modules' status rows (20_status.sql) with their pause flag
-- ("Server Pause V10 <id>": 'N' = not started with the service, else 'Y'). moduleId -1: all.
CREATE FUNCTION getmonitormodulestatus(type text DEFAULT NULL, moduleid int DEFAULT -1)
RETURNS TABLE ("Id" int, "ServerId" int, "Server" varchar, "Status" varchar, "ErrorMessage" text,
               "ComputerName" varchar, "Username" varchar, "Platform" varchar, "OSVersion" varchar,
               "Updated" timestamp, "ModuleDisableStatus" text)
LANGUAGE sql STABLE AS $$
    SELECT s.id, s.serverid, s.server, s."current", s.errormessage, s.computername, s.username, s.osplatform,
           s.osversion, s.changed_dt,
           coalesce((SELECT upper(p.codevalue) FROM param p
                     WHERE lower(p.code) = lower('Server Pause ' || coalesce(getmonitormodulestatus.type, 'V10') || ' ' || s.serverid)), 'Y')
    FROM status s
    WHERE coalesce(getmonitormodulestatus.moduleid, -1) <= 0 OR s.serverid = getmonitormodulestatus.moduleid
    ORDER BY s.serverid
$$;

------------------------------------------------------------------------------------------------
-- Licences (LicenseDAO.CreateUpdateLicense): reached only with a licence that
-- KSLicenseValidator accepted; the licence's id.
CREATE FUNCTION createupdatelicense(isnew boolean DEFAULT NULL, "user" text DEFAULT NULL, id int DEFAULT NULL,
        owner text DEFAULT NULL, version text DEFAULT NULL, expirationdate timestamp DEFAULT NULL,
        licensecode text DEFAULT NULL, licensetype text DEFAULT NULL, servername text DEFAULT NULL,
        numconnection int DEFAULT NULL, maxusers int DEFAULT NULL, level text DEFAULT NULL)
RETURNS TABLE (result int) LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    lid int;
    -- The level arrives as a name of KSLicense.LicenseLevels; KS is the master level's too.
    lvl text := CASE WHEN upper(createupdatelicense.level) = 'KS' THEN 'M' ELSE upper(left(createupdatelicense.level, 1)) END;
BEGIN
    IF coalesce(createupdatelicense.isnew, false) THEN
        INSERT INTO license (liccode, licowner, lictype, liclevel, expirationdate, maxusers, numconnections,
                             ksversion, server)
        VALUES (createupdatelicense.licensecode, createupdatelicense.owner, createupdatelicense.licensetype,
                lvl, createupdatelicense.expirationdate, createupdatelicense.maxusers,
                createupdatelicense.numconnection, createupdatelicense.version, createupdatelicense.servername)
        RETURNING license.licid INTO lid;
    ELSE
        UPDATE license SET liccode = createupdatelicense.licensecode, licowner = createupdatelicense.owner,
            lictype = createupdatelicense.licensetype, liclevel = lvl,
            expirationdate = createupdatelicense.expirationdate, maxusers = createupdatelicense.maxusers,
            numconnections = createupdatelicense.numconnection, ksversion = createupdatelicense.version,
            server = createupdatelicense.servername
        WHERE license.licid = createupdatelicense.id RETURNING license.licid INTO lid;
    END IF;
    RETURN QUERY SELECT coalesce(lid, 0);
END $$;

------------------------------------------------------------------------------------------------
-- Settings the admin pages read. The event retry delay (setting EventRetryDelay, minutes) is
-- chosen from its pick list; ModuleDAO shows the description of the stored value.
INSERT INTO picklist (table_name, param_name, description, value, sort_order) VALUES
    ('param', 'EventRetryDelay', '1 minute', '1', 1), ('param', 'EventRetryDelay', '5 minutes', '5', 2),
    ('param', 'EventRetryDelay', '15 minutes', '15', 3), ('param', 'EventRetryDelay', '30 minutes', '30', 4),
    ('param', 'EventRetryDelay', '1 hour', '60', 5);
INSERT INTO param (type, code, codevalue, description, created_user, created_version)
VALUES ('Service', 'EventRetryDelay', '5', 'Delay before an event is retried', 'install', '2018.10.0')
ON CONFLICT DO NOTHING;
-- Mailbox authorization (type OAuth2, loaded into the Web API's settings at start-up): the
-- redirect address is this Web API's own OAuth2 page; the token, authorization and profile
-- servers of Office 365 and Gmail are outside this machine, so they point at a closed port here
-- (an installation puts its registered application's ids and the providers' addresses).
INSERT INTO param (type, code, codevalue, description, created_user, created_version) VALUES
    ('OAuth2', 'OAuth2RedirectURI', 'http://127.0.0.1:8088/OAuth2/OAuth2', 'Redirect address of the mailbox authorization', 'install', '2018.10.0'),
    ('OAuth2', 'OAuth2MSGraphClientId', '', 'Office 365 application (client) id', 'install', '2018.10.0'),
    ('OAuth2', 'OAuth2MSGraphClientSecret', '', 'Office 365 client secret', 'install', '2018.10.0'),
    ('OAuth2', 'OAuth2GoogleClientId', '', 'Gmail client id', 'install', '2018.10.0'),
    ('OAuth2', 'OAuth2GoogleClientSecret', '', 'Gmail client secret', 'install', '2018.10.0'),
    ('OAuth2', 'OFFICE365AuthURL', 'http://127.0.0.1:9/office365/authorize', 'Office 365 authorization server', 'install', '2018.10.0'),
    ('OAuth2', 'OFFICE365AccessTokenURL', 'http://127.0.0.1:9/office365/token', 'Office 365 token server', 'install', '2018.10.0'),
    ('OAuth2', 'OFFICE365ProfileUrl', 'http://127.0.0.1:9/office365/me', 'Office 365 profile address', 'install', '2018.10.0'),
    ('OAuth2', 'GMAILAuthURL', 'http://127.0.0.1:9/gmail/auth', 'Gmail authorization server', 'install', '2018.10.0'),
    ('OAuth2', 'GMAILAccessTokenURL', 'http://127.0.0.1:9/gmail/token', 'Gmail token server', 'install', '2018.10.0')
ON CONFLICT DO NOTHING;
