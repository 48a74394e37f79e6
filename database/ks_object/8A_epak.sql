-- Event paks (EventPakController with KSEventPakDAO on "KS_Object" and KSApplicationsDAO):
-- this installation's vendor information, the export of applications into KS_Epak
-- (MigrateDBObjectDatabase), their install from KS_Epak (MigrateEPakDatabase) and the warnings
-- after an install. KS_Epak's side (its tables, the pak's header and application list, emptying
-- it) is ks_epak/30_epak.sql.
--
-- Tables:
--   epak      One row per event pak. vendor_type 2 (VendorTypeEnum.Builder) is this
--             installation's own vendor information (saveUpdateEPakInfo, getEventPakInfo), which
--             an export may brand its pak with; vendor_type 1 (Imported) is a pak installed here,
--             whose id the rows it brought keep in their epak_id. ks_epak's epak (the pak's
--             header) has the same columns.
--   epak_map  What each install made of the pak's rows: table, id in the pak, id here.
--
-- KS_Epak's tables are the foreign tables of schema ke (postgres_fdw; db-start.sh creates the
-- extension, pgport and pgpassword are its psql variables), imported again by the first call of
-- each export and install (ks_epak is rebuilt apart from ks_object): SQL Server's KS_Epak.dbo.x
-- is ke.x here, in the same transaction (postgres_fdw commits ks_epak's part with ks_object's).
--
-- What a pak carries of an application: its node and the section nodes under it, its queries,
-- Basic scripts, reports (with subreports), web API definitions (parameters, response items,
-- authorization), its events (all of them, or the ids listed in triggerSelected) with their
-- schedules, triggers, files, dependencies, report deliverables, deliverables and Synergy
-- deliverables, the client connections all these use (with their properties) and the report and
-- script files. Not carried: subscribers (an event's targets are this installation's users and
-- computers), e-mail accounts, SMS providers, Synergy servers (events keep their ids: see the
-- warnings), and what events have run or tracked. Credentials stored encrypted with this
-- installation's key (a connection's encrypted properties, username, password, apiusername,
-- apipassword) leave empty: they mean nothing elsewhere.
-- An install gives every row a new id and points the rows' references at the new ids (none when
-- the row named was not installed with them); created_user is the migration's name.

SELECT current_user AS pguser \gset
CREATE SERVER ks_epak FOREIGN DATA WRAPPER postgres_fdw OPTIONS (host '127.0.0.1', port :'pgport', dbname 'ks_epak');
CREATE USER MAPPING FOR CURRENT_USER SERVER ks_epak OPTIONS (user :'pguser', password :'pgpassword');

CREATE TABLE epak (
    id                    serial PRIMARY KEY,
    vendor_type           int NOT NULL DEFAULT 1,
    ukey                  varchar(64),
    license               text,
    description           varchar(64),
    version               varchar(32),
    company               text,
    division              text,
    address1              text,
    address2              text,
    city                  text,
    state                 text,
    postal_code           text,
    country               text,
    contact_admin         text,
    contact_admin_phone   text,
    contact_admin_fax     text,
    contact_admin_email   text,
    contact_eng           text,
    contact_eng_phone     text,
    contact_eng_fax       text,
    contact_eng_email     text,
    contact_supp          text,
    contact_supp_phone    text,
    contact_supp_fax      text,
    contact_supp_email    text,
    contact_sales         text,
    contact_sales_phone   text,
    contact_sales_fax     text,
    contact_sales_email   text,
    contact_sales_website text,
    release_dt            timestamp,
    notes                 text,
    created_user          varchar(64),
    created_dt            timestamp DEFAULT LOCALTIMESTAMP,
    created_version       varchar(32),
    changed_user          varchar(64),
    changed_dt            timestamp,
    changed_version       varchar(32)
);

CREATE TABLE epak_map (
    epak_id int NOT NULL,
    tbl     text NOT NULL,
    old_id  int NOT NULL,
    new_id  int NOT NULL,
    PRIMARY KEY (epak_id, tbl, old_id)
);

-- ---------------------------------------------------------------------------------------------
-- Helpers

-- (Re)imports KS_Epak's tables as schema ke: always when refresh, else only when missing.
CREATE FUNCTION epak_link(refresh boolean DEFAULT false)
RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    IF refresh OR NOT EXISTS (SELECT 1 FROM pg_namespace n WHERE n.nspname = 'ke') THEN
        DROP SCHEMA IF EXISTS ke CASCADE;
        CREATE SCHEMA ke;
        IMPORT FOREIGN SCHEMA public FROM SERVER ks_epak INTO ke;
    END IF;
END
$$;

