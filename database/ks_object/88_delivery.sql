-- The delivery modules' work on the rows the event engine leaves pending (out_sms, out_webcast,
-- out_reports, out_copy and their package, from 85_monitor.sql): what 027 BRINENIX (SMS),
-- 028 KSWebcast, 025 KSReport and 014 VelriNix (file copy) fetch, count and read while sending.
-- Their status updates (updateSMSStatus, updateWebcastStatus, updateReportStatus,
-- updateCopyFileDetails), createAttachment and saveUpdatePackage are in 85_monitor.sql /
-- 87_synergy.sql; saveUpdateCopyFileDetails is at the end of this file.
--
-- Pending for a module: NOT complete and fewer attempts than the module's limit (the maxAttempts
-- it sends: the setting <Module>MaxAttempts, 1 when unset). A failed row (status <> 0) with
-- attempts left is fetched again, which is how the modules retry.
--
-- Reports of a package: a report is still being made while the report module will fetch it
-- (NOT complete, attempts below ReportMaxAttempts); it has failed for good when it is not complete,
-- its status is not 0 and no attempt is left (countFailedReports). Waiting for them:
-- getReportsCount (86_email.sql).

-- Definitions read here come from other files: report and chart definitions (report,
-- report_deliverable: getReportDetails, 84_library.sql / 84_events.sql), an event's own files
-- (event_file, 84_events.sql) and a package's names for them (existing_replaced_values,
-- 89_engine.sql), attachments (87_synergy.sql), webcast locations and SMS providers
-- (82_admin.sql).

-- ---------------------------------------------------------------------------------------------
-- Shared rules
-- ---------------------------------------------------------------------------------------------

-- A module's attempt limit as the modules read it (an int setting, 1 when unset or not a number).
CREATE FUNCTION delivery_max_attempts(code text)
RETURNS int LANGUAGE sql STABLE AS $$
    SELECT coalesce((SELECT CASE WHEN trim(p.codevalue) ~ '^-?[0-9]+$' THEN trim(p.codevalue)::int END
                     FROM param p WHERE lower(p.code) = lower(delivery_max_attempts.code) LIMIT 1), 1)
$$;

-- Reports of a package the report module is still making.
CREATE FUNCTION delivery_reports_pending(package_id int)
RETURNS int LANGUAGE sql STABLE AS $$
    SELECT count(*)::int FROM out_reports r
    WHERE r.package_id = delivery_reports_pending.package_id AND NOT r.complete
      AND r.attempts < delivery_max_attempts('ReportMaxAttempts')
$$;

-- EmailDAO.CountFailedReports: reports of the package that failed with no attempt left.
CREATE FUNCTION countfailedreports(package_id int DEFAULT NULL, max_attempts int DEFAULT 1)
RETURNS TABLE ("REPORTCOUNT" int) LANGUAGE sql STABLE AS $$
    SELECT count(*)::int FROM out_reports r
    WHERE r.package_id = countfailedreports.package_id AND NOT r.complete AND r.status <> 0
      AND r.attempts >= coalesce(countfailedreports.max_attempts, 1)
$$;

-- ReportDAO.GetReportStatusByPackageId: each report of the package, its name and status (the
-- report module's: 0 made or not yet tried, -1 failed).
CREATE FUNCTION getreportstatusbypackageid(id int DEFAULT NULL)
RETURNS TABLE ("reportName" text, "reportStatus" int, "reportPrintFileName" text, "reportCompleted" boolean)
LANGUAGE sql STABLE AS $$
    SELECT coalesce(d.name, d.description, ''), r.status, r.printfilename, r.complete
    FROM out_reports r LEFT JOIN report d ON d.id = r.report_id
    WHERE r.package_id = getreportstatusbypackageid.id
    ORDER BY r.id
$$;

-- WebcasterDAO.GetPackageAttachmentReports: the package's report attachments (file name under
-- AttachmentPath) with the report's name and its definition's print file name.
CREATE FUNCTION getpackageattachmentreports(id int DEFAULT NULL)
RETURNS TABLE (filename text, "reportName" text, "reportPrintFileName" text)
LANGUAGE sql STABLE AS $$
    SELECT a.filename, coalesce(d.name, d.description, ''), d.printfilename
    FROM attachment a LEFT JOIN report d ON d.id = a.report_id
    WHERE a.package_id = getpackageattachmentreports.id AND a.report_id > 0
    ORDER BY a.id
