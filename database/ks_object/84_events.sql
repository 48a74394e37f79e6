-- The event designer, part 2: event definitions (KSEventDAO, SynergyDAO's event rows), their
-- schedules (SchedulerDAO), the rows an event's tracking keeps, as the Web API's EventController,
-- JobStreamController and CopyPasteController call them. 84_library.sql holds the Basic scripts,
-- report and web API definitions, 84_subscribers.sql the subscribers and job streams; the tables
-- of all three are here.
--
-- Tables (beside schedule, event, out_sql of 70_service.sql and appslist, query, event_trigger of
-- 83_designer.sql, which gain columns below):
--   event               One row per event definition (section 500): the e-mail, webcast, SMS,
--                       create-file, run-program, submit-SQL and run-script deliverables are
--                       columns of it (the DAO reads them from the definition's row), as are the
--                       advanced subscribers (internal_*) and the specific delivers.
--   event_trigger       What starts an event: link_type 'Q' query, 'W' web API, 'V' Basic script;
--                       trigger_id is the query, web API or script.
--   event_file          The files a file deliverable copies (section 500, section_id = event).
--   event_dependency    The events an event waits for (section_id = the event, sqlalert_id = the
--                       event it depends on).
--   target              An event's standard subscribers: target_section 3000 users, 2000
--                       computers; a group is target_id (detail_id 0), one subscriber detail_id.
--   report_deliverable  Reports and charts an event produces, with the event's parameter values.
--   deliverable         Deliverables kept in rows: target_type 'S' SMS (target_id = provider),
--                       'A' web API call (target_id = web API); deliverable_param and
--                       deliverable_detail hold their parameters and texts.
--   event_synergy       Synergy workflow / document deliverables (kind tells them apart).
--   triggernumber, triggerdatetime, triggertiny, triggersmall, triggermedium, triggerbig
--                       The unique values an event has already triggered for (the event tracker);
--                       the DB module keeps them per unique type (ALMELIXHelper.TriggerTable).
--   script, report, subreport, webapi_parameter, webapi_response, subscriber_group, submapping
--                       see 84_library.sql and 84_subscribers.sql.
--
-- Users: nothing is filtered per user (loggedInUserID, selectedUserID, userid); every row counts
-- as selected.

-- ---------------------------------------------------------------------------------------------
-- Tables

ALTER TABLE event
    ADD COLUMN IF NOT EXISTS ukey varchar(64),
    ADD COLUMN IF NOT EXISTS epak_id int,
    ADD COLUMN IF NOT EXISTS application varchar(128),
    ADD COLUMN IF NOT EXISTS outline_id int,
    ADD COLUMN IF NOT EXISTS report_schedule boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS repeat boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS trigger_or_behavior boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS get_all_results boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS copy_files boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS copy_reports boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS queryscript int,
    ADD COLUMN IF NOT EXISTS usequeryscript boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS last_checked timestamp,
    ADD COLUMN IF NOT EXISTS subject text,
    ADD COLUMN IF NOT EXISTS message text,
    ADD COLUMN IF NOT EXISTS is_plain_text boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS email_reports boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS email_files boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS email_wait boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS email_id int,
    ADD COLUMN IF NOT EXISTS smtpfromname text,
    ADD COLUMN IF NOT EXISTS webcast_subject text,
    ADD COLUMN IF NOT EXISTS webcast_message text,
    ADD COLUMN IF NOT EXISTS webcast_files boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS webcast_reports boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS webcast_wait boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS webcast_expdays smallint,
    ADD COLUMN IF NOT EXISTS webcast_bgcolor varchar(1),
    ADD COLUMN IF NOT EXISTS webcast_use_email_text boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS sms_id int,
    ADD COLUMN IF NOT EXISTS sms_message text,
    ADD COLUMN IF NOT EXISTS sms_use_email_text boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS sms_wait boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS createfilespec text,
    ADD COLUMN IF NOT EXISTS createfileappend boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS createfileoverwrite boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS createfiledata text,
    ADD COLUMN IF NOT EXISTS submitsql text,
    ADD COLUMN IF NOT EXISTS runprogram text,
    ADD COLUMN IF NOT EXISTS runscript text,
    ADD COLUMN IF NOT EXISTS es_id int,
    ADD COLUMN IF NOT EXISTS internal_target_u text,
    ADD COLUMN IF NOT EXISTS internal_email_u boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS internal_copy_u boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS internal_fax_u boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS internal_webcast_u boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS internal_im_u boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS internal_sms_u boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS internal_target_g text,
    ADD COLUMN IF NOT EXISTS internal_email_g boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS internal_copy_g boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS internal_fax_g boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS internal_webcast_g boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS internal_im_g boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS internal_sms_g boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS include_cc_advanced_subscriber boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS include_bcc_advanced_subscriber boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS email_address text,
    ADD COLUMN IF NOT EXISTS email_cc text,
    ADD COLUMN IF NOT EXISTS email_bcc text,
    ADD COLUMN IF NOT EXISTS fax_number text,
    ADD COLUMN IF NOT EXISTS webcast_name text,
    ADD COLUMN IF NOT EXISTS sms_number text,
    ADD COLUMN IF NOT EXISTS report text,
    ADD COLUMN IF NOT EXISTS report_type text;
CREATE INDEX IF NOT EXISTS event_application ON event (application_id);

ALTER TABLE event_trigger
    ADD COLUMN IF NOT EXISTS ukey varchar(64),
    ADD COLUMN IF NOT EXISTS epak_id int,
    ADD COLUMN IF NOT EXISTS compare_value text,
    ADD COLUMN IF NOT EXISTS compare_operation text,
    ADD COLUMN IF NOT EXISTS compare_andor text;

CREATE TABLE event_file (
    id              serial PRIMARY KEY,
    ukey            varchar(64),
    epak_id         int,
    section         int NOT NULL DEFAULT 500,
    section_id      int NOT NULL,
    filename        text,
    description     text,
    ascii           boolean NOT NULL DEFAULT false,
    overwrite       boolean NOT NULL DEFAULT false,
    created_user    varchar(64),
    created_dt      timestamp DEFAULT LOCALTIMESTAMP,
    created_version varchar(32),
    changed_user    varchar(64),
    changed_dt      timestamp,
    changed_version varchar(32)
);
CREATE INDEX event_file_event ON event_file (section, section_id);

CREATE TABLE event_dependency (
    id              serial PRIMARY KEY,
    ukey            varchar(64),
    epak_id         int,
    section         int NOT NULL DEFAULT 500,
    section_id      int NOT NULL,
    sqlalert_id     int NOT NULL,
    created_user    varchar(64),
    created_dt      timestamp DEFAULT LOCALTIMESTAMP,
    created_version varchar(32)
);
CREATE INDEX event_dependency_event ON event_dependency (section, section_id);

CREATE TABLE target (
    id              serial PRIMARY KEY,
    epak_id         int,
    section         int NOT NULL DEFAULT 500,
    section_id      int NOT NULL,
    target_section  int NOT NULL,
    target_id       int NOT NULL DEFAULT 0,
    detail_id       int NOT NULL DEFAULT 0,
    copy            boolean NOT NULL DEFAULT false,
    email           boolean NOT NULL DEFAULT false,
    fax             boolean NOT NULL DEFAULT false,
    webcast         boolean NOT NULL DEFAULT false,
    im              boolean NOT NULL DEFAULT false,
    sms             boolean NOT NULL DEFAULT false,
    created_user    varchar(64),
    created_dt      timestamp DEFAULT LOCALTIMESTAMP,
    created_version varchar(32)
);
CREATE INDEX target_event ON target (section, section_id);

CREATE TABLE report_deliverable (
    id                 serial PRIMARY KEY,
    ukey               varchar(64),
    epak_id            int,
    section            int NOT NULL DEFAULT 500,
    section_id         int NOT NULL,
    report_id          int NOT NULL,
    parameter_names    text,
    parameter_values   text,
    parameter_types    text,
    parameter_defaults text,
    parameter_prompts  text,
    record_selection   text,
    output_style       int,
    created_user       varchar(64),
    created_dt         timestamp DEFAULT LOCALTIMESTAMP,
    created_version    varchar(32),
    changed_user       varchar(64),
    changed_dt         timestamp,
    changed_version    varchar(32)
);
CREATE INDEX report_deliverable_event ON report_deliverable (section, section_id);

CREATE TABLE deliverable (
    id              serial PRIMARY KEY,
    epak_id         int,
    event_id        int NOT NULL,
    sequence        int,
    target_id       int,
    target_type     char(1) NOT NULL,
    created_user    varchar(64),
    created_dt      timestamp DEFAULT LOCALTIMESTAMP,
    changed_user    varchar(64),
    changed_dt      timestamp
);
CREATE INDEX deliverable_event ON deliverable (event_id);
CREATE TABLE deliverable_param (
    id             serial PRIMARY KEY,
    deliverable_id int NOT NULL REFERENCES deliverable (id) ON DELETE CASCADE,
    type           text,
    name           text,
    value          text
);
CREATE TABLE deliverable_detail (
    id             serial PRIMARY KEY,
    deliverable_id int NOT NULL REFERENCES deliverable (id) ON DELETE CASCADE,
    section_id     int,
    data_type      int,
    value          text
);

CREATE TABLE event_synergy (
    id              serial PRIMARY KEY,
    epak_id         int,
    section         int NOT NULL DEFAULT 500,
    section_id      int NOT NULL,
    kind            varchar(32) NOT NULL,
    sequence        int,
    rsyntype        text,
    rsynxml         text,
    rsynbody        text,
    rsynreports     boolean NOT NULL DEFAULT false,
    rsynfiles       boolean NOT NULL DEFAULT false,
    created_user    varchar(64),
    created_dt      timestamp DEFAULT LOCALTIMESTAMP,
    created_version varchar(32),
    changed_user    varchar(64),
    changed_dt      timestamp,
    changed_version varchar(32)
);
CREATE INDEX event_synergy_event ON event_synergy (section, section_id);

-- Triggered unique values (one id sequence over the six tables: the tracker lists them together).
CREATE SEQUENCE trigger_item_id;
CREATE TABLE triggernumber (
    id          int PRIMARY KEY DEFAULT nextval('trigger_item_id'),
    sqlalert_id int NOT NULL,
    "unique"    text,
    first_dt    timestamp DEFAULT LOCALTIMESTAMP,
    last_dt     timestamp
);
CREATE TABLE triggerdatetime (LIKE triggernumber INCLUDING ALL);
CREATE TABLE triggertiny     (LIKE triggernumber INCLUDING ALL);
CREATE TABLE triggersmall    (LIKE triggernumber INCLUDING ALL);
CREATE TABLE triggermedium   (LIKE triggernumber INCLUDING ALL);
CREATE TABLE triggerbig      (LIKE triggernumber INCLUDING ALL);
CREATE VIEW trigger_item AS
    SELECT id, sqlalert_id, "unique", first_dt, last_dt FROM triggernumber
    UNION ALL SELECT id, sqlalert_id, "unique", first_dt, last_dt FROM triggerdatetime
    UNION ALL SELECT id, sqlalert_id, "unique", first_dt, last_dt FROM triggertiny
    UNION ALL SELECT id, sqlalert_id, "unique", first_dt, last_dt FROM triggersmall
    UNION ALL SELECT id, sqlalert_id, "unique", first_dt, last_dt FROM triggermedium
    UNION ALL SELECT id, sqlalert_id, "unique", first_dt, last_dt FROM triggerbig;

-- Basic scripts (BasicScriptDAO): columns_text lists the script's global variables (U+0001 after
-- each), the trigger's output variables.
CREATE TABLE script (
    id              serial PRIMARY KEY,
    ukey            varchar(64),
    epak_id         int,
    type            int,
    application_id  int,
    connection_id   int,
    name            text,
    description     text,
    filespec        text,
    unique_column   text,
    unique_type     int,
    columns_text    text,
    columns_type    text,
    notes           text,
    created_user    varchar(64),
    created_dt      timestamp DEFAULT LOCALTIMESTAMP,
    created_version varchar(32),
    changed_user    varchar(64),
    changed_dt      timestamp,
    changed_version varchar(32)
);
CREATE INDEX script_application ON script (application_id);

-- Report and chart definitions (ReportDAO): type 0 Crystal, 1 chart, 2 SSRS
-- (KSReportDefinitionBase.ReportTypes). A chart keeps its settings in parameter_types.
CREATE TABLE report (
    id                     serial PRIMARY KEY,
    ukey                   varchar(64),
    epak_id                int,
    outline_id             int,
    application_id         int,
    connection_id          int,
    type                   int NOT NULL DEFAULT 0,
    name                   text,
    description            text,
    filespec               text,
    printfilename          text,
    databasetype           int,
    reportserverid         int,
    parameter_names        text,
    parameter_types        text,
    parameter_defaults     text,
    parameter_prompts      text,
    discreteorrange        text,
    connections            text,
    keep_report_connection boolean NOT NULL DEFAULT false,
    created_user           varchar(64),
    created_dt             timestamp DEFAULT LOCALTIMESTAMP,
    created_version        varchar(32),
    changed_user           varchar(64),
    changed_dt             timestamp,
    changed_version        varchar(32)
);
CREATE INDEX report_application ON report (application_id);
CREATE TABLE subreport (
    id            serial PRIMARY KEY,
    report_id     int NOT NULL REFERENCES report (id) ON DELETE CASCADE,
    name          text,
    connection_id int
);

-- SSRS report servers: 80_webapi.sql created reportserver with the credentials.
ALTER TABLE reportserver
    ADD COLUMN IF NOT EXISTS notes text,
    ADD COLUMN IF NOT EXISTS domain text,
    ADD COLUMN IF NOT EXISTS created_user varchar(64),
    ADD COLUMN IF NOT EXISTS created_dt timestamp DEFAULT LOCALTIMESTAMP,
    ADD COLUMN IF NOT EXISTS created_version varchar(32),
    ADD COLUMN IF NOT EXISTS changed_user varchar(64),
    ADD COLUMN IF NOT EXISTS changed_dt timestamp,
    ADD COLUMN IF NOT EXISTS changed_version varchar(32);

-- Web API definitions (WebAPIDAO): 80_webapi.sql created webapi and webapi_authorization with the
-- credentials; parameters and response items are rows of their own.
ALTER TABLE webapi
    ADD COLUMN IF NOT EXISTS description text,
    ADD COLUMN IF NOT EXISTS application_id int,
    ADD COLUMN IF NOT EXISTS active boolean NOT NULL DEFAULT true,
    ADD COLUMN IF NOT EXISTS uri text,
    ADD COLUMN IF NOT EXISTS resource text,
    ADD COLUMN IF NOT EXISTS method varchar(16),
    ADD COLUMN IF NOT EXISTS format varchar(16),
    ADD COLUMN IF NOT EXISTS notes text,
    ADD COLUMN IF NOT EXISTS combine_json_request_body boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS ignore_response_code boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS use_json_template boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS json_body text,
    ADD COLUMN IF NOT EXISTS authorization_type smallint,
    ADD COLUMN IF NOT EXISTS created_user varchar(64),
    ADD COLUMN IF NOT EXISTS created_dt timestamp DEFAULT LOCALTIMESTAMP,
    ADD COLUMN IF NOT EXISTS created_version varchar(32),
    ADD COLUMN IF NOT EXISTS changed_user varchar(64),
    ADD COLUMN IF NOT EXISTS changed_dt timestamp,
    ADD COLUMN IF NOT EXISTS changed_version varchar(32);
ALTER TABLE webapi_authorization
    ADD COLUMN IF NOT EXISTS epak_id int,
    ADD COLUMN IF NOT EXISTS description text,
    ADD COLUMN IF NOT EXISTS isruntimeparam boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS created_user varchar(64),
    ADD COLUMN IF NOT EXISTS created_dt timestamp DEFAULT LOCALTIMESTAMP,
    ADD COLUMN IF NOT EXISTS created_version varchar(32),
    ADD COLUMN IF NOT EXISTS changed_user varchar(64),
    ADD COLUMN IF NOT EXISTS changed_dt timestamp,
    ADD COLUMN IF NOT EXISTS changed_version varchar(32);
CREATE TABLE webapi_parameter (
    id              serial PRIMARY KEY,
    epak_id         int,
    webapi_id       int NOT NULL REFERENCES webapi (id) ON DELETE CASCADE,
    description     text,
    parameter_type  text,
    name            text,
    value           text,
    isruntimeparam  boolean NOT NULL DEFAULT false,
    created_user    varchar(64),
    created_dt      timestamp DEFAULT LOCALTIMESTAMP,
    created_version varchar(32),
    changed_user    varchar(64),
    changed_dt      timestamp,
    changed_version varchar(32)
);
CREATE TABLE webapi_response (
    id              serial PRIMARY KEY,
    epak_id         int,
    webapi_id       int NOT NULL REFERENCES webapi (id) ON DELETE CASCADE,
    name            text,
    jpath           text,
    data_type       int,
    unique_column   text,
    tracked         boolean NOT NULL DEFAULT false,
    created_user    varchar(64),
    created_dt      timestamp DEFAULT LOCALTIMESTAMP,
    created_version varchar(32),
    changed_user    varchar(64),
    changed_dt      timestamp,
    changed_version varchar(32)
);

-- The subscribers' tree (SubscriberDAO): section 1000 the root, 2000 computer folders ('0') and
-- groups, 3000 user folders ('0') and groups; the "C" and "U" nodes under the root are the
-- Computers and Users tops. owner_id is the parent node. A user group can be filled from a
-- client query (mapping_id: submapping).
CREATE TABLE subscriber_group (
    id              serial PRIMARY KEY,
    ukey            varchar(64),
    epak_id         int,
    lookup          text,
    owner_id        int NOT NULL DEFAULT 0,
    section         int NOT NULL,
    icode           varchar(2),
    description     text,
    connection_id   int,
    end_node        int,
    detail_id       int,
    level           int,
    mapping_id      int,
    created_user    varchar(64),
    created_dt      timestamp DEFAULT LOCALTIMESTAMP,
    created_version varchar(32),
    changed_user    varchar(64),
    changed_dt      timestamp,
    changed_version varchar(32)
);
INSERT INTO subscriber_group (id, owner_id, section, icode, description, created_user, created_version) VALUES
    (1, 0, 1000, 'A', 'Subscribers', 'install', '2018.10.0'),
    (2, 1, 2000, 'C', 'C', 'install', '2018.10.0'),
    (3, 1, 3000, 'U', 'U', 'install', '2018.10.0');
DO $$ BEGIN PERFORM setval(pg_get_serial_sequence('subscriber_group', 'id'), (SELECT max(id) FROM subscriber_group)); END $$;

-- Subscriber users and computers: 80_webapi.sql created "user" and computer with the FTP
-- credentials. outline_owner_id is the group (subscriber_group.id).
ALTER TABLE "user"
    ADD COLUMN IF NOT EXISTS ukey varchar(64),
    ADD COLUMN IF NOT EXISTS epak_id int,
    ADD COLUMN IF NOT EXISTS lookup text,
    ADD COLUMN IF NOT EXISTS outline_owner_id int,
    ADD COLUMN IF NOT EXISTS "group" text,
    ADD COLUMN IF NOT EXISTS last text,
    ADD COLUMN IF NOT EXISTS first text,
    ADD COLUMN IF NOT EXISTS name text,
    ADD COLUMN IF NOT EXISTS title text,
    ADD COLUMN IF NOT EXISTS company text,
    ADD COLUMN IF NOT EXISTS phone text,
    ADD COLUMN IF NOT EXISTS webcast_name1 text,
    ADD COLUMN IF NOT EXISTS webcast_name2 text,
    ADD COLUMN IF NOT EXISTS webcast_days text,
    ADD COLUMN IF NOT EXISTS webcaster_id1 int,
    ADD COLUMN IF NOT EXISTS webcaster_id2 int,
    ADD COLUMN IF NOT EXISTS active boolean NOT NULL DEFAULT true,
    ADD COLUMN IF NOT EXISTS page_default int,
    ADD COLUMN IF NOT EXISTS page_emergency int,
    ADD COLUMN IF NOT EXISTS email_default int,
    ADD COLUMN IF NOT EXISTS email_emergency int,
    ADD COLUMN IF NOT EXISTS webcast_default int,
    ADD COLUMN IF NOT EXISTS webcast_emergency int,
    ADD COLUMN IF NOT EXISTS fax_default int,
    ADD COLUMN IF NOT EXISTS fax_emergency int,
    ADD COLUMN IF NOT EXISTS printer_default int,
    ADD COLUMN IF NOT EXISTS printer_emergency int,
    ADD COLUMN IF NOT EXISTS copy_default int,
    ADD COLUMN IF NOT EXISTS copy_emergency int,
    ADD COLUMN IF NOT EXISTS ipaddress text,
    ADD COLUMN IF NOT EXISTS computername text,
    ADD COLUMN IF NOT EXISTS email_address1 text,
    ADD COLUMN IF NOT EXISTS email_address2 text,
    ADD COLUMN IF NOT EXISTS email_days text,
    ADD COLUMN IF NOT EXISTS pager_id1 int,
    ADD COLUMN IF NOT EXISTS pager_id2 int,
    ADD COLUMN IF NOT EXISTS pager_pin1 text,
    ADD COLUMN IF NOT EXISTS pager_pin2 text,
    ADD COLUMN IF NOT EXISTS pager_days text,
    ADD COLUMN IF NOT EXISTS pager_id1_alt text,
    ADD COLUMN IF NOT EXISTS pager_id2_alt text,
    ADD COLUMN IF NOT EXISTS fax1 text,
    ADD COLUMN IF NOT EXISTS fax2 text,
    ADD COLUMN IF NOT EXISTS fax_days text,
    ADD COLUMN IF NOT EXISTS printer text,
    ADD COLUMN IF NOT EXISTS printer_days text,
    ADD COLUMN IF NOT EXISTS copy1 text,
    ADD COLUMN IF NOT EXISTS copy2 text,
    ADD COLUMN IF NOT EXISTS copy_days text,
    ADD COLUMN IF NOT EXISTS copy1_type text,
    ADD COLUMN IF NOT EXISTS copy2_type text,
    ADD COLUMN IF NOT EXISTS im_id1 int,
    ADD COLUMN IF NOT EXISTS im_id2 int,
    ADD COLUMN IF NOT EXISTS im_username1 text,
    ADD COLUMN IF NOT EXISTS im_username2 text,
    ADD COLUMN IF NOT EXISTS im_days text,
    ADD COLUMN IF NOT EXISTS im_id1_alt text,
    ADD COLUMN IF NOT EXISTS im_id2_alt text,
    ADD COLUMN IF NOT EXISTS sms_phone_number1 text,
    ADD COLUMN IF NOT EXISTS sms_phone_number2 text,
    ADD COLUMN IF NOT EXISTS sms_days text,
    ADD COLUMN IF NOT EXISTS mapping_id int,
    ADD COLUMN IF NOT EXISTS created_user varchar(64),
    ADD COLUMN IF NOT EXISTS created_dt timestamp DEFAULT LOCALTIMESTAMP,
    ADD COLUMN IF NOT EXISTS created_version varchar(32),
    ADD COLUMN IF NOT EXISTS changed_user varchar(64),
    ADD COLUMN IF NOT EXISTS changed_dt timestamp,
    ADD COLUMN IF NOT EXISTS changed_version varchar(32);
ALTER TABLE computer
    ADD COLUMN IF NOT EXISTS ukey varchar(64),
    ADD COLUMN IF NOT EXISTS epak_id int,
    ADD COLUMN IF NOT EXISTS lookup text,
    ADD COLUMN IF NOT EXISTS computername text,
    ADD COLUMN IF NOT EXISTS description text,
    ADD COLUMN IF NOT EXISTS "group" text,
    ADD COLUMN IF NOT EXISTS ipaddress text,
    ADD COLUMN IF NOT EXISTS outline_owner_id int,
    ADD COLUMN IF NOT EXISTS active boolean NOT NULL DEFAULT true,
    ADD COLUMN IF NOT EXISTS copy1 text,
    ADD COLUMN IF NOT EXISTS copy2 text,
    ADD COLUMN IF NOT EXISTS copy_days text,
    ADD COLUMN IF NOT EXISTS copy1_type text,
    ADD COLUMN IF NOT EXISTS copy2_type text,
    ADD COLUMN IF NOT EXISTS created_user varchar(64),
    ADD COLUMN IF NOT EXISTS created_dt timestamp DEFAULT LOCALTIMESTAMP,
    ADD COLUMN IF NOT EXISTS created_version varchar(32),
    ADD COLUMN IF NOT EXISTS changed_user varchar(64),
    ADD COLUMN IF NOT EXISTS changed_dt timestamp,
    ADD COLUMN IF NOT EXISTS changed_version varchar(32);

-- Subscriber mappings (a user group filled from a client query: sqlobject_id is the query,
-- mapping the subscriber fields and the query columns they take) and job streams (mapping_type
-- 'JobStream': mapping lists the events in their order), kept in one table as the DAOs save both
-- through saveSubscriberMapping.
CREATE TABLE submapping (
    id              serial PRIMARY KEY,
    description     text,
    active          boolean NOT NULL DEFAULT true,
    sqlobject_id    int,
    mapping         text,
    mapping_type    text,
    notes           text,
    created_user    varchar(64),
    created_dt      timestamp DEFAULT LOCALTIMESTAMP,
    created_version varchar(32),
    changed_user    varchar(64),
    changed_dt      timestamp,
    changed_version varchar(32)
);

-- ---------------------------------------------------------------------------------------------
-- Shared helpers

-- The ids of a table-valued parameter of one int column ([[1],[2]]).
CREATE FUNCTION designer_ids(ids jsonb)
RETURNS int[] LANGUAGE sql IMMUTABLE AS $$
    SELECT COALESCE(array_agg((r->>0)::int), '{}') FROM jsonb_array_elements(COALESCE(ids, '[]'::jsonb)) r
$$;

-- The portal user's name for a user id (created_user of the copies).
CREATE FUNCTION designer_user_name(userid int)
RETURNS varchar LANGUAGE sql STABLE AS $$
    SELECT a.username::varchar FROM admin a WHERE a.id = userid
$$;

-- ---------------------------------------------------------------------------------------------
-- Schedules

CREATE FUNCTION getlistofschedules()
RETURNS TABLE (id int, description text, active boolean, frequency varchar, annual_day int, week_day int,
               month_day int, daily_time timestamp, annual_dt timestamp, minutes int, days varchar,
               months varchar, first_dt timestamp, start_time timestamp, end_time timestamp, notes text,
               notes_show text, created_dt timestamp, created_user varchar, changed_dt timestamp,
               changed_user varchar, created_version varchar, changed_version varchar)
LANGUAGE sql STABLE AS $$
    SELECT s.id, s.description, s.active, s.frequency, s.annual_day, s.week_day, s.month_day, s.daily_time,
           s.annual_dt, s.minutes, s.days, s.months, s.first_dt, s.start_time, s.end_time, s.notes,
           s.notes_show, s.created_dt, s.created_user, s.changed_dt, s.changed_user, s.created_version,
           s.changed_version
    FROM schedule s ORDER BY lower(s.description), s.id
$$;

CREATE FUNCTION getscheduledetailsforui(id int DEFAULT NULL)
RETURNS TABLE (id int, description text, active boolean, frequency varchar, annual_day int, week_day int,
               month_day int, daily_time timestamp, annual_dt timestamp, minutes int, days varchar,
               months varchar, first_dt timestamp, start_time timestamp, end_time timestamp, notes text,
               notes_show text, created_dt timestamp, created_user varchar, changed_dt timestamp,
               changed_user varchar, created_version varchar, changed_version varchar)
LANGUAGE sql STABLE AS $$
    SELECT s.id, s.description, s.active, s.frequency, s.annual_day, s.week_day, s.month_day, s.daily_time,
           s.annual_dt, s.minutes, s.days, s.months, s.first_dt, s.start_time, s.end_time, s.notes,
           s.notes_show, s.created_dt, s.created_user, s.changed_dt, s.changed_user, s.created_version,
           s.changed_version
    FROM schedule s WHERE s.id = getscheduledetailsforui.id
$$;

-- Inserts (isNew) or updates a schedule; the scalar is its id (the DAO casts it to int).
CREATE FUNCTION saveupdateschedule(isnew boolean DEFAULT true, id int DEFAULT NULL, ukey text DEFAULT NULL,
                                   epak_id int DEFAULT NULL, active boolean DEFAULT true,
                                   description text DEFAULT NULL, frequency text DEFAULT NULL,
                                   annual_day int DEFAULT NULL, annual_dt timestamp DEFAULT NULL,
                                   month_day int DEFAULT NULL, week_day int DEFAULT NULL,
                                   daily_time timestamp DEFAULT NULL, minutes int DEFAULT NULL,
                                   days text DEFAULT NULL, months text DEFAULT NULL,
                                   first_dt timestamp DEFAULT NULL, start_time timestamp DEFAULT NULL,
                                   end_time timestamp DEFAULT NULL, runtime text DEFAULT NULL,
                                   notes text DEFAULT NULL, notes_show text DEFAULT NULL,
                                   username text DEFAULT NULL, ksversion text DEFAULT NULL)
RETURNS int LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    sched_id int;
BEGIN
    IF saveupdateschedule.isnew OR COALESCE(saveupdateschedule.id, 0) <= 0 THEN
        INSERT INTO schedule (ukey, epak_id, active, description, frequency, annual_day, annual_dt, month_day,
                              week_day, daily_time, minutes, days, months, first_dt, start_time, end_time,
                              runtime, notes, notes_show, created_user, created_version)
        VALUES (NULLIF(saveupdateschedule.ukey, ''), NULLIF(saveupdateschedule.epak_id, 0),
                COALESCE(saveupdateschedule.active, true), saveupdateschedule.description,
                saveupdateschedule.frequency, saveupdateschedule.annual_day, saveupdateschedule.annual_dt,
                saveupdateschedule.month_day, saveupdateschedule.week_day, saveupdateschedule.daily_time,
                saveupdateschedule.minutes, saveupdateschedule.days, saveupdateschedule.months,
                saveupdateschedule.first_dt, saveupdateschedule.start_time, saveupdateschedule.end_time,
                saveupdateschedule.runtime, saveupdateschedule.notes, saveupdateschedule.notes_show,
                saveupdateschedule.username, saveupdateschedule.ksversion)
        RETURNING schedule.id INTO sched_id;
    ELSE
        UPDATE schedule s
        SET active = COALESCE(saveupdateschedule.active, true), description = saveupdateschedule.description,
            frequency = saveupdateschedule.frequency, annual_day = saveupdateschedule.annual_day,
            annual_dt = saveupdateschedule.annual_dt, month_day = saveupdateschedule.month_day,
            week_day = saveupdateschedule.week_day, daily_time = saveupdateschedule.daily_time,
            minutes = saveupdateschedule.minutes, days = saveupdateschedule.days,
            months = saveupdateschedule.months, first_dt = saveupdateschedule.first_dt,
            start_time = saveupdateschedule.start_time, end_time = saveupdateschedule.end_time,
            runtime = saveupdateschedule.runtime, notes = saveupdateschedule.notes,
            notes_show = saveupdateschedule.notes_show, changed_user = saveupdateschedule.username,
            changed_dt = LOCALTIMESTAMP, changed_version = saveupdateschedule.ksversion
        WHERE s.id = saveupdateschedule.id
        RETURNING s.id INTO sched_id;
        IF sched_id IS NULL THEN
            RAISE EXCEPTION 'The schedule % does not exist.', saveupdateschedule.id;
        END IF;
    END IF;
    RETURN sched_id;
END
$$;

-- A schedule still used by an event is not deleted (the event would lose its times): the count
-- is then 0.
CREATE FUNCTION deleteschedule(id int DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH d AS (DELETE FROM schedule s WHERE s.id = deleteschedule.id
                 AND NOT EXISTS (SELECT 1 FROM event e WHERE e.schedule_id = s.id) RETURNING 1)
    SELECT count(*)::int FROM d
$$;

-- ---------------------------------------------------------------------------------------------
-- Event definitions: lists and lookups

-- The events of an application (all events when no application is given, as the job streams
-- list them). Schedule is the schedule's description.
CREATE FUNCTION getlistofevents(app_id int DEFAULT NULL)
RETURNS TABLE ("ID" int, "Description" text, "Priority" int, "Schedule" text, active boolean)
LANGUAGE sql STABLE AS $$
    SELECT e.id, e.description, e.priority, s.description, e.active
    FROM event e LEFT JOIN schedule s ON s.id = e.schedule_id
    WHERE COALESCE(getlistofevents.app_id, 0) <= 0 OR e.application_id = getlistofevents.app_id
    ORDER BY lower(e.description), e.id
$$;

-- The events as seen from a sender e-mail account: emailSub 1 where the account sends the event.
CREATE FUNCTION geteventsbyuserid(user_id int DEFAULT NULL, email_id int DEFAULT NULL)
RETURNS TABLE ("EventID" int, description text, application varchar, active boolean, "emailSub" int)
LANGUAGE sql STABLE AS $$
    SELECT e.id, e.description, a.description, e.active,
           CASE WHEN e.email_id = geteventsbyuserid.email_id THEN 1 ELSE 0 END
    FROM event e LEFT JOIN appslist a ON a.id = e.application_id
    ORDER BY lower(e.description), e.id
$$;

-- Whether another event already has the lookup (an empty lookup never clashes); a bit scalar.
CREATE FUNCTION existduplicateeventlookup(eventid int DEFAULT NULL, lookupkey text DEFAULT NULL)
RETURNS TABLE (result boolean) LANGUAGE sql STABLE AS $$
    SELECT EXISTS (SELECT 1 FROM event e
                   WHERE COALESCE(trim(existduplicateeventlookup.lookupkey), '') <> ''
                     AND lower(trim(e.lookup)) = lower(trim(existduplicateeventlookup.lookupkey))
                     AND e.id <> COALESCE(existduplicateeventlookup.eventid, -1))
$$;

CREATE FUNCTION geteventidbylookup(lookup text DEFAULT NULL)
RETURNS TABLE ("ID" int) LANGUAGE sql STABLE AS $$
    SELECT e.id FROM event e
    WHERE lower(trim(e.lookup)) = lower(trim(geteventidbylookup.lookup)) AND COALESCE(trim(e.lookup), '') <> ''
    ORDER BY e.id LIMIT 1
$$;

-- The events of a job stream, in the order of the ids given.
CREATE FUNCTION geteventsforjobstream(idstoretrieve jsonb DEFAULT NULL)
RETURNS TABLE ("ID" int, description text, application varchar, active boolean)
LANGUAGE sql STABLE AS $$
    SELECT e.id, e.description, a.description, e.active
    FROM unnest(designer_ids(geteventsforjobstream.idstoretrieve)) WITH ORDINALITY AS i(id, n)
    JOIN event e ON e.id = i.id
    LEFT JOIN appslist a ON a.id = e.application_id
    ORDER BY i.n
$$;

-- Rows while the event has a run not yet done (pending: not complete, status 0).
CREATE FUNCTION getpendingevent(eventid int DEFAULT NULL)
RETURNS TABLE (id int, section_id int, status int, created_dt timestamp)
LANGUAGE sql STABLE AS $$
    SELECT o.id, o.section_id, o.status, o.created_dt FROM out_sql o
    WHERE o.section = 500 AND o.section_id = getpendingevent.eventid AND NOT o.complete AND o.status = 0
    ORDER BY o.id
$$;

-- ---------------------------------------------------------------------------------------------
-- Event definitions: reading one (getEventDefinition and its family, run on one MARS connection)

CREATE FUNCTION geteventdefinition(event_id int DEFAULT NULL)
RETURNS TABLE (id int, description text, lookup varchar, priority int, active boolean, copy_reports boolean,
               repeat boolean, trigger_or_behavior boolean, get_all_results boolean, reuse boolean,
               notes text, created_dt timestamp, created_user varchar, changed_dt timestamp,
               changed_user varchar, created_version varchar, changed_version varchar,
               application_id int, application varchar, connection_id int, "LastChecked" timestamp,
               usequeryscript boolean, copy_files boolean,
               subject text, message text, is_plain_text boolean, email_reports boolean, email_wait boolean,
               email_files boolean, email_id int, email_desc varchar, smtpfromname text,
               sms_id int, sms_wait boolean,
               webcast_subject text, webcast_message text, webcast_files boolean, webcast_reports boolean,
               webcast_wait boolean, webcast_expdays smallint, webcast_bgcolor varchar,
               webcast_use_email_text boolean,
               createfilespec text, createfileappend boolean, createfileoverwrite boolean, createfiledata text,
               runprogram text, submitsql text, runscript text,
               internal_target_u text, internal_email_u boolean, internal_copy_u boolean, internal_fax_u boolean,
               internal_webcast_u boolean, internal_im_u boolean, internal_sms_u boolean,
               internal_target_g text, internal_email_g boolean, internal_copy_g boolean, internal_fax_g boolean,
               internal_webcast_g boolean, internal_im_g boolean, internal_sms_g boolean,
               email_address text, email_cc text, email_bcc text, include_cc_advanced_subscriber boolean,
               include_bcc_advanced_subscriber boolean, webcast_name text, sms_number text,
               schedule_type int, schedule_id int, sc_desc text, sc_active boolean, sc_freq varchar,
               sc_annual_day int, sc_week_day int, sc_month_day int, sc_daily_time timestamp,
               sc_annual_dt timestamp, sc_minutes int, sc_days varchar, sc_months varchar,
               sc_first_dt timestamp, sc_start_time timestamp, sc_end_time timestamp, sc_notes text,
               sc_notes_show text, sc_created_dt timestamp, sc_created_user varchar,
               sc_changed_dt timestamp, sc_changed_user varchar, sc_created_version varchar,
               sc_changed_version varchar, holidays boolean, unique_column text, unique_type int)
LANGUAGE sql STABLE AS $$
    SELECT e.id, e.description, e.lookup, e.priority, e.active, e.copy_reports, e.repeat, e.trigger_or_behavior,
           e.get_all_results, e.reuse, e.notes, e.created_dt, e.created_user, e.changed_dt, e.changed_user,
           e.created_version, e.changed_version, e.application_id, a.description, a.connection_id,
           e.last_checked, e.usequeryscript, e.copy_files,
           e.subject, e.message, e.is_plain_text, e.email_reports, e.email_wait, e.email_files, e.email_id,
           m.description, e.smtpfromname, e.sms_id, e.sms_wait,
           e.webcast_subject, e.webcast_message, e.webcast_files, e.webcast_reports, e.webcast_wait,
           e.webcast_expdays, e.webcast_bgcolor, e.webcast_use_email_text,
           e.createfilespec, e.createfileappend, e.createfileoverwrite, e.createfiledata,
           e.runprogram, e.submitsql, e.runscript,
           e.internal_target_u, e.internal_email_u, e.internal_copy_u, e.internal_fax_u, e.internal_webcast_u,
           e.internal_im_u, e.internal_sms_u,
           e.internal_target_g, e.internal_email_g, e.internal_copy_g, e.internal_fax_g, e.internal_webcast_g,
           e.internal_im_g, e.internal_sms_g,
           e.email_address, e.email_cc, e.email_bcc, e.include_cc_advanced_subscriber,
           e.include_bcc_advanced_subscriber, e.webcast_name, e.sms_number,
           e.schedule_type, e.schedule_id, s.description, s.active, s.frequency, s.annual_day, s.week_day,
           s.month_day, s.daily_time, s.annual_dt, s.minutes, s.days, s.months, s.first_dt, s.start_time,
           s.end_time, s.notes, s.notes_show, s.created_dt, s.created_user, s.changed_dt, s.changed_user,
           s.created_version, s.changed_version, e.holidays, e.unique_column, e.unique_type
    FROM event e
    LEFT JOIN appslist a ON a.id = e.application_id
    LEFT JOIN schedule s ON s.id = e.schedule_id
    LEFT JOIN email m ON m.id = e.email_id
    WHERE e.id = geteventdefinition.event_id
$$;

-- The deliverables kept in rows (SMS 'S', web API 'A'), in their order.
CREATE FUNCTION geteventdeliverables(event_id int DEFAULT NULL)
RETURNS TABLE (deliverable_id int, target_type varchar, target_id int, sequence int)
LANGUAGE sql STABLE AS $$
    SELECT d.id, d.target_type::varchar, d.target_id, d.sequence FROM deliverable d
    WHERE d.event_id = geteventdeliverables.event_id
    ORDER BY d.sequence, d.id
$$;

-- A deliverable's texts in the order saved (the SMS message is the second).
CREATE FUNCTION getdeliverabledetails(deliverable_id int DEFAULT NULL)
RETURNS TABLE (id int, deliverable_id int, section_id int, data_type int, value text)
LANGUAGE sql STABLE AS $$
    SELECT t.id, t.deliverable_id, t.section_id, t.data_type, t.value FROM deliverable_detail t
    WHERE t.deliverable_id = getdeliverabledetails.deliverable_id ORDER BY t.id
$$;

CREATE FUNCTION getdeliverableparams(deliverable_id int DEFAULT NULL)
RETURNS TABLE (id int, type text, name text, value text)
LANGUAGE sql STABLE AS $$
    SELECT p.id, p.type, p.name, p.value FROM deliverable_param p
    WHERE p.deliverable_id = getdeliverableparams.deliverable_id ORDER BY p.id
$$;

CREATE FUNCTION geteventdeffiles(event_id int DEFAULT NULL)
RETURNS TABLE (id int, description text, filename text, ascii boolean, overwrite boolean)
LANGUAGE sql STABLE AS $$
    SELECT f.id, f.description, f.filename, f.ascii, f.overwrite FROM event_file f
    WHERE f.section = 500 AND f.section_id = geteventdeffiles.event_id ORDER BY f.id
$$;

-- The Basic scripts a run-script deliverable runs (the ids of the event's runscript column).
CREATE FUNCTION getrunbasicscriptsofeventaction(list jsonb DEFAULT NULL)
RETURNS TABLE (id int, name text, description text, filespec text)
LANGUAGE sql STABLE AS $$
    SELECT s.id, s.name, s.description, s.filespec
    FROM unnest(designer_ids(getrunbasicscriptsofeventaction.list)) WITH ORDINALITY AS i(id, n)
    JOIN script s ON s.id = i.id
    ORDER BY i.n
$$;

-- The reports and charts the event produces. For a chart, parameter_types is the chart's own
-- settings (its type) and the event's values come as lastpnames / reportparamTypes /
-- reportparamPrompts.
CREATE FUNCTION geteventreportscharts(event_id int DEFAULT NULL)
RETURNS TABLE (reportparamid int, id int, type int, name text, description text, databasetype int,
               application varchar, parameter_names text, parameter_types text, parameter_prompts text,
               parameter_values text, parameter_defaults text, lastpnames text, "reportparamTypes" text,
               "reportparamPrompts" text, "discreteOrRange" text, output_style int, printfilename text)
LANGUAGE sql STABLE AS $$
    SELECT d.id, r.id, r.type, r.name, r.description, r.databasetype, a.description, d.parameter_names,
           CASE WHEN r.type = 1 THEN r.parameter_types ELSE d.parameter_types END, d.parameter_prompts,
           d.parameter_values, d.parameter_defaults, d.parameter_names, d.parameter_types, d.parameter_prompts,
           r.discreteorrange, d.output_style, r.printfilename
    FROM report_deliverable d
    JOIN report r ON r.id = d.report_id
    LEFT JOIN appslist a ON a.id = r.application_id
    WHERE d.section = 500 AND d.section_id = geteventreportscharts.event_id
    ORDER BY d.id
$$;

CREATE FUNCTION geteventwebapideliverables(event_id int DEFAULT NULL)
RETURNS TABLE (deliverable_id int, id int, description text, uri text, resource text, method varchar,
               format varchar, application varchar)
LANGUAGE sql STABLE AS $$
    SELECT d.id, w.id, w.description, w.uri, w.resource, w.method, w.format, a.description
    FROM deliverable d
    JOIN webapi w ON w.id = d.target_id
    LEFT JOIN appslist a ON a.id = w.application_id
    WHERE d.event_id = geteventwebapideliverables.event_id AND d.target_type = 'A'
    ORDER BY d.sequence, d.id
$$;

-- Synergy workflow ('Synergy Workflow') or document ('Synergy Document') deliverables.
CREATE FUNCTION geteventsynergyworkflowlist(event_id int DEFAULT NULL, type text DEFAULT NULL)
RETURNS TABLE (id int, rsyntype text, rsynxml text, rsyntext text, rsynreports boolean, rsynfiles boolean,
               es_id int)
LANGUAGE sql STABLE AS $$
    SELECT y.id, y.rsyntype, y.rsynxml, y.rsynbody, y.rsynreports, y.rsynfiles, e.es_id
    FROM event_synergy y JOIN event e ON e.id = y.section_id
    WHERE y.section = 500 AND y.section_id = geteventsynergyworkflowlist.event_id
      AND lower(y.kind) = lower(COALESCE(geteventsynergyworkflowlist.type, 'Synergy Workflow'))
    ORDER BY y.sequence, y.id
$$;

CREATE FUNCTION geteventdependencies(event_id int DEFAULT NULL)
RETURNS TABLE (id int, dep_event_id int, dep_event_name text, app_id int, app_name varchar,
               schedule_type int, priority int, connection_id int)
LANGUAGE sql STABLE AS $$
    SELECT d.id, e.id, e.description, e.application_id, a.description, e.schedule_type, e.priority,
           COALESCE(e.connection_id, a.connection_id)
    FROM event_dependency d
    JOIN event e ON e.id = d.sqlalert_id
    LEFT JOIN appslist a ON a.id = e.application_id
    WHERE d.section = 500 AND d.section_id = geteventdependencies.event_id
    ORDER BY d.id
$$;

-- The event's triggers in their sequence; parameters are the query's own parameter list (the
-- event's values are parameter_names / parameter_values), description / script_* the script's.
-- usequeryscript does not filter: the triggers saved are the ones the event has.
CREATE FUNCTION geteventtriggers(event_id int DEFAULT NULL, usequeryscript boolean DEFAULT NULL)
RETURNS TABLE (id int, link_type varchar, trigger_id int, sequence int, andor int, parameters text,
               parameter_names text, parameter_values text, description text, script_file_spec text,
               script_name text, created_dt timestamp, created_user varchar, changed_dt timestamp,
               changed_user varchar, created_version varchar, changed_version varchar)
LANGUAGE sql STABLE AS $$
    SELECT t.id, t.link_type::varchar, t.trigger_id, t.sequence, t.andor, q.parameters, t.parameter_names,
           t.parameter_values, COALESCE(s.description, q.description, w.description), s.filespec, s.name,
           t.created_dt, t.created_user, t.changed_dt, t.changed_user, t.created_version, t.changed_version
    FROM event_trigger t
    LEFT JOIN query q ON t.link_type = 'Q' AND q.id = t.trigger_id
    LEFT JOIN script s ON t.link_type = 'V' AND s.id = t.trigger_id
    LEFT JOIN webapi w ON t.link_type = 'W' AND w.id = t.trigger_id
    WHERE t.event_id = geteventtriggers.event_id
    ORDER BY t.sequence, t.id
$$;

-- The event's standard subscribers: subType 'user' (target section 3000) or 'computer' (2000);
-- a group row (is_group 1) carries the group's id and name.
CREATE FUNCTION geteventsubscribers(subtype text DEFAULT NULL, eventid int DEFAULT NULL)
RETURNS TABLE (id int, name text, title text, company text, description text, computername text,
               copy1 text, section_id int, copy int, email int, fax int, webcast int, sms int, im int,
               mapping_id int, is_group int)
LANGUAGE sql STABLE AS $$
    SELECT CASE WHEN t.detail_id > 0 THEN t.detail_id ELSE t.target_id END,
           COALESCE(u.name, g.description), u.title, u.company,
           COALESCE(c.description, g.description), c.computername, COALESCE(u.copy1, c.copy1),
           t.section_id, t.copy::int, t.email::int, t.fax::int, t.webcast::int, t.sms::int, t.im::int,
           COALESCE(u.mapping_id, g.mapping_id),
           CASE WHEN t.detail_id > 0 THEN 0 ELSE 1 END
    FROM target t
    LEFT JOIN "user" u ON t.target_section = 3000 AND t.detail_id > 0 AND u.id = t.detail_id
    LEFT JOIN computer c ON t.target_section = 2000 AND t.detail_id > 0 AND c.id = t.detail_id
    LEFT JOIN subscriber_group g ON t.detail_id <= 0 AND g.id = t.target_id
    WHERE t.section = 500 AND t.section_id = geteventsubscribers.eventid
      AND t.target_section = CASE WHEN lower(geteventsubscribers.subtype) = 'computer' THEN 2000 ELSE 3000 END
    ORDER BY t.id
$$;

-- ---------------------------------------------------------------------------------------------
-- Event definitions: saving (saveUpdateEventDefinition, then its parts, in one transaction)

-- Inserts (isNew) or updates the event's row; the scalar is its id. The event's client connection
-- is its application's. Parameters the DAO leaves out (advanced subscribers, specific delivers
-- not given) are cleared.
CREATE FUNCTION saveupdateeventdefinition(
    isnew boolean DEFAULT true, id int DEFAULT NULL, ukey text DEFAULT NULL, epak_id int DEFAULT NULL,
    priority int DEFAULT NULL, active boolean DEFAULT true, description text DEFAULT NULL,
    application text DEFAULT NULL, outline_id int DEFAULT NULL, application_id int DEFAULT NULL,
    schedule_id int DEFAULT NULL, schedule_type int DEFAULT NULL, holidays boolean DEFAULT false,
    lookup text DEFAULT NULL, report_schedule boolean DEFAULT false, "user" text DEFAULT NULL,
    ksversion text DEFAULT NULL, notes text DEFAULT NULL, reuse boolean DEFAULT false,
    repeat boolean DEFAULT false, trigger_or_behavior boolean DEFAULT false,
    get_all_results boolean DEFAULT false, queryscript int DEFAULT NULL, usequeryscript boolean DEFAULT false,
    subject text DEFAULT NULL, message text DEFAULT NULL, is_plain_text boolean DEFAULT false,
    email_reports boolean DEFAULT false, email_files boolean DEFAULT false, email_wait boolean DEFAULT false,
    email_id int DEFAULT NULL, smtpfromname text DEFAULT NULL, copy_files boolean DEFAULT false,
    copy_reports boolean DEFAULT false, webcast_subject text DEFAULT NULL, webcast_message text DEFAULT NULL,
    webcast_files boolean DEFAULT false, webcast_reports boolean DEFAULT false,
    webcast_wait boolean DEFAULT false, webcast_expdays int DEFAULT NULL, webcast_bgcolor text DEFAULT NULL,
    webcast_use_email_text boolean DEFAULT false, sms_id int DEFAULT NULL, sms_message text DEFAULT NULL,
    sms_use_email_text boolean DEFAULT false, sms_wait boolean DEFAULT false,
    createfilespec text DEFAULT NULL, createfileappend boolean DEFAULT false,
    createfileoverwrite boolean DEFAULT false, createfiledata text DEFAULT NULL, submitsql text DEFAULT NULL,
    runprogram text DEFAULT NULL, runscript text DEFAULT NULL, es_id int DEFAULT NULL,
    internal_target_g text DEFAULT NULL, internal_email_g boolean DEFAULT false,
    internal_copy_g boolean DEFAULT false, internal_webcast_g boolean DEFAULT false,
    internal_im_g boolean DEFAULT false, internal_sms_g boolean DEFAULT false,
    internal_target_u text DEFAULT NULL, internal_email_u boolean DEFAULT false,
    internal_copy_u boolean DEFAULT false, internal_webcast_u boolean DEFAULT false,
    internal_im_u boolean DEFAULT false, internal_sms_u boolean DEFAULT false,
    include_cc_advanced_subscriber boolean DEFAULT false, include_bcc_advanced_subscriber boolean DEFAULT false,
    email_address text DEFAULT NULL, email_cc text DEFAULT NULL, email_bcc text DEFAULT NULL,
    fax_number text DEFAULT NULL, webcast_name text DEFAULT NULL, sms_number text DEFAULT NULL,
    unique_column text DEFAULT NULL, unique_type int DEFAULT NULL, report text DEFAULT NULL,
    report_type text DEFAULT NULL)
RETURNS int LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    ev_id int;
    conn_id int;
BEGIN
    SELECT a.connection_id INTO conn_id FROM appslist a WHERE a.id = saveupdateeventdefinition.application_id;
    IF saveupdateeventdefinition.isnew OR COALESCE(saveupdateeventdefinition.id, 0) <= 0 THEN
        INSERT INTO event (created_user, created_version) VALUES (saveupdateeventdefinition."user", saveupdateeventdefinition.ksversion)
        RETURNING event.id INTO ev_id;
    ELSE
        SELECT e.id INTO ev_id FROM event e WHERE e.id = saveupdateeventdefinition.id;
        IF ev_id IS NULL THEN
            RAISE EXCEPTION 'The event % does not exist.', saveupdateeventdefinition.id;
        END IF;
        UPDATE event e SET changed_user = saveupdateeventdefinition."user", changed_dt = LOCALTIMESTAMP,
                           changed_version = saveupdateeventdefinition.ksversion
        WHERE e.id = ev_id;
    END IF;
    UPDATE event e SET
        ukey = NULLIF(saveupdateeventdefinition.ukey, ''), epak_id = NULLIF(saveupdateeventdefinition.epak_id, 0),
        priority = COALESCE(saveupdateeventdefinition.priority, 0), active = COALESCE(saveupdateeventdefinition.active, true),
        description = saveupdateeventdefinition.description, application = saveupdateeventdefinition.application,
        outline_id = saveupdateeventdefinition.outline_id, application_id = saveupdateeventdefinition.application_id,
        connection_id = conn_id,
        schedule_id = CASE WHEN saveupdateeventdefinition.schedule_id > 0 THEN saveupdateeventdefinition.schedule_id END,
        schedule_type = COALESCE(saveupdateeventdefinition.schedule_type, 0),
        holidays = COALESCE(saveupdateeventdefinition.holidays, false), lookup = saveupdateeventdefinition.lookup,
        report_schedule = COALESCE(saveupdateeventdefinition.report_schedule, false),
        notes = saveupdateeventdefinition.notes, reuse = COALESCE(saveupdateeventdefinition.reuse, false),
        repeat = COALESCE(saveupdateeventdefinition.repeat, false),
        trigger_or_behavior = COALESCE(saveupdateeventdefinition.trigger_or_behavior, false),
        get_all_results = COALESCE(saveupdateeventdefinition.get_all_results, false),
        queryscript = saveupdateeventdefinition.queryscript,
        usequeryscript = COALESCE(saveupdateeventdefinition.usequeryscript, false),
        subject = saveupdateeventdefinition.subject, message = saveupdateeventdefinition.message,
        is_plain_text = COALESCE(saveupdateeventdefinition.is_plain_text, false),
        email_reports = COALESCE(saveupdateeventdefinition.email_reports, false),
        email_files = COALESCE(saveupdateeventdefinition.email_files, false),
        email_wait = COALESCE(saveupdateeventdefinition.email_wait, false),
        email_id = CASE WHEN saveupdateeventdefinition.email_id > 0 THEN saveupdateeventdefinition.email_id END,
        smtpfromname = saveupdateeventdefinition.smtpfromname,
        copy_files = COALESCE(saveupdateeventdefinition.copy_files, false),
        copy_reports = COALESCE(saveupdateeventdefinition.copy_reports, false),
        webcast_subject = saveupdateeventdefinition.webcast_subject,
        webcast_message = saveupdateeventdefinition.webcast_message,
        webcast_files = COALESCE(saveupdateeventdefinition.webcast_files, false),
        webcast_reports = COALESCE(saveupdateeventdefinition.webcast_reports, false),
        webcast_wait = COALESCE(saveupdateeventdefinition.webcast_wait, false),
        webcast_expdays = saveupdateeventdefinition.webcast_expdays,
        webcast_bgcolor = saveupdateeventdefinition.webcast_bgcolor,
        webcast_use_email_text = COALESCE(saveupdateeventdefinition.webcast_use_email_text, false),
        sms_id = CASE WHEN saveupdateeventdefinition.sms_id > 0 THEN saveupdateeventdefinition.sms_id END,
        sms_message = saveupdateeventdefinition.sms_message,
        sms_use_email_text = COALESCE(saveupdateeventdefinition.sms_use_email_text, false),
        sms_wait = COALESCE(saveupdateeventdefinition.sms_wait, false),
        createfilespec = saveupdateeventdefinition.createfilespec,
        createfileappend = COALESCE(saveupdateeventdefinition.createfileappend, false),
        createfileoverwrite = COALESCE(saveupdateeventdefinition.createfileoverwrite, false),
        createfiledata = saveupdateeventdefinition.createfiledata,
        submitsql = saveupdateeventdefinition.submitsql, runprogram = saveupdateeventdefinition.runprogram,
        runscript = saveupdateeventdefinition.runscript,
        es_id = CASE WHEN saveupdateeventdefinition.es_id > 0 THEN saveupdateeventdefinition.es_id END,
        internal_target_g = saveupdateeventdefinition.internal_target_g,
        internal_email_g = COALESCE(saveupdateeventdefinition.internal_email_g, false),
        internal_copy_g = COALESCE(saveupdateeventdefinition.internal_copy_g, false),
        internal_webcast_g = COALESCE(saveupdateeventdefinition.internal_webcast_g, false),
        internal_im_g = COALESCE(saveupdateeventdefinition.internal_im_g, false),
        internal_sms_g = COALESCE(saveupdateeventdefinition.internal_sms_g, false),
        internal_target_u = saveupdateeventdefinition.internal_target_u,
        internal_email_u = COALESCE(saveupdateeventdefinition.internal_email_u, false),
        internal_copy_u = COALESCE(saveupdateeventdefinition.internal_copy_u, false),
        internal_webcast_u = COALESCE(saveupdateeventdefinition.internal_webcast_u, false),
        internal_im_u = COALESCE(saveupdateeventdefinition.internal_im_u, false),
        internal_sms_u = COALESCE(saveupdateeventdefinition.internal_sms_u, false),
        include_cc_advanced_subscriber = COALESCE(saveupdateeventdefinition.include_cc_advanced_subscriber, false),
        include_bcc_advanced_subscriber = COALESCE(saveupdateeventdefinition.include_bcc_advanced_subscriber, false),
        email_address = saveupdateeventdefinition.email_address, email_cc = saveupdateeventdefinition.email_cc,
        email_bcc = saveupdateeventdefinition.email_bcc, fax_number = saveupdateeventdefinition.fax_number,
        webcast_name = saveupdateeventdefinition.webcast_name, sms_number = saveupdateeventdefinition.sms_number,
        unique_column = saveupdateeventdefinition.unique_column, unique_type = saveupdateeventdefinition.unique_type,
        report = saveupdateeventdefinition.report, report_type = saveupdateeventdefinition.report_type
    WHERE e.id = ev_id;
    RETURN ev_id;
END
$$;

-- One file of the event's file deliverable; the scalar is its id.
CREATE FUNCTION saveeventfile(id int DEFAULT NULL, isnew boolean DEFAULT true, ukey text DEFAULT NULL,
                              epak_id int DEFAULT NULL, filename text DEFAULT NULL, section int DEFAULT 500,
                              section_id int DEFAULT NULL, description text DEFAULT NULL,
                              ascii boolean DEFAULT false, overwrite boolean DEFAULT false,
                              "user" text DEFAULT NULL, ksversion text DEFAULT NULL)
RETURNS int LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    file_id int;
BEGIN
    IF NOT saveeventfile.isnew AND COALESCE(saveeventfile.id, 0) > 0 THEN
        UPDATE event_file f SET filename = saveeventfile.filename, description = saveeventfile.description,
               ascii = COALESCE(saveeventfile.ascii, false), overwrite = COALESCE(saveeventfile.overwrite, false),
               changed_user = saveeventfile."user", changed_dt = LOCALTIMESTAMP, changed_version = saveeventfile.ksversion
        WHERE f.id = saveeventfile.id AND f.section_id = saveeventfile.section_id
        RETURNING f.id INTO file_id;
    END IF;
    IF file_id IS NULL THEN
        INSERT INTO event_file (ukey, epak_id, section, section_id, filename, description, ascii, overwrite,
                                created_user, created_version)
        VALUES (NULLIF(saveeventfile.ukey, ''), NULLIF(saveeventfile.epak_id, 0), COALESCE(saveeventfile.section, 500),
                saveeventfile.section_id, saveeventfile.filename, saveeventfile.description,
                COALESCE(saveeventfile.ascii, false), COALESCE(saveeventfile.overwrite, false),
                saveeventfile."user", saveeventfile.ksversion)
        RETURNING event_file.id INTO file_id;
    END IF;
    RETURN file_id;
END
$$;

-- The event's files not kept (all with deleteAll); the count is what the save chain goes on with.
CREATE FUNCTION deletefiledeliverable(eventid int DEFAULT NULL, deleteall boolean DEFAULT false,
                                      idsnottodelete jsonb DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH d AS (DELETE FROM event_file f
               WHERE f.section = 500 AND f.section_id = deletefiledeliverable.eventid
                 AND (deletefiledeliverable.deleteall OR f.id <> ALL (designer_ids(deletefiledeliverable.idsnottodelete)))
               RETURNING 1)
    SELECT count(*)::int FROM d
$$;

-- One trigger of the event (sqlalert_id); the scalar is its id. The query is sqlobject_id, the
-- script script_id, the web API webapi_id (-1 when not that kind).
CREATE FUNCTION saveeventtriggers(id int DEFAULT NULL, isnew boolean DEFAULT true, ukey text DEFAULT NULL,
                                  epak_id int DEFAULT NULL, sqlalert_id int DEFAULT NULL,
                                  sqlobject_id int DEFAULT NULL, sequence int DEFAULT NULL, andor int DEFAULT NULL,
                                  compare_value text DEFAULT NULL, compare_operation text DEFAULT NULL,
                                  compare_andor text DEFAULT NULL, parameter_names text DEFAULT NULL,
                                  parameter_values text DEFAULT NULL, "user" text DEFAULT NULL,
                                  ksversion text DEFAULT NULL, link_type text DEFAULT 'Q',
                                  script_id int DEFAULT NULL, webapi_id int DEFAULT NULL,
                                  uniquecolumnselected boolean DEFAULT false)
RETURNS int LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    kind char(1) := upper(left(COALESCE(saveeventtriggers.link_type, 'Q'), 1));
    trig int;
    link_id int;
BEGIN
    trig := CASE kind WHEN 'V' THEN saveeventtriggers.script_id WHEN 'W' THEN saveeventtriggers.webapi_id
                      ELSE saveeventtriggers.sqlobject_id END;
    IF trig IS NULL OR trig <= 0 THEN
        RAISE EXCEPTION 'The trigger of kind % names no item.', kind;
    END IF;
    IF NOT saveeventtriggers.isnew AND COALESCE(saveeventtriggers.id, 0) > 0 THEN
        UPDATE event_trigger t
        SET link_type = kind, trigger_id = trig, sequence = saveeventtriggers.sequence, andor = saveeventtriggers.andor,
            compare_value = saveeventtriggers.compare_value, compare_operation = saveeventtriggers.compare_operation,
            compare_andor = saveeventtriggers.compare_andor, parameter_names = saveeventtriggers.parameter_names,
            parameter_values = saveeventtriggers.parameter_values,
            unique_column_selected = COALESCE(saveeventtriggers.uniquecolumnselected, false),
            changed_user = saveeventtriggers."user", changed_dt = LOCALTIMESTAMP, changed_version = saveeventtriggers.ksversion
        WHERE t.id = saveeventtriggers.id AND t.event_id = saveeventtriggers.sqlalert_id
        RETURNING t.id INTO link_id;
    END IF;
    IF link_id IS NULL THEN
        INSERT INTO event_trigger (ukey, epak_id, event_id, link_type, trigger_id, sequence, andor, compare_value,
                                   compare_operation, compare_andor, parameter_names, parameter_values,
                                   unique_column_selected, created_user, created_version)
        VALUES (NULLIF(saveeventtriggers.ukey, ''), NULLIF(saveeventtriggers.epak_id, 0), saveeventtriggers.sqlalert_id,
                kind, trig, saveeventtriggers.sequence, saveeventtriggers.andor, saveeventtriggers.compare_value,
                saveeventtriggers.compare_operation, saveeventtriggers.compare_andor,
                saveeventtriggers.parameter_names, saveeventtriggers.parameter_values,
                COALESCE(saveeventtriggers.uniquecolumnselected, false), saveeventtriggers."user",
                saveeventtriggers.ksversion)
        RETURNING event_trigger.id INTO link_id;
    END IF;
    RETURN link_id;
END
$$;

CREATE FUNCTION deleteeventtriggers(eventid int DEFAULT NULL, deleteall boolean DEFAULT false,
                                    idsnottodelete jsonb DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH d AS (DELETE FROM event_trigger t
               WHERE t.event_id = deleteeventtriggers.eventid
                 AND (deleteeventtriggers.deleteall OR t.id <> ALL (designer_ids(deleteeventtriggers.idsnottodelete)))
               RETURNING 1)
    SELECT count(*)::int FROM d
$$;

-- The first call of a save (deleteRelevantDeps) clears the event's dependencies, the others add
-- one each; the scalar is the row's id (0 for the clearing call).
CREATE FUNCTION saveeventdependencies(deleterelevantdeps boolean DEFAULT false, section int DEFAULT 500,
                                      section_id int DEFAULT NULL, sqlalert_id int DEFAULT NULL,
                                      ksversion text DEFAULT NULL, epak_id int DEFAULT NULL,
                                      ukey text DEFAULT NULL, "user" text DEFAULT NULL)
RETURNS int LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    dep_id int := 0;
BEGIN
    IF saveeventdependencies.deleterelevantdeps THEN
        DELETE FROM event_dependency d
        WHERE d.section = COALESCE(saveeventdependencies.section, 500) AND d.section_id = saveeventdependencies.section_id;
    ELSIF COALESCE(saveeventdependencies.sqlalert_id, 0) > 0 THEN
        IF NOT EXISTS (SELECT 1 FROM event e WHERE e.id = saveeventdependencies.sqlalert_id) THEN
            RAISE EXCEPTION 'The event % the event depends on does not exist.', saveeventdependencies.sqlalert_id;
        END IF;
        INSERT INTO event_dependency (ukey, epak_id, section, section_id, sqlalert_id, created_user, created_version)
        VALUES (saveeventdependencies.ukey, NULLIF(saveeventdependencies.epak_id, 0), COALESCE(saveeventdependencies.section, 500),
                saveeventdependencies.section_id, saveeventdependencies.sqlalert_id, saveeventdependencies."user",
                saveeventdependencies.ksversion)
        RETURNING event_dependency.id INTO dep_id;
    END IF;
    RETURN dep_id;
END
$$;

-- The event's standard subscribers: the first call of each section (deleteRelevantTargets)
-- clears them, the others add a group (target_id) or a subscriber (detail_id). The count is the
-- rows written.
CREATE FUNCTION savetarget(deleterelevanttargets boolean DEFAULT false, section int DEFAULT 500,
                           section_id int DEFAULT NULL, target_id int DEFAULT 0, target_section int DEFAULT NULL,
                           detail_id int DEFAULT 0, ksversion text DEFAULT NULL, copy boolean DEFAULT false,
                           email boolean DEFAULT false, fax boolean DEFAULT false, webcast boolean DEFAULT false,
                           im boolean DEFAULT false, sms boolean DEFAULT false, epak_id int DEFAULT NULL,
                           "user" text DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    n int := 0;
BEGIN
    IF savetarget.deleterelevanttargets THEN
        DELETE FROM target t WHERE t.section = COALESCE(savetarget.section, 500) AND t.section_id = savetarget.section_id
                               AND t.target_section = savetarget.target_section;
        GET DIAGNOSTICS n = ROW_COUNT;
    ELSIF COALESCE(savetarget.target_id, 0) > 0 OR COALESCE(savetarget.detail_id, 0) > 0 THEN
        INSERT INTO target (epak_id, section, section_id, target_section, target_id, detail_id, copy, email, fax,
                            webcast, im, sms, created_user, created_version)
        VALUES (NULLIF(savetarget.epak_id, 0), COALESCE(savetarget.section, 500), savetarget.section_id,
                savetarget.target_section, COALESCE(savetarget.target_id, 0), COALESCE(savetarget.detail_id, 0),
                COALESCE(savetarget.copy, false), COALESCE(savetarget.email, false), COALESCE(savetarget.fax, false),
                COALESCE(savetarget.webcast, false), COALESCE(savetarget.im, false), COALESCE(savetarget.sms, false),
                savetarget."user", savetarget.ksversion);
        n := 1;
    END IF;
    RETURN QUERY SELECT n;
END
$$;

-- One report or chart the event produces; the scalar is its id.
CREATE FUNCTION savereportdeliverable(id int DEFAULT NULL, isnew boolean DEFAULT true, ukey text DEFAULT NULL,
                                      epak_id int DEFAULT NULL, section int DEFAULT 500, section_id int DEFAULT NULL,
                                      report_id int DEFAULT NULL, parameter_names text DEFAULT NULL,
                                      parameter_values text DEFAULT NULL, parameter_types text DEFAULT NULL,
                                      parameter_defaults text DEFAULT NULL, parameter_prompts text DEFAULT NULL,
                                      record_selection text DEFAULT NULL, output_style int DEFAULT NULL,
                                      "user" text DEFAULT NULL, ksversion text DEFAULT NULL)
RETURNS int LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    rd_id int;
BEGIN
    IF NOT EXISTS (SELECT 1 FROM report r WHERE r.id = savereportdeliverable.report_id) THEN
        RAISE EXCEPTION 'The report % does not exist.', savereportdeliverable.report_id;
    END IF;
    IF NOT savereportdeliverable.isnew AND COALESCE(savereportdeliverable.id, 0) > 0 THEN
        UPDATE report_deliverable d
        SET report_id = savereportdeliverable.report_id, parameter_names = savereportdeliverable.parameter_names,
            parameter_values = savereportdeliverable.parameter_values, parameter_types = savereportdeliverable.parameter_types,
            parameter_defaults = savereportdeliverable.parameter_defaults,
            parameter_prompts = savereportdeliverable.parameter_prompts,
            record_selection = savereportdeliverable.record_selection, output_style = savereportdeliverable.output_style,
            changed_user = savereportdeliverable."user", changed_dt = LOCALTIMESTAMP,
            changed_version = savereportdeliverable.ksversion
        WHERE d.id = savereportdeliverable.id AND d.section_id = savereportdeliverable.section_id
        RETURNING d.id INTO rd_id;
    END IF;
    IF rd_id IS NULL THEN
        INSERT INTO report_deliverable (ukey, epak_id, section, section_id, report_id, parameter_names,
                                        parameter_values, parameter_types, parameter_defaults, parameter_prompts,
                                        record_selection, output_style, created_user, created_version)
        VALUES (savereportdeliverable.ukey, NULLIF(savereportdeliverable.epak_id, 0), COALESCE(savereportdeliverable.section, 500),
                savereportdeliverable.section_id, savereportdeliverable.report_id, savereportdeliverable.parameter_names,
                savereportdeliverable.parameter_values, savereportdeliverable.parameter_types,
                savereportdeliverable.parameter_defaults, savereportdeliverable.parameter_prompts,
                savereportdeliverable.record_selection, savereportdeliverable.output_style,
                savereportdeliverable."user", savereportdeliverable.ksversion)
        RETURNING report_deliverable.id INTO rd_id;
    END IF;
    RETURN rd_id;
END
$$;

CREATE FUNCTION deletereportdeliverable(eventid int DEFAULT NULL, deleteall boolean DEFAULT false,
                                        idsnottodelete jsonb DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH d AS (DELETE FROM report_deliverable r
               WHERE r.section = 500 AND r.section_id = deletereportdeliverable.eventid
                 AND (deletereportdeliverable.deleteall OR r.id <> ALL (designer_ids(deletereportdeliverable.idsnottodelete)))
               RETURNING 1)
    SELECT count(*)::int FROM d
$$;

-- A deliverable kept in rows ('S' SMS, 'A' web API); the scalar is its id.
CREATE FUNCTION savedeliverable(id int DEFAULT NULL, isnew boolean DEFAULT true, epak_id int DEFAULT NULL,
                                event_id int DEFAULT NULL, sequence int DEFAULT NULL, target_id int DEFAULT NULL,
                                target_type text DEFAULT NULL, "user" text DEFAULT NULL)
RETURNS int LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    d_id int;
BEGIN
    IF NOT savedeliverable.isnew AND COALESCE(savedeliverable.id, 0) > 0 THEN
        UPDATE deliverable d SET sequence = savedeliverable.sequence, target_id = savedeliverable.target_id,
               changed_user = savedeliverable."user", changed_dt = LOCALTIMESTAMP
        WHERE d.id = savedeliverable.id AND d.event_id = savedeliverable.event_id
        RETURNING d.id INTO d_id;
        -- The parameters are written again after this call.
        DELETE FROM deliverable_param p WHERE p.deliverable_id = d_id;
    END IF;
    IF d_id IS NULL THEN
        INSERT INTO deliverable (epak_id, event_id, sequence, target_id, target_type, created_user)
        VALUES (NULLIF(savedeliverable.epak_id, 0), savedeliverable.event_id, savedeliverable.sequence,
                savedeliverable.target_id, upper(left(savedeliverable.target_type, 1)), savedeliverable."user")
        RETURNING deliverable.id INTO d_id;
    END IF;
    RETURN d_id;
END
$$;

CREATE FUNCTION deletedeliverable(eventid int DEFAULT NULL, target_type text DEFAULT NULL,
                                  deleteall boolean DEFAULT false, idsnottodelete jsonb DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH d AS (DELETE FROM deliverable t
               WHERE t.event_id = deletedeliverable.eventid AND t.target_type = upper(left(deletedeliverable.target_type, 1))
                 AND (deletedeliverable.deleteall OR t.id <> ALL (designer_ids(deletedeliverable.idsnottodelete)))
               RETURNING 1)
    SELECT count(*)::int FROM d
$$;

CREATE FUNCTION savedeliverableparam(deliverable_id int DEFAULT NULL, type text DEFAULT NULL,
                                     name text DEFAULT NULL, value text DEFAULT NULL)
RETURNS TABLE (id int) LANGUAGE sql AS $$
    INSERT INTO deliverable_param AS p (deliverable_id, type, name, value)
    VALUES (savedeliverableparam.deliverable_id, savedeliverableparam.type, savedeliverableparam.name,
            savedeliverableparam.value)
    RETURNING p.id
$$;

CREATE FUNCTION deletedeliverabledetail(deliverable_id int DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH d AS (DELETE FROM deliverable_detail t WHERE t.deliverable_id = deletedeliverabledetail.deliverable_id RETURNING 1)
    SELECT count(*)::int FROM d
$$;

CREATE FUNCTION savedeliverabledetail(deliverable_id int DEFAULT NULL, section_id int DEFAULT NULL,
                                      data_type int DEFAULT NULL, value text DEFAULT NULL)
RETURNS TABLE (id int) LANGUAGE sql AS $$
    INSERT INTO deliverable_detail AS t (deliverable_id, section_id, data_type, value)
    VALUES (savedeliverabledetail.deliverable_id, savedeliverabledetail.section_id, savedeliverabledetail.data_type,
            savedeliverabledetail.value)
    RETURNING t.id
$$;

-- A Synergy workflow or document deliverable row (a document comes with its report/file flags);
-- the scalar is its id.
CREATE FUNCTION saveeventsynergyworkflow(id int DEFAULT NULL, isnew boolean DEFAULT true, epak_id int DEFAULT NULL,
                                         sequence int DEFAULT NULL, section int DEFAULT 500,
                                         section_id int DEFAULT NULL, rsyntype text DEFAULT NULL,
                                         rsynreports boolean DEFAULT NULL, rsynfiles boolean DEFAULT NULL,
                                         rsynbody text DEFAULT NULL, rsynxml text DEFAULT NULL,
                                         "user" text DEFAULT NULL, ksversion text DEFAULT NULL)
RETURNS int LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    kind text := CASE WHEN saveeventsynergyworkflow.rsynreports IS NULL THEN 'Synergy Workflow' ELSE 'Synergy Document' END;
    s_id int;
BEGIN
    IF NOT saveeventsynergyworkflow.isnew AND COALESCE(saveeventsynergyworkflow.id, 0) > 0 THEN
        UPDATE event_synergy y
        SET sequence = saveeventsynergyworkflow.sequence, rsyntype = saveeventsynergyworkflow.rsyntype,
            rsynxml = saveeventsynergyworkflow.rsynxml, rsynbody = saveeventsynergyworkflow.rsynbody,
            rsynreports = COALESCE(saveeventsynergyworkflow.rsynreports, false),
            rsynfiles = COALESCE(saveeventsynergyworkflow.rsynfiles, false),
            changed_user = saveeventsynergyworkflow."user", changed_dt = LOCALTIMESTAMP,
            changed_version = saveeventsynergyworkflow.ksversion
        WHERE y.id = saveeventsynergyworkflow.id AND y.section_id = saveeventsynergyworkflow.section_id
        RETURNING y.id INTO s_id;
    END IF;
    IF s_id IS NULL THEN
        INSERT INTO event_synergy (epak_id, section, section_id, kind, sequence, rsyntype, rsynxml, rsynbody,
                                   rsynreports, rsynfiles, created_user, created_version)
        VALUES (NULLIF(saveeventsynergyworkflow.epak_id, 0), COALESCE(saveeventsynergyworkflow.section, 500),
                saveeventsynergyworkflow.section_id, kind, saveeventsynergyworkflow.sequence,
                saveeventsynergyworkflow.rsyntype, saveeventsynergyworkflow.rsynxml, saveeventsynergyworkflow.rsynbody,
                COALESCE(saveeventsynergyworkflow.rsynreports, false), COALESCE(saveeventsynergyworkflow.rsynfiles, false),
                saveeventsynergyworkflow."user", saveeventsynergyworkflow.ksversion)
        RETURNING event_synergy.id INTO s_id;
    END IF;
    RETURN s_id;
END
$$;

CREATE FUNCTION deletesynergydeliverable(eventid int DEFAULT NULL, type text DEFAULT NULL,
                                         deleteall boolean DEFAULT false, idsnottodelete jsonb DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH d AS (DELETE FROM event_synergy y
               WHERE y.section = 500 AND y.section_id = deletesynergydeliverable.eventid
                 AND lower(y.kind) = lower(COALESCE(deletesynergydeliverable.type, 'Synergy Workflow'))
                 AND (deletesynergydeliverable.deleteall OR y.id <> ALL (designer_ids(deletesynergydeliverable.idsnottodelete)))
               RETURNING 1)
    SELECT count(*)::int FROM d
$$;

-- Re-use of triggered data: the event's tracked values are forgotten, so its next run triggers
-- on every row again. The scalar is 1 (the DAO casts it to int).
CREATE FUNCTION deleteeventcheckeddetailsinmonitor(event_id int DEFAULT NULL)
RETURNS TABLE (result int) LANGUAGE plpgsql AS $$
#variable_conflict use_column
BEGIN
    DELETE FROM triggernumber t WHERE t.sqlalert_id = deleteeventcheckeddetailsinmonitor.event_id;
    DELETE FROM triggerdatetime t WHERE t.sqlalert_id = deleteeventcheckeddetailsinmonitor.event_id;
    DELETE FROM triggertiny t WHERE t.sqlalert_id = deleteeventcheckeddetailsinmonitor.event_id;
    DELETE FROM triggersmall t WHERE t.sqlalert_id = deleteeventcheckeddetailsinmonitor.event_id;
    DELETE FROM triggermedium t WHERE t.sqlalert_id = deleteeventcheckeddetailsinmonitor.event_id;
    DELETE FROM triggerbig t WHERE t.sqlalert_id = deleteeventcheckeddetailsinmonitor.event_id;
    RETURN QUERY SELECT 1;
END
$$;

-- ---------------------------------------------------------------------------------------------
-- Deleting and copying events

-- Deletes the event with its parts (triggers, files, dependencies both ways, subscribers,
-- reports, deliverables); its past runs stay in the monitor. The count is the events deleted.
CREATE FUNCTION deleteevent(eventid int DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    n int;
BEGIN
    DELETE FROM event_trigger t WHERE t.event_id = deleteevent.eventid;
    DELETE FROM event_file f WHERE f.section = 500 AND f.section_id = deleteevent.eventid;
    DELETE FROM event_dependency d WHERE (d.section = 500 AND d.section_id = deleteevent.eventid)
                                      OR d.sqlalert_id = deleteevent.eventid;
    DELETE FROM target t WHERE t.section = 500 AND t.section_id = deleteevent.eventid;
    DELETE FROM report_deliverable r WHERE r.section = 500 AND r.section_id = deleteevent.eventid;
    DELETE FROM deliverable d WHERE d.event_id = deleteevent.eventid;
    DELETE FROM event_synergy y WHERE y.section = 500 AND y.section_id = deleteevent.eventid;
    PERFORM deleteeventcheckeddetailsinmonitor(deleteevent.eventid);
    DELETE FROM event e WHERE e.id = deleteevent.eventid;
    GET DIAGNOSTICS n = ROW_COUNT;
    RETURN QUERY SELECT n;
END
$$;

-- Copies an event with all its parts into the application given (the same description; no
-- lookup, which names one event). The new event's id is what DuplicateEvent logs and returns as
-- the copy's id.
CREATE FUNCTION duplicateevent(eventid int DEFAULT NULL, ksversion text DEFAULT NULL, userid int DEFAULT NULL,
                               applicationid int DEFAULT NULL)
RETURNS TABLE (id int) LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    src event;
    new_id int;
    who varchar := designer_user_name(duplicateevent.userid);
    d record;
    nd int;
BEGIN
    SELECT * INTO src FROM event e WHERE e.id = duplicateevent.eventid;
    IF src.id IS NULL THEN
        RAISE EXCEPTION 'The event % does not exist.', duplicateevent.eventid;
    END IF;
    IF NOT EXISTS (SELECT 1 FROM appslist a WHERE a.id = duplicateevent.applicationid AND a.icode = '0') THEN
        RAISE EXCEPTION 'The application % does not exist.', duplicateevent.applicationid;
    END IF;
    src.id := nextval(pg_get_serial_sequence('event', 'id'));
    src.application_id := duplicateevent.applicationid;
    src.application := (SELECT a.description FROM appslist a WHERE a.id = duplicateevent.applicationid);
    src.connection_id := (SELECT a.connection_id FROM appslist a WHERE a.id = duplicateevent.applicationid);
    src.lookup := NULL;
    src.last_checked := NULL;
    src.created_user := who; src.created_dt := LOCALTIMESTAMP; src.created_version := duplicateevent.ksversion;
    src.changed_user := NULL; src.changed_dt := NULL; src.changed_version := NULL;
    INSERT INTO event SELECT src.*;
    new_id := src.id;

    INSERT INTO event_trigger (ukey, epak_id, event_id, link_type, trigger_id, sequence, andor, compare_value,
                               compare_operation, compare_andor, parameter_names, parameter_values,
                               unique_column_selected, created_user, created_version)
    SELECT t.ukey, t.epak_id, new_id, t.link_type, t.trigger_id, t.sequence, t.andor, t.compare_value,
           t.compare_operation, t.compare_andor, t.parameter_names, t.parameter_values, t.unique_column_selected,
           who, duplicateevent.ksversion
    FROM event_trigger t WHERE t.event_id = duplicateevent.eventid ORDER BY t.id;
    INSERT INTO event_file (ukey, epak_id, section, section_id, filename, description, ascii, overwrite,
                            created_user, created_version)
    SELECT f.ukey, f.epak_id, 500, new_id, f.filename, f.description, f.ascii, f.overwrite, who, duplicateevent.ksversion
    FROM event_file f WHERE f.section = 500 AND f.section_id = duplicateevent.eventid ORDER BY f.id;
    INSERT INTO event_dependency (ukey, epak_id, section, section_id, sqlalert_id, created_user, created_version)
    SELECT d2.ukey, d2.epak_id, 500, new_id, d2.sqlalert_id, who, duplicateevent.ksversion
    FROM event_dependency d2 WHERE d2.section = 500 AND d2.section_id = duplicateevent.eventid ORDER BY d2.id;
    INSERT INTO target (epak_id, section, section_id, target_section, target_id, detail_id, copy, email, fax, webcast,
                        im, sms, created_user, created_version)
    SELECT t.epak_id, 500, new_id, t.target_section, t.target_id, t.detail_id, t.copy, t.email, t.fax, t.webcast,
           t.im, t.sms, who, duplicateevent.ksversion
    FROM target t WHERE t.section = 500 AND t.section_id = duplicateevent.eventid ORDER BY t.id;
    INSERT INTO report_deliverable (ukey, epak_id, section, section_id, report_id, parameter_names, parameter_values,
                                    parameter_types, parameter_defaults, parameter_prompts, record_selection,
                                    output_style, created_user, created_version)
    SELECT r.ukey, r.epak_id, 500, new_id, r.report_id, r.parameter_names, r.parameter_values, r.parameter_types,
           r.parameter_defaults, r.parameter_prompts, r.record_selection, r.output_style, who, duplicateevent.ksversion
    FROM report_deliverable r WHERE r.section = 500 AND r.section_id = duplicateevent.eventid ORDER BY r.id;
    INSERT INTO event_synergy (epak_id, section, section_id, kind, sequence, rsyntype, rsynxml, rsynbody, rsynreports,
                               rsynfiles, created_user, created_version)
    SELECT y.epak_id, 500, new_id, y.kind, y.sequence, y.rsyntype, y.rsynxml, y.rsynbody, y.rsynreports, y.rsynfiles,
           who, duplicateevent.ksversion
    FROM event_synergy y WHERE y.section = 500 AND y.section_id = duplicateevent.eventid ORDER BY y.id;
    FOR d IN SELECT * FROM deliverable x WHERE x.event_id = duplicateevent.eventid ORDER BY x.id LOOP
        INSERT INTO deliverable (epak_id, event_id, sequence, target_id, target_type, created_user)
        VALUES (d.epak_id, new_id, d.sequence, d.target_id, d.target_type, who)
        RETURNING deliverable.id INTO nd;
        INSERT INTO deliverable_param (deliverable_id, type, name, value)
        SELECT nd, p.type, p.name, p.value FROM deliverable_param p WHERE p.deliverable_id = d.id ORDER BY p.id;
        INSERT INTO deliverable_detail (deliverable_id, section_id, data_type, value)
        SELECT nd, t.section_id, t.data_type, t.value FROM deliverable_detail t WHERE t.deliverable_id = d.id ORDER BY t.id;
    END LOOP;
    RETURN QUERY SELECT new_id;
END
$$;

-- The DB module's record of what an event triggered for (KSDBDAO.InsertTriggered, FetchTriggered,
-- UpdateTriggered, CleanUpTriggeredItems); triggerTable names one of the six tables.
CREATE FUNCTION trigger_table(name text)
RETURNS text LANGUAGE plpgsql IMMUTABLE AS $$
BEGIN
    IF lower(name) NOT IN ('triggernumber', 'triggerdatetime', 'triggertiny', 'triggersmall', 'triggermedium', 'triggerbig') THEN
        RAISE EXCEPTION 'Unknown trigger table %.', name;
    END IF;
    RETURN lower(name);
END
$$;

CREATE FUNCTION inserttrigereditem(triggertable text DEFAULT NULL, eventid int DEFAULT NULL, "unique" text DEFAULT NULL,
                                   lastdate timestamp DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE plpgsql AS $$
BEGIN
    EXECUTE format('INSERT INTO %I (sqlalert_id, "unique", first_dt, last_dt) VALUES ($1, $2, $3, $3)', trigger_table(triggertable))
        USING eventid, "unique", COALESCE(lastdate, LOCALTIMESTAMP);
    RETURN QUERY SELECT 1;
END
$$;

CREATE FUNCTION gettriggereditem(triggertable text DEFAULT NULL, eventid int DEFAULT NULL, "unique" text DEFAULT NULL)
RETURNS TABLE (id int, sqlalert_id int, first_dt timestamp, last_dt timestamp)
LANGUAGE plpgsql STABLE AS $$
BEGIN
    RETURN QUERY EXECUTE format('SELECT t.id, t.sqlalert_id, t.first_dt, t.last_dt FROM %I t '
                                'WHERE t.sqlalert_id = $1 AND t."unique" = $2', trigger_table(triggertable))
        USING eventid, gettriggereditem."unique";
END
$$;

CREATE FUNCTION updatetriggereditem(triggertable text DEFAULT NULL, eventid int DEFAULT NULL, "unique" text DEFAULT NULL,
                                    lastdate timestamp DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE plpgsql AS $$
DECLARE
    n int;
BEGIN
    EXECUTE format('UPDATE %I t SET last_dt = $3 WHERE t.sqlalert_id = $1 AND t."unique" = $2', trigger_table(triggertable))
        USING eventid, updatetriggereditem."unique", lastdate;
    GET DIAGNOSTICS n = ROW_COUNT;
    RETURN QUERY SELECT n;
END
$$;

-- The values no longer in the event's last result (not seen at lastDate) are forgotten.
CREATE FUNCTION cleanuptriggereditems(eventid int DEFAULT NULL, triggertable text DEFAULT NULL, lastdate timestamp DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE plpgsql AS $$
DECLARE
    n int;
BEGIN
    EXECUTE format('DELETE FROM %I t WHERE t.sqlalert_id = $1 AND t.last_dt IS DISTINCT FROM $2', trigger_table(triggertable))
        USING eventid, lastdate;
    GET DIAGNOSTICS n = ROW_COUNT;
    RETURN QUERY SELECT n;
END
$$;

-- ---------------------------------------------------------------------------------------------
-- The event tracker: the unique values the event has triggered for, with when they first
-- triggered and when they were last seen.

CREATE FUNCTION geteventtrackrecords(eventid int DEFAULT NULL)
RETURNS TABLE (id int, "ksV10Unique" text, "ksV10FirstDt" timestamp, "ksV10LastDate" timestamp)
LANGUAGE sql STABLE AS $$
    SELECT t.id, t."unique", t.first_dt, t.last_dt FROM trigger_item t
    WHERE t.sqlalert_id = geteventtrackrecords.eventid
    ORDER BY t.first_dt, t.id
$$;

CREATE FUNCTION deleteeventtrackrecords(eventid int DEFAULT NULL, deleteall boolean DEFAULT false,
                                        idstodelete jsonb DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    ids int[] := designer_ids(deleteeventtrackrecords.idstodelete);
    total int := 0;
    n int;
    tbl text;
BEGIN
    FOREACH tbl IN ARRAY ARRAY['triggernumber', 'triggerdatetime', 'triggertiny', 'triggersmall', 'triggermedium', 'triggerbig'] LOOP
        EXECUTE format('DELETE FROM %I t WHERE t.sqlalert_id = $1 AND ($2 OR t.id = ANY ($3))', tbl)
            USING deleteeventtrackrecords.eventid, COALESCE(deleteeventtrackrecords.deleteall, false), ids;
        GET DIAGNOSTICS n = ROW_COUNT;
        total := total + n;
    END LOOP;
    RETURN QUERY SELECT total;
END
$$;