-- Export: copies the rows of <tbl> with these ids into KS_Epak's table, with epak_id = the pak's
-- (a row already there is not copied again).
CREATE FUNCTION epak_export(epakid int, tbl text, ids int[])
RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    EXECUTE format('INSERT INTO ke.%1$I SELECT r.* FROM public.%1$I x'
                   ' CROSS JOIN LATERAL jsonb_populate_record(NULL::ke.%1$I, to_jsonb(x) || jsonb_build_object(''epak_id'', $1)) r'
                   ' WHERE x.id = ANY ($2) AND NOT EXISTS (SELECT 1 FROM ke.%1$I k WHERE k.id = x.id)', tbl)
        USING epakid, COALESCE(ids, '{}');
END
$$;

-- The new ids of the columns named in refs ({"column": "table the id is of"}) of one pak row.
CREATE FUNCTION epak_refs(epakid int, r jsonb, refs jsonb)
RETURNS jsonb LANGUAGE sql STABLE AS $$
    SELECT COALESCE(jsonb_object_agg(k.key, (SELECT m.new_id FROM epak_map m
                                             WHERE m.epak_id = epak_refs.epakid AND m.tbl = k.value #>> '{}'
                                               AND m.old_id = (epak_refs.r ->> k.key)::int)), '{}')
    FROM jsonb_each(epak_refs.refs) k
$$;

-- Install: copies the rows of KS_Epak's <tbl> with these ids into <tbl> under new ids (recorded
-- in epak_map; a row already installed with this pak is not installed again), epak_id = the
-- installed pak's id, the references named in refs pointing at the new ids; gives the new ids.
-- (public.: event_trigger is also the name of a pseudo-type.)
CREATE FUNCTION epak_install(epakid int, tbl text, ids int[], refs jsonb, who text)
RETURNS int[] LANGUAGE plpgsql AS $$
DECLARE
    new_ids int[];
BEGIN
    WITH m AS (
        INSERT INTO epak_map (epak_id, tbl, old_id, new_id)
        SELECT epak_install.epakid, epak_install.tbl, d.i, nextval(pg_get_serial_sequence(format('%I', epak_install.tbl), 'id'))
        FROM (SELECT DISTINCT unnest(epak_install.ids) AS i) d
        WHERE d.i IS NOT NULL AND NOT EXISTS (SELECT 1 FROM epak_map x WHERE x.epak_id = epak_install.epakid
                                             AND x.tbl = epak_install.tbl AND x.old_id = d.i)
        RETURNING new_id)
    SELECT COALESCE(array_agg(m.new_id), '{}') INTO new_ids FROM m;
    EXECUTE format('INSERT INTO public.%1$I SELECT r.* FROM ke.%1$I e JOIN epak_map m ON m.epak_id = $1 AND m.tbl = %2$L AND m.old_id = e.id'
                   ' CROSS JOIN LATERAL jsonb_populate_record(NULL::public.%1$I, to_jsonb(e) || epak_refs($1, to_jsonb(e), $3)'
                   ' || jsonb_build_object(''id'', m.new_id, ''epak_id'', $1, ''created_user'', $4, ''created_dt'', LOCALTIMESTAMP)) r'
                   ' WHERE m.new_id = ANY ($2)', tbl, tbl)
        USING epakid, new_ids, refs, who;
    RETURN new_ids;
END
$$;

-- The id here of a row installed with a pak (NULL when it was not).
CREATE FUNCTION epak_new(epakid int, tbl text, old_id int)
RETURNS int LANGUAGE sql STABLE AS $$
    SELECT m.new_id FROM epak_map m WHERE m.epak_id = epak_new.epakid AND m.tbl = epak_new.tbl AND m.old_id = epak_new.old_id
$$;

-- ---------------------------------------------------------------------------------------------
-- This installation's vendor information (the export form's defaults)

CREATE FUNCTION geteventpakinfo()
RETURNS SETOF epak LANGUAGE sql STABLE AS $$
    SELECT * FROM epak p WHERE p.vendor_type = 2 ORDER BY p.id
$$;

-- Inserts (isnew, or no id) or updates the vendor information; the scalar is its id.
CREATE FUNCTION saveupdateepakinfo(isnew int DEFAULT 1, id text DEFAULT NULL, ukey text DEFAULT NULL, license text DEFAULT NULL,
    description text DEFAULT NULL, version text DEFAULT NULL, company text DEFAULT NULL, division text DEFAULT NULL,
    address1 text DEFAULT NULL, address2 text DEFAULT NULL, city text DEFAULT NULL, state text DEFAULT NULL,
    postal_code text DEFAULT NULL, country text DEFAULT NULL, contact_admin text DEFAULT NULL,
    contact_admin_phone text DEFAULT NULL, contact_admin_fax text DEFAULT NULL, contact_admin_email text DEFAULT NULL,
    contact_eng text DEFAULT NULL, contact_eng_phone text DEFAULT NULL, contact_eng_fax text DEFAULT NULL,
    contact_eng_email text DEFAULT NULL, contact_supp text DEFAULT NULL, contact_supp_phone text DEFAULT NULL,
    contact_supp_fax text DEFAULT NULL, contact_supp_email text DEFAULT NULL, contact_sales text DEFAULT NULL,
    contact_sales_phone text DEFAULT NULL, contact_sales_fax text DEFAULT NULL, contact_sales_email text DEFAULT NULL,
    contact_sales_website text DEFAULT NULL, notes text DEFAULT NULL, changed_user text DEFAULT NULL,
    created_user text DEFAULT NULL, changed_version text DEFAULT NULL, created_version text DEFAULT NULL)
