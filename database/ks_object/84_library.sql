-- The event designer, part 2: what events are built from beside queries: Basic scripts
-- (BasicScriptDAO), report and chart definitions with their sub-reports and the SSRS report servers
-- (ReportDAO), web API definitions (WebAPIDAO), and the deliverables a triggered event produced
-- (DeliverableDAO). The tables are in 84_events.sql; the deliverables' out_* tables are
-- 85_monitor.sql's (created after this file: the functions reading them are plpgsql).

-- ---------------------------------------------------------------------------------------------
-- Basic scripts

CREATE FUNCTION getbasicscriptsofapp(app_id int DEFAULT NULL)
RETURNS TABLE (id int, application varchar, connection_id int, name text, description text, filespec text,
               created_dt timestamp, created_user varchar, changed_user varchar, changed_dt timestamp)
LANGUAGE sql STABLE AS $$
    SELECT s.id, a.description, s.connection_id, s.name, s.description, s.filespec, s.created_dt,
           s.created_user, s.changed_user, s.changed_dt
    FROM script s LEFT JOIN appslist a ON a.id = s.application_id
    WHERE s.application_id = getbasicscriptsofapp.app_id
    ORDER BY lower(s.name), s.id
$$;

-- Inserts (isNew) or updates a script; the scalar is its id. columns_text is the script's global
-- variables as the Web API read them from the file.
CREATE FUNCTION savebasicscript(id int DEFAULT NULL, isnew boolean DEFAULT true, ukey text DEFAULT NULL,
                                epak_id int DEFAULT NULL, type int DEFAULT NULL, name text DEFAULT NULL,
                                appid int DEFAULT NULL, appname text DEFAULT NULL, description text DEFAULT NULL,
                                filespec text DEFAULT NULL, connection_id int DEFAULT NULL,
                                unique_column text DEFAULT NULL, unique_type int DEFAULT NULL,
                                columns_text text DEFAULT NULL, columns_type text DEFAULT NULL,
                                notes text DEFAULT NULL, "user" text DEFAULT NULL, ksversion text DEFAULT NULL)
RETURNS int LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    s_id int;
    conn int := CASE WHEN savebasicscript.connection_id > 0 THEN savebasicscript.connection_id
                     ELSE (SELECT a.connection_id FROM appslist a WHERE a.id = savebasicscript.appid) END;
BEGIN
    IF savebasicscript.isnew OR COALESCE(savebasicscript.id, 0) <= 0 THEN
        INSERT INTO script (ukey, epak_id, type, application_id, connection_id, name, description, filespec,
                            unique_column, unique_type, columns_text, columns_type, notes, created_user,
                            created_version)
        VALUES (savebasicscript.ukey, savebasicscript.epak_id, savebasicscript.type, savebasicscript.appid, conn,
                savebasicscript.name, savebasicscript.description, savebasicscript.filespec,
                savebasicscript.unique_column, savebasicscript.unique_type, savebasicscript.columns_text,
                savebasicscript.columns_type, savebasicscript.notes, savebasicscript."user", savebasicscript.ksversion)
        RETURNING script.id INTO s_id;
    ELSE
        UPDATE script s
        SET application_id = COALESCE(savebasicscript.appid, s.application_id), connection_id = conn,
            name = savebasicscript.name, description = savebasicscript.description, filespec = savebasicscript.filespec,
            columns_text = savebasicscript.columns_text, changed_user = savebasicscript."user",
            changed_dt = LOCALTIMESTAMP, changed_version = savebasicscript.ksversion
        WHERE s.id = savebasicscript.id
        RETURNING s.id INTO s_id;
        IF s_id IS NULL THEN
            RAISE EXCEPTION 'The Basic script % does not exist.', savebasicscript.id;
        END IF;
    END IF;
    RETURN s_id;
END
$$;

CREATE FUNCTION deletebasicscript(id int DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH d AS (DELETE FROM script s WHERE s.id = deletebasicscript.id RETURNING 1)
    SELECT count(*)::int FROM d
$$;

-- The output variables of a script trigger (its global variables).
CREATE FUNCTION getcolumnstextofscript(id int DEFAULT NULL)
RETURNS TABLE (columns_text text) LANGUAGE sql STABLE AS $$
    SELECT s.columns_text FROM script s WHERE s.id = getcolumnstextofscript.id
$$;

-- Copies a script into the application given; the row holds the copy's id (the DAO logs it as
-- the id).
CREATE FUNCTION duplicatescript(scriptid int DEFAULT NULL, ksversion text DEFAULT NULL, userid int DEFAULT NULL,
                                applicationid int DEFAULT NULL)
RETURNS TABLE (id int) LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    new_id int;
BEGIN
    IF NOT EXISTS (SELECT 1 FROM appslist a WHERE a.id = duplicatescript.applicationid AND a.icode = '0') THEN
        RAISE EXCEPTION 'The application % does not exist.', duplicatescript.applicationid;
    END IF;
    INSERT INTO script (ukey, epak_id, type, application_id, connection_id, name, description, filespec,
                        unique_column, unique_type, columns_text, columns_type, notes, created_user, created_version)
    SELECT s.ukey, s.epak_id, s.type, duplicatescript.applicationid,
           COALESCE((SELECT a.connection_id FROM appslist a WHERE a.id = duplicatescript.applicationid), s.connection_id),
           s.name, s.description, s.filespec, s.unique_column, s.unique_type, s.columns_text, s.columns_type, s.notes,
           designer_user_name(duplicatescript.userid), duplicatescript.ksversion
    FROM script s WHERE s.id = duplicatescript.scriptid
    RETURNING script.id INTO new_id;
    IF new_id IS NULL THEN
        RAISE EXCEPTION 'The Basic script % does not exist.', duplicatescript.scriptid;
    END IF;
    RETURN QUERY SELECT new_id;
END
$$;