$$;

-- EmailDAO.GetExistingAndAttachmentFiles (webcast and copy): the event's own files (named for
-- this package when the engine put the event's values in the name), then the package's plain
-- file attachments (neither a report nor a webcast page). plpgsql: existing_replaced_values comes
-- from 89_engine.sql.
CREATE FUNCTION getexistingandattachmentfiles(section_id int DEFAULT NULL, package_id int DEFAULT 0)
RETURNS TABLE (filename text, description text) LANGUAGE plpgsql STABLE AS $$
#variable_conflict use_column
BEGIN
    RETURN QUERY
    SELECT f.filename, f.description FROM (
        SELECT 0 AS k, e.id,
               coalesce((SELECT x.replaced_value FROM existing_replaced_values x
                         WHERE x.existing_id = e.id AND x.package_id = getexistingandattachmentfiles.package_id
                         ORDER BY x.id DESC LIMIT 1), e.filename) AS filename,
               e.description
        FROM event_file e
        WHERE e.section = 500 AND e.section_id = getexistingandattachmentfiles.section_id
        UNION ALL
        SELECT 1, a.id, a.filename, NULL::text
        FROM attachment a
        WHERE coalesce(getexistingandattachmentfiles.package_id, 0) > 0
          AND a.package_id = getexistingandattachmentfiles.package_id
          AND a.report_id = 0 AND a.webcaster_id = 0
    ) f ORDER BY f.k, f.id;
END
$$;

-- ---------------------------------------------------------------------------------------------
-- SMS (027): SMSDAO.GetListOfSMS / CountPendingSMSs
-- ---------------------------------------------------------------------------------------------

CREATE FUNCTION getlistofsms(maxattempts int DEFAULT 1)
RETURNS TABLE (id int, description text, number text, sender_number text, attempts int, status int,
               section int, section_id int, package_id int, target_section int, target_id int, sms_id int,
               sms_wait boolean)
LANGUAGE sql STABLE AS $$
    SELECT s.id, s.description, s.number, s.sender_number, s.attempts, s.status, s.section, s.section_id,
           s.package_id, s.target_section, s.target_id, s.sms_id, s.sms_wait
    FROM out_sms s
    WHERE NOT s.complete AND s.attempts < coalesce(getlistofsms.maxattempts, 1)
    ORDER BY s.id
$$;

CREATE FUNCTION countpendingsmss(maxattempts int DEFAULT 1)
RETURNS TABLE (count int) LANGUAGE sql STABLE AS $$
    SELECT count(*)::int FROM out_sms s
    WHERE NOT s.complete AND s.attempts < coalesce(countpendingsmss.maxattempts, 1)
$$;

-- ---------------------------------------------------------------------------------------------
-- Webcasts (028): WebcasterDAO
-- ---------------------------------------------------------------------------------------------

-- A webcast with its location (webcaster) and its package's application, as GetListOfWebcasters
-- and GetListOfValidWebcasters read them.
CREATE VIEW delivery_webcast_rows AS
    SELECT w.id, w.complete, w.status, w.attempts, w.description, w.section, w.section_id,
           coalesce(w.target_id, 0) AS target_id, w.target_section, w.package_id, w.webcast_files,
           w.webcast_reports, w.webcast_wait, w.webname, w.webcaster_id, w.expire_dt, w.expired, w.bgcolor,
           p.application AS application_name, p.application_id, w.changed_dt, w.changed_user, w.created_dt,
           w.created_user, w.changed_version, w.created_version, c.active AS det_active,
           c.stage_location AS det_stage_location, c.publish_location AS det_publish_location,
           c.html_spec AS "det_html_Spec", c.ftp AS det_is_ftp, c.ftp_host AS det_ftp_host,
           c.loginname AS "det_loginName", c.password AS det_password, c.notes AS det_notes
    FROM out_webcast w
    LEFT JOIN webcaster c ON c.id = w.webcaster_id
    LEFT JOIN package p ON p.id = w.package_id;