RETURNS int LANGUAGE plpgsql AS $$
DECLARE
    pid int := NULLIF(saveupdateepakinfo.id, '')::int;
    result int;
BEGIN
    IF saveupdateepakinfo.isnew <> 0 OR COALESCE(pid, 0) <= 0 THEN
        INSERT INTO epak (vendor_type, ukey, license, description,
                          version, company, division, address1, address2, city, state, postal_code,
                          country, contact_admin, contact_admin_phone, contact_admin_fax,
                          contact_admin_email, contact_eng, contact_eng_phone, contact_eng_fax,
                          contact_eng_email, contact_supp, contact_supp_phone, contact_supp_fax,
                          contact_supp_email, contact_sales, contact_sales_phone, contact_sales_fax,
                          contact_sales_email, contact_sales_website, notes, created_user,
                          created_version)
        VALUES (2,
                saveupdateepakinfo.ukey, saveupdateepakinfo.license, saveupdateepakinfo.description,
                saveupdateepakinfo.version, saveupdateepakinfo.company, saveupdateepakinfo.division,
                saveupdateepakinfo.address1, saveupdateepakinfo.address2, saveupdateepakinfo.city,
                saveupdateepakinfo.state, saveupdateepakinfo.postal_code,
                saveupdateepakinfo.country, saveupdateepakinfo.contact_admin,
                saveupdateepakinfo.contact_admin_phone, saveupdateepakinfo.contact_admin_fax,
                saveupdateepakinfo.contact_admin_email, saveupdateepakinfo.contact_eng,
                saveupdateepakinfo.contact_eng_phone, saveupdateepakinfo.contact_eng_fax,
                saveupdateepakinfo.contact_eng_email, saveupdateepakinfo.contact_supp,
                saveupdateepakinfo.contact_supp_phone, saveupdateepakinfo.contact_supp_fax,
                saveupdateepakinfo.contact_supp_email, saveupdateepakinfo.contact_sales,
                saveupdateepakinfo.contact_sales_phone, saveupdateepakinfo.contact_sales_fax,
                saveupdateepakinfo.contact_sales_email, saveupdateepakinfo.contact_sales_website,
                saveupdateepakinfo.notes, saveupdateepakinfo.created_user,
                saveupdateepakinfo.created_version)
        RETURNING epak.id INTO result;
    ELSE
        UPDATE epak p
        SET ukey = saveupdateepakinfo.ukey,
            license = saveupdateepakinfo.license,
            description = saveupdateepakinfo.description,
            version = saveupdateepakinfo.version,
            company = saveupdateepakinfo.company,
            division = saveupdateepakinfo.division,
            address1 = saveupdateepakinfo.address1,
            address2 = saveupdateepakinfo.address2,
            city = saveupdateepakinfo.city,
            state = saveupdateepakinfo.state,
            postal_code = saveupdateepakinfo.postal_code,
            country = saveupdateepakinfo.country,
            contact_admin = saveupdateepakinfo.contact_admin,
            contact_admin_phone = saveupdateepakinfo.contact_admin_phone,
            contact_admin_fax = saveupdateepakinfo.contact_admin_fax,
            contact_admin_email = saveupdateepakinfo.contact_admin_email,
            contact_eng = saveupdateepakinfo.contact_eng,
            contact_eng_phone = saveupdateepakinfo.contact_eng_phone,
            contact_eng_fax = saveupdateepakinfo.contact_eng_fax,
            contact_eng_email = saveupdateepakinfo.contact_eng_email,
            contact_supp = saveupdateepakinfo.contact_supp,
            contact_supp_phone = saveupdateepakinfo.contact_supp_phone,
            contact_supp_fax = saveupdateepakinfo.contact_supp_fax,
            contact_supp_email = saveupdateepakinfo.contact_supp_email,
            contact_sales = saveupdateepakinfo.contact_sales,
            contact_sales_phone = saveupdateepakinfo.contact_sales_phone,
            contact_sales_fax = saveupdateepakinfo.contact_sales_fax,
            contact_sales_email = saveupdateepakinfo.contact_sales_email,
            contact_sales_website = saveupdateepakinfo.contact_sales_website,
            notes = saveupdateepakinfo.notes,
            changed_user = saveupdateepakinfo.changed_user, changed_dt = LOCALTIMESTAMP,
            changed_version = saveupdateepakinfo.changed_version
        WHERE p.id = pid AND p.vendor_type = 2
        RETURNING p.id INTO result;
        IF result IS NULL THEN
            RAISE EXCEPTION 'The event pak information % does not exist.', pid;
        END IF;
    END IF;
    RETURN result;
