-- What the service host (KSService) calls on its own path: the schedules it looks at
-- (SchedulerDAO.GetHolidayDetails, GetScheduleDetails) and the pending event a due schedule
-- becomes (SchedulerDAO.InsertEventDetails -> insertRowOutSql, as the Web API's run-now).
-- The tables are the smallest the procedures need; the event designer's procedures (saving
-- schedules and events, getEventDefinition and its family) add their columns.

-- Schedules (saveUpdateSchedule's fields): frequency, day mask (7 characters, Sunday first) and
-- month mask (12 characters), time window.
CREATE TABLE schedule (
    id              serial PRIMARY KEY,
    ukey            varchar(64),
    epak_id         int,
    active          boolean NOT NULL DEFAULT true,
    description     text,
    frequency       varchar(32),
    annual_day      int,
    annual_dt       timestamp,
    month_day       int,
    week_day        int,
    daily_time      timestamp,
    minutes         int,
    days            varchar(7),
    months          varchar(12),
    first_dt        timestamp,
    start_time      timestamp,
    end_time        timestamp,
    runtime         text,
    notes           text,
    notes_show      text,
    created_user    varchar(64),
    created_dt      timestamp DEFAULT LOCALTIMESTAMP,
    created_version varchar(32),
    changed_user    varchar(64),
    changed_dt      timestamp,
    changed_version varchar(32)
);

-- Events (section 500), each with its schedule.
CREATE TABLE event (
    id              serial PRIMARY KEY,
    description     text,
    lookup          varchar(128),
    active          boolean NOT NULL DEFAULT true,
    priority        int NOT NULL DEFAULT 0,
    application_id  int,
    connection_id   int,
    schedule_type   int NOT NULL DEFAULT 0,
    schedule_id     int REFERENCES schedule (id) ON DELETE SET NULL,
    holidays        boolean NOT NULL DEFAULT false,
    reuse           boolean NOT NULL DEFAULT false,
    created_user    varchar(64),
    created_dt      timestamp DEFAULT LOCALTIMESTAMP,
    created_version varchar(32),
    changed_user    varchar(64),
    changed_dt      timestamp,
    changed_version varchar(32)
);

-- Pending event runs (run-now, scripts' KSScheduleEvent, due schedules), read by the DB module.
CREATE TABLE out_sql (
    id              serial PRIMARY KEY,
    section         int,
    section_id      int,
    priority        int,
    status          int NOT NULL DEFAULT 0,
    complete        boolean NOT NULL DEFAULT false,
    attempts        int NOT NULL DEFAULT 0,
    runtime         int NOT NULL DEFAULT 0,
    description     text,
    schedule_type   int,
    triggered       int NOT NULL DEFAULT 0,
    connection_id   int,
    created_user    varchar(64),
    created_dt      timestamp DEFAULT LOCALTIMESTAMP,
    created_version varchar(32),
    changed_user    varchar(64),
    changed_dt      timestamp,
    changed_version varchar(32)
);
CREATE INDEX out_sql_event ON out_sql (section, section_id);

CREATE FUNCTION getholidaydetails()
RETURNS TABLE (id int, description varchar, dayoff_d timestamp, perpetual boolean, active boolean)
LANGUAGE sql STABLE AS $$
    SELECT h.id, h.description, h.dayoff_d, h.perpetual, h.active FROM holiday h ORDER BY h.dayoff_d, h.id
$$;

-- One row per active event with an active schedule; the code computes the next run from
-- last_run_date, the newest pending run written for the event. number_of_events limits the rows
-- (0: all); a user sees the events of the applications the user may see, as in the monitor's
-- lists ("-1", "0": all users). plpgsql: the applications and last_checked come with later files.
CREATE FUNCTION getscheduledetails(number_of_events int DEFAULT 0, userid text DEFAULT '-1')
RETURNS TABLE (id int, section_id int, section int, event_description text,
               frequency_description text, application_name text, "Last_dt" timestamp,
               "Days_7" varchar, "Months_12" varchar, "First_dt" timestamp, "Start_time" timestamp,
               "End_time" timestamp, "Holidays" boolean, "Minutes" int, "Week_day" int,
               "Month_day" int, "Annual_day" int, "Annual_dt" timestamp, "Daily_time" timestamp,
               "Type" int, "Connection_id" int, "Priority" int, "ReUse" boolean, "Sched_id" int,
               "JobStreamId" int, "JobStreamName" text, "LastCheckedDate" timestamp, "MAPPING" text,
               "ApplicationID" int, created_version varchar, "Freq" varchar, changed_dt timestamp,
               last_run_date timestamp)
LANGUAGE plpgsql STABLE AS $$
#variable_conflict use_column
BEGIN
    RETURN QUERY
    SELECT s.id, e.id, 500, e.description, s.frequency::text, a.description::text, NULL::timestamp,
           s.days, s.months, s.first_dt, s.start_time, s.end_time, e.holidays, s.minutes,
           s.week_day, s.month_day, s.annual_day, s.annual_dt, s.daily_time, e.schedule_type,
           e.connection_id, e.priority, e.reuse, e.id, 0, NULL::text, e.last_checked, NULL::text,
           e.application_id, s.created_version, s.frequency, s.changed_dt,
           (SELECT max(o.created_dt) FROM out_sql o WHERE o.section = 500 AND o.section_id = e.id)
    FROM event e
    JOIN schedule s ON s.id = e.schedule_id
    LEFT JOIN appslist a ON a.id = e.application_id
    WHERE e.active AND s.active AND monitor_user_sees(nullif(getscheduledetails.userid, '')::int, e.application_id)
    ORDER BY e.priority, e.id
    LIMIT CASE WHEN getscheduledetails.number_of_events > 0 THEN getscheduledetails.number_of_events END;
END
$$;

-- A pending run of an event; its new id is what InsertEventDetails returns.
-- id (from the monitor's last-checked lookup of a re-used event) is not stored.
CREATE FUNCTION insertrowoutsql(id int DEFAULT NULL, section_id int DEFAULT NULL,
                                complete int DEFAULT 0, attempts int DEFAULT 0, status int DEFAULT 0,
                                runtime int DEFAULT 0, section int DEFAULT NULL,
                                priority int DEFAULT NULL, triggered int DEFAULT NULL,
                                connection_id int DEFAULT NULL, schedule_type int DEFAULT NULL,
                                description text DEFAULT NULL, "user" text DEFAULT NULL,
                                ksversion text DEFAULT NULL)
RETURNS TABLE (id int) LANGUAGE sql AS $$
    WITH n AS (
        INSERT INTO out_sql (section, section_id, priority, status, complete, attempts, runtime,
                             description, schedule_type, triggered, connection_id, created_user,
                             created_version, changed_user, changed_dt, changed_version)
        VALUES (insertrowoutsql.section, insertrowoutsql.section_id, insertrowoutsql.priority,
                coalesce(insertrowoutsql.status, 0), coalesce(insertrowoutsql.complete, 0) <> 0,
                coalesce(insertrowoutsql.attempts, 0), coalesce(insertrowoutsql.runtime, 0),
                insertrowoutsql.description, insertrowoutsql.schedule_type,
                coalesce(insertrowoutsql.triggered, 0), insertrowoutsql.connection_id,
                insertrowoutsql."user", insertrowoutsql.ksversion, insertrowoutsql."user",
                LOCALTIMESTAMP, insertrowoutsql.ksversion)
        RETURNING out_sql.id
    )
    SELECT n.id FROM n
$$;

-- Settings the service's path reads without a fallback: the folder of the Basic scripts (the
-- service writes its script handler there) and the delivery modules' task pause (Email, SMS).
INSERT INTO param (type, code, codevalue, description, created_user, created_version)
VALUES ('Service', 'ScriptFilePath', '/var/lib/ks/scripts/', 'Folder of the Basic scripts', 'install', '2018.10.0'),
       ('Service', 'TaskSleepTime', '1000', 'Pause of the delivery tasks (ms)', 'install', '2018.10.0')
ON CONFLICT ((lower(code))) DO NOTHING;
