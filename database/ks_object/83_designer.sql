-- The event designer, part 1: the applications tree (KSApplicationsDAO), client connections
-- (ConnectionDAO; the tables are in 01_tables.sql) and query definitions (QueriesDAO), as the Web
-- API's ApplicationController, QueryController and ChartController call them.
--
-- Tables (for the event designer's other parts, which reference them):
--   appslist       The applications tree, one row per node: folders (icode 'F'), applications
--                  (icode '0') and the section nodes a new application is saved with (icode 'Q',
--                  'E', 'C', 'D', 'W', 'V': KSEntity.EntityTypes as a letter, description = the
--                  section's id). owner_id is the parent node (0: the top). An application's
--                  client connection is connection_id (connection.id). The tree's root ("A") is
--                  not stored: getAppsAndFolders gives it as id 0.
--   query          Query definitions (sqlobject in the DAOs' parameter names): application_id
--                  (appslist.id), connection_id (connection.id) and the designer's fields as the
--                  DAO writes them (lists joined with U+0001; protected with the ukey when one is
--                  set). sql holds the SQL generated when saving (SQLGenerator), sqloverridedata
--                  the SQL typed by the user when sqloverride is set.
--   event_trigger  What starts an event (saveEventTriggers' sqlalert_id/sqlobject_id): event_id
--                  (event.id), link_type 'Q' (query), 'W' (web API) or 'V' (script), trigger_id
--                  (query.id for 'Q'), the event's values for the query's parameters
--                  (parameter_names, parameter_values) and unique_column_selected (the event's
--                  unique column comes from this query). Only what the query procedures read;
--                  the events' own procedures add theirs.
--   event          (70_service.sql) gains notes, unique_column and unique_type.
--
-- Users: applications and connections are listed as far as the user reaches them, and marked
-- isSelected when listed for the selected user (ks_access_can / ks_access_selected of
-- 82_admin.sql); a user who creates one keeps reaching it (ks_access_grant). Charts of a query are
-- report rows of type 1 (84_library.sql: getChartsByQueryId, updateChartParametersById).

CREATE TABLE appslist (
    id              serial PRIMARY KEY,
    owner_id        int NOT NULL DEFAULT 0,
    icode           varchar(2) NOT NULL,
    description     varchar(128),
    connection_id   int,
    section         int,
    end_node        int,
    epak_id         int,
    ukey            varchar(64),
    created_user    varchar(64),
    created_dt      timestamp DEFAULT LOCALTIMESTAMP,
    created_version varchar(32),
    changed_user    varchar(64),
    changed_dt      timestamp,
    changed_version varchar(32)
);

CREATE TABLE query (
    id               serial PRIMARY KEY,
    ukey             varchar(64),
    epak_id          int,
    application_id   int,
    connection_id    int,
    active           boolean NOT NULL DEFAULT true,
    distinct_rows    boolean NOT NULL DEFAULT false,
    description      text,
    display          text,
    notes            text,
    type             int,
    multiple         int,
    tablelist        text,
    unique_column    text,
    unique_type      int,
    columns          text,
    columns_style    text,
    columns_type     text,
    columns_text     text,
    columns_unique   text,
    sorting          text,
    sql              text,
    sqloverride      boolean NOT NULL DEFAULT false,
    sqloverridedata  text,
    links            text,
    linkoverride     boolean NOT NULL DEFAULT false,
    linkoverridedata text,
    filter           text,
    filterhaving     text,
    parameters       text,
    changes          text,
    created_user     varchar(64),
    created_dt       timestamp DEFAULT LOCALTIMESTAMP,
    created_version  varchar(32),
    changed_user     varchar(64),
    changed_dt       timestamp,
    changed_version  varchar(32)
);
CREATE INDEX query_application ON query (application_id);
CREATE INDEX query_connection ON query (connection_id);

CREATE TABLE event_trigger (
    id                     serial PRIMARY KEY,
    event_id               int NOT NULL,
    link_type              char(1) NOT NULL,
    trigger_id             int,
    sequence               int,
    andor                  int,
    parameter_names        text,
    parameter_values       text,
    unique_column_selected boolean NOT NULL DEFAULT false,
    created_user           varchar(64),
    created_dt             timestamp DEFAULT LOCALTIMESTAMP,
    created_version        varchar(32),
    changed_user           varchar(64),
    changed_dt             timestamp,
    changed_version        varchar(32)
);
CREATE INDEX event_trigger_link ON event_trigger (link_type, trigger_id);

ALTER TABLE event ADD COLUMN IF NOT EXISTS notes text;
ALTER TABLE event ADD COLUMN IF NOT EXISTS unique_column text;
ALTER TABLE event ADD COLUMN IF NOT EXISTS unique_type int;

-- ---------------------------------------------------------------------------------------------
-- Applications and folders

-- The tree (GetApplicationsAndFolders, GetAppsOrFolders): with withroot the root ('A', id 0)
-- first, then folders and applications, each after its parent (the DAO nests a row under a row
-- already read). A node whose parent is not a folder hangs at the top (ParentId 0).
CREATE FUNCTION getappsandfolders(loggedinuserid int DEFAULT NULL, selecteduserid int DEFAULT NULL,
                                  withroot boolean DEFAULT false)
RETURNS TABLE ("iCode" varchar, "ID" int, "Description" varchar, "isSelected" int, "ParentId" int,
               "ConnectionId" int, "ConnectionDescription" varchar)
LANGUAGE sql STABLE AS $$
    WITH RECURSIVE tree (id, parent, depth) AS (
        SELECT a.id, 0, 1 FROM appslist a
        WHERE a.icode IN ('F', '0')
          AND NOT EXISTS (SELECT 1 FROM appslist p WHERE p.id = a.owner_id AND p.icode = 'F')
        UNION ALL
        SELECT a.id, t.id, t.depth + 1 FROM appslist a JOIN tree t ON a.owner_id = t.id
        WHERE a.icode IN ('F', '0') AND t.depth < 64
    )
    SELECT x."iCode", x."ID", x."Description", x."isSelected", x."ParentId", x."ConnectionId", x."ConnectionDescription"
    FROM (
        SELECT 'A'::varchar AS "iCode", 0 AS "ID", 'Applications'::varchar AS "Description", 1 AS "isSelected",
               -1 AS "ParentId", NULL::int AS "ConnectionId", NULL::varchar AS "ConnectionDescription", 0 AS depth
        WHERE getappsandfolders.withroot
        UNION ALL
        SELECT a.icode, a.id, a.description,
               CASE WHEN a.icode = '0' THEN ks_access_selected(getappsandfolders.selecteduserid, 'application', a.id) ELSE 0 END,
               t.parent, c.id, c.description, t.depth
        FROM tree t
        JOIN appslist a ON a.id = t.id
        LEFT JOIN connection c ON c.id = a.connection_id
        WHERE a.icode = 'F' OR ks_access_can(getappsandfolders.loggedinuserid, 'application', a.id)
    ) x
    ORDER BY x.depth, x."iCode" DESC, lower(x."Description"), x."ID"
$$;

CREATE FUNCTION getlistofapplications(userid int DEFAULT NULL)
RETURNS TABLE ("ID" int, "Description" varchar, "ConnectionId" int, "EpakId" int)
LANGUAGE sql STABLE AS $$
    SELECT a.id, a.description, c.id, a.epak_id
    FROM appslist a LEFT JOIN connection c ON c.id = a.connection_id
    WHERE a.icode = '0' AND ks_access_can(getlistofapplications.userid, 'application', a.id)
    ORDER BY lower(a.description), a.id
$$;

-- Saves a folder (isapp false: icode 'F' unless given), an application ('0') or a section node of
-- a new application; insertedid (OUTPUT) is the node's id.
CREATE FUNCTION saveupdateappslist(id int DEFAULT NULL, isnew boolean DEFAULT true, isapp boolean DEFAULT false,
                                   connection_id int DEFAULT NULL, owner_id int DEFAULT 0,
                                   section int DEFAULT NULL, end_node int DEFAULT NULL,
                                   icode text DEFAULT NULL, description text DEFAULT NULL,
                                   "user" text DEFAULT NULL, userid int DEFAULT NULL,
                                   ksversion text DEFAULT NULL, INOUT insertedid int DEFAULT NULL)
LANGUAGE plpgsql AS $$
DECLARE
    new_id int;
BEGIN
    IF saveupdateappslist.isnew OR COALESCE(saveupdateappslist.id, 0) <= 0 THEN
        INSERT INTO appslist (owner_id, icode, description, connection_id, section, end_node,
                              created_user, created_version)
        VALUES (COALESCE(saveupdateappslist.owner_id, 0),
                COALESCE(NULLIF(saveupdateappslist.icode, ''), CASE WHEN saveupdateappslist.isapp THEN '0' ELSE 'F' END),
                saveupdateappslist.description, NULLIF(saveupdateappslist.connection_id, 0),
                saveupdateappslist.section, saveupdateappslist.end_node,
                saveupdateappslist."user", saveupdateappslist.ksversion)
        RETURNING appslist.id INTO new_id;
        IF saveupdateappslist.isapp AND COALESCE(NULLIF(saveupdateappslist.icode, ''), '0') = '0' THEN
            PERFORM ks_access_grant(saveupdateappslist.userid, 'application', new_id);
        END IF;
    ELSE
        UPDATE appslist a
        SET description = saveupdateappslist.description,
            owner_id = COALESCE(saveupdateappslist.owner_id, a.owner_id),
            connection_id = CASE WHEN a.icode = '0' THEN NULLIF(saveupdateappslist.connection_id, 0) ELSE a.connection_id END,
            section = saveupdateappslist.section, end_node = saveupdateappslist.end_node,
            changed_user = saveupdateappslist."user", changed_dt = LOCALTIMESTAMP,
            changed_version = saveupdateappslist.ksversion
        WHERE a.id = saveupdateappslist.id
        RETURNING a.id INTO new_id;
        IF new_id IS NULL THEN
            RAISE EXCEPTION 'The application or folder % does not exist.', saveupdateappslist.id;
        END IF;
    END IF;
    insertedid := new_id;
END
$$;

-- Deletes a folder or an application (type 'folder' / 'application'; any node when not given)
-- with everything under it; the applications' queries, events, reports, charts, Basic scripts and
-- web API definitions go with them. The count is the tree nodes deleted.
CREATE FUNCTION deleteapporfolder(apporfolderid int DEFAULT NULL, type text DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE plpgsql AS $$
DECLARE
    ids int[];
BEGIN
    WITH RECURSIVE sub (id, depth) AS (
        SELECT a.id, 0 FROM appslist a
        WHERE a.id = deleteapporfolder.apporfolderid
          AND (deleteapporfolder.type IS NULL
               OR (lower(deleteapporfolder.type) = 'folder' AND a.icode = 'F')
               OR (lower(deleteapporfolder.type) = 'application' AND a.icode = '0'))
        UNION ALL
        SELECT a.id, s.depth + 1 FROM appslist a JOIN sub s ON a.owner_id = s.id WHERE s.depth < 64
    )
    SELECT array_agg(DISTINCT s.id) INTO ids FROM sub s;
    IF ids IS NULL THEN
        RETURN QUERY SELECT 0;
        RETURN;
    END IF;
    -- What the applications hold, removed as the single deletes remove it.
    PERFORM deleteevent(e.id) FROM event e WHERE e.application_id = ANY (ids);
    PERFORM deletereport(r.id) FROM report r WHERE r.application_id = ANY (ids);
    PERFORM deletebasicscript(s.id) FROM script s WHERE s.application_id = ANY (ids);
    PERFORM deletewebapi(w.id) FROM webapi w WHERE w.application_id = ANY (ids);
    DELETE FROM query q WHERE q.application_id = ANY (ids);
    DELETE FROM appslist a WHERE a.id = ANY (ids);
    RETURN QUERY SELECT cardinality(ids);
END
$$;

-- ---------------------------------------------------------------------------------------------
-- Client connections

CREATE FUNCTION getlistofconnections(loggedinuserid int DEFAULT NULL, selecteduserid int DEFAULT NULL)
RETURNS TABLE (id int, description varchar, odbctype varchar, data_provider varchar, "isSelected" int)
LANGUAGE sql STABLE AS $$
    SELECT c.id, c.description, c.odbctype, c.data_provider,
           ks_access_selected(getlistofconnections.selecteduserid, 'connection', c.id)
    FROM connection c
    WHERE ks_access_can(getlistofconnections.loggedinuserid, 'connection', c.id)
    ORDER BY lower(c.description), c.id
$$;

CREATE FUNCTION getconnectiondetails(id int DEFAULT NULL)
RETURNS SETOF connection LANGUAGE sql STABLE AS $$
    SELECT * FROM connection c WHERE c.id = getconnectiondetails.id
$$;

-- Inserts (isnew, or no id) or updates a connection; the scalar is its id. apipassword is left as
-- stored when not sent. (use_variable: unqualified names are the arguments, columns are qualified.)
CREATE FUNCTION createupdateconn(id int DEFAULT NULL, isnew boolean DEFAULT true, description text DEFAULT NULL,
                                 epak_id int DEFAULT NULL, dsnless int DEFAULT NULL, type int DEFAULT NULL,
                                 odbctype text DEFAULT NULL, date_char text DEFAULT NULL,
                                 data_provider text DEFAULT NULL, conn_string_override boolean DEFAULT false,
                                 alias_char_left text DEFAULT NULL, alias_char_right text DEFAULT NULL,
                                 as_char text DEFAULT NULL, "user" text DEFAULT NULL, userid int DEFAULT NULL,
                                 ksversion text DEFAULT NULL, link_char_left text DEFAULT NULL,
                                 link_char_right text DEFAULT NULL, apiname text DEFAULT NULL,
                                 apiusername text DEFAULT NULL, remove_parans boolean DEFAULT false,
                                 command_timeout int DEFAULT NULL, conn_string_data text DEFAULT NULL,
                                 apipassword text DEFAULT NULL)
RETURNS int LANGUAGE plpgsql AS $$
#variable_conflict use_variable
DECLARE
    conn_id int;
BEGIN
    IF isnew OR COALESCE(id, 0) <= 0 THEN
        INSERT INTO connection (description, epak_id, type, dsnless, odbctype, data_provider, date_char,
                                alias_char_left, alias_char_right, as_char, link_char_left, link_char_right,
                                link_remparen, command_timeout, apiname, apiusername, apipassword,
                                conn_string_override, conn_string_data, created_user, created_version)
        VALUES (description, epak_id, type, dsnless, odbctype, data_provider, date_char,
                alias_char_left, alias_char_right, as_char, link_char_left, link_char_right,
                remove_parans, command_timeout, apiname, apiusername, apipassword,
                conn_string_override, conn_string_data, "user", ksversion)
        RETURNING connection.id INTO conn_id;
        PERFORM ks_access_grant(userid, 'connection', conn_id);
    ELSE
        UPDATE connection c
        SET description = description, type = type, dsnless = dsnless, odbctype = odbctype,
            data_provider = data_provider, date_char = date_char, alias_char_left = alias_char_left,
            alias_char_right = alias_char_right, as_char = as_char, link_char_left = link_char_left,
            link_char_right = link_char_right, link_remparen = remove_parans,
            command_timeout = command_timeout, apiname = apiname, apiusername = apiusername,
            apipassword = COALESCE(apipassword, c.apipassword),
            conn_string_override = conn_string_override, conn_string_data = conn_string_data,
            changed_user = "user", changed_dt = LOCALTIMESTAMP, changed_version = ksversion
        WHERE c.id = id
        RETURNING c.id INTO conn_id;
        IF conn_id IS NULL THEN
            RAISE EXCEPTION 'The connection % does not exist.', id;
        END IF;
    END IF;
    RETURN conn_id;
END
$$;

-- Replaces the connection's properties with the rows of the table-valued parameter
-- (connection_Id, name, value, encrypted).
CREATE FUNCTION saveconnectionproperties(connectionid int DEFAULT NULL, connectionproperties jsonb DEFAULT '[]')
RETURNS void LANGUAGE sql AS $$
    DELETE FROM connection_properties p WHERE p.connection_id = saveconnectionproperties.connectionid;
    INSERT INTO connection_properties (connection_id, name, value, encrypted)
    SELECT saveconnectionproperties.connectionid, r->>1, r->>2, COALESCE((r->>3)::boolean, false)
    FROM jsonb_array_elements(COALESCE(saveconnectionproperties.connectionproperties, '[]')) WITH ORDINALITY AS e(r, n)
    ORDER BY e.n;
$$;

CREATE FUNCTION deleteconnection(id int DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH d AS (DELETE FROM connection c WHERE c.id = deleteconnection.id RETURNING 1)
    SELECT count(*)::int FROM d
$$;

-- ---------------------------------------------------------------------------------------------
-- Query definitions

CREATE FUNCTION getlistofqueries(applicationid int DEFAULT NULL)
RETURNS TABLE ("ID" int, "Description" text, "appName" varchar, active boolean, epak_id int, ukey varchar,
               "Selected_Tables" text, "Parameters" text, columns text, columns_text text,
               columns_style text, columns_type text, columns_unique text)
LANGUAGE sql STABLE AS $$
    SELECT q.id, q.description, a.description, q.active, q.epak_id, q.ukey, q.tablelist, q.parameters,
           q.columns, q.columns_text, q.columns_style, q.columns_type, q.columns_unique
    FROM query q LEFT JOIN appslist a ON a.id = q.application_id
    WHERE q.application_id = getlistofqueries.applicationid
    ORDER BY lower(q.description), q.id
$$;

CREATE FUNCTION getqueriesbyconnectionid(connection_id int DEFAULT NULL)
RETURNS TABLE ("ID" int, active boolean, epak_id int, ukey varchar, "Selected_Tables" text, "Parameters" text,
               columns text, columns_text text, columns_style text, columns_type text, columns_unique text)
LANGUAGE sql STABLE AS $$
    SELECT q.id, q.active, q.epak_id, q.ukey, q.tablelist, q.parameters,
           q.columns, q.columns_text, q.columns_style, q.columns_type, q.columns_unique
    FROM query q WHERE q.connection_id = getqueriesbyconnectionid.connection_id
    ORDER BY q.id
$$;

CREATE FUNCTION getquerydetails(id int DEFAULT NULL)
RETURNS TABLE (id int, description text, display text, active boolean, notes text, created_dt timestamp,
               created_user varchar, changed_dt timestamp, changed_user varchar, connection_id int,
               distinct_rows boolean, "appName" varchar, application_id int, ukey varchar, epak_id int,
               tablelist text, columns text, columns_text text, columns_style text, columns_type text,
               columns_unique text, sorting text, links text, linkoverride boolean, linkoverridedata text,
               filterhaving text, filter text, parameters text, changes text, sql text, sqloverride boolean,
               sqloverridedata text, unique_column text, unique_type int)
LANGUAGE sql STABLE AS $$
    SELECT q.id, q.description, q.display, q.active, q.notes, q.created_dt, q.created_user, q.changed_dt,
           q.changed_user, q.connection_id, q.distinct_rows, a.description, q.application_id, q.ukey,
           q.epak_id, q.tablelist, q.columns, q.columns_text, q.columns_style, q.columns_type,
           q.columns_unique, q.sorting, q.links, q.linkoverride, q.linkoverridedata, q.filterhaving,
           q.filter, q.parameters, q.changes, q.sql, q.sqloverride, q.sqloverridedata, q.unique_column,
           q.unique_type
    FROM query q LEFT JOIN appslist a ON a.id = q.application_id
    WHERE q.id = getquerydetails.id
$$;

-- Inserts (isnew) or updates a query; the scalar is its id. The flags arrive as 0/1. An update
-- without an application (QueriesDAO.GetQueryDetails reads none back) keeps the stored one.
-- (use_variable: unqualified names are the arguments, columns are qualified.)
CREATE FUNCTION savequery(isnew int DEFAULT 1, ksversion text DEFAULT NULL, queryid int DEFAULT NULL,
                          "user" text DEFAULT NULL, applicationid int DEFAULT NULL, connectionid int DEFAULT NULL,
                          active int DEFAULT 1, distinct_rows int DEFAULT 0, description text DEFAULT NULL,
                          display text DEFAULT NULL, notes text DEFAULT NULL, type int DEFAULT NULL,
                          multiple int DEFAULT NULL, tablelist text DEFAULT NULL, unique_column text DEFAULT NULL,
                          unique_type int DEFAULT NULL, columns text DEFAULT NULL, columns_style text DEFAULT NULL,
                          columns_type text DEFAULT NULL, columns_text text DEFAULT NULL,
                          columns_unique text DEFAULT NULL, sorting text DEFAULT NULL, sql text DEFAULT NULL,
                          sqloverride int DEFAULT 0, sqloverridedata text DEFAULT NULL, links text DEFAULT NULL,
                          linkoverride text DEFAULT '0', linkoverridedata text DEFAULT NULL,
                          filters text DEFAULT NULL, havingfilters text DEFAULT NULL,
                          parameters text DEFAULT NULL, changes text DEFAULT NULL)
RETURNS int LANGUAGE plpgsql AS $$
#variable_conflict use_variable
DECLARE
    query_id int;
BEGIN
    IF isnew <> 0 OR COALESCE(queryid, 0) <= 0 THEN
        INSERT INTO query (application_id, connection_id, active, distinct_rows, description, display, notes,
                           type, multiple, tablelist, unique_column, unique_type, columns, columns_style,
                           columns_type, columns_text, columns_unique, sorting, sql, sqloverride,
                           sqloverridedata, links, linkoverride, linkoverridedata, filter, filterhaving,
                           parameters, changes, created_user, created_version)
        VALUES (applicationid, connectionid, COALESCE(active, 1) <> 0, COALESCE(distinct_rows, 0) <> 0,
                description, display, notes, type, multiple, tablelist, unique_column,
                unique_type, columns, columns_style, columns_type, columns_text, columns_unique,
                sorting, sql, COALESCE(sqloverride, 0) <> 0, sqloverridedata, links,
                COALESCE(linkoverride, '0') = '1', linkoverridedata, filters, havingfilters,
                parameters, changes, "user", ksversion)
        RETURNING query.id INTO query_id;
    ELSE
        UPDATE query q
        SET application_id = CASE WHEN applicationid > 0 THEN applicationid ELSE q.application_id END,
            connection_id = connectionid,
            active = COALESCE(active, 1) <> 0, distinct_rows = COALESCE(distinct_rows, 0) <> 0,
            description = description, display = display, notes = notes, type = type,
            multiple = multiple, tablelist = tablelist, unique_column = unique_column,
            unique_type = unique_type, columns = columns, columns_style = columns_style,
            columns_type = columns_type, columns_text = columns_text, columns_unique = columns_unique,
            sorting = sorting, sql = sql, sqloverride = COALESCE(sqloverride, 0) <> 0,
            sqloverridedata = sqloverridedata, links = links,
            linkoverride = COALESCE(linkoverride, '0') = '1', linkoverridedata = linkoverridedata,
            filter = filters, filterhaving = havingfilters, parameters = parameters,
            changes = changes, changed_user = "user", changed_dt = LOCALTIMESTAMP,
            changed_version = ksversion
        WHERE q.id = queryid
        RETURNING q.id INTO query_id;
        IF query_id IS NULL THEN
            RAISE EXCEPTION 'The query % does not exist.', queryid;
        END IF;
    END IF;
    RETURN query_id;
END
$$;

CREATE FUNCTION deletequery(id int DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH d AS (DELETE FROM query q WHERE q.id = deletequery.id RETURNING 1)
    SELECT count(*)::int FROM d
$$;

-- The events started by the query (QueriesDAO.ValidationPreviousSaveQuery warns with them
-- before its unique column changes).
CREATE FUNCTION geteventdefinitionbyqueryid(queryid int DEFAULT NULL)
RETURNS TABLE (id int, description text, active boolean, notes text, created_dt timestamp,
               created_user varchar, changed_dt timestamp, changed_user varchar,
               created_version varchar, changed_version varchar, application varchar)
LANGUAGE sql STABLE AS $$
    SELECT e.id, e.description, e.active, e.notes, e.created_dt, e.created_user, e.changed_dt,
           e.changed_user, e.created_version, e.changed_version, a.description
    FROM event e LEFT JOIN appslist a ON a.id = e.application_id
    WHERE e.id IN (SELECT t.event_id FROM event_trigger t
                   WHERE t.link_type = 'Q' AND t.trigger_id = geteventdefinitionbyqueryid.queryid)
    ORDER BY e.id
$$;

-- The events whose unique column comes from the query take its new one; the scalar is how many.
CREATE FUNCTION updateeventuniqueidbyqueryid(querydefinitionid int DEFAULT NULL,
                                             uniquecolumnvalue text DEFAULT NULL,
                                             uniquetypevalue int DEFAULT NULL)
RETURNS TABLE (result int) LANGUAGE sql AS $$
    WITH u AS (
        UPDATE event e SET unique_column = updateeventuniqueidbyqueryid.uniquecolumnvalue,
                           unique_type = updateeventuniqueidbyqueryid.uniquetypevalue
        WHERE e.id IN (SELECT t.event_id FROM event_trigger t
                       WHERE t.link_type = 'Q' AND t.unique_column_selected
                         AND t.trigger_id = updateeventuniqueidbyqueryid.querydefinitionid)
        RETURNING 1)
    SELECT count(*)::int FROM u
$$;

-- An event's values for the query's parameters (QueriesDAO.FillQueryParameters). link_type
-- arrives as the name of an EntityTypes member (the char of the enum goes over as its name, e.g.
-- "KSSQLSERVERQUERY"): a name of the query type means 'Q', else its letter is taken.
CREATE FUNCTION geteventparameters(event_id int DEFAULT NULL, trigger_id int DEFAULT NULL, link_type text DEFAULT 'Q')
RETURNS TABLE (parameters text, parameter_names text, parameter_values text)
LANGUAGE sql STABLE AS $$
    SELECT q.parameters, t.parameter_names, t.parameter_values
    FROM event_trigger t JOIN query q ON q.id = t.trigger_id
    WHERE t.event_id = geteventparameters.event_id AND t.trigger_id = geteventparameters.trigger_id
      AND t.link_type = CASE WHEN upper(COALESCE(geteventparameters.link_type, 'Q')) LIKE '%QUER%' THEN 'Q'
                             ELSE left(geteventparameters.link_type, 1) END
    ORDER BY t.sequence, t.id
$$;