END
$$;

-- ---------------------------------------------------------------------------------------------
-- Export (KS_Object -> KS_Epak; the controller has emptied KS_Epak before)

-- The pak's header; branded with this installation's vendor information when brandeventpak.
CREATE FUNCTION transferksobjecttoksepak(gstrapplicationname text DEFAULT NULL, gstrksversion text DEFAULT NULL,
    releasedate timestamp DEFAULT NULL, description text DEFAULT NULL, notes text DEFAULT NULL,
    brandeventpak boolean DEFAULT false, INOUT newepakid int DEFAULT NULL)
LANGUAGE plpgsql AS $$
DECLARE
    vendor jsonb;
BEGIN
    PERFORM epak_link(true);
    SELECT to_jsonb(p) INTO vendor FROM epak p
    WHERE p.vendor_type = 2 AND transferksobjecttoksepak.brandeventpak ORDER BY p.id DESC LIMIT 1;
    SELECT COALESCE(max(k.id), 0) + 1 INTO newepakid FROM ke.epak k;
    INSERT INTO ke.epak SELECT r.* FROM jsonb_populate_record(NULL::ke.epak, COALESCE(vendor, '{}') || jsonb_build_object(
        'id', newepakid, 'vendor_type', 1, 'description', transferksobjecttoksepak.description,
        'notes', transferksobjecttoksepak.notes, 'version', transferksobjecttoksepak.gstrksversion,
        'release_dt', transferksobjecttoksepak.releasedate, 'created_user', transferksobjecttoksepak.gstrapplicationname,
        'created_dt', LOCALTIMESTAMP, 'created_version', (SELECT s.codevalue FROM param s WHERE s.code = 'KSVersion'),
        'changed_user', NULL, 'changed_dt', NULL, 'changed_version', NULL)) r;
END
$$;

-- One application with what it holds (see the top); triggerselected: the ids of the events to
-- carry ("1,2,"), all of them when it lists none. oldepakid (the pak the application came
-- with) is not needed here.
CREATE FUNCTION transferapplicationksobjecttoksepak(newepakid int DEFAULT NULL, sourceapplicationid int DEFAULT NULL,
    sourceapplicationname text DEFAULT NULL, gstrapplicationname text DEFAULT NULL, triggerselected text DEFAULT NULL,
    oldepakid text DEFAULT NULL)
RETURNS void LANGUAGE plpgsql AS $$
DECLARE
    pak int := transferapplicationksobjecttoksepak.newepakid;
    app int := transferapplicationksobjecttoksepak.sourceapplicationid;
    chosen int[];
    nodes int[]; events int[]; reports int[]; webapis int[]; deliverables int[]; conns int[];
