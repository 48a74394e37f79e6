-- The monitor (Web API 001 Controllers/Monitor, EmailDeliveryController, WebcastDeliveryController)
-- and the rows it shows: the deliverables the DB module (016) writes for each triggered event
-- (package, out_email, out_sms, out_webcast, out_copy, out_reports, out_action) beside the event
-- runs of 70_service.sql (out_sql), and the procedures that write and update them.
--
-- State of a row (every out_* table and out_sql), the one rule the lists, the retry and the status
-- updates share:
--   done    complete                                 (checked events, sent e-mails/SMS, completed ...)
--   pending NOT complete AND status = 0              (waiting for its module)
--   error   NOT complete AND status <> 0             (the module's error code; description = message)
-- The modules' status updates (update*Status) set complete when they store status 0 ("Success");
-- the copy module sends its own complete flag. A retry (retryMonitorRow) puts a row back to
-- pending: complete false, status 0, attempts 0, so the module's next fetch takes it again.
-- The lists filter on the row's created_dt, from startDate to the end of endDate, and leave out the
-- rows of applications the user may not reach (ks_access_can of 82_admin.sql; rows without an
-- application are shown to every user).

-- Packages: one per triggered result of an event (section 500, section_id = event id); the texts the
-- deliverables send. complete is an int (PackageDAO.GetPackageById reads it with readInt).
CREATE TABLE package (
    id               serial PRIMARY KEY,
    complete         int NOT NULL DEFAULT 0,
    section          int,
    section_id       int,
    attachment_count int NOT NULL DEFAULT 0,
    application_id   int,
    application      text,
    event            text,
    subject          text,
    message          text,
    webcast_subject  text,
    webcast_message  text,
    fax_subject      text,
    fax_message      text,
    page_message     text,
    fax_comments     text,
    fax_coverpage    int,
    im_message       text,
    sms_message      text,
    created_user     varchar(64),
    created_dt       timestamp DEFAULT LOCALTIMESTAMP,
    created_version  varchar(32),
    changed_user     varchar(64),
    changed_dt       timestamp DEFAULT LOCALTIMESTAMP,
    changed_version  varchar(32)
);

-- E-mails to send (EmailDAO.SaveUpdateEmail); email_id is the sending account (table email).
CREATE TABLE out_email (
    id              serial PRIMARY KEY,
    complete        boolean NOT NULL DEFAULT false,
    status          int NOT NULL DEFAULT 0,
    description     text,
    attempts        int NOT NULL DEFAULT 0,
    section         int,
    section_id      int,
    package_id      int,
    target_section  int,
    target_id       int,
    email_files     boolean NOT NULL DEFAULT false,
    email_reports   boolean NOT NULL DEFAULT false,
    email_wait      boolean NOT NULL DEFAULT false,
    email_id        int,
    address         text,
    smtpfromname    text,
    address_cc      text,
    address_bcc     text,
    created_user    varchar(64),
    created_dt      timestamp DEFAULT LOCALTIMESTAMP,
    created_version varchar(32),
    changed_user    varchar(64),
    changed_dt      timestamp DEFAULT LOCALTIMESTAMP,
    changed_version varchar(32)
);
CREATE INDEX out_email_package ON out_email (package_id);

-- SMS to send (SMSDAO.SaveUpdateSMS); sms_id is the SMS provider, the text is the package's.
CREATE TABLE out_sms (
    id              serial PRIMARY KEY,
    complete        boolean NOT NULL DEFAULT false,
    status          int NOT NULL DEFAULT 0,
    description     text,
    attempts        int NOT NULL DEFAULT 0,
    section         int,
    section_id      int,
    package_id      int,
    target_section  int,
    target_id       int,
    sms_id          int,
    sender_number   text,
    number          text,
    sms_wait        boolean NOT NULL DEFAULT false,
    created_user    varchar(64),
    created_dt      timestamp DEFAULT LOCALTIMESTAMP,
    created_version varchar(32),
    changed_user    varchar(64),
    changed_dt      timestamp DEFAULT LOCALTIMESTAMP,
    changed_version varchar(32)
);
CREATE INDEX out_sms_package ON out_sms (package_id);

-- Webcasts to publish (WebcasterDAO.SaveUpdateWebcast); webcaster_id is the webcast location.
CREATE TABLE out_webcast (
    id              serial PRIMARY KEY,
    complete        boolean NOT NULL DEFAULT false,
    status          int NOT NULL DEFAULT 0,
    description     text,
    attempts        int NOT NULL DEFAULT 0,
    section         int,
    section_id      int,
    package_id      int,
    target_section  int,
    target_id       int,
    webname         text,
    webcast_files   boolean NOT NULL DEFAULT false,
    webcast_reports boolean NOT NULL DEFAULT false,
    webcast_wait    boolean NOT NULL DEFAULT false,
    webcaster_id    int,
    expire_dt       timestamp,
    expired         boolean NOT NULL DEFAULT false,
    bgcolor         varchar(32),
    created_user    varchar(64),
    created_dt      timestamp DEFAULT LOCALTIMESTAMP,
    created_version varchar(32),
    changed_user    varchar(64),
    changed_dt      timestamp DEFAULT LOCALTIMESTAMP,
    changed_version varchar(32)
);
CREATE INDEX out_webcast_package ON out_webcast (package_id);

-- File copies (CopyDAO.SaveUpdateCopyFileDetails); FTP/SFTP locations are stored encrypted by the
-- code. The copy module's status values are FileProcessingState (1 = Complete, 2 = Failed, ...).
CREATE TABLE out_copy (
    id              serial PRIMARY KEY,
    complete        boolean NOT NULL DEFAULT false,
    status          int NOT NULL DEFAULT 0,
    description     text,
    attempts        int NOT NULL DEFAULT 0,
    section         int,
    section_id      int,
    package_id      int,
    target_section  int,
    target_id       int,
    location        text,
    copy_reports    boolean NOT NULL DEFAULT false,
    copy_files      boolean NOT NULL DEFAULT false,
    copy_webcast    boolean NOT NULL DEFAULT false,
    webcaster_id    int,
    overwrite       boolean NOT NULL DEFAULT false,
    copy_type       varchar(32),
    created_user    varchar(64),
    created_dt      timestamp DEFAULT LOCALTIMESTAMP,
    created_version varchar(32),
    changed_user    varchar(64),
    changed_dt      timestamp DEFAULT LOCALTIMESTAMP,
    changed_version varchar(32)
);
CREATE INDEX out_copy_package ON out_copy (package_id);

-- Reports to generate (KSDBDAO.CreateOutReport); report_id is the report definition.
CREATE TABLE out_reports (
    id              serial PRIMARY KEY,
    complete        boolean NOT NULL DEFAULT false,
    status          int NOT NULL DEFAULT 0,
    description     text,
    attempts        int NOT NULL DEFAULT 0,
    section         int,
    section_id      int,
    package_id      int,
    report_id       int,
    printfiletype   int,
    printfilename   text,
    databasetype    int,
    dbparams        text,
    created_user    varchar(64),
    created_dt      timestamp DEFAULT LOCALTIMESTAMP,
    created_version varchar(32),
    changed_user    varchar(64),
    changed_dt      timestamp DEFAULT LOCALTIMESTAMP,
    changed_version varchar(32)
);
CREATE INDEX out_reports_package ON out_reports (package_id);

-- Actions to run (ActionDAO.SaveUpdateOutAction): create a file, run a program, submit SQL, run a
-- Basic script, call a web API (webapideliverable_id).
CREATE TABLE out_action (
    id                   serial PRIMARY KEY,
    type                 int,
    type_desc            text,
    priority             int,
    complete             boolean NOT NULL DEFAULT false,
    status               int NOT NULL DEFAULT 0,
    description          text,
    attempts             int NOT NULL DEFAULT 0,
    runtime              int NOT NULL DEFAULT 0,
    section              int,
    section_id           int,
    package_id           int,
    connection_id        int,
    connection_name      text,
    actionwait           boolean NOT NULL DEFAULT false,
    runprogram           text,
    runcommand           text,
    runwait              boolean NOT NULL DEFAULT false,
    runwaitseconds       float8,
    submitsql            text,
    createfilespec       text,
    createfileappend     boolean NOT NULL DEFAULT false,
    createfileoverwrite  boolean NOT NULL DEFAULT false,
    createfiledata       text,
    script_id            int,
    runscript            text,
    webapideliverable_id int,
    start_index          int,
    end_index            int,
    created_user         varchar(64),
    created_dt           timestamp DEFAULT LOCALTIMESTAMP,
    created_version      varchar(32),
    changed_user         varchar(64),
    changed_dt           timestamp DEFAULT LOCALTIMESTAMP,
    changed_version      varchar(32)
);
CREATE INDEX out_action_package ON out_action (package_id);

-- The e-mail accounts' name, shown in the e-mail list ("Email Account Description").
ALTER TABLE email ADD COLUMN IF NOT EXISTS description varchar(128);

-- ---------------------------------------------------------------------------------------------
-- The shared rules
-- ---------------------------------------------------------------------------------------------

-- Does a row in this state belong to the list asked for? The lists' names as the DAOs send them
-- (any case): pending; error; done = checked (events), sent (e-mail, SMS), completed (webcast,
-- report, action, file copy).
CREATE FUNCTION monitor_shows(list text, complete boolean, status int)
RETURNS boolean LANGUAGE sql IMMUTABLE AS $$
    SELECT CASE lower(coalesce(list, ''))
               WHEN 'pending' THEN NOT complete AND coalesce(status, 0) = 0
               WHEN 'error' THEN NOT complete AND coalesce(status, 0) <> 0
               WHEN 'checked' THEN complete
               WHEN 'sent' THEN complete
               WHEN 'completed' THEN complete
               ELSE false
           END
$$;

-- Created between the start date and the end of the end date (either may be missing).
CREATE FUNCTION monitor_in_range(created timestamp, startdate timestamp, enddate timestamp)
RETURNS boolean LANGUAGE sql IMMUTABLE AS $$
    SELECT (startdate IS NULL OR created >= startdate)
       AND (enddate IS NULL OR created < date_trunc('day', enddate) + interval '1 day')
$$;

-- May the user see rows of this application? plpgsql: ks_access_can is looked up when run.
CREATE FUNCTION monitor_user_sees(userid int, application_id int)
RETURNS boolean LANGUAGE plpgsql STABLE AS $$
BEGIN
    RETURN coalesce(application_id, 0) <= 0 OR ks_access_can(userid, 'application', application_id);
END
$$;

-- ---------------------------------------------------------------------------------------------
-- Writers (the DB module's deliverable generators and the delivery modules)
-- ---------------------------------------------------------------------------------------------

-- isNew 1 inserts (the new id is the scalar), otherwise the row with id is updated (its id back).
CREATE FUNCTION saveupdatepackage(isnew int DEFAULT 1, id int DEFAULT NULL, complete boolean DEFAULT false,
                                  section int DEFAULT NULL, section_id int DEFAULT NULL,
                                  attachment_count int DEFAULT 0, application_id int DEFAULT NULL,
                                  application text DEFAULT NULL, event text DEFAULT NULL,
                                  webcast_subject text DEFAULT NULL, webcast_message text DEFAULT NULL,
                                  message text DEFAULT NULL, subject text DEFAULT NULL,
                                  fax_subject text DEFAULT NULL, fax_message text DEFAULT NULL,
                                  page_message text DEFAULT NULL, fax_comments text DEFAULT NULL,
                                  fax_coverpage int DEFAULT NULL, im_message text DEFAULT NULL,
                                  sms_message text DEFAULT NULL, changed_user text DEFAULT NULL,
                                  created_user text DEFAULT NULL, changed_version text DEFAULT NULL,
                                  created_version text DEFAULT NULL)
RETURNS TABLE (id int) LANGUAGE sql AS $$
    WITH ins AS (
        INSERT INTO package (complete, section, section_id, attachment_count, application_id, application,
                             event, subject, message, webcast_subject, webcast_message, fax_subject,
                             fax_message, page_message, fax_comments, fax_coverpage, im_message,
                             sms_message, created_user, created_version, changed_user, changed_version)
        SELECT CASE WHEN saveupdatepackage.complete THEN 1 ELSE 0 END, saveupdatepackage.section,
               saveupdatepackage.section_id, coalesce(saveupdatepackage.attachment_count, 0),
               saveupdatepackage.application_id, saveupdatepackage.application, saveupdatepackage.event,
               saveupdatepackage.subject, saveupdatepackage.message, saveupdatepackage.webcast_subject,
               saveupdatepackage.webcast_message, saveupdatepackage.fax_subject, saveupdatepackage.fax_message,
               saveupdatepackage.page_message, saveupdatepackage.fax_comments, saveupdatepackage.fax_coverpage,
               saveupdatepackage.im_message, saveupdatepackage.sms_message, saveupdatepackage.created_user,
               saveupdatepackage.created_version, saveupdatepackage.changed_user, saveupdatepackage.changed_version
        WHERE coalesce(saveupdatepackage.isnew, 1) <> 0
        RETURNING package.id
    ), upd AS (
        UPDATE package p
        SET complete = CASE WHEN saveupdatepackage.complete THEN 1 ELSE 0 END,
            section = saveupdatepackage.section, section_id = saveupdatepackage.section_id,
            attachment_count = coalesce(saveupdatepackage.attachment_count, 0),
            application_id = saveupdatepackage.application_id, application = saveupdatepackage.application,
            event = saveupdatepackage.event, subject = saveupdatepackage.subject,
            message = saveupdatepackage.message, webcast_subject = saveupdatepackage.webcast_subject,
            webcast_message = saveupdatepackage.webcast_message, fax_subject = saveupdatepackage.fax_subject,
            fax_message = saveupdatepackage.fax_message, page_message = saveupdatepackage.page_message,
            fax_comments = saveupdatepackage.fax_comments, fax_coverpage = saveupdatepackage.fax_coverpage,
            im_message = saveupdatepackage.im_message, sms_message = saveupdatepackage.sms_message,
            changed_user = saveupdatepackage.changed_user, changed_dt = LOCALTIMESTAMP,
            changed_version = saveupdatepackage.changed_version
        WHERE coalesce(saveupdatepackage.isnew, 1) = 0 AND p.id = saveupdatepackage.id
        RETURNING p.id
    )
    SELECT ins.id FROM ins UNION ALL SELECT upd.id FROM upd
$$;

CREATE FUNCTION getpackagebyid(id int DEFAULT NULL)
RETURNS TABLE (id int, complete int, attachment_count int, application text, event text, subject text,
               message text, webcast_message text, webcast_subject text, im_message text, sms_message text)
LANGUAGE sql STABLE AS $$
    SELECT p.id, p.complete, p.attachment_count, p.application, p.event, p.subject, p.message,
           p.webcast_message, p.webcast_subject, p.im_message, p.sms_message
    FROM package p WHERE p.id = getpackagebyid.id
$$;

-- Status is always sent as 0 by the DAO. On an update, CC/BCC left out keep their values.
CREATE FUNCTION saveupdateemail(isnew int DEFAULT 1, id int DEFAULT NULL, complete boolean DEFAULT false,
                                status int DEFAULT 0, description text DEFAULT NULL, section int DEFAULT NULL,
                                section_id int DEFAULT NULL, package_id int DEFAULT NULL,
                                target_section int DEFAULT NULL, target_id int DEFAULT NULL,
                                email_files boolean DEFAULT false, email_reports boolean DEFAULT false,
                                email_wait boolean DEFAULT false, email_id int DEFAULT NULL,
                                address text DEFAULT NULL, smtpfromname text DEFAULT NULL,
                                address_cc text DEFAULT NULL, address_bcc text DEFAULT NULL,
                                changed_user text DEFAULT NULL, created_user text DEFAULT NULL,
                                changed_version text DEFAULT NULL, created_version text DEFAULT NULL,
                                created_dt timestamp DEFAULT NULL)
RETURNS TABLE (id int) LANGUAGE sql AS $$
    WITH ins AS (
        INSERT INTO out_email (complete, status, description, section, section_id, package_id,
                               target_section, target_id, email_files, email_reports, email_wait,
                               email_id, address, smtpfromname, address_cc, address_bcc, created_user,
                               created_dt, created_version, changed_user, changed_dt, changed_version)
        SELECT coalesce(saveupdateemail.complete, false), coalesce(saveupdateemail.status, 0),
               saveupdateemail.description, saveupdateemail.section, saveupdateemail.section_id,
               saveupdateemail.package_id, saveupdateemail.target_section, saveupdateemail.target_id,
               coalesce(saveupdateemail.email_files, false), coalesce(saveupdateemail.email_reports, false),
               coalesce(saveupdateemail.email_wait, false), saveupdateemail.email_id, saveupdateemail.address,
               saveupdateemail.smtpfromname, saveupdateemail.address_cc, saveupdateemail.address_bcc,
               saveupdateemail.created_user, coalesce(saveupdateemail.created_dt, LOCALTIMESTAMP),
               saveupdateemail.created_version, saveupdateemail.changed_user,
               coalesce(saveupdateemail.created_dt, LOCALTIMESTAMP), saveupdateemail.changed_version
        WHERE coalesce(saveupdateemail.isnew, 1) <> 0
        RETURNING out_email.id
    ), upd AS (
        UPDATE out_email e
        SET complete = coalesce(saveupdateemail.complete, false), status = coalesce(saveupdateemail.status, 0),
            description = saveupdateemail.description, section = saveupdateemail.section,
            section_id = saveupdateemail.section_id, package_id = saveupdateemail.package_id,
            target_section = saveupdateemail.target_section, target_id = saveupdateemail.target_id,
            email_files = coalesce(saveupdateemail.email_files, false),
            email_reports = coalesce(saveupdateemail.email_reports, false),
            email_wait = coalesce(saveupdateemail.email_wait, false), email_id = saveupdateemail.email_id,
            address = saveupdateemail.address, smtpfromname = saveupdateemail.smtpfromname,
            address_cc = coalesce(saveupdateemail.address_cc, e.address_cc),
            address_bcc = coalesce(saveupdateemail.address_bcc, e.address_bcc),
            changed_user = saveupdateemail.changed_user, changed_dt = LOCALTIMESTAMP,
            changed_version = saveupdateemail.changed_version
        WHERE coalesce(saveupdateemail.isnew, 1) = 0 AND e.id = saveupdateemail.id
        RETURNING e.id
    )
    SELECT ins.id FROM ins UNION ALL SELECT upd.id FROM upd
$$;

CREATE FUNCTION saveupdatesms(isnew int DEFAULT 1, id int DEFAULT NULL, complete boolean DEFAULT false,
                              status int DEFAULT 0, description text DEFAULT NULL, section int DEFAULT NULL,
                              section_id int DEFAULT NULL, package_id int DEFAULT NULL,
                              target_section int DEFAULT NULL, target_id int DEFAULT NULL,
                              sms_id int DEFAULT NULL, sender_number text DEFAULT NULL,
                              number text DEFAULT NULL, attempts int DEFAULT 0,
                              changed_user text DEFAULT NULL, created_user text DEFAULT NULL,
                              changed_version text DEFAULT NULL, created_version text DEFAULT NULL,
                              sms_wait boolean DEFAULT false)
RETURNS TABLE (id int) LANGUAGE sql AS $$
    WITH ins AS (
        INSERT INTO out_sms (complete, status, description, attempts, section, section_id, package_id,
                             target_section, target_id, sms_id, sender_number, number, sms_wait,
                             created_user, created_version, changed_user, changed_version)
        SELECT coalesce(saveupdatesms.complete, false), coalesce(saveupdatesms.status, 0),
               saveupdatesms.description, coalesce(saveupdatesms.attempts, 0), saveupdatesms.section,
               saveupdatesms.section_id, saveupdatesms.package_id, saveupdatesms.target_section,
               saveupdatesms.target_id, saveupdatesms.sms_id, saveupdatesms.sender_number,
               saveupdatesms.number, coalesce(saveupdatesms.sms_wait, false), saveupdatesms.created_user,
               saveupdatesms.created_version, saveupdatesms.changed_user, saveupdatesms.changed_version
        WHERE coalesce(saveupdatesms.isnew, 1) <> 0
        RETURNING out_sms.id
    ), upd AS (
        UPDATE out_sms s
        SET complete = coalesce(saveupdatesms.complete, false), status = coalesce(saveupdatesms.status, 0),
            description = saveupdatesms.description, attempts = coalesce(saveupdatesms.attempts, 0),
            section = saveupdatesms.section, section_id = saveupdatesms.section_id,
            package_id = saveupdatesms.package_id, target_section = saveupdatesms.target_section,
            target_id = saveupdatesms.target_id, sms_id = saveupdatesms.sms_id,
            sender_number = saveupdatesms.sender_number, number = saveupdatesms.number,
            sms_wait = coalesce(saveupdatesms.sms_wait, false), changed_user = saveupdatesms.changed_user,
            changed_dt = LOCALTIMESTAMP, changed_version = saveupdatesms.changed_version
        WHERE coalesce(saveupdatesms.isnew, 1) = 0 AND s.id = saveupdatesms.id
        RETURNING s.id
    )
    SELECT ins.id FROM ins UNION ALL SELECT upd.id FROM upd
$$;

-- webcaster_id comes as text (NVarChar in the DAO); an unset expiry comes as the DAO's date.
CREATE FUNCTION saveupdatewebcast(isnew int DEFAULT 1, id int DEFAULT NULL, complete boolean DEFAULT false,
                                  status int DEFAULT 0, description text DEFAULT NULL, section int DEFAULT NULL,
                                  section_id int DEFAULT NULL, package_id int DEFAULT NULL,
                                  target_section int DEFAULT NULL, target_id int DEFAULT NULL,
                                  webname text DEFAULT NULL, webcast_files boolean DEFAULT false,
                                  webcast_reports boolean DEFAULT false, webcast_wait boolean DEFAULT false,
                                  webcaster_id int DEFAULT NULL, expire_dt timestamp DEFAULT NULL,
                                  bgcolor text DEFAULT NULL, changed_user text DEFAULT NULL,
                                  created_user text DEFAULT NULL, changed_version text DEFAULT NULL,
                                  created_version text DEFAULT NULL, created_dt timestamp DEFAULT NULL)
RETURNS TABLE (id int) LANGUAGE sql AS $$
    WITH ins AS (
        INSERT INTO out_webcast (complete, status, description, section, section_id, package_id,
                                 target_section, target_id, webname, webcast_files, webcast_reports,
                                 webcast_wait, webcaster_id, expire_dt, bgcolor, created_user, created_dt,
                                 created_version, changed_user, changed_dt, changed_version)
        SELECT coalesce(saveupdatewebcast.complete, false), coalesce(saveupdatewebcast.status, 0),
               saveupdatewebcast.description, saveupdatewebcast.section, saveupdatewebcast.section_id,
               saveupdatewebcast.package_id, saveupdatewebcast.target_section, saveupdatewebcast.target_id,
               saveupdatewebcast.webname, coalesce(saveupdatewebcast.webcast_files, false),
               coalesce(saveupdatewebcast.webcast_reports, false), coalesce(saveupdatewebcast.webcast_wait, false),
               saveupdatewebcast.webcaster_id, saveupdatewebcast.expire_dt, saveupdatewebcast.bgcolor,
               saveupdatewebcast.created_user, coalesce(saveupdatewebcast.created_dt, LOCALTIMESTAMP),
               saveupdatewebcast.created_version, saveupdatewebcast.changed_user,
               coalesce(saveupdatewebcast.created_dt, LOCALTIMESTAMP), saveupdatewebcast.changed_version
        WHERE coalesce(saveupdatewebcast.isnew, 1) <> 0
        RETURNING out_webcast.id
    ), upd AS (
        UPDATE out_webcast w
        SET complete = coalesce(saveupdatewebcast.complete, false), status = coalesce(saveupdatewebcast.status, 0),
            description = saveupdatewebcast.description, section = saveupdatewebcast.section,
            section_id = saveupdatewebcast.section_id, package_id = saveupdatewebcast.package_id,
            target_section = saveupdatewebcast.target_section, target_id = saveupdatewebcast.target_id,
            webname = saveupdatewebcast.webname, webcast_files = coalesce(saveupdatewebcast.webcast_files, false),
            webcast_reports = coalesce(saveupdatewebcast.webcast_reports, false),
            webcast_wait = coalesce(saveupdatewebcast.webcast_wait, false),
            webcaster_id = saveupdatewebcast.webcaster_id, expire_dt = saveupdatewebcast.expire_dt,
            bgcolor = saveupdatewebcast.bgcolor, changed_user = saveupdatewebcast.changed_user,
            changed_dt = LOCALTIMESTAMP, changed_version = saveupdatewebcast.changed_version
        WHERE coalesce(saveupdatewebcast.isnew, 1) = 0 AND w.id = saveupdatewebcast.id
        RETURNING w.id
    )
    SELECT ins.id FROM ins UNION ALL SELECT upd.id FROM upd
$$;

-- KSDBDAO.CreateOutReport (AddWithValue: the names as written there, lower-cased).
CREATE FUNCTION createoutreport(complete boolean DEFAULT false, status int DEFAULT 0,
                                description text DEFAULT NULL, section int DEFAULT NULL,
                                sqlalertid int DEFAULT NULL, packageid int DEFAULT NULL,
                                reportid int DEFAULT NULL, printfiletype int DEFAULT NULL,
                                printfilename text DEFAULT NULL, databasetype int DEFAULT NULL,
                                changeddate timestamp DEFAULT NULL, changeduser text DEFAULT NULL,
                                createddate timestamp DEFAULT NULL, createduser text DEFAULT NULL,
                                changedversion text DEFAULT NULL, createdversion text DEFAULT NULL,
                                dbparams text DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
    INSERT INTO out_reports (complete, status, description, section, section_id, package_id, report_id,
                             printfiletype, printfilename, databasetype, dbparams, created_user, created_dt,
                             created_version, changed_user, changed_dt, changed_version)
    VALUES (coalesce(createoutreport.complete, false), coalesce(createoutreport.status, 0),
            createoutreport.description, createoutreport.section, createoutreport.sqlalertid,
            createoutreport.packageid, createoutreport.reportid, createoutreport.printfiletype,
            createoutreport.printfilename, createoutreport.databasetype, createoutreport.dbparams,
            createoutreport.createduser, coalesce(createoutreport.createddate, LOCALTIMESTAMP),
            createoutreport.createdversion, createoutreport.changeduser,
            coalesce(createoutreport.changeddate, LOCALTIMESTAMP), createoutreport.changedversion)
$$;

CREATE FUNCTION saveupdateoutaction(isnew int DEFAULT 1, id int DEFAULT NULL, type int DEFAULT NULL,
                                    typedescription text DEFAULT NULL, priority int DEFAULT NULL,
                                    complete int DEFAULT 0, status int DEFAULT 0, description text DEFAULT NULL,
                                    runtime int DEFAULT 0, section int DEFAULT NULL, sqlalertid int DEFAULT NULL,
                                    packageid int DEFAULT NULL, connectionid int DEFAULT NULL,
                                    connectionname text DEFAULT NULL, actionwait boolean DEFAULT false,
                                    runprogram text DEFAULT NULL, runcommand text DEFAULT NULL,
                                    runwait boolean DEFAULT false, runwaitseconds float8 DEFAULT NULL,
                                    submitsql text DEFAULT NULL, createfilespec text DEFAULT NULL,
                                    createfileappend boolean DEFAULT false,
                                    createfileoverwrite boolean DEFAULT false, createfiledata text DEFAULT NULL,
                                    changeduser text DEFAULT NULL, createduser text DEFAULT NULL,
                                    changedversion text DEFAULT NULL, createdversion text DEFAULT NULL,
                                    scriptid int DEFAULT NULL, runscript text DEFAULT NULL,
                                    webapideliverableid int DEFAULT NULL, start_index int DEFAULT NULL,
                                    end_index int DEFAULT NULL)
RETURNS TABLE (id int) LANGUAGE sql AS $$
    WITH a AS (
        SELECT saveupdateoutaction.type AS type, saveupdateoutaction.typedescription AS type_desc,
               saveupdateoutaction.priority AS priority, coalesce(saveupdateoutaction.complete, 0) <> 0 AS complete,
               coalesce(saveupdateoutaction.status, 0) AS status, saveupdateoutaction.description AS description,
               coalesce(saveupdateoutaction.runtime, 0) AS runtime, saveupdateoutaction.section AS section,
               saveupdateoutaction.sqlalertid AS section_id, saveupdateoutaction.packageid AS package_id,
               saveupdateoutaction.connectionid AS connection_id,
               saveupdateoutaction.connectionname AS connection_name,
               coalesce(saveupdateoutaction.actionwait, false) AS actionwait,
               saveupdateoutaction.runprogram AS runprogram, saveupdateoutaction.runcommand AS runcommand,
               coalesce(saveupdateoutaction.runwait, false) AS runwait,
               saveupdateoutaction.runwaitseconds AS runwaitseconds, saveupdateoutaction.submitsql AS submitsql,
               saveupdateoutaction.createfilespec AS createfilespec,
               coalesce(saveupdateoutaction.createfileappend, false) AS createfileappend,
               coalesce(saveupdateoutaction.createfileoverwrite, false) AS createfileoverwrite,
               saveupdateoutaction.createfiledata AS createfiledata, saveupdateoutaction.scriptid AS script_id,
               saveupdateoutaction.runscript AS runscript,
               saveupdateoutaction.webapideliverableid AS webapideliverable_id,
               saveupdateoutaction.start_index AS start_index, saveupdateoutaction.end_index AS end_index,
               saveupdateoutaction.createduser AS created_user, saveupdateoutaction.createdversion AS created_version,
               saveupdateoutaction.changeduser AS changed_user, saveupdateoutaction.changedversion AS changed_version
    ), ins AS (
        INSERT INTO out_action (type, type_desc, priority, complete, status, description, runtime, section,
                                section_id, package_id, connection_id, connection_name, actionwait, runprogram,
                                runcommand, runwait, runwaitseconds, submitsql, createfilespec, createfileappend,
                                createfileoverwrite, createfiledata, script_id, runscript, webapideliverable_id,
                                start_index, end_index, created_user, created_version, changed_user,
                                changed_version)
        SELECT a.type, a.type_desc, a.priority, a.complete, a.status, a.description, a.runtime, a.section,
               a.section_id, a.package_id, a.connection_id, a.connection_name, a.actionwait, a.runprogram,
               a.runcommand, a.runwait, a.runwaitseconds, a.submitsql, a.createfilespec, a.createfileappend,
               a.createfileoverwrite, a.createfiledata, a.script_id, a.runscript, a.webapideliverable_id,
               a.start_index, a.end_index, a.created_user, a.created_version, a.changed_user, a.changed_version
        FROM a WHERE coalesce(saveupdateoutaction.isnew, 1) <> 0
        RETURNING out_action.id
    ), upd AS (
        UPDATE out_action o
        SET type = a.type, type_desc = a.type_desc, priority = a.priority, complete = a.complete,
            status = a.status, description = a.description, runtime = a.runtime, section = a.section,
            section_id = a.section_id, package_id = a.package_id, connection_id = a.connection_id,
            connection_name = a.connection_name, actionwait = a.actionwait, runprogram = a.runprogram,
            runcommand = a.runcommand, runwait = a.runwait, runwaitseconds = a.runwaitseconds,
            submitsql = a.submitsql, createfilespec = a.createfilespec, createfileappend = a.createfileappend,
            createfileoverwrite = a.createfileoverwrite, createfiledata = a.createfiledata,
            script_id = a.script_id, runscript = a.runscript, webapideliverable_id = a.webapideliverable_id,
            start_index = a.start_index, end_index = a.end_index, changed_user = a.changed_user,
            changed_dt = LOCALTIMESTAMP, changed_version = a.changed_version
        FROM a
        WHERE coalesce(saveupdateoutaction.isnew, 1) = 0 AND o.id = saveupdateoutaction.id
        RETURNING o.id
    )
    SELECT ins.id FROM ins UNION ALL SELECT upd.id FROM upd
$$;

-- The outcome of an event run (SchedulerDAO.UpdateEventDetails, the DB module's EventExecutor).
CREATE FUNCTION updateeventdetails(id int DEFAULT NULL, section_id int DEFAULT NULL,
                                   complete boolean DEFAULT false, attempts int DEFAULT 0,
                                   status int DEFAULT 0, runtime int DEFAULT 0, priority int DEFAULT NULL,
                                   triggered int DEFAULT NULL, connection_id int DEFAULT NULL,
                                   schedule_type int DEFAULT NULL, description text DEFAULT NULL,
                                   changed_user text DEFAULT NULL, changed_dt timestamp DEFAULT NULL,
                                   changed_version text DEFAULT NULL, created_version text DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
    UPDATE out_sql o
    SET complete = coalesce(updateeventdetails.complete, false),
        attempts = coalesce(updateeventdetails.attempts, 0), status = coalesce(updateeventdetails.status, 0),
        runtime = coalesce(updateeventdetails.runtime, 0), priority = updateeventdetails.priority,
        triggered = coalesce(updateeventdetails.triggered, 0), connection_id = updateeventdetails.connection_id,
        schedule_type = updateeventdetails.schedule_type, description = updateeventdetails.description,
        changed_user = updateeventdetails.changed_user,
        changed_dt = coalesce(updateeventdetails.changed_dt, LOCALTIMESTAMP),
        changed_version = updateeventdetails.changed_version
    WHERE o.id = updateeventdetails.id
$$;

-- The delivery modules' status after a send attempt: status 0 is done, any other code an error.
CREATE FUNCTION updateemailstatus(id int DEFAULT NULL, statusid int DEFAULT 0, description text DEFAULT NULL,
                                  attempts int DEFAULT 0, changed_user text DEFAULT NULL,
                                  changed_dt timestamp DEFAULT NULL, changed_version text DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
    UPDATE out_email e
    SET status = coalesce(updateemailstatus.statusid, 0), complete = coalesce(updateemailstatus.statusid, 0) = 0,
        description = updateemailstatus.description, attempts = coalesce(updateemailstatus.attempts, 0),
        changed_user = updateemailstatus.changed_user,
        changed_dt = coalesce(updateemailstatus.changed_dt, LOCALTIMESTAMP),
        changed_version = updateemailstatus.changed_version
    WHERE e.id = updateemailstatus.id
$$;

CREATE FUNCTION updatesmsstatus(id int DEFAULT NULL, status_id int DEFAULT 0, description text DEFAULT NULL,
                                attempts int DEFAULT 0, changed_user text DEFAULT NULL,
                                changed_dt timestamp DEFAULT NULL, changed_version text DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
    UPDATE out_sms s
    SET status = coalesce(updatesmsstatus.status_id, 0), complete = coalesce(updatesmsstatus.status_id, 0) = 0,
        description = updatesmsstatus.description, attempts = coalesce(updatesmsstatus.attempts, 0),
        changed_user = updatesmsstatus.changed_user,
        changed_dt = coalesce(updatesmsstatus.changed_dt, LOCALTIMESTAMP),
        changed_version = updatesmsstatus.changed_version
    WHERE s.id = updatesmsstatus.id
$$;

CREATE FUNCTION updatewebcaststatus(id int DEFAULT NULL, statusid int DEFAULT 0, description text DEFAULT NULL,
                                    attempts int DEFAULT 0, changed_user text DEFAULT NULL,
                                    expirydate timestamp DEFAULT NULL, changed_version text DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
    UPDATE out_webcast w
    SET status = coalesce(updatewebcaststatus.statusid, 0),
        complete = coalesce(updatewebcaststatus.statusid, 0) = 0,
        description = updatewebcaststatus.description, attempts = coalesce(updatewebcaststatus.attempts, 0),
        expire_dt = coalesce(updatewebcaststatus.expirydate, w.expire_dt),
        changed_user = updatewebcaststatus.changed_user, changed_dt = LOCALTIMESTAMP,
        changed_version = updatewebcaststatus.changed_version
    WHERE w.id = updatewebcaststatus.id
$$;

CREATE FUNCTION updatereportstatus(id int DEFAULT NULL, statusid int DEFAULT 0, description text DEFAULT NULL,
                                   attempts int DEFAULT 0, changed_user text DEFAULT NULL,
                                   changed_version text DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
    UPDATE out_reports r
    SET status = coalesce(updatereportstatus.statusid, 0), complete = coalesce(updatereportstatus.statusid, 0) = 0,
        description = updatereportstatus.description, attempts = coalesce(updatereportstatus.attempts, 0),
        changed_user = updatereportstatus.changed_user, changed_dt = LOCALTIMESTAMP,
        changed_version = updatereportstatus.changed_version
    WHERE r.id = updatereportstatus.id
$$;

CREATE FUNCTION updateactionstatus(id int DEFAULT NULL, status int DEFAULT 0, description text DEFAULT NULL,
                                   attempts int DEFAULT 0, changed_user text DEFAULT NULL,
                                   changed_version text DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
    UPDATE out_action a
    SET status = coalesce(updateactionstatus.status, 0), complete = coalesce(updateactionstatus.status, 0) = 0,
        description = updateactionstatus.description, attempts = coalesce(updateactionstatus.attempts, 0),
        changed_user = updateactionstatus.changed_user, changed_dt = LOCALTIMESTAMP,
        changed_version = updateactionstatus.changed_version
    WHERE a.id = updateactionstatus.id
$$;

-- The copy module sends its own complete flag; the count is what UpdateCopyFileStatus returns.
CREATE FUNCTION updatecopyfiledetails(id int DEFAULT NULL, complete boolean DEFAULT false, status int DEFAULT 0,
                                      description text DEFAULT NULL, changed_user text DEFAULT NULL,
                                      changed_dt timestamp DEFAULT NULL, changed_version text DEFAULT NULL,
                                      attempts int DEFAULT 0)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH u AS (
        UPDATE out_copy c
        SET complete = coalesce(updatecopyfiledetails.complete, false),
            status = coalesce(updatecopyfiledetails.status, 0), description = updatecopyfiledetails.description,
            attempts = coalesce(updatecopyfiledetails.attempts, 0), changed_user = updatecopyfiledetails.changed_user,
            changed_dt = coalesce(updatecopyfiledetails.changed_dt, LOCALTIMESTAMP),
            changed_version = updatecopyfiledetails.changed_version
        WHERE c.id = updatecopyfiledetails.id
        RETURNING 1
    )
    SELECT count(*)::int FROM u
$$;

-- ---------------------------------------------------------------------------------------------
-- The monitor's lists. Each list procedure returns the columns of every list it serves; the DAOs
-- read theirs by name (the names and the types of their getters).
-- ---------------------------------------------------------------------------------------------

-- Application events: pending / checked / error are the event runs (out_sql; the error text is the
-- run's description, the event's own description comes from the event, its application from
-- appslist of 83_designer.sql); triggered are the packages the runs produced (ID = the package's
-- id). plpgsql (as the lists joining other parts' tables), so those tables are looked up when run.
CREATE FUNCTION getmonitorappevents(type text DEFAULT NULL, user_id int DEFAULT NULL,
                                    startdate timestamp DEFAULT NULL, enddate timestamp DEFAULT NULL)
RETURNS TABLE ("ID" int, "Application" text, "EventDescription" text, "Event Description" text,
               "Priority" int, "Created" timestamp, "Changed" timestamp, "ChangedBy" varchar,
               "Username" varchar, "Error" int, "Error Message" text, "ErrorMessage" text,
               "Complete" boolean, "RunTimeSeconds" int, "Subject" text, "Message Text" text,
               "Pager Message" text, "Fax Comments" text, "Sms Message" text, "Source" int,
               "Source ID" int, "Unique Column" text)
LANGUAGE plpgsql STABLE AS $$
#variable_conflict use_column
BEGIN
    RETURN QUERY
    SELECT o.id, a.description::text, e.description, e.description, o.priority, o.created_dt, o.changed_dt,
           o.changed_user, o.created_user, o.status, o.description, o.description, o.complete, o.runtime,
           NULL::text, NULL::text, NULL::text, NULL::text, NULL::text, o.section, o.section_id, e.unique_column
    FROM out_sql o
    LEFT JOIN event e ON e.id = o.section_id AND o.section = 500
    LEFT JOIN appslist a ON a.id = e.application_id
    WHERE lower(coalesce(getmonitorappevents.type, '')) <> 'triggered'
      AND monitor_shows(getmonitorappevents.type, o.complete, o.status)
      AND monitor_user_sees(getmonitorappevents.user_id, e.application_id)
      AND monitor_in_range(o.created_dt, getmonitorappevents.startdate, getmonitorappevents.enddate)
    UNION ALL
    SELECT p.id, p.application, p.event, p.event, e.priority, p.created_dt, p.changed_dt, p.changed_user,
           p.created_user, NULL::int, NULL::text, NULL::text, NULL::boolean, NULL::int, p.subject, p.message,
           p.page_message, p.fax_comments, p.sms_message, p.section, p.section_id, e.unique_column
    FROM package p
    LEFT JOIN event e ON e.id = p.section_id AND p.section = 500
    WHERE lower(coalesce(getmonitorappevents.type, '')) = 'triggered'
      AND monitor_user_sees(getmonitorappevents.user_id, p.application_id)
      AND monitor_in_range(p.created_dt, getmonitorappevents.startdate, getmonitorappevents.enddate)
    ORDER BY 6 DESC, 1 DESC;
END
$$;

CREATE FUNCTION getmonitoremails(type text DEFAULT NULL, userid int DEFAULT NULL,
                                 startdate timestamp DEFAULT NULL, enddate timestamp DEFAULT NULL)
RETURNS TABLE ("Id" int, "Application" text, "Event Description" text, "Email Account Description" varchar,
               "Email Reply Address (Optional)" text, "Email Address" text, "Email CC Address" text,
               "Email BCC Address" text, "Subject" text, "Message Text" text, "Created" timestamp,
               "Changed" timestamp, "ChangedBy" varchar, "Username" varchar, "Error" int,
               "Error Message" text, "Complete" boolean, "Sent" timestamp)
LANGUAGE sql STABLE AS $$
    SELECT m.id, p.application, p.event, a.description, m.smtpfromname, m.address, m.address_cc,
           m.address_bcc, p.subject, p.message, m.created_dt, m.changed_dt, m.changed_user, m.created_user,
           m.status, m.description, m.complete, CASE WHEN m.complete THEN m.changed_dt END
    FROM out_email m
    LEFT JOIN package p ON p.id = m.package_id
    LEFT JOIN email a ON a.id = m.email_id
    WHERE monitor_shows(getmonitoremails.type, m.complete, m.status)
      AND monitor_user_sees(getmonitoremails.userid, p.application_id)
      AND monitor_in_range(m.created_dt, getmonitoremails.startdate, getmonitoremails.enddate)
    ORDER BY m.created_dt DESC, m.id DESC
$$;

CREATE FUNCTION getmonitorsms(type text DEFAULT NULL, user_id int DEFAULT NULL,
                              startdate timestamp DEFAULT NULL, enddate timestamp DEFAULT NULL)
RETURNS TABLE ("smsID" int, "senderNumber" text, "receiverNumber" text, "smsMessage" text, "status" int,
               "description" text, "createdDate" timestamp, "changedDate" timestamp, "changedBy" varchar,
               "username" varchar, "complete" boolean, "applicationID" int, "applicationName" text,
               "eventName" text)
LANGUAGE sql STABLE AS $$
    SELECT s.id, s.sender_number, s.number, p.sms_message, s.status, s.description, s.created_dt,
           s.changed_dt, s.changed_user, s.created_user, s.complete, p.application_id, p.application, p.event
    FROM out_sms s
    LEFT JOIN package p ON p.id = s.package_id
    WHERE monitor_shows(getmonitorsms.type, s.complete, s.status)
      AND monitor_user_sees(getmonitorsms.user_id, p.application_id)
      AND monitor_in_range(s.created_dt, getmonitorsms.startdate, getmonitorsms.enddate)
    ORDER BY s.created_dt DESC, s.id DESC
$$;

CREATE FUNCTION getmonitorwebcasts(userid int DEFAULT NULL, type text DEFAULT NULL,
                                   startdate timestamp DEFAULT NULL, enddate timestamp DEFAULT NULL)
RETURNS TABLE ("ID" int, "Complete" boolean, "Error" int, "ErrorMessage" text, "ApplicationID" int,
               "Application" text, "WebcastName" text, "EventDescription" text, "WebcasterMessage" text,
               "WebcasterSubject" text, "Created" timestamp, "Changed" timestamp, "ChangedBy" varchar,
               "Username" varchar)
LANGUAGE sql STABLE AS $$
    SELECT w.id, w.complete, w.status, w.description, p.application_id, p.application, w.webname, p.event,
           p.webcast_message, p.webcast_subject, w.created_dt, w.changed_dt, w.changed_user, w.created_user
    FROM out_webcast w
    LEFT JOIN package p ON p.id = w.package_id
    WHERE monitor_shows(getmonitorwebcasts.type, w.complete, w.status)
      AND monitor_user_sees(getmonitorwebcasts.userid, p.application_id)
      AND monitor_in_range(w.created_dt, getmonitorwebcasts.startdate, getmonitorwebcasts.enddate)
    ORDER BY w.created_dt DESC, w.id DESC
$$;

CREATE FUNCTION getmonitorcopy(type text DEFAULT NULL, user_id int DEFAULT NULL,
                               startdate timestamp DEFAULT NULL, enddate timestamp DEFAULT NULL)
RETURNS TABLE ("Id" int, "Application" text, "EventDescription" text, "Error" int, "ErrorMessage" text,
               "CopyType" varchar, "Location" text, "Created" timestamp, "Changed" timestamp,
               "Username" varchar, "ChangedBy" varchar, "Complete" boolean, "Overwrite" boolean)
LANGUAGE sql STABLE AS $$
    SELECT c.id, p.application, p.event, c.status, c.description, c.copy_type, c.location, c.created_dt,
           c.changed_dt, c.created_user, c.changed_user, c.complete, c.overwrite
    FROM out_copy c
    LEFT JOIN package p ON p.id = c.package_id
    WHERE monitor_shows(getmonitorcopy.type, c.complete, c.status)
      AND monitor_user_sees(getmonitorcopy.user_id, p.application_id)
      AND monitor_in_range(c.created_dt, getmonitorcopy.startdate, getmonitorcopy.enddate)
    ORDER BY c.created_dt DESC, c.id DESC
$$;

-- The copy's stored (encrypted) location, re-encrypted by CopyDAO when the monitor edits it.
CREATE FUNCTION getmonitorcopylocation(id int DEFAULT NULL)
RETURNS TABLE (location text) LANGUAGE sql STABLE AS $$
    SELECT c.location FROM out_copy c WHERE c.id = getmonitorcopylocation.id
$$;

-- Report rows with their definition's name, description, file and type (report, 84_events.sql).
CREATE FUNCTION getmonitorreportgeneration(type text DEFAULT NULL, user_id int DEFAULT NULL,
                                           startdate timestamp DEFAULT NULL, enddate timestamp DEFAULT NULL)
RETURNS TABLE ("ID" int, "Error" int, "ErrorMessage" text, "Application" text, "EventDescription" text,
               "ReportName" text, "ReportDescription" text, "ReportFile" text, "OutputFilename" text,
               "Type" int, "SourceID" int, "Created" timestamp, "Changed" timestamp, "ChangedBy" varchar,
               "Username" varchar, "Complete" boolean)
LANGUAGE plpgsql STABLE AS $$
#variable_conflict use_column
BEGIN
    RETURN QUERY
    SELECT r.id, r.status, r.description, p.application, p.event, d.name, d.description, d.filespec,
           r.printfilename, d.type, r.section_id, r.created_dt, r.changed_dt, r.changed_user::varchar,
           r.created_user::varchar, r.complete
    FROM out_reports r
    LEFT JOIN package p ON p.id = r.package_id
    LEFT JOIN report d ON d.id = r.report_id
    WHERE monitor_shows(getmonitorreportgeneration.type, r.complete, r.status)
      AND monitor_user_sees(getmonitorreportgeneration.user_id, p.application_id)
      AND monitor_in_range(r.created_dt, getmonitorreportgeneration.startdate, getmonitorreportgeneration.enddate)
    ORDER BY r.created_dt DESC, r.id DESC;
END
$$;

-- Actions; TargetID is the web API deliverable (the DAO loads it for "Web Api" rows), Uri and
-- Resource its web API's; BasicScriptName the script's name (script, 84_events.sql).
CREATE FUNCTION getmonitoractions(type text DEFAULT NULL, user_id int DEFAULT NULL,
                                  startdate timestamp DEFAULT NULL, enddate timestamp DEFAULT NULL)
RETURNS TABLE ("ID" int, "Application" text, "EventDescription" text, "ActionType" text, "CreateFile" text,
               "CreateFileData" text, "ConnectionDescription" text, "SQLStatement" text,
               "BasicScriptName" text, "RunProgram" text, "CommandParameters" text, "SourceID" int,
               "TargetID" int, "Uri" text, "Resource" text, "Created" timestamp, "Changed" timestamp,
               "Status" int, "Description" text, "ChangedBy" varchar, "Username" varchar, "Complete" boolean)
LANGUAGE plpgsql STABLE AS $$
#variable_conflict use_column
BEGIN
    RETURN QUERY
    SELECT a.id, p.application, p.event, a.type_desc, a.createfilespec, a.createfiledata, a.connection_name,
           a.submitsql, coalesce(s.name, a.runscript), a.runprogram, a.runcommand, a.section_id,
           a.webapideliverable_id, w.uri, w.resource, a.created_dt, a.changed_dt, a.status, a.description,
           a.changed_user::varchar, a.created_user::varchar, a.complete
    FROM out_action a
    LEFT JOIN package p ON p.id = a.package_id
    LEFT JOIN script s ON s.id = a.script_id
    LEFT JOIN deliverable d ON d.id = a.webapideliverable_id
    LEFT JOIN webapi w ON w.id = d.target_id
    WHERE monitor_shows(getmonitoractions.type, a.complete, a.status)
      AND monitor_user_sees(getmonitoractions.user_id, p.application_id)
      AND monitor_in_range(a.created_dt, getmonitoractions.startdate, getmonitoractions.enddate)
    ORDER BY a.created_dt DESC, a.id DESC;
END
$$;

-- Deletes: the ids come as a table-valued parameter ([[id], ...]); the count is what the DAO returns.
CREATE FUNCTION monitor_ids(ids jsonb)
RETURNS SETOF int LANGUAGE sql IMMUTABLE AS $$
    SELECT (r->>0)::int FROM jsonb_array_elements(coalesce(ids, '[]'::jsonb)) r
$$;

CREATE FUNCTION deleteapplicationeventsrecords(idstodelete jsonb DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH d AS (DELETE FROM out_sql o WHERE o.id IN (SELECT monitor_ids(deleteapplicationeventsrecords.idstodelete)) RETURNING 1)
    SELECT count(*)::int FROM d
$$;

CREATE FUNCTION deleteemaildeliveryrecords(idstodelete jsonb DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH d AS (DELETE FROM out_email m WHERE m.id IN (SELECT monitor_ids(deleteemaildeliveryrecords.idstodelete)) RETURNING 1)
    SELECT count(*)::int FROM d
$$;

CREATE FUNCTION deletesmsdeliveryrecords(idstodelete jsonb DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH d AS (DELETE FROM out_sms s WHERE s.id IN (SELECT monitor_ids(deletesmsdeliveryrecords.idstodelete)) RETURNING 1)
    SELECT count(*)::int FROM d
$$;

CREATE FUNCTION deletewebcasttrackrecords(idstodelete jsonb DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH d AS (DELETE FROM out_webcast w WHERE w.id IN (SELECT monitor_ids(deletewebcasttrackrecords.idstodelete)) RETURNING 1)
    SELECT count(*)::int FROM d
$$;

CREATE FUNCTION deletefiledeliveryrecords(idstodelete jsonb DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH d AS (DELETE FROM out_copy c WHERE c.id IN (SELECT monitor_ids(deletefiledeliveryrecords.idstodelete)) RETURNING 1)
    SELECT count(*)::int FROM d
$$;

CREATE FUNCTION deletereportgeneration(idstodelete jsonb DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH d AS (DELETE FROM out_reports r WHERE r.id IN (SELECT monitor_ids(deletereportgeneration.idstodelete)) RETURNING 1)
    SELECT count(*)::int FROM d
$$;

CREATE FUNCTION deleteactionstakenrecords(idstodelete jsonb DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH d AS (DELETE FROM out_action a WHERE a.id IN (SELECT monitor_ids(deleteactionstakenrecords.idstodelete)) RETURNING 1)
    SELECT count(*)::int FROM d
$$;

-- One row edited on the monitor (type: KSEntity.MonitorTypes, 1 event ... 8 SMS): its complete
-- flag and what that kind lets the user change. The scalar is the number of rows changed.
CREATE FUNCTION saveupdatemonitorrow(id int DEFAULT NULL, type int DEFAULT NULL, complete boolean DEFAULT NULL,
                                     changed_user text DEFAULT NULL, user_id int DEFAULT NULL,
                                     emailaddress text DEFAULT NULL, smsreceivernumber text DEFAULT NULL,
                                     smstext text DEFAULT NULL, webcastname text DEFAULT NULL,
                                     overwrite boolean DEFAULT NULL, location text DEFAULT NULL,
                                     printfilename text DEFAULT NULL, createfile text DEFAULT NULL,
                                     submitsql text DEFAULT NULL)
RETURNS TABLE (changed int) LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    n int := 0;
BEGIN
    CASE saveupdatemonitorrow.type
        WHEN 1 THEN
            UPDATE out_sql o SET complete = coalesce(saveupdatemonitorrow.complete, o.complete),
                   changed_user = saveupdatemonitorrow.changed_user, changed_dt = LOCALTIMESTAMP
            WHERE o.id = saveupdatemonitorrow.id;
        WHEN 2 THEN
            UPDATE out_email m SET complete = coalesce(saveupdatemonitorrow.complete, m.complete),
                   address = coalesce(saveupdatemonitorrow.emailaddress, m.address),
                   changed_user = saveupdatemonitorrow.changed_user, changed_dt = LOCALTIMESTAMP
            WHERE m.id = saveupdatemonitorrow.id;
        WHEN 3 THEN
            UPDATE out_copy c SET complete = coalesce(saveupdatemonitorrow.complete, c.complete),
                   overwrite = coalesce(saveupdatemonitorrow.overwrite, c.overwrite),
                   location = coalesce(saveupdatemonitorrow.location, c.location),
                   changed_user = saveupdatemonitorrow.changed_user, changed_dt = LOCALTIMESTAMP
            WHERE c.id = saveupdatemonitorrow.id;
        WHEN 4 THEN
            UPDATE out_webcast w SET complete = coalesce(saveupdatemonitorrow.complete, w.complete),
                   webname = coalesce(saveupdatemonitorrow.webcastname, w.webname),
                   changed_user = saveupdatemonitorrow.changed_user, changed_dt = LOCALTIMESTAMP
            WHERE w.id = saveupdatemonitorrow.id;
        WHEN 5 THEN
            UPDATE out_reports r SET complete = coalesce(saveupdatemonitorrow.complete, r.complete),
                   printfilename = coalesce(saveupdatemonitorrow.printfilename, r.printfilename),
                   changed_user = saveupdatemonitorrow.changed_user, changed_dt = LOCALTIMESTAMP
            WHERE r.id = saveupdatemonitorrow.id;
        WHEN 6 THEN
            UPDATE out_action a SET complete = coalesce(saveupdatemonitorrow.complete, a.complete),
                   createfilespec = coalesce(saveupdatemonitorrow.createfile, a.createfilespec),
                   submitsql = coalesce(saveupdatemonitorrow.submitsql, a.submitsql),
                   changed_user = saveupdatemonitorrow.changed_user, changed_dt = LOCALTIMESTAMP
            WHERE a.id = saveupdatemonitorrow.id;
        WHEN 8 THEN
            -- The text is the package's: every SMS of that package sends the edited text.
            UPDATE package p SET sms_message = saveupdatemonitorrow.smstext, changed_dt = LOCALTIMESTAMP
            FROM out_sms s
            WHERE s.id = saveupdatemonitorrow.id AND p.id = s.package_id AND saveupdatemonitorrow.smstext IS NOT NULL;
            UPDATE out_sms s SET complete = coalesce(saveupdatemonitorrow.complete, s.complete),
                   number = coalesce(trim(saveupdatemonitorrow.smsreceivernumber), s.number),
                   changed_user = saveupdatemonitorrow.changed_user, changed_dt = LOCALTIMESTAMP
            WHERE s.id = saveupdatemonitorrow.id;
        ELSE
            RAISE EXCEPTION 'Unknown monitor type %', saveupdatemonitorrow.type;
    END CASE;
    GET DIAGNOSTICS n = ROW_COUNT;
    RETURN QUERY SELECT n;
END
$$;

-- Retry: the row goes back to pending (complete false, status 0, no attempts) for its module.
CREATE FUNCTION retrymonitorrow(id int DEFAULT NULL, type int DEFAULT NULL, user_id int DEFAULT NULL)
RETURNS TABLE (changed int) LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    n int := 0;
    who text := 'user ' || coalesce(retrymonitorrow.user_id::text, '?');
BEGIN
    CASE retrymonitorrow.type
        WHEN 1 THEN
            UPDATE out_sql o SET complete = false, status = 0, attempts = 0, description = '',
                   changed_user = who, changed_dt = LOCALTIMESTAMP
            WHERE o.id = retrymonitorrow.id;
        WHEN 2 THEN
            UPDATE out_email m SET complete = false, status = 0, attempts = 0, description = '',
                   changed_user = who, changed_dt = LOCALTIMESTAMP
            WHERE m.id = retrymonitorrow.id;
        WHEN 3 THEN
            UPDATE out_copy c SET complete = false, status = 0, attempts = 0, description = '',
                   changed_user = who, changed_dt = LOCALTIMESTAMP
            WHERE c.id = retrymonitorrow.id;
        WHEN 4 THEN
            UPDATE out_webcast w SET complete = false, status = 0, attempts = 0, description = '',
                   changed_user = who, changed_dt = LOCALTIMESTAMP
            WHERE w.id = retrymonitorrow.id;
        WHEN 5 THEN
            UPDATE out_reports r SET complete = false, status = 0, attempts = 0, description = '',
                   changed_user = who, changed_dt = LOCALTIMESTAMP
            WHERE r.id = retrymonitorrow.id;
        WHEN 6 THEN
            UPDATE out_action a SET complete = false, status = 0, attempts = 0, description = '',
                   changed_user = who, changed_dt = LOCALTIMESTAMP
            WHERE a.id = retrymonitorrow.id;
        WHEN 8 THEN
            UPDATE out_sms s SET complete = false, status = 0, attempts = 0, description = '',
                   changed_user = who, changed_dt = LOCALTIMESTAMP
            WHERE s.id = retrymonitorrow.id;
        ELSE
            RAISE EXCEPTION 'Unknown monitor type %', retrymonitorrow.type;
    END CASE;
    GET DIAGNOSTICS n = ROW_COUNT;
    RETURN QUERY SELECT n;
END
$$;