-- The module fetches again after each batch until nothing comes back: a webcast that waits for
-- its package's reports is left out while they are being made (else the module would fetch it
-- over and over), and is fetched once they are done or have failed.
CREATE FUNCTION getlistofwebcasts(maxattempts int DEFAULT 1)
RETURNS SETOF delivery_webcast_rows LANGUAGE sql STABLE AS $$
    SELECT w.* FROM delivery_webcast_rows w
    WHERE NOT w.complete AND NOT w.expired AND w.attempts < coalesce(getlistofwebcasts.maxattempts, 1)
      AND NOT ((w.webcast_reports OR w.webcast_wait) AND delivery_reports_pending(w.package_id) > 0)
    ORDER BY w.id
$$;

CREATE FUNCTION countpendingwebcasts(maxattempts int DEFAULT 1)
RETURNS TABLE (count int) LANGUAGE sql STABLE AS $$
    SELECT count(*)::int FROM out_webcast w
    WHERE NOT w.complete AND NOT w.expired AND w.attempts < coalesce(countpendingwebcasts.maxattempts, 1)
$$;

-- The webcasts a page of this name shows: not expired, not failed (published or being published),
-- of the location asked for (0: any), newest first.
CREATE FUNCTION getlistofvalidwebcasts(webname text DEFAULT NULL, webcasterid int DEFAULT 0)
RETURNS SETOF delivery_webcast_rows LANGUAGE sql STABLE AS $$
    SELECT w.* FROM delivery_webcast_rows w
    WHERE w.webname = getlistofvalidwebcasts.webname
      AND (coalesce(getlistofvalidwebcasts.webcasterid, 0) = 0 OR w.webcaster_id = getlistofvalidwebcasts.webcasterid)
      AND NOT w.expired AND w.status = 0 AND (w.expire_dt IS NULL OR w.expire_dt > LOCALTIMESTAMP)
    ORDER BY w.created_dt DESC, w.id DESC
$$;

-- Webcasts of the same event, target and name that have expired by expiry_dt and are not yet
-- marked expired: their files are removed from the page's folder.
CREATE FUNCTION getlistofwebcastsfordeletion(section_id int DEFAULT NULL, target_id int DEFAULT NULL,
                                             webname text DEFAULT NULL, expiry_dt timestamp DEFAULT NULL)
RETURNS TABLE (id int, package_id int, section_id int, created_dt timestamp) LANGUAGE sql STABLE AS $$
    SELECT w.id, w.package_id, w.section_id, w.created_dt FROM out_webcast w
    WHERE w.section_id = getlistofwebcastsfordeletion.section_id
      AND coalesce(w.target_id, 0) = coalesce(getlistofwebcastsfordeletion.target_id, 0)
      AND w.webname = getlistofwebcastsfordeletion.webname
      AND NOT w.expired AND w.expire_dt IS NOT NULL
      AND w.expire_dt <= coalesce(getlistofwebcastsfordeletion.expiry_dt, LOCALTIMESTAMP)
    ORDER BY w.id
$$;