BEGIN
    PERFORM epak_link();
    WITH RECURSIVE sub (id, depth) AS (
        SELECT a.id, 0 FROM appslist a WHERE a.id = app AND a.icode = '0'
        UNION ALL
        SELECT a.id, s.depth + 1 FROM appslist a JOIN sub s ON a.owner_id = s.id WHERE s.depth < 64
    )
    SELECT array_agg(s.id) INTO nodes FROM sub s;
    IF nodes IS NULL THEN
        RAISE EXCEPTION 'The application % does not exist.', app;
    END IF;
    SELECT array_agg(x::int) INTO chosen
    FROM regexp_split_to_table(COALESCE(transferapplicationksobjecttoksepak.triggerselected, ''), '[^0-9]+') x WHERE x <> '';
    SELECT array_agg(e.id) INTO events FROM event e
    WHERE e.application_id = app AND (chosen IS NULL OR e.id = ANY (chosen));
    SELECT array_agg(r.id) INTO reports FROM report r WHERE r.application_id = app;
    SELECT array_agg(w.id) INTO webapis FROM webapi w WHERE w.application_id = app;
    SELECT array_agg(d.id) INTO deliverables FROM deliverable d WHERE d.event_id = ANY (events);
    SELECT array_agg(DISTINCT c) INTO conns FROM (
        SELECT a.connection_id FROM appslist a WHERE a.id = ANY (nodes)
        UNION SELECT q.connection_id FROM query q WHERE q.application_id = app
        UNION SELECT e.connection_id FROM event e WHERE e.id = ANY (events)
        UNION SELECT s.connection_id FROM script s WHERE s.application_id = app
        UNION SELECT r.connection_id FROM report r WHERE r.id = ANY (reports)
        UNION SELECT r.connection_id FROM subreport r WHERE r.report_id = ANY (reports)) u(c)
    WHERE c IS NOT NULL;

    PERFORM epak_export(pak, 'connection', conns);
    PERFORM epak_export(pak, 'connection_properties', ARRAY(SELECT p.id FROM connection_properties p WHERE p.connection_id = ANY (conns)));
    UPDATE ke.connection SET username = NULL, password = NULL, apiusername = NULL, apipassword = NULL WHERE id = ANY (conns);
    UPDATE ke.connection_properties SET value = NULL WHERE encrypted AND connection_id = ANY (conns);
    PERFORM epak_export(pak, 'appslist', nodes);
    PERFORM epak_export(pak, 'query', ARRAY(SELECT q.id FROM query q WHERE q.application_id = app));
    PERFORM epak_export(pak, 'script', ARRAY(SELECT s.id FROM script s WHERE s.application_id = app));
    PERFORM epak_export(pak, 'report', reports);
    PERFORM epak_export(pak, 'subreport', ARRAY(SELECT r.id FROM subreport r WHERE r.report_id = ANY (reports)));
    PERFORM epak_export(pak, 'webapi', webapis);
    PERFORM epak_export(pak, 'webapi_parameter', ARRAY(SELECT p.id FROM webapi_parameter p WHERE p.webapi_id = ANY (webapis)));
    PERFORM epak_export(pak, 'webapi_response', ARRAY(SELECT p.id FROM webapi_response p WHERE p.webapi_id = ANY (webapis)));
    PERFORM epak_export(pak, 'webapi_authorization', ARRAY(SELECT p.id FROM webapi_authorization p WHERE p.webapi_id = ANY (webapis)));
    PERFORM epak_export(pak, 'schedule', ARRAY(SELECT e.schedule_id FROM event e WHERE e.id = ANY (events)));
    PERFORM epak_export(pak, 'event', events);
    PERFORM epak_export(pak, 'event_trigger', ARRAY(SELECT t.id FROM event_trigger t WHERE t.event_id = ANY (events)));
    PERFORM epak_export(pak, 'event_file', ARRAY(SELECT f.id FROM event_file f WHERE f.section = 500 AND f.section_id = ANY (events)));
    PERFORM epak_export(pak, 'event_dependency', ARRAY(SELECT d.id FROM event_dependency d WHERE d.section = 500 AND d.section_id = ANY (events)));
    PERFORM epak_export(pak, 'report_deliverable', ARRAY(SELECT r.id FROM report_deliverable r WHERE r.section = 500 AND r.section_id = ANY (events)));
    PERFORM epak_export(pak, 'event_synergy', ARRAY(SELECT y.id FROM event_synergy y WHERE y.section = 500 AND y.section_id = ANY (events)));
    PERFORM epak_export(pak, 'deliverable', deliverables);
    PERFORM epak_export(pak, 'deliverable_param', ARRAY(SELECT p.id FROM deliverable_param p WHERE p.deliverable_id = ANY (deliverables)));
    PERFORM epak_export(pak, 'deliverable_detail', ARRAY(SELECT p.id FROM deliverable_detail p WHERE p.deliverable_id = ANY (deliverables)));
END
$$;

-- The report and script files of an application (the DAO reads each from disk).
CREATE FUNCTION getfilesforscriptandreportfromksobject(application_id int DEFAULT NULL)
RETURNS TABLE (owner_id int, filespec text, type int) LANGUAGE sql STABLE AS $$
    SELECT r.id, r.filespec, 1 FROM report r
    WHERE r.application_id = getfilesforscriptandreportfromksobject.application_id AND COALESCE(r.filespec, '') <> ''
    UNION ALL
    SELECT s.id, s.filespec, 2 FROM script s
    WHERE s.application_id = getfilesforscriptandreportfromksobject.application_id AND COALESCE(s.filespec, '') <> ''
$$;

CREATE FUNCTION transferfileksobjecttoksepak(id int DEFAULT NULL, owner_id int DEFAULT NULL, filename text DEFAULT NULL,
                                             type int DEFAULT NULL, content bytea DEFAULT NULL)
RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    PERFORM epak_link();
    INSERT INTO ke.epak_file (id, pid, type, filename, binobject)
    VALUES (transferfileksobjecttoksepak.id, transferfileksobjecttoksepak.owner_id, transferfileksobjecttoksepak.type,
            transferfileksobjecttoksepak.filename, transferfileksobjecttoksepak.content);
END
$$;

-- ---------------------------------------------------------------------------------------------
-- Install (KS_Epak -> KS_Object)

