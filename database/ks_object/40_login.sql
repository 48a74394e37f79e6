-- Login procedures (LoginDAO, UtilityDAO.cleanUpLoginStatus). User names and passwords arrive
-- encrypted by the code. ExecuteNonQuery counts come from a `rowcount` column (see README).

CREATE FUNCTION getlogininfo(username text DEFAULT NULL)
RETURNS TABLE (id int, username text, passwd text, description text, role_id int,
               active boolean, system_entity boolean)
LANGUAGE sql STABLE AS $$
    SELECT a.id, a.username, a.passwd, a.description, a.role_id, a.active, a.system_entity
    FROM admin a WHERE a.username = getlogininfo.username
$$;

-- type 'I' inserts a user, 'U' changes the password of an existing one; 1 row when done.
CREATE FUNCTION savelogindetails(username text DEFAULT NULL, password text DEFAULT NULL,
                                 roleid int DEFAULT NULL, type text DEFAULT 'I')
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH ins AS (
        INSERT INTO admin (username, passwd, role_id, description)
        SELECT savelogindetails.username, savelogindetails.password, savelogindetails.roleid, ''
        WHERE upper(savelogindetails.type) = 'I'
        RETURNING 1),
    upd AS (
        UPDATE admin SET passwd = savelogindetails.password, changed_dt = LOCALTIMESTAMP
        WHERE upper(savelogindetails.type) = 'U' AND admin.username = savelogindetails.username
        RETURNING 1)
    SELECT ((SELECT count(*) FROM ins) + (SELECT count(*) FROM upd))::int
$$;

CREATE FUNCTION getentitlementsofuser(userid int DEFAULT NULL)
RETURNS TABLE ("EntitlementId" int, "EntitlementName" varchar, "EntitlementDescription" text,
               "EntitlementCategory" varchar, "EntitlementLevel" varchar)
LANGUAGE sql STABLE AS $$
    SELECT e.id, e.name, e.description, e.category, e.level
    FROM admin a
    JOIN role_entitlement re ON re.role_id = a.role_id
    JOIN entitlement e ON e.id = re.entitlement_id
    WHERE a.id = getentitlementsofuser.userid
    ORDER BY e.id
$$;

-- A new session, or the session of previoustoken moved to the new token; 1 row when done.
CREATE FUNCTION saveloginstatus(id int DEFAULT NULL, username text DEFAULT NULL,
                                computerdescription text DEFAULT NULL, usernamedescription text DEFAULT NULL,
                                osplatform text DEFAULT NULL, osversion text DEFAULT NULL,
                                program text DEFAULT NULL, changed_version text DEFAULT NULL,
                                created_version text DEFAULT NULL, logintoken text DEFAULT NULL,
                                previoustoken text DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH upd AS (
        UPDATE login_status l
        SET logintoken = saveloginstatus.logintoken, changed_dt = LOCALTIMESTAMP,
            computerdescription = saveloginstatus.computerdescription,
            osplatform = saveloginstatus.osplatform, osversion = saveloginstatus.osversion,
            program = saveloginstatus.program, changed_version = saveloginstatus.changed_version
        WHERE coalesce(saveloginstatus.previoustoken, '') <> '' AND l.logintoken = saveloginstatus.previoustoken
        RETURNING 1),
    ins AS (
        INSERT INTO login_status (user_id, ksname, computerdescription, usernamedescription, osplatform,
                                  osversion, program, logintoken, created_version, changed_version)
        SELECT saveloginstatus.id, saveloginstatus.username, saveloginstatus.computerdescription,
               saveloginstatus.usernamedescription, saveloginstatus.osplatform, saveloginstatus.osversion,
               saveloginstatus.program, saveloginstatus.logintoken, saveloginstatus.created_version,
               saveloginstatus.changed_version
        WHERE NOT EXISTS (SELECT 1 FROM upd)
        RETURNING 1)
    SELECT ((SELECT count(*) FROM upd) + (SELECT count(*) FROM ins))::int
$$;

CREATE FUNCTION updateloginstatus(token text DEFAULT NULL, changed_dt timestamp DEFAULT NULL,
                                  newtoken text DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH upd AS (
        UPDATE login_status l
        SET changed_dt = coalesce(updateloginstatus.changed_dt, LOCALTIMESTAMP),
            logintoken = CASE WHEN coalesce(updateloginstatus.newtoken, '') <> ''
                              THEN updateloginstatus.newtoken ELSE l.logintoken END
        WHERE l.logintoken = updateloginstatus.token
        RETURNING 1)
    SELECT count(*)::int FROM upd
$$;

-- Logout: the session of a token.
CREATE FUNCTION deleteloginstatus(id text DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH del AS (DELETE FROM login_status l WHERE l.logintoken = deleteloginstatus.id RETURNING 1)
    SELECT count(*)::int FROM del
$$;

-- Sessions of a user not refreshed for expiredtime minutes.
CREATE FUNCTION cleanuploginstatus(expiredtime int DEFAULT 120, ksname text DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH del AS (
        DELETE FROM login_status l
        WHERE l.ksname = cleanuploginstatus.ksname
          AND l.changed_dt < LOCALTIMESTAMP - make_interval(mins => coalesce(cleanuploginstatus.expiredtime, 120))
        RETURNING 1)
    SELECT count(*)::int FROM del
$$;

CREATE FUNCTION getloginstatus(refreshtoken text DEFAULT NULL)
RETURNS TABLE (id int) LANGUAGE sql STABLE AS $$
    SELECT l.id FROM login_status l WHERE l.logintoken = getloginstatus.refreshtoken
$$;

CREATE FUNCTION findloginstatusbytoken(logintoken text DEFAULT NULL)
RETURNS TABLE ("Id" int, "UserNameId" text, "UserName" text, "ComputerDescription" text,
               "UserNameDescription" text, "Program" text, "Platform" text, "OSVersion" text,
               "LoginDate" timestamp, "ChangedDate" timestamp)
LANGUAGE sql STABLE AS $$
    SELECT l.id, l.user_id::text, l.ksname, l.computerdescription, l.usernamedescription, l.program,
           l.osplatform, l.osversion, l.login_dt, l.changed_dt
    FROM login_status l WHERE l.logintoken = findloginstatusbytoken.logintoken
$$;

CREATE FUNCTION getmonitorloginstatus()
RETURNS TABLE ("Id" int, "UserNameId" text, "UserName" text, "ComputerDescription" text,
               "UserNameDescription" text, "Program" text, "Platform" text, "OSVersion" text,
               "LoginDate" timestamp, "ChangedDate" timestamp, "Current_Date" timestamp)
LANGUAGE sql STABLE AS $$
    SELECT l.id, l.user_id::text, l.ksname, l.computerdescription, l.usernamedescription, l.program,
           l.osplatform, l.osversion, l.login_dt, l.changed_dt, LOCALTIMESTAMP::timestamp
    FROM login_status l ORDER BY l.login_dt
$$;
