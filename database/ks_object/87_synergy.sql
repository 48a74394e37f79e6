-- The ERP (Exact Synergy) servers: the Web API's SynergyController (server definitions: list,
-- save, delete) and the action module's Synergy Workflow / Synergy Document executors (the server
-- an action names, the package's attachments), through SynergyDAO and EmailDAO.
--
-- Tables:
--   es          (80_webapi.sql: id, username, password, which EncryptKsToAes re-encrypts) gains the
--               definition's columns. username and password are stored as the DAO writes them
--               (KSCrypt); url is the ERP's address, e.g. http://127.0.0.1:8091/ for the stand-in.
--   attachment  Files and reports of a package (createAttachment's columns): report_id > 0 for a
--               report (file name under AttachmentPath), webcaster_id > 0 for a webcast, else a
--               file at the path stored.
--
-- Users: the server list is not filtered per user (loggedInUserID, selectedUserID); every row is
-- marked is_selected = 1.

ALTER TABLE es ADD COLUMN IF NOT EXISTS ukey varchar(64);
ALTER TABLE es ADD COLUMN IF NOT EXISTS epak_id int;
ALTER TABLE es ADD COLUMN IF NOT EXISTS active boolean NOT NULL DEFAULT true;
ALTER TABLE es ADD COLUMN IF NOT EXISTS description varchar(128);
ALTER TABLE es ADD COLUMN IF NOT EXISTS url text;
ALTER TABLE es ADD COLUMN IF NOT EXISTS server text;
ALTER TABLE es ADD COLUMN IF NOT EXISTS "database" text;
ALTER TABLE es ADD COLUMN IF NOT EXISTS notes text;
ALTER TABLE es ADD COLUMN IF NOT EXISTS populate_entity_field_values boolean NOT NULL DEFAULT false;
ALTER TABLE es ADD COLUMN IF NOT EXISTS created_user varchar(64);
ALTER TABLE es ADD COLUMN IF NOT EXISTS created_dt timestamp DEFAULT LOCALTIMESTAMP;
ALTER TABLE es ADD COLUMN IF NOT EXISTS created_version varchar(32);
ALTER TABLE es ADD COLUMN IF NOT EXISTS changed_user varchar(64);
ALTER TABLE es ADD COLUMN IF NOT EXISTS changed_dt timestamp;
ALTER TABLE es ADD COLUMN IF NOT EXISTS changed_version varchar(32);

CREATE TABLE IF NOT EXISTS attachment (
    id              serial PRIMARY KEY,
    epak_id         int,
    section         int,
    section_id      int,
    package_id      int,
    report_id       int NOT NULL DEFAULT 0,
    webcaster_id    int NOT NULL DEFAULT 0,
    filename        text,
    created_user    varchar(64),
    created_dt      timestamp DEFAULT LOCALTIMESTAMP,
    created_version varchar(32),
    changed_user    varchar(64),
    changed_dt      timestamp,
    changed_version varchar(32)
);
CREATE INDEX IF NOT EXISTS attachment_package ON attachment (package_id);

CREATE FUNCTION getsynergyserverlist(loggedinuserid int DEFAULT NULL, selecteduserid int DEFAULT NULL)
RETURNS TABLE (id int, ukey varchar, epak_id int, active boolean, description varchar, url text,
               server text, "database" text, username text, password text, notes text,
               changed_dt timestamp, changed_user varchar, created_dt timestamp, created_user varchar,
               changed_version varchar, created_version varchar, is_selected int,
               populate_entity_field_values boolean)
LANGUAGE sql STABLE AS $$
    SELECT e.id, e.ukey, e.epak_id, e.active, e.description, e.url, e.server, e."database",
           e.username, e.password, e.notes, e.changed_dt, e.changed_user, e.created_dt,
           e.created_user, e.changed_version, e.created_version, 1, e.populate_entity_field_values
    FROM es e ORDER BY lower(e.description), e.id
$$;

-- Inserts (isnew) or updates a server; the count is the rows written. The password is left as
-- stored when it is not sent (the DAO leaves it out for a null password).
CREATE FUNCTION saveupdatesynergyserver(userid int DEFAULT NULL, ksversion text DEFAULT NULL, id int DEFAULT NULL,
                                        isnew boolean DEFAULT false, ukey text DEFAULT NULL, epak_id int DEFAULT NULL,
                                        notes text DEFAULT NULL, description text DEFAULT NULL,
                                        active boolean DEFAULT true, username text DEFAULT NULL,
                                        password text DEFAULT NULL, url text DEFAULT NULL, server text DEFAULT NULL,
                                        "database" text DEFAULT NULL, changed_dt timestamp DEFAULT NULL,
                                        changed_user text DEFAULT NULL, created_dt timestamp DEFAULT NULL,
                                        created_user text DEFAULT NULL, changed_version text DEFAULT NULL,
                                        created_version text DEFAULT NULL,
                                        populate_entity_field_values boolean DEFAULT false)
RETURNS TABLE (rowcount int) LANGUAGE plpgsql AS $$
DECLARE n int;
BEGIN
    IF saveupdatesynergyserver.isnew THEN
        INSERT INTO es (ukey, epak_id, notes, description, active, username, password, url, server,
                        "database", populate_entity_field_values, created_user, created_dt,
                        created_version, changed_user, changed_dt, changed_version)
        VALUES (saveupdatesynergyserver.ukey, saveupdatesynergyserver.epak_id, saveupdatesynergyserver.notes,
                saveupdatesynergyserver.description, coalesce(saveupdatesynergyserver.active, true),
                saveupdatesynergyserver.username, saveupdatesynergyserver.password, saveupdatesynergyserver.url,
                saveupdatesynergyserver.server, saveupdatesynergyserver."database",
                coalesce(saveupdatesynergyserver.populate_entity_field_values, false),
                saveupdatesynergyserver.created_user, coalesce(saveupdatesynergyserver.created_dt, LOCALTIMESTAMP),
                saveupdatesynergyserver.created_version, saveupdatesynergyserver.changed_user,
                saveupdatesynergyserver.changed_dt, saveupdatesynergyserver.changed_version);
    ELSE
        UPDATE es e SET ukey = saveupdatesynergyserver.ukey, epak_id = saveupdatesynergyserver.epak_id,
               notes = saveupdatesynergyserver.notes, description = saveupdatesynergyserver.description,
               active = coalesce(saveupdatesynergyserver.active, true),
               username = saveupdatesynergyserver.username,
               password = coalesce(saveupdatesynergyserver.password, e.password),
               url = saveupdatesynergyserver.url, server = saveupdatesynergyserver.server,
               "database" = saveupdatesynergyserver."database",
               populate_entity_field_values = coalesce(saveupdatesynergyserver.populate_entity_field_values, false),
               changed_user = saveupdatesynergyserver.changed_user,
               changed_dt = coalesce(saveupdatesynergyserver.changed_dt, LOCALTIMESTAMP),
               changed_version = saveupdatesynergyserver.changed_version
        WHERE e.id = saveupdatesynergyserver.id;
    END IF;
    GET DIAGNOSTICS n = ROW_COUNT;
    RETURN QUERY SELECT n;
END $$;

CREATE FUNCTION deletesynergyserver(id int DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE plpgsql AS $$
DECLARE n int;
BEGIN
    DELETE FROM es e WHERE e.id = deletesynergyserver.id;
    GET DIAGNOSTICS n = ROW_COUNT;
    RETURN QUERY SELECT n;
END $$;

CREATE FUNCTION getsynergyserverbyid(id int DEFAULT NULL)
RETURNS TABLE (id int, description varchar, url text, server text, "database" text, username text, password text)
LANGUAGE sql STABLE AS $$
    SELECT e.id, e.description, e.url, e.server, e."database", e.username, e.password
    FROM es e WHERE e.id = getsynergyserverbyid.id
$$;

-- A package's attachments (EmailDAO.GetPackageAttachments), in the order they were added.
CREATE FUNCTION getpackageattachments(id int DEFAULT NULL)
RETURNS TABLE (id int, epak_id int, section int, section_id int, package_id int, report_id int,
               webcaster_id int, filename text)
LANGUAGE sql STABLE AS $$
    SELECT a.id, a.epak_id, a.section, a.section_id, a.package_id, a.report_id, a.webcaster_id, a.filename
    FROM attachment a WHERE a.package_id = getpackageattachments.id ORDER BY a.id
$$;

-- Adds an attachment to a package (KSDBDAO.CreateAttachment, the event engine); the scalar is its id.
CREATE FUNCTION createattachment(section int DEFAULT NULL, sqlalertid int DEFAULT NULL, packageid int DEFAULT NULL,
                                 reportid int DEFAULT 0, webcaster_id int DEFAULT 0, filename text DEFAULT NULL,
                                 changeddate timestamp DEFAULT NULL, changeduser text DEFAULT NULL,
                                 createddate timestamp DEFAULT NULL, createduser text DEFAULT NULL,
                                 changedversion text DEFAULT NULL, createdversion text DEFAULT NULL)
RETURNS TABLE (id int) LANGUAGE sql AS $$
    INSERT INTO attachment (section, section_id, package_id, report_id, webcaster_id, filename, changed_dt,
                            changed_user, created_dt, created_user, changed_version, created_version)
    VALUES ($1, $2, $3, coalesce($4, 0), coalesce($5, 0), $6, $7, $8, coalesce($9, LOCALTIMESTAMP), $10, $11, $12)
    RETURNING attachment.id
$$;