-- The pak installed: its header (vendor_type 1) and all its client connections. The switch
-- values (another connection, ODBC type or login for the pak's connections) come empty from the
-- code and change nothing.
CREATE FUNCTION transferepakandconnection(gstrepakswitchconnection text DEFAULT NULL, gstrepakswitchodbc text DEFAULT NULL,
    gstrepakswitchpassword text DEFAULT NULL, gstrepakswitchusername text DEFAULT NULL,
    gstrapplicationname text DEFAULT NULL, gstrksversion text DEFAULT NULL, INOUT newepakid int DEFAULT NULL)
LANGUAGE plpgsql AS $$
DECLARE
    who text := transferepakandconnection.gstrapplicationname;
BEGIN
    PERFORM epak_link(true);
    INSERT INTO epak
    SELECT r.* FROM (SELECT * FROM ke.epak k ORDER BY k.id DESC LIMIT 1) p
    CROSS JOIN LATERAL jsonb_populate_record(NULL::epak, to_jsonb(p) || jsonb_build_object(
        'id', nextval(pg_get_serial_sequence('epak', 'id')), 'vendor_type', 1, 'created_user', who,
        'created_dt', LOCALTIMESTAMP, 'changed_user', NULL, 'changed_dt', NULL, 'changed_version', NULL)) r
    RETURNING epak.id INTO newepakid;
    IF newepakid IS NULL THEN
        RAISE EXCEPTION 'There is no event pak to install: upload one first.';
    END IF;
    PERFORM epak_install(newepakid, 'connection', ARRAY(SELECT c.id FROM ke.connection c), '{}', who);
    PERFORM epak_install(newepakid, 'connection_properties', ARRAY(SELECT p.id FROM ke.connection_properties p),
                         '{"connection_id": "connection"}', who);
END
$$;

-- The pak's Synergy deliverables' XML, rewritten by the code before the install.
CREATE FUNCTION getsynergyxmlksepak()
RETURNS TABLE (id int, rsynxml text) LANGUAGE plpgsql AS $$
BEGIN
    PERFORM epak_link();
    RETURN QUERY SELECT y.id, y.rsynxml FROM ke.event_synergy y ORDER BY y.id;
END
$$;

CREATE FUNCTION updatesynergyxml_ksepak(id int DEFAULT NULL, rsynxml text DEFAULT NULL)
RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    PERFORM epak_link();
    UPDATE ke.event_synergy y SET rsynxml = updatesynergyxml_ksepak.rsynxml WHERE y.id = updatesynergyxml_ksepak.id;
END
$$;

-- One application of the pak: a new application named sourceapplicationname under the folder
-- targetapplicationid (0: the top) when createnewappforepak, else into the existing application
-- targetapplicationid; then what it holds.
CREATE FUNCTION transferapplication(newepakid int DEFAULT NULL, targetapplicationid int DEFAULT NULL,
    sourceapplicationid int DEFAULT NULL, sourceapplicationname text DEFAULT NULL,
    createnewappforepak boolean DEFAULT true, gstrapplicationname text DEFAULT NULL)
RETURNS void LANGUAGE plpgsql AS $$
DECLARE
    pak int := transferapplication.newepakid;
    src int := transferapplication.sourceapplicationid;
    target int := COALESCE(transferapplication.targetapplicationid, 0);
    who text := transferapplication.gstrapplicationname;
    app int;
    nodes int[]; events int[]; ids int[];
BEGIN
    PERFORM epak_link();
    IF NOT EXISTS (SELECT 1 FROM ke.appslist a WHERE a.id = src AND a.icode = '0') THEN
        RAISE EXCEPTION 'The application % is not in the event pak.', src;
    END IF;
    IF transferapplication.createnewappforepak THEN
        WITH RECURSIVE sub (id, depth) AS (
            SELECT src, 0
            UNION ALL
            SELECT a.id, s.depth + 1 FROM ke.appslist a JOIN sub s ON a.owner_id = s.id WHERE s.depth < 64
        )
        SELECT array_agg(s.id) INTO nodes FROM sub s;
        nodes := epak_install(pak, 'appslist', nodes, '{"connection_id": "connection"}', who);
        app := epak_new(pak, 'appslist', src);
        UPDATE appslist a
        SET owner_id = CASE WHEN a.id = app THEN target ELSE COALESCE(epak_new(pak, 'appslist', a.owner_id), app) END,
            description = CASE WHEN a.id = app THEN COALESCE(NULLIF(transferapplication.sourceapplicationname, ''), a.description)
                               ELSE a.description END
        WHERE a.id = ANY (nodes);
    ELSE
        IF NOT EXISTS (SELECT 1 FROM appslist a WHERE a.id = target AND a.icode = '0') THEN
            RAISE EXCEPTION 'The application % does not exist.', target;
        END IF;
        app := target;
        INSERT INTO epak_map (epak_id, tbl, old_id, new_id) VALUES (pak, 'appslist', src, app) ON CONFLICT DO NOTHING;
    END IF;

    PERFORM epak_install(pak, 'query', ARRAY(SELECT q.id FROM ke.query q WHERE q.application_id = src),
                         '{"application_id": "appslist", "connection_id": "connection"}', who);
    PERFORM epak_install(pak, 'script', ARRAY(SELECT s.id FROM ke.script s WHERE s.application_id = src),
                         '{"application_id": "appslist", "connection_id": "connection"}', who);
    PERFORM epak_install(pak, 'report', ARRAY(SELECT r.id FROM ke.report r WHERE r.application_id = src),
                         '{"application_id": "appslist", "connection_id": "connection"}', who);
    PERFORM epak_install(pak, 'subreport', ARRAY(SELECT r.id FROM ke.subreport r JOIN ke.report p ON p.id = r.report_id WHERE p.application_id = src),
                         '{"report_id": "report", "connection_id": "connection"}', who);
    ids := ARRAY(SELECT w.id FROM ke.webapi w WHERE w.application_id = src);
    PERFORM epak_install(pak, 'webapi', ids, '{"application_id": "appslist"}', who);
    PERFORM epak_install(pak, 'webapi_parameter', ARRAY(SELECT p.id FROM ke.webapi_parameter p WHERE p.webapi_id = ANY (ids)), '{"webapi_id": "webapi"}', who);
    PERFORM epak_install(pak, 'webapi_response', ARRAY(SELECT p.id FROM ke.webapi_response p WHERE p.webapi_id = ANY (ids)), '{"webapi_id": "webapi"}', who);
    PERFORM epak_install(pak, 'webapi_authorization', ARRAY(SELECT p.id FROM ke.webapi_authorization p WHERE p.webapi_id = ANY (ids)), '{"webapi_id": "webapi"}', who);

    events := ARRAY(SELECT e.id FROM ke.event e WHERE e.application_id = src);
    PERFORM epak_install(pak, 'schedule', ARRAY(SELECT e.schedule_id FROM ke.event e WHERE e.id = ANY (events)), '{}', who);
    PERFORM epak_install(pak, 'event', events,
                         '{"application_id": "appslist", "connection_id": "connection", "schedule_id": "schedule", "queryscript": "script"}', who);
    -- A trigger is a query, web API or Basic script (link_type Q, W, V).
    ids := epak_install(pak, 'event_trigger', ARRAY(SELECT t.id FROM ke.event_trigger t WHERE t.event_id = ANY (events)), '{"event_id": "event"}', who);
    UPDATE event_trigger t
    SET trigger_id = epak_new(pak, CASE t.link_type WHEN 'Q' THEN 'query' WHEN 'W' THEN 'webapi' WHEN 'V' THEN 'script' END, t.trigger_id)
    WHERE t.id = ANY (ids);
    PERFORM epak_install(pak, 'event_file', ARRAY(SELECT f.id FROM ke.event_file f WHERE f.section = 500 AND f.section_id = ANY (events)),
                         '{"section_id": "event"}', who);
    -- Dependencies and report deliverables whose event or report came with the pak.
    PERFORM epak_install(pak, 'event_dependency', ARRAY(SELECT d.id FROM ke.event_dependency d
                                                        WHERE d.section = 500 AND d.section_id = ANY (events)
                                                          AND epak_new(pak, 'event', d.sqlalert_id) IS NOT NULL),
                         '{"section_id": "event", "sqlalert_id": "event"}', who);
    PERFORM epak_install(pak, 'report_deliverable', ARRAY(SELECT r.id FROM ke.report_deliverable r
                                                          WHERE r.section = 500 AND r.section_id = ANY (events)
                                                            AND epak_new(pak, 'report', r.report_id) IS NOT NULL),
                         '{"section_id": "event", "report_id": "report"}', who);
    PERFORM epak_install(pak, 'event_synergy', ARRAY(SELECT y.id FROM ke.event_synergy y WHERE y.section = 500 AND y.section_id = ANY (events)),
                         '{"section_id": "event"}', who);
    -- A deliverable's target is an SMS provider (S, this installation's) or a web API (A).
    ids := ARRAY(SELECT d.id FROM ke.deliverable d WHERE d.event_id = ANY (events));
    PERFORM epak_install(pak, 'deliverable', ids, '{"event_id": "event"}', who);
    UPDATE deliverable d SET target_id = epak_new(pak, 'webapi', d.target_id)
    WHERE d.target_type = 'A' AND d.id IN (SELECT epak_new(pak, 'deliverable', i) FROM unnest(ids) i);
    PERFORM epak_install(pak, 'deliverable_param', ARRAY(SELECT p.id FROM ke.deliverable_param p WHERE p.deliverable_id = ANY (ids)),
                         '{"deliverable_id": "deliverable"}', who);
    PERFORM epak_install(pak, 'deliverable_detail', ARRAY(SELECT p.id FROM ke.deliverable_detail p WHERE p.deliverable_id = ANY (ids)),
                         '{"deliverable_id": "deliverable"}', who);