-- Copies a query definition (83_designer.sql's table) into the application given; the scalar is
-- the copy's id. The copy keeps its client connection.
CREATE FUNCTION duplicatequery(queryid int DEFAULT NULL, ksversion text DEFAULT NULL, userid int DEFAULT NULL,
                               applicationid int DEFAULT NULL)
RETURNS int LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    src query;
BEGIN
    SELECT * INTO src FROM query q WHERE q.id = duplicatequery.queryid;
    IF src.id IS NULL THEN
        RAISE EXCEPTION 'The query % does not exist.', duplicatequery.queryid;
    END IF;
    IF NOT EXISTS (SELECT 1 FROM appslist a WHERE a.id = duplicatequery.applicationid AND a.icode = '0') THEN
        RAISE EXCEPTION 'The application % does not exist.', duplicatequery.applicationid;
    END IF;
    src.id := nextval(pg_get_serial_sequence('query', 'id'));
    src.application_id := duplicatequery.applicationid;
    src.created_user := designer_user_name(duplicatequery.userid); src.created_dt := LOCALTIMESTAMP;
    src.created_version := duplicatequery.ksversion;
    src.changed_user := NULL; src.changed_dt := NULL; src.changed_version := NULL;
    INSERT INTO query SELECT src.*;
    RETURN src.id;
END
$$;

-- ---------------------------------------------------------------------------------------------
-- Report and chart definitions

-- type -1: reports and charts, 3: reports only (Crystal and SSRS), 1: charts only.
CREATE FUNCTION getlistofreportdefinitions(type int DEFAULT -1, app_id int DEFAULT NULL)
RETURNS TABLE (id int, description text, type int, name text, filespec text, parameter_names text,
               parameter_types text, parameter_defaults text, parameter_prompts text, parameter_values text,
               "discreteOrRange" text, output_style int, connections text)
LANGUAGE sql STABLE AS $$
    SELECT r.id, r.description, r.type, r.name, r.filespec, r.parameter_names, r.parameter_types,
           r.parameter_defaults, r.parameter_prompts, NULL::text, r.discreteorrange, NULL::int, r.connections
    FROM report r
    WHERE r.application_id = getlistofreportdefinitions.app_id
      AND CASE COALESCE(getlistofreportdefinitions.type, -1)
              WHEN 3 THEN r.type IN (0, 2)
              WHEN 1 THEN r.type = 1
              ELSE true END
    ORDER BY lower(r.name), r.id
$$;

-- One report; with a section (an event) the output style is that event's for the report.
CREATE FUNCTION getreportdetails(id int DEFAULT NULL, sectionid int DEFAULT -1)
RETURNS TABLE (id int, ukey varchar, epak_id int, description text, application varchar, outline_id int,
               outline_owner_id int, type int, name text, filespec text, printfilename text, databasetype int,
               connections text, connection_id int, changed_dt timestamp, changed_user varchar,
               created_dt timestamp, created_user varchar, changed_version varchar, created_version varchar,
               reportserverid int, "discreteOrRange" text, param_output_style int,
               keep_report_connection boolean, parameter_types text)
LANGUAGE sql STABLE AS $$
    SELECT r.id, r.ukey, r.epak_id, r.description, a.description, r.outline_id, a.owner_id, r.type, r.name,
           r.filespec, r.printfilename, r.databasetype, r.connections, r.connection_id, r.changed_dt,
           r.changed_user, r.created_dt, r.created_user, r.changed_version, r.created_version, r.reportserverid,
           r.discreteorrange,
           (SELECT d.output_style FROM report_deliverable d
            WHERE d.report_id = r.id AND d.section = 500 AND d.section_id = getreportdetails.sectionid
            ORDER BY d.id LIMIT 1),
           r.keep_report_connection, r.parameter_types
    FROM report r LEFT JOIN appslist a ON a.id = r.application_id
    WHERE r.id = getreportdetails.id
$$;

CREATE FUNCTION getsubreports(report_id int DEFAULT NULL)
RETURNS TABLE (id int, name text, report_id int, connection_id int)
LANGUAGE sql STABLE AS $$
    SELECT s.id, s.name, s.report_id, s.connection_id FROM subreport s
    WHERE s.report_id = getsubreports.report_id ORDER BY s.id
$$;

-- Inserts (isNew) or updates a report or chart; the scalar is its id. The client connection is
-- the one given, else the application's.
CREATE FUNCTION savereportdefinition(id int DEFAULT NULL, isnew boolean DEFAULT true, ukey text DEFAULT NULL,
                                     epak_id int DEFAULT NULL, outline_id int DEFAULT NULL, type int DEFAULT 0,
                                     name text DEFAULT NULL, appid int DEFAULT NULL, appname text DEFAULT NULL,
                                     printfilename text DEFAULT NULL, databasetype int DEFAULT NULL,
                                     description text DEFAULT NULL, reportserverid int DEFAULT NULL,
                                     parameter_types text DEFAULT NULL, filespec text DEFAULT NULL,
                                     discreteorrange text DEFAULT NULL, connections text DEFAULT NULL,
                                     connection_id int DEFAULT NULL, parameter_names text DEFAULT NULL,
                                     parameter_defaults text DEFAULT NULL, parameter_prompts text DEFAULT NULL,
                                     "user" text DEFAULT NULL, ksversion text DEFAULT NULL,
                                     keep_report_connection boolean DEFAULT false)
RETURNS int LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    r_id int;
    conn int := CASE WHEN savereportdefinition.connection_id > 0 THEN savereportdefinition.connection_id
                     ELSE (SELECT a.connection_id FROM appslist a WHERE a.id = savereportdefinition.appid) END;
BEGIN
    IF savereportdefinition.isnew OR COALESCE(savereportdefinition.id, 0) <= 0 THEN
        INSERT INTO report (ukey, epak_id, created_user, created_version)
        VALUES (savereportdefinition.ukey, savereportdefinition.epak_id, savereportdefinition."user", savereportdefinition.ksversion)
        RETURNING report.id INTO r_id;
    ELSE
        UPDATE report r SET changed_user = savereportdefinition."user", changed_dt = LOCALTIMESTAMP,
                            changed_version = savereportdefinition.ksversion
        WHERE r.id = savereportdefinition.id RETURNING r.id INTO r_id;
        IF r_id IS NULL THEN
            RAISE EXCEPTION 'The report % does not exist.', savereportdefinition.id;
        END IF;
    END IF;
    UPDATE report r
    SET outline_id = savereportdefinition.outline_id, application_id = savereportdefinition.appid,
        connection_id = conn, type = COALESCE(savereportdefinition.type, 0), name = savereportdefinition.name,
        description = savereportdefinition.description, filespec = savereportdefinition.filespec,
        printfilename = savereportdefinition.printfilename, databasetype = savereportdefinition.databasetype,
        reportserverid = CASE WHEN savereportdefinition.reportserverid > 0 THEN savereportdefinition.reportserverid END,
        parameter_names = savereportdefinition.parameter_names, parameter_types = savereportdefinition.parameter_types,
        parameter_defaults = savereportdefinition.parameter_defaults,
        parameter_prompts = savereportdefinition.parameter_prompts,
        discreteorrange = savereportdefinition.discreteorrange, connections = savereportdefinition.connections,
        keep_report_connection = COALESCE(savereportdefinition.keep_report_connection, false)
    WHERE r.id = r_id;
    RETURN r_id;
END
$$;

CREATE FUNCTION deletesubreports(report_id int DEFAULT NULL)
RETURNS TABLE (result int) LANGUAGE sql AS $$
    WITH d AS (DELETE FROM subreport s WHERE s.report_id = deletesubreports.report_id RETURNING 1)
    SELECT count(*)::int FROM d
$$;

-- A Crystal report's sub-report and the client connection it keeps; the scalar is its id.
CREATE FUNCTION savesubreport(id int DEFAULT NULL, name text DEFAULT NULL, report_id int DEFAULT NULL,
                              connection_id int DEFAULT NULL)
RETURNS int LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    s_id int;
BEGIN
    IF COALESCE(savesubreport.id, 0) > 0 THEN
        UPDATE subreport s SET name = savesubreport.name, connection_id = savesubreport.connection_id
        WHERE s.id = savesubreport.id AND s.report_id = savesubreport.report_id RETURNING s.id INTO s_id;
    END IF;
    IF s_id IS NULL THEN
        INSERT INTO subreport (report_id, name, connection_id)
        VALUES (savesubreport.report_id, savesubreport.name, savesubreport.connection_id)
        RETURNING subreport.id INTO s_id;
    END IF;
    RETURN s_id;
END
$$;

-- Deletes a report or chart with its sub-reports and the events' use of it.
CREATE FUNCTION deletereport(id int DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    n int;
BEGIN
    DELETE FROM report_deliverable d WHERE d.report_id = deletereport.id;
    DELETE FROM report r WHERE r.id = deletereport.id;
    GET DIAGNOSTICS n = ROW_COUNT;
    RETURN QUERY SELECT n;
END
$$;

-- Copies a report or chart (with its sub-reports) into the application given; the row holds the
-- copy's id.
CREATE FUNCTION duplicatereport(reportid int DEFAULT NULL, ksversion text DEFAULT NULL, userid int DEFAULT NULL,
                                applicationid int DEFAULT NULL)
RETURNS TABLE (id int) LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    src report;
BEGIN
    SELECT * INTO src FROM report r WHERE r.id = duplicatereport.reportid;
    IF src.id IS NULL THEN
        RAISE EXCEPTION 'The report % does not exist.', duplicatereport.reportid;
    END IF;
    IF NOT EXISTS (SELECT 1 FROM appslist a WHERE a.id = duplicatereport.applicationid AND a.icode = '0') THEN
        RAISE EXCEPTION 'The application % does not exist.', duplicatereport.applicationid;
    END IF;
    src.id := nextval(pg_get_serial_sequence('report', 'id'));
    src.application_id := duplicatereport.applicationid;
    src.created_user := designer_user_name(duplicatereport.userid); src.created_dt := LOCALTIMESTAMP;
    src.created_version := duplicatereport.ksversion;
    src.changed_user := NULL; src.changed_dt := NULL; src.changed_version := NULL;
    INSERT INTO report SELECT src.*;
    INSERT INTO subreport (report_id, name, connection_id)
    SELECT src.id, s.name, s.connection_id FROM subreport s WHERE s.report_id = duplicatereport.reportid ORDER BY s.id;
    RETURN QUERY SELECT src.id;
END
$$;

-- The events' parameter values of the charts drawn from a query (a chart names its query in
-- filespec), which follow the query's parameters when it is saved.
CREATE FUNCTION getchartsbyqueryid(query_id int DEFAULT NULL)
RETURNS TABLE (param_id int, param_names text, param_types text, param_defaults text, param_prompts text,
               param_values text)
LANGUAGE sql STABLE AS $$
    SELECT d.id, d.parameter_names, d.parameter_types, d.parameter_defaults, d.parameter_prompts, d.parameter_values
    FROM report_deliverable d JOIN report r ON r.id = d.report_id
    WHERE r.type = 1 AND trim(r.filespec) = getchartsbyqueryid.query_id::text
    ORDER BY d.id
$$;

CREATE FUNCTION updatechartparametersbyid(id int DEFAULT NULL, parameter_names text DEFAULT NULL,
                                          parameter_values text DEFAULT NULL, parameter_types text DEFAULT NULL,
                                          parameter_defaults text DEFAULT NULL, parameter_prompts text DEFAULT NULL)
RETURNS TABLE (result int) LANGUAGE sql AS $$
    WITH u AS (UPDATE report_deliverable d
               SET parameter_names = updatechartparametersbyid.parameter_names,
                   parameter_values = updatechartparametersbyid.parameter_values,
                   parameter_types = updatechartparametersbyid.parameter_types,
                   parameter_defaults = updatechartparametersbyid.parameter_defaults,
                   parameter_prompts = updatechartparametersbyid.parameter_prompts,
                   changed_dt = LOCALTIMESTAMP
               WHERE d.id = updatechartparametersbyid.id RETURNING 1)
    SELECT count(*)::int FROM u
$$;

-- ---------------------------------------------------------------------------------------------
-- SSRS report servers (credentials stored as the DAO encrypts them)

-- All servers when no id is given.
CREATE FUNCTION getreportserverdetails(id int DEFAULT NULL)
RETURNS TABLE (id int, ukey varchar, epak_id int, description varchar, active boolean, reportserverurl text,
               reportserver2010url text, username text, password text, notes text, domain text,
               changed_dt timestamp, changed_user varchar, created_dt timestamp, created_user varchar,
               changed_version varchar, created_version varchar)
LANGUAGE sql STABLE AS $$
    SELECT s.id, s.ukey, s.epak_id, s.description, s.active, s.reportserverurl, s.reportserver2010url, s.username,
           s.password, s.notes, s.domain, s.changed_dt, s.changed_user, s.created_dt, s.created_user,
           s.changed_version, s.created_version
    FROM reportserver s
    WHERE getreportserverdetails.id IS NULL OR s.id = getreportserverdetails.id
    ORDER BY lower(s.description), s.id
$$;

CREATE FUNCTION getssrslistforksuser(loggedinuserid int DEFAULT NULL, selecteduserid int DEFAULT NULL)
RETURNS TABLE (id int, ukey varchar, epak_id int, description varchar, active boolean, reportserverurl text,
               reportserver2010url text, username text, notes text, domain text, changed_dt timestamp,
               changed_user varchar, created_dt timestamp, created_user varchar, changed_version varchar,
               created_version varchar, is_selected int)
LANGUAGE sql STABLE AS $$
    SELECT s.id, s.ukey, s.epak_id, s.description, s.active, s.reportserverurl, s.reportserver2010url, s.username,
           s.notes, s.domain, s.changed_dt, s.changed_user, s.created_dt, s.created_user, s.changed_version,
           s.created_version, 1
    FROM reportserver s ORDER BY lower(s.description), s.id
$$;

CREATE FUNCTION getssrsreportserverdefs(loggedinuserid int DEFAULT NULL)
RETURNS TABLE (id int, description varchar)
LANGUAGE sql STABLE AS $$
    SELECT s.id, s.description FROM reportserver s WHERE s.active ORDER BY lower(s.description), s.id
$$;

-- Inserts (isNew) or updates a server; the count (1) is what the Web API answers. A password
-- left out keeps the stored one.
CREATE FUNCTION saveupdatereportserverdetails(userid int DEFAULT NULL, ksversion text DEFAULT NULL,
                                              id int DEFAULT NULL, isnew boolean DEFAULT true,
                                              ukey text DEFAULT NULL, epak_id int DEFAULT NULL,
                                              description text DEFAULT NULL, active boolean DEFAULT true,
                                              reportserverurl text DEFAULT NULL,
                                              reportserver2010url text DEFAULT NULL, username text DEFAULT NULL,
                                              password text DEFAULT NULL, notes text DEFAULT NULL,
                                              changed_dt timestamp DEFAULT NULL, changed_user text DEFAULT NULL,
                                              created_dt timestamp DEFAULT NULL, created_user text DEFAULT NULL,
                                              changed_version text DEFAULT NULL, created_version text DEFAULT NULL,
                                              domain text DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    n int;
BEGIN
    IF saveupdatereportserverdetails.isnew OR COALESCE(saveupdatereportserverdetails.id, 0) <= 0 THEN
        INSERT INTO reportserver (ukey, epak_id, description, active, reportserverurl, reportserver2010url, username,
                                  password, notes, domain, created_user, created_dt, created_version)
        VALUES (saveupdatereportserverdetails.ukey, saveupdatereportserverdetails.epak_id,
                saveupdatereportserverdetails.description, COALESCE(saveupdatereportserverdetails.active, true),
                saveupdatereportserverdetails.reportserverurl, saveupdatereportserverdetails.reportserver2010url,
                saveupdatereportserverdetails.username, saveupdatereportserverdetails.password,
                saveupdatereportserverdetails.notes, saveupdatereportserverdetails.domain,
                COALESCE(saveupdatereportserverdetails.created_user, designer_user_name(saveupdatereportserverdetails.userid)),
                COALESCE(saveupdatereportserverdetails.created_dt, LOCALTIMESTAMP),
                saveupdatereportserverdetails.created_version);
    ELSE
        UPDATE reportserver s
        SET description = saveupdatereportserverdetails.description,
            active = COALESCE(saveupdatereportserverdetails.active, true),
            reportserverurl = saveupdatereportserverdetails.reportserverurl,
            reportserver2010url = saveupdatereportserverdetails.reportserver2010url,
            username = saveupdatereportserverdetails.username,
            password = COALESCE(saveupdatereportserverdetails.password, s.password),
            notes = saveupdatereportserverdetails.notes, domain = saveupdatereportserverdetails.domain,
            changed_user = COALESCE(saveupdatereportserverdetails.changed_user, designer_user_name(saveupdatereportserverdetails.userid)),
            changed_dt = COALESCE(saveupdatereportserverdetails.changed_dt, LOCALTIMESTAMP),
            changed_version = saveupdatereportserverdetails.changed_version
        WHERE s.id = saveupdatereportserverdetails.id;
    END IF;
    GET DIAGNOSTICS n = ROW_COUNT;
    RETURN QUERY SELECT n;
END
$$;

-- A server still named by an SSRS report is kept (count 0).
CREATE FUNCTION deletereportserver(id int DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH d AS (DELETE FROM reportserver s WHERE s.id = deletereportserver.id
                 AND NOT EXISTS (SELECT 1 FROM report r WHERE r.reportserverid = s.id) RETURNING 1)
    SELECT count(*)::int FROM d
$$;

-- ---------------------------------------------------------------------------------------------
-- Web API definitions (credentials stored as the DAO encrypts them)

CREATE FUNCTION getlistofwebapi(applicationid int DEFAULT NULL)
RETURNS TABLE (id int, epak_id int, description text, application varchar, application_id int, active boolean,
               uri text, resource text, method varchar, format varchar, notes text,
               combine_json_request_body boolean, ignore_response_code boolean, username text, password text,
               json_body text, changed_dt timestamp, changed_user varchar, created_dt timestamp,
               created_user varchar, changed_version varchar, created_version varchar)
LANGUAGE sql STABLE AS $$
    SELECT w.id, w.epak_id, w.description, a.description, w.application_id, w.active, w.uri, w.resource, w.method,
           w.format, w.notes, w.combine_json_request_body, w.ignore_response_code, w.username, w.password,
           w.json_body, w.changed_dt, w.changed_user, w.created_dt, w.created_user, w.changed_version,
           w.created_version
    FROM webapi w LEFT JOIN appslist a ON a.id = w.application_id
    WHERE w.application_id = getlistofwebapi.applicationid
    ORDER BY lower(w.description), w.id
$$;

-- The definition on every row, then one row per parameter, authorization and response item
-- (the other items' columns empty); a definition without items is one row.
CREATE FUNCTION getwebapidetails(id int DEFAULT NULL)
RETURNS TABLE (id int, epak_id int, description text, application varchar, application_id int, active boolean,
               uri text, resource text, method varchar, format varchar, notes text,
               combine_json_request_body boolean, ignore_response_code boolean, use_json_template boolean,
               username text, password text, json_body text, changed_dt timestamp, changed_user varchar,
               created_dt timestamp, created_user varchar, changed_version varchar, created_version varchar,
               authorization_type smallint, response_unique_column text,
               param_id int, param_type text, param_name text, param_value text, "isRunTimeParam" boolean,
               param_desc text, auth_id int, auth_name varchar, auth_value text, auth_desc text,
               response_id int, response_name text, response_jpath text, "response_dataType" int,
               response_tracked boolean)
LANGUAGE sql STABLE AS $$
    SELECT w.id, w.epak_id, w.description, a.description, w.application_id, w.active, w.uri, w.resource, w.method,
           w.format, w.notes, w.combine_json_request_body, w.ignore_response_code, w.use_json_template,
           w.username, w.password, w.json_body, w.changed_dt, w.changed_user, w.created_dt, w.created_user,
           w.changed_version, w.created_version, w.authorization_type,
           COALESCE(i.response_unique_column,
                    (SELECT r.unique_column FROM webapi_response r WHERE r.webapi_id = w.id ORDER BY r.id LIMIT 1)),
           i.param_id, i.param_type, i.param_name, i.param_value, i.runtime, i.param_desc, i.auth_id, i.auth_name,
           i.auth_value, i.auth_desc, i.response_id, i.response_name, i.response_jpath, i.response_datatype,
           i.response_tracked
    FROM webapi w
    LEFT JOIN appslist a ON a.id = w.application_id
    LEFT JOIN LATERAL (
        SELECT 1 AS k, p.id AS n, p.id AS param_id, p.parameter_type AS param_type, p.name AS param_name,
               p.value AS param_value, p.isruntimeparam AS runtime, p.description AS param_desc,
               NULL::int AS auth_id, NULL::varchar AS auth_name, NULL::text AS auth_value, NULL::text AS auth_desc,
               NULL::int AS response_id, NULL::text AS response_name, NULL::text AS response_jpath,
               NULL::int AS response_datatype, NULL::text AS response_unique_column, NULL::boolean AS response_tracked
        FROM webapi_parameter p WHERE p.webapi_id = w.id
        UNION ALL
        SELECT 2, z.id, NULL, NULL, NULL, NULL, NULL, NULL, z.id, z.name, z.value, z.description,
               NULL, NULL, NULL, NULL, NULL, NULL
        FROM webapi_authorization z WHERE z.webapi_id = w.id
        UNION ALL
        SELECT 3, r.id, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL,
               r.id, r.name, r.jpath, r.data_type, r.unique_column, r.tracked
        FROM webapi_response r WHERE r.webapi_id = w.id
    ) i ON true
    WHERE w.id = getwebapidetails.id
    ORDER BY i.k, i.n
$$;

-- Inserts (isNew) or updates a definition; the scalar is its id. A password left out keeps the
-- stored one.
CREATE FUNCTION saveupdatewebapi(isnew boolean DEFAULT true, id int DEFAULT NULL, epak_id int DEFAULT NULL,
                                 description text DEFAULT NULL, application_id int DEFAULT NULL,
                                 active boolean DEFAULT true, uri text DEFAULT NULL, resource text DEFAULT NULL,
                                 method text DEFAULT NULL, format text DEFAULT NULL, notes text DEFAULT NULL,
                                 combine_json_request_body boolean DEFAULT false,
                                 ignore_response_code boolean DEFAULT false, use_json_template boolean DEFAULT false,
                                 username text DEFAULT NULL, password text DEFAULT NULL, json_body text DEFAULT NULL,
                                 "user" text DEFAULT NULL, ksversion text DEFAULT NULL,
                                 authorization_type smallint DEFAULT NULL)
RETURNS int LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    w_id int;
BEGIN
    IF saveupdatewebapi.isnew OR COALESCE(saveupdatewebapi.id, 0) <= 0 THEN
        INSERT INTO webapi (epak_id, description, application_id, active, uri, resource, method, format, notes,
                            combine_json_request_body, ignore_response_code, use_json_template, username, password,
                            json_body, authorization_type, created_user, created_version)
        VALUES (NULLIF(saveupdatewebapi.epak_id, 0), saveupdatewebapi.description, saveupdatewebapi.application_id,
                COALESCE(saveupdatewebapi.active, true), saveupdatewebapi.uri, saveupdatewebapi.resource,
                saveupdatewebapi.method, saveupdatewebapi.format, saveupdatewebapi.notes,
                COALESCE(saveupdatewebapi.combine_json_request_body, false),
                COALESCE(saveupdatewebapi.ignore_response_code, false),
                COALESCE(saveupdatewebapi.use_json_template, false), saveupdatewebapi.username,
                saveupdatewebapi.password, saveupdatewebapi.json_body, saveupdatewebapi.authorization_type,
                saveupdatewebapi."user", saveupdatewebapi.ksversion)
        RETURNING webapi.id INTO w_id;
    ELSE
        UPDATE webapi w
        SET description = saveupdatewebapi.description,
            application_id = COALESCE(saveupdatewebapi.application_id, w.application_id),
            active = COALESCE(saveupdatewebapi.active, true), uri = saveupdatewebapi.uri,
            resource = saveupdatewebapi.resource, method = saveupdatewebapi.method, format = saveupdatewebapi.format,
            notes = saveupdatewebapi.notes,
            combine_json_request_body = COALESCE(saveupdatewebapi.combine_json_request_body, false),
            ignore_response_code = COALESCE(saveupdatewebapi.ignore_response_code, false),
            use_json_template = COALESCE(saveupdatewebapi.use_json_template, false),
            username = saveupdatewebapi.username, password = COALESCE(saveupdatewebapi.password, w.password),
            json_body = saveupdatewebapi.json_body, authorization_type = saveupdatewebapi.authorization_type,
            changed_user = saveupdatewebapi."user", changed_dt = LOCALTIMESTAMP, changed_version = saveupdatewebapi.ksversion
        WHERE w.id = saveupdatewebapi.id
        RETURNING w.id INTO w_id;
        IF w_id IS NULL THEN
            RAISE EXCEPTION 'The web API definition % does not exist.', saveupdatewebapi.id;
        END IF;
    END IF;
    RETURN w_id;
END
$$;

CREATE FUNCTION saveupdatewebapiparameters(id int DEFAULT NULL, epak_id int DEFAULT NULL, description text DEFAULT NULL,
                                           webapi_id int DEFAULT NULL, parameter_type text DEFAULT NULL,
                                           name text DEFAULT NULL, value text DEFAULT NULL,
                                           isruntimeparam boolean DEFAULT false, "user" text DEFAULT NULL,
                                           ksversion text DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE plpgsql AS $$
#variable_conflict use_column
BEGIN
    UPDATE webapi_parameter p
    SET description = saveupdatewebapiparameters.description, parameter_type = saveupdatewebapiparameters.parameter_type,
        name = saveupdatewebapiparameters.name, value = saveupdatewebapiparameters.value,
        isruntimeparam = COALESCE(saveupdatewebapiparameters.isruntimeparam, false),
        changed_user = saveupdatewebapiparameters."user", changed_dt = LOCALTIMESTAMP,
        changed_version = saveupdatewebapiparameters.ksversion
    WHERE p.id = saveupdatewebapiparameters.id AND p.webapi_id = saveupdatewebapiparameters.webapi_id;
    IF NOT FOUND THEN
        INSERT INTO webapi_parameter (epak_id, webapi_id, description, parameter_type, name, value, isruntimeparam,
                                      created_user, created_version)
        VALUES (NULLIF(saveupdatewebapiparameters.epak_id, 0), saveupdatewebapiparameters.webapi_id,
                saveupdatewebapiparameters.description, saveupdatewebapiparameters.parameter_type,
                saveupdatewebapiparameters.name, saveupdatewebapiparameters.value,
                COALESCE(saveupdatewebapiparameters.isruntimeparam, false), saveupdatewebapiparameters."user",
                saveupdatewebapiparameters.ksversion);
    END IF;
    RETURN QUERY SELECT 1;
END
$$;

-- An authorization value (tokens, credentials) of the definition; one row per name.
CREATE FUNCTION saveupdatewebapiauthorization(id int DEFAULT NULL, epak_id int DEFAULT NULL,
                                              description text DEFAULT NULL, webapi_id int DEFAULT NULL,
                                              name text DEFAULT NULL, value text DEFAULT NULL,
                                              isruntimeparam boolean DEFAULT false, "user" text DEFAULT NULL,
                                              ksversion text DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE plpgsql AS $$
#variable_conflict use_column
BEGIN
    UPDATE webapi_authorization z
    SET description = saveupdatewebapiauthorization.description, name = saveupdatewebapiauthorization.name,
        value = saveupdatewebapiauthorization.value,
        isruntimeparam = COALESCE(saveupdatewebapiauthorization.isruntimeparam, false),
        changed_user = saveupdatewebapiauthorization."user", changed_dt = LOCALTIMESTAMP,
        changed_version = saveupdatewebapiauthorization.ksversion
    WHERE z.webapi_id = saveupdatewebapiauthorization.webapi_id
      AND (z.id = saveupdatewebapiauthorization.id OR lower(z.name) = lower(saveupdatewebapiauthorization.name));
    IF NOT FOUND THEN
        INSERT INTO webapi_authorization (epak_id, webapi_id, description, name, value, isruntimeparam,
                                          created_user, created_version)
        VALUES (NULLIF(saveupdatewebapiauthorization.epak_id, 0), saveupdatewebapiauthorization.webapi_id,
                saveupdatewebapiauthorization.description, saveupdatewebapiauthorization.name,
                saveupdatewebapiauthorization.value, COALESCE(saveupdatewebapiauthorization.isruntimeparam, false),
                saveupdatewebapiauthorization."user", saveupdatewebapiauthorization.ksversion);
    END IF;
    RETURN QUERY SELECT 1;
END
$$;

-- A response item; unique_column is the name of the definition's unique item (the same on every
-- item of the definition).
CREATE FUNCTION saveupdatewebapiresponse(id int DEFAULT NULL, epak_id int DEFAULT NULL, webapi_id int DEFAULT NULL,
                                         name text DEFAULT NULL, jpath text DEFAULT NULL, data_type int DEFAULT NULL,
                                         "user" text DEFAULT NULL, ksversion text DEFAULT NULL,
                                         unique_column text DEFAULT NULL, tracked boolean DEFAULT false)
RETURNS TABLE (rowcount int) LANGUAGE plpgsql AS $$
#variable_conflict use_column
BEGIN
    UPDATE webapi_response r
    SET name = saveupdatewebapiresponse.name, jpath = saveupdatewebapiresponse.jpath,
        data_type = saveupdatewebapiresponse.data_type, unique_column = saveupdatewebapiresponse.unique_column,
        tracked = COALESCE(saveupdatewebapiresponse.tracked, false), changed_user = saveupdatewebapiresponse."user",
        changed_dt = LOCALTIMESTAMP, changed_version = saveupdatewebapiresponse.ksversion
    WHERE r.id = saveupdatewebapiresponse.id AND r.webapi_id = saveupdatewebapiresponse.webapi_id;
    IF NOT FOUND THEN
        INSERT INTO webapi_response (epak_id, webapi_id, name, jpath, data_type, unique_column, tracked, created_user,
                                     created_version)
        VALUES (NULLIF(saveupdatewebapiresponse.epak_id, 0), saveupdatewebapiresponse.webapi_id,
                saveupdatewebapiresponse.name, saveupdatewebapiresponse.jpath, saveupdatewebapiresponse.data_type,
                saveupdatewebapiresponse.unique_column, COALESCE(saveupdatewebapiresponse.tracked, false),
                saveupdatewebapiresponse."user", saveupdatewebapiresponse.ksversion);
    END IF;
    RETURN QUERY SELECT 1;
END
$$;

-- type 1: a parameter, 2: a response item.
CREATE FUNCTION deletewebapidetail(type int DEFAULT NULL, id int DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    n int := 0;
BEGIN
    IF deletewebapidetail.type = 1 THEN
        DELETE FROM webapi_parameter p WHERE p.id = deletewebapidetail.id;
        GET DIAGNOSTICS n = ROW_COUNT;
    ELSIF deletewebapidetail.type = 2 THEN
        DELETE FROM webapi_response r WHERE r.id = deletewebapidetail.id;
        GET DIAGNOSTICS n = ROW_COUNT;
    END IF;
    RETURN QUERY SELECT n;
END
$$;

-- The events triggered by the web API whose unique column comes from it take its new one; the
-- scalar is how many. The type arrives as text.
CREATE FUNCTION updateeventuniqueidbywebapiid(webapidefinitionid int DEFAULT NULL,
                                              uniquecolumnvalue text DEFAULT NULL,
                                              uniquetypevalue text DEFAULT NULL)
RETURNS TABLE (result int) LANGUAGE sql AS $$
    WITH u AS (
        UPDATE event e SET unique_column = NULLIF(updateeventuniqueidbywebapiid.uniquecolumnvalue, ''),
                           unique_type = NULLIF(trim(updateeventuniqueidbywebapiid.uniquetypevalue), '')::int
        WHERE e.id IN (SELECT t.event_id FROM event_trigger t
                       WHERE t.link_type = 'W' AND t.unique_column_selected
                         AND t.trigger_id = updateeventuniqueidbywebapiid.webapidefinitionid)
        RETURNING 1)
    SELECT count(*)::int FROM u
$$;

-- The events the web API triggers (WebAPIDAO warns with them before its unique item changes).
CREATE FUNCTION geteventdefinitionbywebapiid(webapiid int DEFAULT NULL)
RETURNS TABLE (id int, description text, active boolean, notes text, created_dt timestamp, created_user varchar,
               changed_dt timestamp, changed_user varchar, created_version varchar, changed_version varchar,
               application varchar)
LANGUAGE sql STABLE AS $$
    SELECT e.id, e.description, e.active, e.notes, e.created_dt, e.created_user, e.changed_dt, e.changed_user,
           e.created_version, e.changed_version, a.description
    FROM event e LEFT JOIN appslist a ON a.id = e.application_id
    WHERE e.id IN (SELECT t.event_id FROM event_trigger t
                   WHERE t.link_type = 'W' AND t.trigger_id = geteventdefinitionbywebapiid.webapiid)
    ORDER BY e.id
$$;

-- The parameters the events pass to the web API follow the definition's (names and values,
-- U+0001 between them).
CREATE FUNCTION updateparametersinlinktable(webapi_id int DEFAULT NULL, parameter_names text DEFAULT NULL,
                                            parameter_values text DEFAULT NULL, "user" text DEFAULT NULL,
                                            ksversion text DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH u AS (
        UPDATE event_trigger t SET parameter_names = updateparametersinlinktable.parameter_names,
                                   parameter_values = updateparametersinlinktable.parameter_values,
                                   changed_user = updateparametersinlinktable."user", changed_dt = LOCALTIMESTAMP,
                                   changed_version = updateparametersinlinktable.ksversion
        WHERE t.link_type = 'W' AND t.trigger_id = updateparametersinlinktable.webapi_id
        RETURNING 1)
    SELECT count(*)::int FROM u
$$;

-- Deletes a definition with its parameters, authorizations and response items.
CREATE FUNCTION deletewebapi(id int DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    n int;
BEGIN
    DELETE FROM webapi_authorization z WHERE z.webapi_id = deletewebapi.id;
    DELETE FROM webapi w WHERE w.id = deletewebapi.id;
    GET DIAGNOSTICS n = ROW_COUNT;
    RETURN QUERY SELECT n;
END
$$;

-- Copies a definition with its items into the application given; the row holds the copy's id.
CREATE FUNCTION duplicatewebapidefinition(webapiid int DEFAULT NULL, ksversion text DEFAULT NULL,
                                          userid int DEFAULT NULL, applicationid int DEFAULT NULL)
RETURNS TABLE (id int) LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    src webapi;
    who varchar := designer_user_name(duplicatewebapidefinition.userid);
BEGIN
    SELECT * INTO src FROM webapi w WHERE w.id = duplicatewebapidefinition.webapiid;
    IF src.id IS NULL THEN
        RAISE EXCEPTION 'The web API definition % does not exist.', duplicatewebapidefinition.webapiid;
    END IF;
    IF NOT EXISTS (SELECT 1 FROM appslist a WHERE a.id = duplicatewebapidefinition.applicationid AND a.icode = '0') THEN
        RAISE EXCEPTION 'The application % does not exist.', duplicatewebapidefinition.applicationid;
    END IF;
    src.id := nextval(pg_get_serial_sequence('webapi', 'id'));
    src.application_id := duplicatewebapidefinition.applicationid;
    src.created_user := who; src.created_dt := LOCALTIMESTAMP; src.created_version := duplicatewebapidefinition.ksversion;
    src.changed_user := NULL; src.changed_dt := NULL; src.changed_version := NULL;
    INSERT INTO webapi SELECT src.*;
    INSERT INTO webapi_parameter (epak_id, webapi_id, description, parameter_type, name, value, isruntimeparam,
                                  created_user, created_version)
    SELECT p.epak_id, src.id, p.description, p.parameter_type, p.name, p.value, p.isruntimeparam, who,
           duplicatewebapidefinition.ksversion
    FROM webapi_parameter p WHERE p.webapi_id = duplicatewebapidefinition.webapiid ORDER BY p.id;
    INSERT INTO webapi_authorization (epak_id, webapi_id, description, name, value, isruntimeparam, created_user,
                                      created_version)
    SELECT z.epak_id, src.id, z.description, z.name, z.value, z.isruntimeparam, who, duplicatewebapidefinition.ksversion
    FROM webapi_authorization z WHERE z.webapi_id = duplicatewebapidefinition.webapiid ORDER BY z.id;
    INSERT INTO webapi_response (epak_id, webapi_id, name, jpath, data_type, unique_column, tracked, created_user,
                                 created_version)
    SELECT r.epak_id, src.id, r.name, r.jpath, r.data_type, r.unique_column, r.tracked, who,
           duplicatewebapidefinition.ksversion
    FROM webapi_response r WHERE r.webapi_id = duplicatewebapidefinition.webapiid ORDER BY r.id;
    RETURN QUERY SELECT src.id;
END
$$;

-- ---------------------------------------------------------------------------------------------
-- What a triggered event produced: one row per deliverable of the package (the out_* rows of
-- 85_monitor.sql). Item is the table's name; the other columns carry what the deliverable list
-- shows for that kind (address, webcast name, report, SQL, file, program, web API). An e-mail,
-- webcast or copy that carries the package's reports or files has one row per such attachment
-- (attachment, 87_synergy.sql); haveFileAttached: it carries files and the event has its own
-- (getAttachmentForEventDeliverables lists them).

CREATE FUNCTION getdeliverableinformation(packageid int DEFAULT NULL)
RETURNS TABLE ("Item" text, "outMailID" int, "outMailComplete" boolean, "outMailStatus" int, "UserID" int,
               "outMailChangedDT" timestamp, "outMailReport" text, "outMailAddress" text, "outWebName" text,
               "outMailFiles" text, "C6" text, "C7" text, "outMailAddressCC" text, "userName" text,
               "userCompany" text, "sectionID" int, "attachmentPackId" int, "haveFileAttached" boolean,
               "webApiDescription" text, "attachmentFileName" text)
LANGUAGE plpgsql STABLE AS $$
#variable_conflict use_column
BEGIN
    RETURN QUERY
    SELECT x.item, x.id, x.complete, x.status, x.target_id, x.changed_dt, x.report, x.address, x.webname,
           x.files, x.c6, x.c7, x.cc,
           COALESCE(u.name, c.description)::text, u.company::text, x.section_id, a.package_id,
           x.with_files AND EXISTS (SELECT 1 FROM event_file f WHERE f.section = 500 AND f.section_id = x.section_id),
           x.webapi, a.filename
    FROM (
        SELECT 'out_email'::text AS item, o.id, o.complete, o.status, o.target_section, o.target_id, o.changed_dt,
               NULL::text AS report, o.address, NULL::text AS webname, NULL::text AS files, NULL::text AS c6,
               NULL::text AS c7, o.address_cc AS cc, o.section_id, NULL::text AS webapi,
               o.email_files AS with_files, o.email_reports AS with_reports
        FROM out_email o WHERE o.package_id = getdeliverableinformation.packageid
        UNION ALL
        SELECT 'out_sms', o.id, o.complete, o.status, o.target_section, o.target_id, o.changed_dt, NULL, o.number,
               NULL, NULL, NULL, NULL, NULL, o.section_id, NULL, false, false
        FROM out_sms o WHERE o.package_id = getdeliverableinformation.packageid
        UNION ALL
        SELECT 'out_webcast', o.id, o.complete, o.status, o.target_section, o.target_id, o.changed_dt, NULL, NULL,
               o.webname, NULL, NULL, NULL, NULL, o.section_id, NULL, o.webcast_files, o.webcast_reports
        FROM out_webcast o WHERE o.package_id = getdeliverableinformation.packageid
        UNION ALL
        SELECT 'out_copy', o.id, o.complete, o.status, o.target_section, o.target_id, o.changed_dt, NULL, o.location,
               NULL, NULL, NULL, NULL, NULL, o.section_id, NULL, o.copy_files, o.copy_reports
        FROM out_copy o WHERE o.package_id = getdeliverableinformation.packageid
        UNION ALL
        SELECT 'out_reports', o.id, o.complete, o.status, NULL::int, NULL::int, o.changed_dt, r.name, o.printfilename,
               NULL, o.report_id::text, NULL, NULL, NULL, o.section_id, NULL, false, false
        FROM out_reports o LEFT JOIN report r ON r.id = o.report_id
        WHERE o.package_id = getdeliverableinformation.packageid
        UNION ALL
        SELECT 'out_action', o.id, o.complete, o.status, NULL::int, NULL::int, o.changed_dt, NULL, NULL, NULL, NULL,
               o.submitsql, o.createfilespec, o.runprogram, o.section_id, w.description, false, false
        FROM out_action o
        LEFT JOIN deliverable d ON d.id = o.webapideliverable_id
        LEFT JOIN webapi w ON w.id = d.target_id
        WHERE o.package_id = getdeliverableinformation.packageid
    ) x
    LEFT JOIN "user" u ON x.target_section = 3000 AND u.id = x.target_id
    LEFT JOIN computer c ON x.target_section = 2000 AND c.id = x.target_id
    LEFT JOIN attachment a ON a.package_id = getdeliverableinformation.packageid
        AND CASE WHEN a.report_id <> 0 THEN x.with_reports ELSE x.with_files AND a.webcaster_id = 0 END
    ORDER BY x.item, x.id, a.id;
END
$$;

-- The event's own files (DeliverableDAO.GetAttachmentForEventDeliverables; sectionId: the event).
CREATE FUNCTION getattachmentforeventdeliverables(sectionid int DEFAULT NULL)
RETURNS TABLE (filename text) LANGUAGE sql STABLE AS $$
    SELECT f.filename FROM event_file f
    WHERE f.section = 500 AND f.section_id = getattachmentforeventdeliverables.sectionid ORDER BY f.id
$$;