-- Marks the webcasts of the table-valued parameter ([[id], ...]) expired; the count is returned.
CREATE FUNCTION updateexpiredwebcasts(expiredwebcasts jsonb DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH u AS (
        UPDATE out_webcast w SET expired = true, changed_dt = LOCALTIMESTAMP
        WHERE w.id IN (SELECT (r->>0)::int FROM jsonb_array_elements(coalesce(updateexpiredwebcasts.expiredwebcasts, '[]'::jsonb)) r)
        RETURNING 1
    )
    SELECT count(*)::int FROM u
$$;

-- ---------------------------------------------------------------------------------------------
-- Reports (025): ReportDAO
-- ---------------------------------------------------------------------------------------------

CREATE FUNCTION getlistofreports(maxattempts int DEFAULT 1)
RETURNS TABLE (id int, complete boolean, status int, description text, section int, section_id int,
               package_id int, report_id int, printfilename text, printfiletype int, databasetype int,
               application_name text, application_id int, changed_dt timestamp, changed_user varchar,
               created_dt timestamp, created_user varchar, changed_version varchar, created_version varchar,
               dbparams text, attempts int)
LANGUAGE sql STABLE AS $$
    SELECT r.id, r.complete, r.status, r.description, r.section, r.section_id, r.package_id, r.report_id,
           r.printfilename, r.printfiletype, r.databasetype, p.application, p.application_id, r.changed_dt,
           r.changed_user, r.created_dt, r.created_user, r.changed_version, r.created_version, r.dbparams,
           r.attempts
    FROM out_reports r LEFT JOIN package p ON p.id = r.package_id
    WHERE NOT r.complete AND r.attempts < coalesce(getlistofreports.maxattempts, 1)
    ORDER BY r.id
$$;

CREATE FUNCTION countpendingreports(maxattempts int DEFAULT 1)
RETURNS TABLE (count int) LANGUAGE sql STABLE AS $$
    SELECT count(*)::int FROM out_reports r
    WHERE NOT r.complete AND r.attempts < coalesce(countpendingreports.maxattempts, 1)
$$;

-- ---------------------------------------------------------------------------------------------
-- File copies (014): CopyDAO.GetListOfCopyFiles / CountPendingCopyFiles
-- ---------------------------------------------------------------------------------------------

CREATE FUNCTION getlistofcopyfiles(maxattempts int DEFAULT 1)
RETURNS TABLE (id int, complete boolean, status int, description text, target_section int, target_id int,
               section int, section_id int, package_id int, attempts int, location text, copy_reports boolean,
               copy_files boolean, copy_webcast boolean, webcaster_id int, overwrite boolean,
               changed_dt timestamp, changed_user varchar, created_dt timestamp, created_user varchar,
               created_version varchar, changed_version varchar, copy_type varchar, application_id int,
               application_name text)
LANGUAGE sql STABLE AS $$
    SELECT c.id, c.complete, c.status, c.description, c.target_section, c.target_id, c.section, c.section_id,
           c.package_id, c.attempts, c.location, c.copy_reports, c.copy_files, c.copy_webcast, c.webcaster_id,
           c.overwrite, c.changed_dt, c.changed_user, c.created_dt, c.created_user, c.created_version,
           c.changed_version, c.copy_type, p.application_id, p.application
    FROM out_copy c LEFT JOIN package p ON p.id = c.package_id
    WHERE NOT c.complete AND c.attempts < coalesce(getlistofcopyfiles.maxattempts, 1)
    ORDER BY c.id
$$;

CREATE FUNCTION countpendingcopyfiles(maxattempts int DEFAULT 1)
RETURNS TABLE (count int) LANGUAGE sql STABLE AS $$
    SELECT count(*)::int FROM out_copy c
    WHERE NOT c.complete AND c.attempts < coalesce(countpendingcopyfiles.maxattempts, 1)
$$;

-- CopyDAO.SaveUpdateCopyFileDetails (out_copy, 85_monitor.sql): a copy without an id (0 or less) is
-- added whatever isNew says: WebcastPublisher.createOutCopy queues the FTP/SFTP upload of a
-- published page with a new CopyFile, whose IsNew it leaves false and Id 0, and casts the
-- procedure's scalar to int (no row would make that throw and the upload would never be queued).
CREATE FUNCTION saveupdatecopyfiledetails(isnew int DEFAULT 1, id int DEFAULT NULL,
                                          complete boolean DEFAULT false, status int DEFAULT 0,
                                          description text DEFAULT NULL, target_section int DEFAULT NULL,
                                          target_id int DEFAULT NULL, section int DEFAULT NULL,
                                          section_id int DEFAULT NULL, package_id int DEFAULT NULL,
                                          location text DEFAULT NULL, copy_reports boolean DEFAULT false,
                                          copy_files boolean DEFAULT false, copy_webcast boolean DEFAULT false,
                                          webcaster_id int DEFAULT NULL, overwrite boolean DEFAULT false,
                                          copy_type text DEFAULT NULL, changed_user text DEFAULT NULL,
                                          created_user text DEFAULT NULL, changed_version text DEFAULT NULL,
                                          created_version text DEFAULT NULL, created_dt timestamp DEFAULT NULL)
RETURNS TABLE (id int) LANGUAGE sql AS $$
    WITH ins AS (
        INSERT INTO out_copy (complete, status, description, target_section, target_id, section, section_id,
                              package_id, location, copy_reports, copy_files, copy_webcast, webcaster_id,
                              overwrite, copy_type, created_user, created_dt, created_version, changed_user,
                              changed_dt, changed_version)
        SELECT coalesce(saveupdatecopyfiledetails.complete, false), coalesce(saveupdatecopyfiledetails.status, 0),
               saveupdatecopyfiledetails.description, saveupdatecopyfiledetails.target_section,
               saveupdatecopyfiledetails.target_id, saveupdatecopyfiledetails.section,
               saveupdatecopyfiledetails.section_id, saveupdatecopyfiledetails.package_id,
               saveupdatecopyfiledetails.location, coalesce(saveupdatecopyfiledetails.copy_reports, false),
               coalesce(saveupdatecopyfiledetails.copy_files, false),
               coalesce(saveupdatecopyfiledetails.copy_webcast, false), saveupdatecopyfiledetails.webcaster_id,
               coalesce(saveupdatecopyfiledetails.overwrite, false), saveupdatecopyfiledetails.copy_type,
               saveupdatecopyfiledetails.created_user, coalesce(saveupdatecopyfiledetails.created_dt, LOCALTIMESTAMP),
               saveupdatecopyfiledetails.created_version, saveupdatecopyfiledetails.changed_user,
               coalesce(saveupdatecopyfiledetails.created_dt, LOCALTIMESTAMP), saveupdatecopyfiledetails.changed_version
        WHERE coalesce(saveupdatecopyfiledetails.isnew, 1) <> 0 OR coalesce(saveupdatecopyfiledetails.id, 0) <= 0
        RETURNING out_copy.id
    ), upd AS (
        UPDATE out_copy o
        SET complete = coalesce(saveupdatecopyfiledetails.complete, false),
            status = coalesce(saveupdatecopyfiledetails.status, 0),
            description = saveupdatecopyfiledetails.description,
            target_section = saveupdatecopyfiledetails.target_section,
            target_id = saveupdatecopyfiledetails.target_id, section = saveupdatecopyfiledetails.section,
            section_id = saveupdatecopyfiledetails.section_id, package_id = saveupdatecopyfiledetails.package_id,
            location = saveupdatecopyfiledetails.location,
            copy_reports = coalesce(saveupdatecopyfiledetails.copy_reports, false),
            copy_files = coalesce(saveupdatecopyfiledetails.copy_files, false),
            copy_webcast = coalesce(saveupdatecopyfiledetails.copy_webcast, false),
            webcaster_id = saveupdatecopyfiledetails.webcaster_id,
            overwrite = coalesce(saveupdatecopyfiledetails.overwrite, false),
            copy_type = saveupdatecopyfiledetails.copy_type, changed_user = saveupdatecopyfiledetails.changed_user,
            changed_dt = LOCALTIMESTAMP, changed_version = saveupdatecopyfiledetails.changed_version
        WHERE coalesce(saveupdatecopyfiledetails.isnew, 1) = 0 AND coalesce(saveupdatecopyfiledetails.id, 0) > 0
      AND o.id = saveupdatecopyfiledetails.id
        RETURNING o.id
    )
    SELECT ins.id FROM ins UNION ALL SELECT upd.id FROM upd
$$;
