-- KS_Epak: the event pak being built (EventPakController's export) or installed (its upload, then
-- the migration), one pak at a time: every load starts from an empty database
-- (ep_cleanepakdatabase). KSEventPakDAO reads its tables whole (`SELECT * FROM [t]`, one JSON
-- document: the .epk file) and fills them back with SqlBulkCopy; KS_Object's transfer procedures
-- (ks_object/8A_epak.sql) copy rows between the two databases.
--
-- Tables:
--   epak       The pak's header (ks_object's epak columns): description, version, release date,
--              notes and the vendor's information.
--   epak_file  The report and script files the pak carries (KSEventPakDAO names these columns):
--              pid = the report or script (its id in the pak), type = KSEnum.ElementType
--              (1 report, 2 script), binobject = the file's bytes.
--   appslist, connection, ..., webapi_authorization
--              KS_Object's tables whose rows a pak carries, with KS_Object's columns: taken from
--              ks_object when this database is built (db-start.sh builds it after ks_object, and
--              again whenever ks_object's files change), without defaults, keys or NOT NULL. Rows
--              keep the ids they had where the pak was made; epak_id is the pak's id.
--
-- ks_object is reached here once, at build time, through postgres_fdw (the extension and the
-- right to use it come from db-start.sh; pgport and pgpassword are its psql variables).

SELECT current_user AS pguser \gset
CREATE SERVER ks_object FOREIGN DATA WRAPPER postgres_fdw OPTIONS (host '127.0.0.1', port :'pgport', dbname 'ks_object');
CREATE USER MAPPING FOR CURRENT_USER SERVER ks_object OPTIONS (user :'pguser', password :'pgpassword');
CREATE SCHEMA ko;
IMPORT FOREIGN SCHEMA public LIMIT TO (
    epak, appslist, connection, connection_properties, schedule, query, event, event_trigger, event_file,
    event_dependency, report_deliverable, deliverable, deliverable_param, deliverable_detail, event_synergy,
    script, report, subreport, webapi, webapi_parameter, webapi_response, webapi_authorization)
    FROM SERVER ks_object INTO ko OPTIONS (import_not_null 'false');
DO $$
DECLARE
    t text;
BEGIN
    FOR t IN SELECT c.relname FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace WHERE n.nspname = 'ko' LOOP
        EXECUTE format('CREATE TABLE public.%I (LIKE ko.%I)', t, t);
    END LOOP;
END
$$;
SET client_min_messages = warning;
DROP SCHEMA ko CASCADE;
DROP USER MAPPING FOR CURRENT_USER SERVER ks_object;
DROP SERVER ks_object;

CREATE TABLE epak_file (
    id        int,
    pid       int,
    type      int,
    filename  text,
    binobject bytea
);

-- Empties every table before a pak is built or loaded.
CREATE FUNCTION ep_cleanepakdatabase()
RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    EXECUTE (SELECT 'TRUNCATE ' || string_agg(format('%I', t.tablename), ', ') FROM pg_tables t WHERE t.schemaname = 'public');
END
$$;

-- The tables a pak file holds (GetAllDataTablesKsEpak exports each one).
CREATE FUNCTION gettablenamesepak()
RETURNS TABLE ("TABLE_NAME" varchar) LANGUAGE sql STABLE AS $$
    SELECT t.tablename::varchar FROM pg_tables t WHERE t.schemaname = 'public' ORDER BY t.tablename
$$;

-- The pak's header (GetEPakInformation).
CREATE FUNCTION ep_getepakinformation()
RETURNS TABLE (id int, description varchar, company text, contact_sales text, contact_sales_phone text,
               contact_sales_email text, contact_sales_website text, version varchar, release_dt timestamp,
               notes text, created_version varchar)
LANGUAGE sql STABLE AS $$
    SELECT p.id, p.description, p.company, p.contact_sales, p.contact_sales_phone, p.contact_sales_email,
           p.contact_sales_website, p.version, p.release_dt, p.notes, p.created_version
    FROM epak p ORDER BY p.id
$$;

-- The applications the pak carries (GetEPakApplicationList): what the user chooses to install.
CREATE FUNCTION ep_getapplicationinformation()
RETURNS TABLE (id int, description varchar) LANGUAGE sql STABLE AS $$
    SELECT a.id, a.description FROM appslist a WHERE a.icode = '0' ORDER BY lower(a.description), a.id
$$;
