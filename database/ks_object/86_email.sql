-- E-mail: sending (017 KSEmailModule / EmailSender through EmailDAO), the mailbox side the
-- response module (020 ERSModule) and the token refresh (012 AccessTokenValidator through
-- MailServiceAccountDAO.GetEmailOAuth2List) read in KS_Object, and the ERS events
-- (ERSDAO.GetErsAlerts, SchedulerDAO.GetEventDetails). KS_Inbox's part is ks_inbox/86_ers.sql.
--
-- Tables used: out_email, package, out_reports (85_monitor.sql), email (80_webapi.sql, columns in
-- 82_admin.sql), event, event_file, event_trigger, query (83_designer.sql, 84_events.sql), out_sql
-- (70_service.sql). A pending e-mail is an out_email row that is not complete and has attempts
-- left (attempts below the module's EmailMaxAttempts); the module's status update
-- (updateEmailStatus, 85_monitor.sql) completes it with status 0 or records the error code and
-- the attempt, and the monitor's retry puts it back (attempts 0).

-- Account columns the readers need beyond 82_admin.sql's: the mailbox kind the response module
-- picks its reader by (PELVONORMailType: 0 Gmail, 1 Office 365/Outlook, 2 SMTP; none = IMAP),
-- and the Office 365 / Gmail change tracking (updateEmailAccountHistory).
ALTER TABLE email ADD COLUMN IF NOT EXISTS smtpservertype int;
ALTER TABLE email ADD COLUMN IF NOT EXISTS last_delta_request timestamp;
ALTER TABLE email ADD COLUMN IF NOT EXISTS needs_recovery boolean NOT NULL DEFAULT false;

-- ---------------------------------------------------------------------------------------------
-- Sending (EmailDAO)

-- The pending e-mails, oldest first, with their package's application and the event's
-- plain-text flag (EmailDAO.GetListOfEmails reads the definition, package and account itself).
CREATE FUNCTION getlistofemails(maxattempts int DEFAULT 1)
RETURNS TABLE (id int, complete boolean, status int, address text, smtpfromname text, section_id int,
               address_cc text, address_bcc text, package_id int, application_id int,
               application_name text, attempts int, is_plain_text boolean, created_dt timestamp)
LANGUAGE sql STABLE AS $$
    SELECT m.id, m.complete, m.status, m.address, m.smtpfromname, m.section_id, m.address_cc,
           m.address_bcc, m.package_id, p.application_id, p.application, m.attempts,
           coalesce(e.is_plain_text, false), m.created_dt
    FROM out_email m
    LEFT JOIN package p ON p.id = m.package_id
    LEFT JOIN event e ON e.id = m.section_id AND m.section = 500
    WHERE NOT m.complete AND m.attempts < coalesce(getlistofemails.maxattempts, 1)
    ORDER BY m.id
$$;

CREATE FUNCTION countpendingemails(maxattempts int DEFAULT 1)
RETURNS TABLE (count int) LANGUAGE sql STABLE AS $$
    SELECT count(*)::int FROM out_email m
    WHERE NOT m.complete AND m.attempts < coalesce(countpendingemails.maxattempts, 1)
$$;

-- The e-mail's definition: its flags and sending account (email_id).
CREATE FUNCTION getemaildefinition(id int DEFAULT NULL)
RETURNS TABLE (complete boolean, status int, description text, section int, section_id int,
               package_id int, target_section int, target_id int, email_id int, email_reports boolean,
               email_files boolean, email_wait boolean)
LANGUAGE sql STABLE AS $$
    SELECT m.complete, m.status, m.description, m.section, m.section_id, m.package_id, m.target_section,
           m.target_id, m.email_id, m.email_reports, m.email_files, m.email_wait
    FROM out_email m WHERE m.id = getemaildefinition.id
$$;

CREATE FUNCTION getemailpackagedetails(id int DEFAULT NULL)
RETURNS TABLE (id int, complete int, attachment_count int, application text, event text, subject text,
               message text, webcast_message text, webcast_subject text)
LANGUAGE sql STABLE AS $$
    SELECT p.id, p.complete, p.attachment_count, p.application, p.event, p.subject, p.message,
           p.webcast_message, p.webcast_subject
    FROM package p WHERE p.id = getemailpackagedetails.id
$$;

CREATE FUNCTION getemailmessage(package_id int DEFAULT NULL)
RETURNS TABLE (message text) LANGUAGE sql STABLE AS $$
    SELECT p.message FROM package p WHERE p.id = getemailmessage.package_id
$$;

-- Every account with what the sender (server, port, TLS, login) and the response module
-- (mailbox, reading options, tokens, change tracking) need. An account without an SMTP port has
-- SMTP's port 25: the sender's reader converts the port of every account to a number. The portal
-- stores a server account (SMTP sending, POP3/IMAP reading) as 'Global' and an OAuth2 account
-- (Office 365, Gmail) as 'Default' (AdminDAO); the readers name the first POP3 (EmailDAO reads the
-- mailbox port only then) and the second OAUTH2 (EmailSender sends it through Graph or OAuth2 SMTP).
CREATE FUNCTION getlistofemailtransports()
RETURNS TABLE (id int, description text, mail_type text, loginname text, password text,
               smtpservername text, smtpservertype int, smtpport text, smtpfromname text, authmethod text,
               popservername text, popport text, popchar text, popcycle int, poppost boolean,
               popdelete boolean, popload boolean, popkeep int, poptable text, poprefuseatt boolean,
               "isTLSEnabled" boolean, popconnection_id int, active boolean, access_token text,
               refresh_token text, expires_on timestamp, is_credential_valid boolean, client_secret text,
               client_id text, history text, last_delta_request timestamp, needs_recovery boolean,
               oauth2_message_format text)
LANGUAGE sql STABLE AS $$
    SELECT e.id, e.description::text, CASE e.mail_type WHEN 'Global' THEN 'POP3' WHEN 'Default' THEN 'OAUTH2' ELSE e.mail_type::text END,
           e.loginname, e.password, e.smtpservername,
           e.smtpservertype, coalesce(nullif(trim(e.smtpport), ''), '25')::text, e.smtpfromname,
           e.authmethod, e.popservername, e.popport::text, e.popchar, e.popcycle, e.poppost, e.popdelete,
           e.popload, e.popkeep, e.poptable, e.poprefuseatt, e.istlsenabled, e.popconnection_id, e.active,
           e.access_token, e.refresh_token, e.expires_on, e.is_credential_valid, e.client_secret,
           e.client_id, e.history, e.last_delta_request, e.needs_recovery, e.oauth2_message_format::text
    FROM email e ORDER BY e.id
$$;

-- Reports of the package not generated yet: the e-mail waits for them (0 = ready).
CREATE FUNCTION getreportscount(package_id int DEFAULT NULL)
RETURNS TABLE ("REPORTCOUNT" int) LANGUAGE sql STABLE AS $$
    SELECT count(*)::int FROM out_reports r
    WHERE r.package_id = getreportscount.package_id AND NOT r.complete
$$;

-- The event's own files (its file deliverable, event_file), sent with its e-mails.
CREATE FUNCTION getexistingattachments(sectionid int DEFAULT NULL, package_id int DEFAULT 0)
RETURNS TABLE (id int, section int, section_id int, ascii boolean, overwrite boolean, filename text,
               description text)
LANGUAGE sql STABLE AS $$
    SELECT f.id, f.section, f.section_id, f.ascii, f.overwrite, f.filename, f.description
    FROM event_file f WHERE f.section = 500 AND f.section_id = getexistingattachments.sectionid
    ORDER BY f.id
$$;

-- ---------------------------------------------------------------------------------------------
-- Mailboxes (ERSModule, AccessTokenValidator)

-- The mailboxes the response module reads.
CREATE FUNCTION countpendingerss()
RETURNS TABLE (count int) LANGUAGE sql STABLE AS $$
    SELECT count(*)::int FROM email e WHERE e.active AND e.popload
$$;

-- The OAuth2 accounts whose tokens the validator keeps fresh (the portal's 'Default' accounts):
-- active, not marked invalid by an earlier refresh, with a refresh token.
CREATE FUNCTION getemailoauth2list()
RETURNS TABLE (id int, description text, loginname text, smtpservername text, client_id text,
               client_secret text, tenant_id text, access_token text, refresh_token text,
               expires_on timestamp)
LANGUAGE sql STABLE AS $$
    SELECT e.id, e.description::text, e.loginname, e.smtpservername, e.client_id, e.client_secret,
           e.tenant_id, e.access_token, e.refresh_token, e.expires_on
    FROM email e WHERE upper(e.mail_type) IN ('OAUTH2', 'DEFAULT') AND e.active AND e.is_credential_valid
                       AND coalesce(e.refresh_token, '') <> '' ORDER BY e.id
$$;

-- Office 365 / Gmail change tracking of an account.
CREATE FUNCTION updateemailaccounthistory(account_id int DEFAULT NULL, history text DEFAULT NULL,
                                          last_delta_request timestamp DEFAULT NULL,
                                          needs_recovery boolean DEFAULT false)
RETURNS void LANGUAGE sql AS $$
    UPDATE email e
    SET history = updateemailaccounthistory.history,
        last_delta_request = coalesce(updateemailaccounthistory.last_delta_request, LOCALTIMESTAMP),
        needs_recovery = coalesce(updateemailaccounthistory.needs_recovery, false)
    WHERE e.id = updateemailaccounthistory.account_id
$$;

-- The events raised when responses arrive ("exchange based alerts"): active events that read the
-- database the mailboxes post their responses to (an account's popconnection_id, when it posts),
-- as their own connection or their trigger query's.
CREATE FUNCTION getersalertinfo()
RETURNS TABLE (id int, epak_id int, ukey text, priority int, schedule_type int, reuse boolean,
               connection_id int)
LANGUAGE sql STABLE AS $$
    SELECT ev.id, ev.epak_id, ev.ukey::text, ev.priority, ev.schedule_type, ev.reuse, ev.connection_id
    FROM event ev
    WHERE ev.active
      AND EXISTS (
          SELECT 1 FROM email a
          WHERE a.active AND a.popload AND a.poppost AND a.popconnection_id IS NOT NULL
            AND (a.popconnection_id = ev.connection_id
                 OR EXISTS (SELECT 1 FROM event_trigger t JOIN query q ON q.id = t.trigger_id
                            WHERE t.event_id = ev.id AND t.link_type = 'Q'
                              AND q.connection_id = a.popconnection_id)))
    ORDER BY ev.id
$$;

-- The event's runs not yet complete for a job stream (triggered; 0 = none), with the event's reuse.
CREATE FUNCTION getouteventdetails(section_id int DEFAULT NULL, jobstreamid int DEFAULT 0)
RETURNS TABLE (id int, priority int, status int, complete boolean, description text, runtime int,
               schedule_type int, triggered int, section int, section_id int, connection_id int,
               changed_user text, changed_dt timestamp, created_user text, created_dt timestamp,
               changed_version text, created_version text, "IsComplete" boolean, "IsReuse" boolean,
               attempts int)
LANGUAGE sql STABLE AS $$
    SELECT o.id, o.priority, o.status, o.complete, o.description, o.runtime, o.schedule_type, o.triggered,
           o.section, o.section_id, o.connection_id, o.changed_user::text, o.changed_dt,
           o.created_user::text, o.created_dt, o.changed_version::text, o.created_version::text,
           o.complete, coalesce(ev.reuse, false), o.attempts
    FROM out_sql o
    LEFT JOIN event ev ON ev.id = o.section_id
    WHERE o.section_id = getouteventdetails.section_id
      AND coalesce(o.triggered, 0) = coalesce(getouteventdetails.jobstreamid, 0)
      AND NOT o.complete
    ORDER BY o.id
$$;
