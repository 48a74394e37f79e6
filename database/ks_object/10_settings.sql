-- Settings procedures (ModuleDAO, UtilityDAO, PickListDAO). Codes match case-insensitively, as on
-- SQL Server's default collation. Every argument has a DEFAULT: SqlClient sends a C# null as
-- "default", and the stand-in then leaves the argument out.

CREATE FUNCTION getappsettingbykey(key text DEFAULT NULL)
RETURNS TABLE (codevalue text) LANGUAGE sql STABLE AS $$
    SELECT p.codevalue FROM param p WHERE lower(p.code) = lower(getappsettingbykey.key)
$$;

CREATE FUNCTION getparamsetting(paramcode text DEFAULT NULL)
RETURNS TABLE (codevalue text) LANGUAGE sql STABLE AS $$
    SELECT p.codevalue FROM param p WHERE lower(p.code) = lower(getparamsetting.paramcode)
$$;

CREATE FUNCTION getappsettingparams(type text DEFAULT NULL)
RETURNS TABLE (id int, code varchar, codevalue text, description text, created_user varchar,
               created_dt timestamp, changed_user varchar, changed_dt timestamp, changed_version varchar)
LANGUAGE sql STABLE AS $$
    SELECT p.id, p.code, p.codevalue, p.description, p.created_user, p.created_dt,
           p.changed_user, p.changed_dt, p.changed_version
    FROM param p WHERE lower(p.type) = lower(getappsettingparams.type) ORDER BY p.id
$$;

-- Writes one setting (ModuleDAO.UpdateSetting) or a module's pause flag
-- (UpdateStateModuleStatus); ExecuteScalar gets 1.
CREATE FUNCTION updatestatusmodulestatus(code text DEFAULT NULL, status text DEFAULT NULL,
                                         modifiedby text DEFAULT NULL, modifiedversion text DEFAULT NULL)
RETURNS TABLE (result int) LANGUAGE sql AS $$
    INSERT INTO param AS p (code, codevalue, created_user, created_version, changed_user, changed_dt, changed_version)
    VALUES (updatestatusmodulestatus.code, updatestatusmodulestatus.status,
            updatestatusmodulestatus.modifiedby, updatestatusmodulestatus.modifiedversion,
            updatestatusmodulestatus.modifiedby, LOCALTIMESTAMP, updatestatusmodulestatus.modifiedversion)
    ON CONFLICT ((lower(code))) DO UPDATE
        SET codevalue = EXCLUDED.codevalue, changed_user = EXCLUDED.changed_user,
            changed_dt = LOCALTIMESTAMP, changed_version = EXCLUDED.changed_version
    RETURNING 1
$$;

CREATE FUNCTION getpicklistbytablename(table_name text DEFAULT NULL, param_name text DEFAULT NULL)
RETURNS TABLE (description text, value text) LANGUAGE sql STABLE AS $$
    SELECT l.description, l.value FROM picklist l
    WHERE lower(l.table_name) = lower(getpicklistbytablename.table_name)
      AND (getpicklistbytablename.param_name IS NULL OR lower(l.param_name) = lower(getpicklistbytablename.param_name))
    ORDER BY l.sort_order, l.id
$$;
