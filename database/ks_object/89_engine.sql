-- The event engine: what the DB module (016 ALMELIXModule, module 3) and the event engine it hands
-- its work to (EventExecutor, TorroTec's trigger executors, the deliverable generators) call beside
-- the procedures other files already give it (getEventDefinition and family, 84_events.sql; the
-- triggered items, 84_events.sql; the deliverable writers saveUpdatePackage, saveUpdateEmail,
-- saveUpdateSMS, saveUpdateWebcast, saveUpdateCopyFileDetails, createOutReport, saveUpdateOutAction,
-- updateEventDetails, 85_monitor.sql; createAttachment, 87_synergy.sql; insertRowOutSql and the
-- event runs table out_sql, 70_service.sql; enableModule, 20_status.sql).
--
-- An event run (out_sql) is pending while it is not complete and has had fewer attempts than the
-- module's limit (EventMaxAttempts): EventExecutor counts every saved outcome as an attempt, and a
-- job-stream event held back because its predecessor failed is given more attempts than the limit.
-- Its deliverables (out_email, out_sms, out_webcast, out_reports, out_action, out_copy) belong to
-- the event through their section_id; they are pending while their module still tries them.

-- ---------------------------------------------------------------------------------------------
-- Tables

-- The last value each watched column had for each unique value of an event's trigger
-- (KSDBDAO.FilterChangeditems / UpdateChangeditem; "[changeditems]" in the DAO's log).
CREATE TABLE changeditems (
    id           serial PRIMARY KEY,
    sqlalert_id  int NOT NULL,
    column_name  text NOT NULL,
    unique_value text NOT NULL,
    last_value   text,
    changed_dt   timestamp,
    created_dt   timestamp DEFAULT LOCALTIMESTAMP,
    CONSTRAINT changeditems_key UNIQUE (sqlalert_id, column_name, unique_value)
);

-- Who was notified of which package (NotifiedDAO.SaveUpdateNotified): one row per subscriber of a
-- package, with the channels the subscriber had.
CREATE TABLE IF NOT EXISTS notified (
    id              serial PRIMARY KEY,
    section         int,
    section_id      int,
    target_section  int,
    target_id       int,
    package_id      int,
    copy            smallint NOT NULL DEFAULT 0,
    email           smallint NOT NULL DEFAULT 0,
    webcast         smallint NOT NULL DEFAULT 0,
    fax             smallint NOT NULL DEFAULT 0,
    page            smallint NOT NULL DEFAULT 0,
    printer         smallint NOT NULL DEFAULT 0,
    udt1            smallint NOT NULL DEFAULT 0,
    udt2            smallint NOT NULL DEFAULT 0,
    udt3            smallint NOT NULL DEFAULT 0,
    udt4            smallint NOT NULL DEFAULT 0,
    udt5            smallint NOT NULL DEFAULT 0,
    im              smallint NOT NULL DEFAULT 0,
    created_user    varchar(64),
    created_dt      timestamp DEFAULT LOCALTIMESTAMP,
    created_version varchar(32),
    changed_user    varchar(64),
    changed_dt      timestamp DEFAULT LOCALTIMESTAMP,
    changed_version varchar(32)
);
CREATE INDEX IF NOT EXISTS notified_package ON notified (package_id);

-- The file names of an event's files (event_file) with the package's values put in
-- (CopyDAO.InsertExistingReplacedValue), per package.
CREATE TABLE IF NOT EXISTS existing_replaced_values (
    id             serial PRIMARY KEY,
    existing_id    int NOT NULL,
    replaced_value text,
    package_id     int,
    created_dt     timestamp DEFAULT LOCALTIMESTAMP
);
CREATE INDEX IF NOT EXISTS existing_replaced_values_package ON existing_replaced_values (package_id);

-- A web API action's parameter values with the package's values put in
-- (ActionDAO.InsertDeliverableReplacedParam), per action row (out_action).
CREATE TABLE IF NOT EXISTS deliverable_replaced_param (
    id                   serial PRIMARY KEY,
    deliverable_param_id int NOT NULL,
    replaced_value       text,
    out_action_id        int NOT NULL,
    created_dt           timestamp DEFAULT LOCALTIMESTAMP
);
CREATE INDEX IF NOT EXISTS deliverable_replaced_param_action ON deliverable_replaced_param (out_action_id);

-- A setting the trigger executors read without a fallback (ExecutorBase builds every triggered
-- item with it): the longest unique value kept in triggerbig.
INSERT INTO param (type, code, codevalue, description, created_user, created_version)
VALUES ('Service', 'TriggerBigMaxValue', '255', 'Longest unique value an event keeps as triggered', 'install', '2018.10.0')
ON CONFLICT ((lower(code))) DO NOTHING;

-- ---------------------------------------------------------------------------------------------
-- Pending event runs (KSDBDAO.GetListOfPendingEvents, CountPendingEvents)

CREATE FUNCTION engine_run_pending(complete boolean, attempts int, maxattempts int)
RETURNS boolean LANGUAGE sql IMMUTABLE AS $$
    SELECT NOT $1 AND $2 < coalesce($3, 1)
$$;

-- In the order the module runs them: priority, then oldest first. IsReuse is the event's reuse
-- flag; IsComplete (deprecated) repeats complete.
CREATE FUNCTION getlistofpendingevents(maxattempts int DEFAULT 1)
RETURNS TABLE (id int, priority int, status int, complete boolean, attempts int, description text,
               runtime int, schedule_type int, triggered int, section int, section_id int,
               connection_id int, changed_user varchar, changed_dt timestamp, created_user varchar,
               created_dt timestamp, changed_version varchar, created_version varchar,
               "IsComplete" boolean, "IsReuse" boolean)
LANGUAGE sql STABLE AS $$
    SELECT o.id, o.priority, o.status, o.complete, o.attempts, o.description, o.runtime, o.schedule_type,
           o.triggered, o.section, o.section_id, o.connection_id, o.changed_user, o.changed_dt,
           o.created_user, o.created_dt, o.changed_version, o.created_version, o.complete,
           coalesce(e.reuse, false)
    FROM out_sql o
    LEFT JOIN event e ON e.id = o.section_id
    WHERE engine_run_pending(o.complete, o.attempts, getlistofpendingevents.maxattempts)
    ORDER BY o.priority NULLS LAST, o.id
$$;

CREATE FUNCTION countpendingevents(maxattempts int DEFAULT 1)
RETURNS TABLE (count int) LANGUAGE sql STABLE AS $$
    SELECT count(*)::int FROM out_sql o
    WHERE engine_run_pending(o.complete, o.attempts, countpendingevents.maxattempts)
$$;

-- When the module last looked at an event (ALMELIXModule.EnableModules after each run): section
-- 500 (events, ObjectTypes.Event) is the event's last_checked, which its query parameters
-- "%Last Date/Time Event Checked%" read. The date comes as text (NVarChar in the DAO).
CREATE FUNCTION upsertlastcheckeddate(section text DEFAULT NULL, eventid int DEFAULT NULL,
                                      lastcheckeddate text DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
    UPDATE event e SET last_checked = coalesce(upsertlastcheckeddate.lastcheckeddate::timestamp, LOCALTIMESTAMP)
    WHERE e.id = upsertlastcheckeddate.eventid AND upsertlastcheckeddate.section = '500'
$$;

-- ---------------------------------------------------------------------------------------------
-- Job streams (KSDBDAO.GetJobStreamsEvents, GetPreviousEventInJobStream,
-- AnyPendigDeliverable, AnyIncompleteDeliverable)

-- The job stream's events in their order ("12, 7, 30"), as JobStreamDAO saves them.
CREATE FUNCTION getsubmappingdetails(jobstreamid int DEFAULT NULL)
RETURNS TABLE (id int, mapping text) LANGUAGE sql STABLE AS $$
    SELECT s.id, s.mapping FROM submapping s
    WHERE s.id = getsubmappingdetails.jobstreamid AND s.mapping_type IS DISTINCT FROM 'S'
$$;

-- The rows of an event's latest run: that run (out_sql) and what was written for the event since
-- it started (everything written for the event when it has no run).
CREATE FUNCTION engine_latest_run(eventid int)
RETURNS TABLE (id int, created_dt timestamp) LANGUAGE sql STABLE AS $$
    SELECT coalesce(r.id, 0), coalesce(r.created_dt, '-infinity')
    FROM (SELECT 1) one
    LEFT JOIN LATERAL (SELECT o.id, o.created_dt FROM out_sql o WHERE o.section_id = $1 ORDER BY o.id DESC LIMIT 1) r ON true
$$;

-- Still being worked on: the run itself or a deliverable that is not complete and whose module
-- has attempts left (each kind against its own limit).
CREATE FUNCTION getpendingdeliverablescount(section_id int DEFAULT NULL,
                                            max_event int DEFAULT 1, max_email int DEFAULT 1,
                                            max_report int DEFAULT 1, max_web int DEFAULT 1,
                                            max_action int DEFAULT 1, max_sms int DEFAULT 1,
                                            INOUT "count" int DEFAULT NULL)
LANGUAGE sql STABLE AS $$
    SELECT ((SELECT count(*) FROM out_sql o WHERE o.section_id = $1 AND o.id >= r.id
                AND engine_run_pending(o.complete, o.attempts, $2))
          + (SELECT count(*) FROM out_email d WHERE d.section_id = $1 AND d.created_dt >= r.created_dt
                AND engine_run_pending(d.complete, d.attempts, $3))
          + (SELECT count(*) FROM out_reports d WHERE d.section_id = $1 AND d.created_dt >= r.created_dt
                AND engine_run_pending(d.complete, d.attempts, $4))
          + (SELECT count(*) FROM out_webcast d WHERE d.section_id = $1 AND d.created_dt >= r.created_dt
                AND engine_run_pending(d.complete, d.attempts, $5))
          + (SELECT count(*) FROM out_action d WHERE d.section_id = $1 AND d.created_dt >= r.created_dt
                AND engine_run_pending(d.complete, d.attempts, $6))
          + (SELECT count(*) FROM out_sms d WHERE d.section_id = $1 AND d.created_dt >= r.created_dt
                AND engine_run_pending(d.complete, d.attempts, $7)))::int
    FROM engine_latest_run($1) r
$$;

-- Not complete at all (after the attempts are used up, an error): the run or any deliverable.
CREATE FUNCTION getincompletedeliverablescount(sectionid int DEFAULT NULL, INOUT "count" int DEFAULT NULL)
LANGUAGE sql STABLE AS $$
    SELECT ((SELECT count(*) FROM out_sql o WHERE o.section_id = $1 AND o.id >= r.id AND NOT o.complete)
          + (SELECT count(*) FROM out_email d WHERE d.section_id = $1 AND d.created_dt >= r.created_dt AND NOT d.complete)
          + (SELECT count(*) FROM out_reports d WHERE d.section_id = $1 AND d.created_dt >= r.created_dt AND NOT d.complete)
          + (SELECT count(*) FROM out_webcast d WHERE d.section_id = $1 AND d.created_dt >= r.created_dt AND NOT d.complete)
          + (SELECT count(*) FROM out_action d WHERE d.section_id = $1 AND d.created_dt >= r.created_dt AND NOT d.complete)
          + (SELECT count(*) FROM out_sms d WHERE d.section_id = $1 AND d.created_dt >= r.created_dt AND NOT d.complete)
          + (SELECT count(*) FROM out_copy d WHERE d.section_id = $1 AND d.created_dt >= r.created_dt AND NOT d.complete))::int
    FROM engine_latest_run($1) r
$$;

-- ---------------------------------------------------------------------------------------------
-- Changed items (KSDBDAO.FilterChangeditems, UpdateChangeditem, GetChangedItemOldValue)

-- data_table: the trigger's rows as [ks_index, unique value, new value of the watched column].
-- One row back per row sent: changed_dt is set when the value differs from the last one kept
-- (a unique value seen for the first time has no last value and counts as changed); the caller
-- keeps those rows and then stores each new value (updateChangeditem).
CREATE FUNCTION filterchangeditems(data_table jsonb DEFAULT NULL, sqlalert_id int DEFAULT NULL,
                                   column_name text DEFAULT NULL)
RETURNS TABLE (ks_index int, id int, unique_value text, last_value text, new_value text, changed_dt timestamp)
LANGUAGE plpgsql AS $$
DECLARE
    ev int := filterchangeditems.sqlalert_id;
    col text := filterchangeditems.column_name;
    data jsonb := coalesce(filterchangeditems.data_table, '[]');
BEGIN
    INSERT INTO changeditems AS i (sqlalert_id, column_name, unique_value)
    SELECT DISTINCT ev, col, r->>1 FROM jsonb_array_elements(data) r WHERE r->>1 IS NOT NULL
    ON CONFLICT ON CONSTRAINT changeditems_key DO NOTHING;

    RETURN QUERY
    SELECT (r->>0)::int, i.id, i.unique_value, i.last_value, r->>2,
           CASE WHEN (i.changed_dt IS NULL AND i.last_value IS NULL)
                  OR trim(i.last_value) IS DISTINCT FROM trim(r->>2) THEN LOCALTIMESTAMP END
    FROM jsonb_array_elements(data) r
    JOIN changeditems i ON i.sqlalert_id = ev AND i.column_name = col AND i.unique_value = r->>1
    ORDER BY (r->>0)::int;
END
$$;

-- The value now kept (the next run compares with it).
CREATE FUNCTION updatechangeditem(id int DEFAULT NULL, new_value text DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
    UPDATE changeditems i
    SET changed_dt = CASE WHEN i.changed_dt IS NULL OR trim(i.last_value) IS DISTINCT FROM trim(updatechangeditem.new_value)
                          THEN LOCALTIMESTAMP ELSE i.changed_dt END,
        last_value = updatechangeditem.new_value
    WHERE i.id = updatechangeditem.id
$$;

-- The last value kept for an event's watched column (the column's name, or its end as a
-- "*Last_Value@<column>" token names it) and unique value; no row when none is kept.
CREATE FUNCTION getchangeditemoldvalue(event_id int DEFAULT NULL, column_name text DEFAULT NULL,
                                       unique_column text DEFAULT NULL)
RETURNS TABLE (last_value text) LANGUAGE sql STABLE AS $$
    SELECT i.last_value FROM changeditems i
    WHERE i.sqlalert_id = getchangeditemoldvalue.event_id
      AND i.unique_value = getchangeditemoldvalue.unique_column
      AND (i.column_name = getchangeditemoldvalue.column_name
           OR right(i.column_name, length(getchangeditemoldvalue.column_name)) = getchangeditemoldvalue.column_name)
    ORDER BY (i.column_name = getchangeditemoldvalue.column_name) DESC, i.id
    LIMIT 1
$$;

-- ---------------------------------------------------------------------------------------------
-- Subscribers of a run (SubscriberDAO.GetEventAllSubscriberUsers, GetEventAllSubscriberComputer,
-- GetSubscriberByLookup, GetSubscriberByUserGroup)

-- The users under a group or folder of the subscriber tree, at any depth.
CREATE FUNCTION engine_group_users(group_id int)
RETURNS TABLE (user_id int) LANGUAGE sql STABLE AS $$
    WITH RECURSIVE g (id, depth) AS (
        SELECT $1, 0
        UNION ALL
        SELECT s.id, g.depth + 1 FROM subscriber_group s JOIN g ON s.owner_id = g.id WHERE g.depth < 64
    )
    SELECT u.id FROM "user" u JOIN g ON u.outline_owner_id = g.id
$$;

-- A user's row as the subscriber readers take it: the channels (email, copy, webcast, sms as 1/0)
-- and the target (section 3000, the user) given by the caller.
CREATE TYPE engine_subscriber_user AS (
    id int, email int, copy int, webcast int, sms int, sms_phone_number1 text, sms_phone_number2 text,
    target_section int, target_id int, active boolean, ukey varchar, epak_id int, outline_owner_id int,
    last text, first text, email_address1 text, email_address2 text, lookup text, company text,
    name text, email_days text, copy_days text, copy1 text, copy1_type text, copy2 text,
    copy2_type text, webcast_days text, webcast_default int, webcast_emergency int,
    webcast_name1 text, webcast_name2 text, webcaster_id1 int, webcaster_id2 int, pager_days text,
    page_default int, page_emergency int, pager_id1 int, pager_id2 int, pager_id1_alt text,
    pager_id2_alt text, ftp_username1 text, ftp_password1 text, ftp_username2 text,
    ftp_password2 text, sms_days text);
CREATE FUNCTION engine_user_rows(user_ids int[], emails boolean[], copies boolean[], webcasts boolean[], smss boolean[])
RETURNS SETOF engine_subscriber_user
LANGUAGE sql STABLE AS $$
    SELECT u.id, s.email::int, s.copy::int, s.webcast::int, s.sms::int, u.sms_phone_number1, u.sms_phone_number2,
           3000, u.id, u.active, u.ukey, u.epak_id, u.outline_owner_id, u.last, u.first, u.email_address1,
           u.email_address2, u.lookup, u.company, u.name, u.email_days, u.copy_days, u.copy1, u.copy1_type,
           u.copy2, u.copy2_type, u.webcast_days, u.webcast_default, u.webcast_emergency, u.webcast_name1,
           u.webcast_name2, u.webcaster_id1, u.webcaster_id2, u.pager_days, u.page_default, u.page_emergency,
           u.pager_id1, u.pager_id2, u.pager_id1_alt, u.pager_id2_alt, u.ftp_username1, u.ftp_password1,
           u.ftp_username2, u.ftp_password2, u.sms_days
    FROM unnest(user_ids, emails, copies, webcasts, smss) AS s(user_id, email, copy, webcast, sms)
    JOIN "user" u ON u.id = s.user_id
    WHERE u.active
    ORDER BY u.id
$$;

-- An event's user subscribers: the users it names and the users of the groups it names, each
-- once, with the channels of all its subscriptions together.
CREATE FUNCTION geteventallsubscriberusers(eventid int DEFAULT NULL)
RETURNS SETOF engine_subscriber_user LANGUAGE sql STABLE AS $$
    WITH subs AS (
        SELECT CASE WHEN t.detail_id > 0 THEN t.detail_id END AS user_id, t.target_id, t.detail_id,
               t.email, t.copy, t.webcast, t.sms
        FROM target t
        WHERE t.section = 500 AND t.section_id = geteventallsubscriberusers.eventid AND t.target_section = 3000
    ), users AS (
        SELECT s.user_id, s.email, s.copy, s.webcast, s.sms FROM subs s WHERE s.user_id IS NOT NULL
        UNION ALL
        SELECT gu.user_id, s.email, s.copy, s.webcast, s.sms
        FROM subs s CROSS JOIN LATERAL engine_group_users(s.target_id) gu WHERE s.detail_id <= 0
    ), merged AS (
        SELECT u.user_id, bool_or(u.email) AS email, bool_or(u.copy) AS copy, bool_or(u.webcast) AS webcast,
               bool_or(u.sms) AS sms
        FROM users u GROUP BY u.user_id
    )
    SELECT * FROM engine_user_rows((SELECT array_agg(m.user_id ORDER BY m.user_id) FROM merged m),
                                   (SELECT array_agg(m.email ORDER BY m.user_id) FROM merged m),
                                   (SELECT array_agg(m.copy ORDER BY m.user_id) FROM merged m),
                                   (SELECT array_agg(m.webcast ORDER BY m.user_id) FROM merged m),
                                   (SELECT array_agg(m.sms ORDER BY m.user_id) FROM merged m))
$$;

-- The users whose lookup is the value a row gives (an event's internal target user); the channels
-- come from the event's advanced subscribers (the code sets them).
CREATE FUNCTION getsubscriberbylookup(lookup text DEFAULT NULL)
RETURNS SETOF engine_subscriber_user LANGUAGE sql STABLE AS $$
    WITH m AS (SELECT u.id FROM "user" u WHERE lower(trim(u.lookup)) = lower(trim(getsubscriberbylookup.lookup)))
    SELECT * FROM engine_user_rows((SELECT array_agg(m.id) FROM m),
                                   (SELECT array_agg(false) FROM m), (SELECT array_agg(false) FROM m),
                                   (SELECT array_agg(false) FROM m), (SELECT array_agg(false) FROM m))
$$;

-- The users of the user group (section 3000) a row names (an event's internal target group).
CREATE FUNCTION getsubscriberbyusergroup(usergroup text DEFAULT NULL)
RETURNS SETOF engine_subscriber_user LANGUAGE sql STABLE AS $$
    WITH m AS (
        SELECT DISTINCT gu.user_id AS id
        FROM subscriber_group g CROSS JOIN LATERAL engine_group_users(g.id) gu
        WHERE g.section = 3000 AND lower(trim(g.description)) = lower(trim(getsubscriberbyusergroup.usergroup))
    )
    SELECT * FROM engine_user_rows((SELECT array_agg(m.id) FROM m),
                                   (SELECT array_agg(false) FROM m), (SELECT array_agg(false) FROM m),
                                   (SELECT array_agg(false) FROM m), (SELECT array_agg(false) FROM m))
$$;

-- An event's computer subscribers (they only receive file copies): the computers it names and
-- those of the computer groups it names, each once.
CREATE FUNCTION geteventallsubscribercomputers(eventid int DEFAULT NULL)
RETURNS TABLE ("ComputerID" int, active boolean, ukey int, epak_id int, outline_owner_id int, copy1 text,
               copy2 text, ipaddress text, computername text, copy_days text, copy int, overwrite int,
               ftp_username1 text, ftp_password1 text, ftp_username2 text, ftp_password2 text,
               copy1_type text, copy2_type text)
LANGUAGE sql STABLE AS $$
    WITH RECURSIVE subs AS (
        SELECT t.target_id, t.detail_id, t.copy FROM target t
        WHERE t.section = 500 AND t.section_id = geteventallsubscribercomputers.eventid AND t.target_section = 2000
    ), g (id, copy, depth) AS (
        SELECT s.target_id, s.copy, 0 FROM subs s WHERE s.detail_id <= 0
        UNION ALL
        SELECT sg.id, g.copy, g.depth + 1 FROM subscriber_group sg JOIN g ON sg.owner_id = g.id WHERE g.depth < 64
    ), comps AS (
        SELECT s.detail_id AS computer_id, s.copy FROM subs s WHERE s.detail_id > 0
        UNION ALL
        SELECT c.id, g.copy FROM computer c JOIN g ON c.outline_owner_id = g.id
    ), merged AS (
        SELECT computer_id, bool_or(copy) AS copy FROM comps GROUP BY computer_id
    )
    SELECT c.id, c.active, CASE WHEN c.ukey ~ '^-?[0-9]{1,9}$' THEN c.ukey::int END, c.epak_id,
           c.outline_owner_id, c.copy1, c.copy2, c.ipaddress, c.computername, c.copy_days, m.copy::int, 0,
           c.ftp_username1, c.ftp_password1, c.ftp_username2, c.ftp_password2, c.copy1_type, c.copy2_type
    FROM merged m JOIN computer c ON c.id = m.computer_id
    WHERE c.active
    ORDER BY c.id
$$;

-- ---------------------------------------------------------------------------------------------
-- The engine's other writers

-- isNew 1 inserts (the scalar is the new id), otherwise the row with id is updated (its id back).
CREATE FUNCTION saveupdatenotified(isnew int DEFAULT 1, id int DEFAULT NULL, section int DEFAULT NULL,
                                   section_id int DEFAULT NULL, target_section int DEFAULT NULL,
                                   target_id int DEFAULT NULL, package_id int DEFAULT NULL,
                                   copy smallint DEFAULT 0, email smallint DEFAULT 0, webcast smallint DEFAULT 0,
                                   fax smallint DEFAULT 0, page smallint DEFAULT 0, printer smallint DEFAULT 0,
                                   udt1 smallint DEFAULT 0, udt2 smallint DEFAULT 0, udt3 smallint DEFAULT 0,
                                   udt4 smallint DEFAULT 0, udt5 smallint DEFAULT 0, im smallint DEFAULT 0,
                                   changed_user text DEFAULT NULL, created_user text DEFAULT NULL,
                                   changed_version text DEFAULT NULL, created_version text DEFAULT NULL)
RETURNS TABLE (notified_id int) LANGUAGE plpgsql AS $$
#variable_conflict use_variable
DECLARE
    n_id int;
BEGIN
    IF coalesce(isnew, 1) <> 0 THEN
        INSERT INTO notified (section, section_id, target_section, target_id, package_id, copy, email, webcast,
                              fax, page, printer, udt1, udt2, udt3, udt4, udt5, im, created_user, created_version,
                              changed_user, changed_version)
        VALUES (section, section_id, target_section, target_id, package_id, coalesce(copy, 0), coalesce(email, 0),
                coalesce(webcast, 0), coalesce(fax, 0), coalesce(page, 0), coalesce(printer, 0), coalesce(udt1, 0),
                coalesce(udt2, 0), coalesce(udt3, 0), coalesce(udt4, 0), coalesce(udt5, 0), coalesce(im, 0),
                created_user, created_version, changed_user, changed_version)
        RETURNING notified.id INTO n_id;
    ELSE
        UPDATE notified n
        SET section = saveupdatenotified.section, section_id = saveupdatenotified.section_id,
            target_section = saveupdatenotified.target_section, target_id = saveupdatenotified.target_id,
            package_id = saveupdatenotified.package_id, copy = coalesce(saveupdatenotified.copy, 0),
            email = coalesce(saveupdatenotified.email, 0), webcast = coalesce(saveupdatenotified.webcast, 0),
            fax = coalesce(saveupdatenotified.fax, 0), page = coalesce(saveupdatenotified.page, 0),
            printer = coalesce(saveupdatenotified.printer, 0), im = coalesce(saveupdatenotified.im, 0),
            changed_user = saveupdatenotified.changed_user, changed_dt = LOCALTIMESTAMP,
            changed_version = saveupdatenotified.changed_version
        WHERE n.id = saveupdatenotified.id
        RETURNING n.id INTO n_id;
    END IF;
    RETURN QUERY SELECT n_id;
END
$$;

-- The count (1) is what InsertExistingReplacedValue returns.
CREATE FUNCTION insertexistingreplacedvalues(existingid int DEFAULT NULL, replacedvalue text DEFAULT NULL,
                                             created_dt timestamp DEFAULT NULL, package_id int DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH n AS (
        INSERT INTO existing_replaced_values (existing_id, replaced_value, package_id, created_dt)
        VALUES (insertexistingreplacedvalues.existingid, insertexistingreplacedvalues.replacedvalue,
                insertexistingreplacedvalues.package_id, coalesce(insertexistingreplacedvalues.created_dt, LOCALTIMESTAMP))
        RETURNING 1
    )
    SELECT count(*)::int FROM n
$$;

-- The count (1) is what InsertDeliverableReplacedParam returns.
CREATE FUNCTION insertdeliverablereplacedparam(deliverableparamid int DEFAULT NULL, replacedvalue text DEFAULT NULL,
                                               outactionid int DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH n AS (
        INSERT INTO deliverable_replaced_param (deliverable_param_id, replaced_value, out_action_id)
        VALUES (insertdeliverablereplacedparam.deliverableparamid, insertdeliverablereplacedparam.replacedvalue,
                insertdeliverablereplacedparam.outactionid)
        RETURNING 1
    )
    SELECT count(*)::int FROM n
$$;

-- The webcast location a subscriber's (or a row's) webcast name names (WebcastDeliverableGenerator
-- takes the first one's id). OR REPLACE: the delivery modules' file may give the same reader.
CREATE OR REPLACE FUNCTION getwebcasterbyname(webcastername text DEFAULT NULL)
RETURNS TABLE (id int, description varchar, html_spec text, publish_location text, active boolean, ftp boolean,
               notes text, created_user varchar, created_dt timestamp, changed_user varchar, changed_dt timestamp)
LANGUAGE sql STABLE AS $$
    SELECT w.id, w.description, w.html_spec, w.publish_location, w.active, w.ftp, w.notes, w.created_user,
           w.created_dt, w.changed_user, w.changed_dt
    FROM webcaster w
    WHERE lower(trim(w.description)) = lower(trim(getwebcasterbyname.webcastername))
    ORDER BY w.active DESC, w.id
$$;