END
$$;

-- The pak's report and script files (the DAO writes them to the report and script folders).
CREATE FUNCTION getfilesforscriptandreportfromksepak()
RETURNS TABLE (owner_id int, filename text, type int, content bytea) LANGUAGE plpgsql AS $$
BEGIN
    PERFORM epak_link();
    RETURN QUERY SELECT f.pid, f.filename, f.type, f.binobject FROM ke.epak_file f ORDER BY f.id;
END
$$;

-- Where a file of the pak was written: the installed report (type 1) or script (type 2) whose id
-- in the pak is owner_id, of the pak installed last.
CREATE FUNCTION transferfileksepaktoksobject(type int DEFAULT NULL, owner_id int DEFAULT NULL, filespec text DEFAULT NULL)
RETURNS void LANGUAGE plpgsql AS $$
DECLARE
    pak int := (SELECT max(p.id) FROM epak p WHERE p.vendor_type = 1);
BEGIN
    IF transferfileksepaktoksobject.type = 1 THEN
        UPDATE report r SET filespec = transferfileksepaktoksobject.filespec
        WHERE r.id = epak_new(pak, 'report', transferfileksepaktoksobject.owner_id);
    ELSIF transferfileksepaktoksobject.type = 2 THEN
        UPDATE script s SET filespec = transferfileksepaktoksobject.filespec
        WHERE s.id = epak_new(pak, 'script', transferfileksepaktoksobject.owner_id);
    END IF;
