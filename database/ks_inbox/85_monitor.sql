-- E-mail responses (ERS, 020 ERSModule) as the monitor shows them (KSEmailResponseDAO):
-- the mailbox checks (inbox_status, written by ERSInboxStatusUpsert: one row per account and
-- status code, renewed at each check with that outcome) and the messages read (inbox, written by
-- ERSDAO.InsertEmailResponseToInbox with the columns ERSModule fills from the inbox's schema).
-- The lists (type): 'checked' = checks without error, 'error' = checks with an error code,
-- 'received' = the messages. Dates filter the check's / message's created_dt; a user (userId;
-- none, "-1", "0": all) sees the mailboxes the user may reach, as KS_Object's e-mail account lists
-- give them (ks_access_can of ks_object/82_admin.sql): its tables admin and admin_access are
-- schema ko here, through postgres_fdw (as ks_epak reaches ks_object).

CREATE TABLE inbox_status (
    id               serial PRIMARY KEY,
    status           int NOT NULL DEFAULT 0,
    description      text,
    email_account    text,
    email_account_id int,
    mail_type        varchar(32),
    message_count    int NOT NULL DEFAULT 0,
    created_dt       timestamp DEFAULT LOCALTIMESTAMP,
    created_version  varchar(32)
);
CREATE INDEX inbox_status_account ON inbox_status (email_account_id, status);

-- The message columns ERSModule.PopulateInboxNewRow fills (id and upsize_ts it leaves out).
ALTER TABLE inbox
    ADD COLUMN IF NOT EXISTS character_set       varchar(64),
    ADD COLUMN IF NOT EXISTS email_account       text,
    ADD COLUMN IF NOT EXISTS login_name          text,
    ADD COLUMN IF NOT EXISTS from_name           text,
    ADD COLUMN IF NOT EXISTS from_root           text,
    ADD COLUMN IF NOT EXISTS from_path           text,
    ADD COLUMN IF NOT EXISTS subject             text,
    ADD COLUMN IF NOT EXISTS sent_dt             timestamp,
    ADD COLUMN IF NOT EXISTS received            timestamp,
    ADD COLUMN IF NOT EXISTS received_dt         timestamp,
    ADD COLUMN IF NOT EXISTS to_names            text,
    ADD COLUMN IF NOT EXISTS cc_names            text,
    ADD COLUMN IF NOT EXISTS certified           boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS message             text,
    ADD COLUMN IF NOT EXISTS html_message        text,
    ADD COLUMN IF NOT EXISTS attachment_count    int NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS attachment_start    int DEFAULT 0, -- set only for a message with attachments
    ADD COLUMN IF NOT EXISTS attachment_files    text,
    ADD COLUMN IF NOT EXISTS attachment_names    text,
    ADD COLUMN IF NOT EXISTS inet_priority       varchar(32),
    ADD COLUMN IF NOT EXISTS inet_raw_header     text,
    ADD COLUMN IF NOT EXISTS inet_uidl           text,
    ADD COLUMN IF NOT EXISTS inet_webform        boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS inet_webform_fields text,
    ADD COLUMN IF NOT EXISTS inet_webform_values text,
    ADD COLUMN IF NOT EXISTS inet_mail_program   text,
    ADD COLUMN IF NOT EXISTS inet_alt_count      int NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS inet_message_length int NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS posted              boolean NOT NULL DEFAULT false,
    ADD COLUMN IF NOT EXISTS posted_dt           timestamp,
    ADD COLUMN IF NOT EXISTS created_version     varchar(32),
    ADD COLUMN IF NOT EXISTS ufld_flag           int NOT NULL DEFAULT 0;

-- The outcome of one mailbox check; the status row's id goes back as @newstatusid.
CREATE FUNCTION ersinboxstatusupsert(INOUT newstatusid int DEFAULT NULL, status int DEFAULT 0,
                                     description text DEFAULT NULL, email_account text DEFAULT NULL,
                                     email_account_id int DEFAULT NULL, mail_type text DEFAULT NULL,
                                     message_count int DEFAULT 0, created_date timestamp DEFAULT NULL,
                                     created_version text DEFAULT NULL)
LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    row_id int;
BEGIN
    UPDATE inbox_status s
    SET description = ersinboxstatusupsert.description, email_account = ersinboxstatusupsert.email_account,
        mail_type = ersinboxstatusupsert.mail_type, message_count = coalesce(ersinboxstatusupsert.message_count, 0),
        created_dt = coalesce(ersinboxstatusupsert.created_date, LOCALTIMESTAMP),
        created_version = ersinboxstatusupsert.created_version
    WHERE s.email_account_id IS NOT DISTINCT FROM ersinboxstatusupsert.email_account_id
      AND s.status = coalesce(ersinboxstatusupsert.status, 0)
    RETURNING s.id INTO row_id;
    IF row_id IS NULL THEN
        INSERT INTO inbox_status (status, description, email_account, email_account_id, mail_type,
                                  message_count, created_dt, created_version)
        VALUES (coalesce(ersinboxstatusupsert.status, 0), ersinboxstatusupsert.description,
                ersinboxstatusupsert.email_account, ersinboxstatusupsert.email_account_id,
                ersinboxstatusupsert.mail_type, coalesce(ersinboxstatusupsert.message_count, 0),
                coalesce(ersinboxstatusupsert.created_date, LOCALTIMESTAMP), ersinboxstatusupsert.created_version)
        RETURNING inbox_status.id INTO row_id;
    END IF;
    newstatusid := row_id;
END
$$;

SELECT current_user AS pguser \gset
CREATE SERVER ks_object FOREIGN DATA WRAPPER postgres_fdw OPTIONS (host '127.0.0.1', port :'pgport', dbname 'ks_object');
CREATE USER MAPPING FOR CURRENT_USER SERVER ks_object OPTIONS (user :'pguser', password :'pgpassword');
CREATE SCHEMA ko;
IMPORT FOREIGN SCHEMA public LIMIT TO (admin, admin_access) FROM SERVER ks_object INTO ko;

-- The mailboxes the user may see: NULL for all (no user, or all accounts), else those listed.
CREATE FUNCTION inbox_user_accounts(userid text)
RETURNS int[] LANGUAGE sql STABLE AS $$
    SELECT CASE WHEN coalesce(nullif(inbox_user_accounts.userid, '')::int, 0) <= 0
                  OR coalesce((SELECT a.allaccounts FROM ko.admin a WHERE a.id = inbox_user_accounts.userid::int), false)
                THEN NULL
                ELSE ARRAY(SELECT x.object_id FROM ko.admin_access x
                           WHERE x.user_id = inbox_user_accounts.userid::int AND x.kind = 'email') END
$$;

CREATE FUNCTION getemailresponse(type text DEFAULT NULL, startdate timestamp DEFAULT NULL,
                                 enddate timestamp DEFAULT NULL, userid text DEFAULT NULL)
RETURNS TABLE ("ID" int, "EmailAccountDescription" text, "EmailType" varchar, "Error" int,
               "ErrorMessage" text, "Messages" int, "CheckedDateTime" timestamp, "To" text,
               "FromPath" text, "Subject" text, "MessageText" text, "Attachments" text,
               "Received" timestamp, "Posted" boolean, "TimePosted" timestamp)
LANGUAGE sql STABLE AS $$
    WITH seen AS (SELECT inbox_user_accounts(getemailresponse.userid) AS ids)
    SELECT s.id, s.email_account, s.mail_type, s.status, s.description, s.message_count, s.created_dt,
           NULL::text, NULL::text, NULL::text, NULL::text, NULL::text, NULL::timestamp, NULL::boolean,
           NULL::timestamp
    FROM inbox_status s, seen
    WHERE ((lower(getemailresponse.type) = 'checked' AND s.status = 0)
           OR (lower(getemailresponse.type) = 'error' AND s.status <> 0))
      AND (getemailresponse.startdate IS NULL OR s.created_dt >= getemailresponse.startdate)
      AND (getemailresponse.enddate IS NULL OR s.created_dt < date_trunc('day', getemailresponse.enddate) + interval '1 day')
      AND (seen.ids IS NULL OR s.email_account_id = ANY (seen.ids))
    UNION ALL
    SELECT i.id, i.email_account, (SELECT s.mail_type FROM inbox_status s WHERE s.email_account_id = i.email_account_id
                                   ORDER BY s.created_dt DESC LIMIT 1), NULL::int, NULL::text, NULL::int, NULL::timestamp,
           i.to_names, coalesce(i.from_path, i.from_root), i.subject,
           coalesce(nullif(i.message, ''), i.html_message), i.attachment_names,
           coalesce(i.received_dt, i.received), i.posted, i.posted_dt
    FROM inbox i, seen
    WHERE lower(getemailresponse.type) = 'received'
      AND (getemailresponse.startdate IS NULL OR i.created_dt >= getemailresponse.startdate)
      AND (getemailresponse.enddate IS NULL OR i.created_dt < date_trunc('day', getemailresponse.enddate) + interval '1 day')
      AND (seen.ids IS NULL OR i.email_account_id = ANY (seen.ids))
    ORDER BY 7 DESC NULLS LAST, 13 DESC NULLS LAST, 1 DESC
$$;

-- 'received' deletes messages, the other lists delete check rows.
CREATE FUNCTION deleteemailresponsesrecords(idstodelete jsonb DEFAULT NULL, type text DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE plpgsql AS $$
DECLARE
    n int;
BEGIN
    IF lower(coalesce(deleteemailresponsesrecords.type, '')) = 'received' THEN
        DELETE FROM inbox i
        WHERE i.id IN (SELECT (r->>0)::int FROM jsonb_array_elements(coalesce(deleteemailresponsesrecords.idstodelete, '[]'::jsonb)) r);
    ELSE
        DELETE FROM inbox_status s
        WHERE s.id IN (SELECT (r->>0)::int FROM jsonb_array_elements(coalesce(deleteemailresponsesrecords.idstodelete, '[]'::jsonb)) r);
    END IF;
    GET DIAGNOSTICS n = ROW_COUNT;
    RETURN QUERY SELECT n;
END
$$;