END
$$;

-- The installed events and reports take their application's name and folder (as saving them in
-- the designer does); what an event tracked elsewhere is not carried, so it starts unchecked.
CREATE FUNCTION transferupdatedefaultvalues(newepakid int DEFAULT NULL, gstrapplicationname text DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
    UPDATE event e SET application = a.description, outline_id = a.owner_id, last_checked = NULL
    FROM appslist a WHERE a.id = e.application_id AND e.epak_id = transferupdatedefaultvalues.newepakid;
    UPDATE report r SET outline_id = a.owner_id
    FROM appslist a WHERE a.id = r.application_id AND r.epak_id = transferupdatedefaultvalues.newepakid;
$$;

-- Excel 2013 migration (excel -> excelnew report types): report formats are kept here as
-- ReportFormatEnum numbers, which have no old "excel" type to change.
CREATE FUNCTION updatereportexceltype()
RETURNS void LANGUAGE sql AS $$ $$;

-- What the user has to do after installing the pak installed last: the credentials its
-- connections arrived without, and the e-mail accounts, SMS providers and Synergy servers its
-- events name that this installation does not have.
CREATE FUNCTION geteventpakwarnings()
RETURNS TABLE (warning text) LANGUAGE sql STABLE AS $$
    WITH pak AS (SELECT max(p.id) AS id FROM epak p WHERE p.vendor_type = 1)
    SELECT w.warning FROM (
        SELECT 1 AS kind, c.description AS name,
               format('The connection "%s" has no %s: enter it before the events that use it run.', c.description, p.name) AS warning
        FROM pak JOIN connection c ON c.epak_id = pak.id JOIN connection_properties p ON p.connection_id = c.id
        WHERE p.encrypted AND COALESCE(p.value, '') = ''
        UNION ALL
        SELECT 2, e.description, format('The event "%s" sends e-mail through an account this installation does not have: choose its e-mail account.', e.description)
        FROM pak JOIN event e ON e.epak_id = pak.id
        WHERE e.email_id IS NOT NULL AND NOT EXISTS (SELECT 1 FROM email m WHERE m.id = e.email_id)
        UNION ALL
        SELECT 3, e.description, format('The event "%s" sends SMS through a provider this installation does not have: choose its SMS provider.', e.description)
        FROM pak JOIN event e ON e.epak_id = pak.id
        WHERE e.sms_id IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sms_provider m WHERE m.id = e.sms_id)
        UNION ALL
        SELECT 4, e.description, format('The event "%s" uses a Synergy server this installation does not have: choose its server.', e.description)
        FROM pak JOIN event e ON e.epak_id = pak.id
        WHERE e.es_id IS NOT NULL AND NOT EXISTS (SELECT 1 FROM es m WHERE m.id = e.es_id)
    ) w
    ORDER BY w.kind, lower(w.name), w.warning
$$;
