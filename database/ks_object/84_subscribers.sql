-- The event designer, part 2: subscribers (SubscriberDAO: the tree of user and computer groups,
-- users, computers, user groups filled from a client query) and job streams (JobStreamDAO). The
-- tables are in 84_events.sql (subscriber_group, "user", computer, submapping).

-- ---------------------------------------------------------------------------------------------
-- The tree

-- The root (section 1000), then the computer (2000) and user (3000) folders and groups, each
-- after its parent (the DAO hangs a row under a row already read).
CREATE FUNCTION getsubscribergroups(loggedinuserid int DEFAULT NULL, selecteduserid int DEFAULT NULL)
RETURNS TABLE (id int, ukey varchar, epak_id int, section int, "ParentID" int, description text, "iCode" varchar,
               mapping_id int, "isSelected" int, created_dt timestamp, created_user varchar, changed_dt timestamp,
               changed_user varchar, created_version varchar, changed_version varchar)
LANGUAGE sql STABLE AS $$
    WITH RECURSIVE tree (id, depth) AS (
        SELECT g.id, 0 FROM subscriber_group g WHERE g.section = 1000
        UNION ALL
        SELECT g.id, t.depth + 1 FROM subscriber_group g JOIN tree t ON g.owner_id = t.id
        WHERE g.section <> 1000 AND t.depth < 64
    )
    SELECT g.id, g.ukey, g.epak_id, g.section, g.owner_id, g.description, g.icode, g.mapping_id, 1, g.created_dt,
           g.created_user, g.changed_dt, g.changed_user, g.created_version, g.changed_version
    FROM tree t JOIN subscriber_group g ON g.id = t.id
    ORDER BY t.depth, g.section, lower(g.description), g.id
$$;

-- The users (subType 'user') or computers ('computer') with their group as parent.
CREATE FUNCTION getsubscribers(subtype text DEFAULT NULL)
RETURNS TABLE (id int, ukey varchar, epak_id int, "ParentID" int, section int, "iCode" varchar, name text,
               title text, company text, last text, first text, phone text, description text, computername text,
               copy1 text, copy2 text, copy_days text, "group" text, lookup text, active boolean,
               created_dt timestamp, created_user varchar, changed_dt timestamp, changed_user varchar,
               created_version varchar, changed_version varchar)
LANGUAGE sql STABLE AS $$
    SELECT u.id, u.ukey, u.epak_id, u.outline_owner_id, 3000, 'U'::varchar, u.name, u.title, u.company, u.last,
           u.first, u.phone, u.name, u.computername, u.copy1, u.copy2, u.copy_days, u."group", u.lookup, u.active,
           u.created_dt, u.created_user, u.changed_dt, u.changed_user, u.created_version, u.changed_version
    FROM "user" u WHERE lower(COALESCE(getsubscribers.subtype, 'user')) = 'user'
    UNION ALL
    SELECT c.id, c.ukey, c.epak_id, c.outline_owner_id, 2000, 'C'::varchar, c.description, NULL, NULL, NULL, NULL,
           NULL, c.description, c.computername, c.copy1, c.copy2, c.copy_days, c."group", c.lookup, c.active,
           c.created_dt, c.created_user, c.changed_dt, c.changed_user, c.created_version, c.changed_version
    FROM computer c WHERE lower(getsubscribers.subtype) = 'computer'
    ORDER BY 7, 1
$$;

CREATE FUNCTION getusersofgroup(outline_owner_id int DEFAULT NULL)
RETURNS TABLE (id int, name text, active boolean)
LANGUAGE sql STABLE AS $$
    SELECT u.id, u.name, u.active FROM "user" u WHERE u.outline_owner_id = getusersofgroup.outline_owner_id
    ORDER BY lower(u.name), u.id
$$;

CREATE FUNCTION getcomputersofgroup(outline_owner_id int DEFAULT NULL)
RETURNS TABLE (id int, description text, active boolean)
LANGUAGE sql STABLE AS $$
    SELECT c.id, c.description, c.active FROM computer c WHERE c.outline_owner_id = getcomputersofgroup.outline_owner_id
    ORDER BY lower(c.description), c.id
$$;

-- How many groups, folders, users and computers a node holds.
CREATE FUNCTION subscriberitemhaschildren(id int DEFAULT NULL)
RETURNS TABLE (result int) LANGUAGE sql STABLE AS $$
    SELECT ((SELECT count(*) FROM subscriber_group g WHERE g.owner_id = subscriberitemhaschildren.id)
          + (SELECT count(*) FROM "user" u WHERE u.outline_owner_id = subscriberitemhaschildren.id)
          + (SELECT count(*) FROM computer c WHERE c.outline_owner_id = subscriberitemhaschildren.id))::int
$$;

-- Inserts (isNew) or updates a folder or group of the tree; the scalar is its id.
CREATE FUNCTION saveupdatesubscribergroup(id int DEFAULT NULL, isnew boolean DEFAULT true, ukey text DEFAULT NULL,
                                          epak_id int DEFAULT NULL, lookup text DEFAULT NULL, icode text DEFAULT NULL,
                                          description text DEFAULT NULL, connection_id int DEFAULT NULL,
                                          owner_id int DEFAULT NULL, section int DEFAULT NULL,
                                          end_node int DEFAULT NULL, detail_id int DEFAULT NULL,
                                          level int DEFAULT NULL, userid int DEFAULT NULL, "user" text DEFAULT NULL,
                                          ksversion text DEFAULT NULL, mapping_id int DEFAULT NULL)
RETURNS int LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    g_id int;
    parent subscriber_group;
BEGIN
    SELECT * INTO parent FROM subscriber_group p WHERE p.id = saveupdatesubscribergroup.owner_id;
    IF parent.id IS NULL OR parent.section = 1000 THEN
        RAISE EXCEPTION 'A group or folder belongs under the Users or Computers node or one of their folders (parent %).',
            saveupdatesubscribergroup.owner_id;
    END IF;
    IF saveupdatesubscribergroup.isnew OR COALESCE(saveupdatesubscribergroup.id, 0) <= 0 THEN
        INSERT INTO subscriber_group (ukey, epak_id, lookup, owner_id, section, icode, description, connection_id,
                                      end_node, detail_id, level, mapping_id, created_user, created_version)
        VALUES (saveupdatesubscribergroup.ukey, saveupdatesubscribergroup.epak_id, saveupdatesubscribergroup.lookup,
                parent.id, parent.section, saveupdatesubscribergroup.icode, saveupdatesubscribergroup.description,
                NULLIF(saveupdatesubscribergroup.connection_id, 0), saveupdatesubscribergroup.end_node,
                saveupdatesubscribergroup.detail_id, saveupdatesubscribergroup.level,
                NULLIF(saveupdatesubscribergroup.mapping_id, 0),
                COALESCE(saveupdatesubscribergroup."user", designer_user_name(saveupdatesubscribergroup.userid)),
                saveupdatesubscribergroup.ksversion)
        RETURNING subscriber_group.id INTO g_id;
    ELSE
        UPDATE subscriber_group g
        SET owner_id = parent.id, section = parent.section, icode = COALESCE(saveupdatesubscribergroup.icode, g.icode),
            description = saveupdatesubscribergroup.description,
            changed_user = COALESCE(saveupdatesubscribergroup."user", designer_user_name(saveupdatesubscribergroup.userid)),
            changed_dt = LOCALTIMESTAMP, changed_version = saveupdatesubscribergroup.ksversion
        WHERE g.id = saveupdatesubscribergroup.id AND g.section <> 1000
        RETURNING g.id INTO g_id;
        IF g_id IS NULL THEN
            RAISE EXCEPTION 'The group or folder % does not exist.', saveupdatesubscribergroup.id;
        END IF;
    END IF;
    RETURN g_id;
END
$$;

-- Deletes a user or computer (type USER / COMPUTER) or a group or folder with all it holds, and
-- the events' subscriptions to them; the scalar is how many were deleted. The tree's tops are
-- kept.
CREATE FUNCTION deletesubscriber(id int DEFAULT NULL, type text DEFAULT NULL)
RETURNS TABLE (result int) LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    kind text := upper(COALESCE(deletesubscriber.type, ''));
    groups int[];
    n int := 0;
    m int;
BEGIN
    IF kind = 'USER' THEN
        DELETE FROM target t WHERE t.target_section = 3000 AND t.detail_id = deletesubscriber.id;
        DELETE FROM "user" u WHERE u.id = deletesubscriber.id;
        GET DIAGNOSTICS n = ROW_COUNT;
    ELSIF kind = 'COMPUTER' THEN
        DELETE FROM target t WHERE t.target_section = 2000 AND t.detail_id = deletesubscriber.id;
        DELETE FROM computer c WHERE c.id = deletesubscriber.id;
        GET DIAGNOSTICS n = ROW_COUNT;
    ELSE
        WITH RECURSIVE sub (id, depth) AS (
            SELECT g.id, 0 FROM subscriber_group g
            WHERE g.id = deletesubscriber.id AND g.section IN (2000, 3000) AND g.owner_id <> 1
            UNION ALL
            SELECT g.id, s.depth + 1 FROM subscriber_group g JOIN sub s ON g.owner_id = s.id WHERE s.depth < 64
        )
        SELECT array_agg(s.id) INTO groups FROM sub s;
        IF groups IS NULL THEN
            RETURN QUERY SELECT 0;
            RETURN;
        END IF;
        DELETE FROM target t WHERE t.detail_id = 0 AND t.target_id = ANY (groups);
        DELETE FROM target t WHERE t.target_section = 3000
                               AND t.detail_id IN (SELECT u.id FROM "user" u WHERE u.outline_owner_id = ANY (groups));
        DELETE FROM target t WHERE t.target_section = 2000
                               AND t.detail_id IN (SELECT c.id FROM computer c WHERE c.outline_owner_id = ANY (groups));
        DELETE FROM "user" u WHERE u.outline_owner_id = ANY (groups);
        GET DIAGNOSTICS m = ROW_COUNT; n := n + m;
        DELETE FROM computer c WHERE c.outline_owner_id = ANY (groups);
        GET DIAGNOSTICS m = ROW_COUNT; n := n + m;
        DELETE FROM submapping s WHERE s.id IN (SELECT g.mapping_id FROM subscriber_group g WHERE g.id = ANY (groups));
        DELETE FROM subscriber_group g WHERE g.id = ANY (groups);
        GET DIAGNOSTICS m = ROW_COUNT; n := n + m;
    END IF;
    RETURN QUERY SELECT n;
END
$$;

-- ---------------------------------------------------------------------------------------------
-- Users and computers

CREATE FUNCTION getuserdefinition(id int DEFAULT NULL)
RETURNS TABLE (id int, ukey varchar, epak_id int, lookup text, outline_owner_id int, computername text,
               "group" text, last text, first text, name text, title text, company text, phone text,
               ipaddress text, copy_days text, copy1 text, copy2 text, active boolean, email_days text,
               email_address1 text, email_address2 text, webcast_name1 text, webcast_name2 text,
               webcast_days text, webcaster_id1 int, webcaster_id2 int, mapping_id int, changed_dt timestamp,
               changed_user varchar, created_dt timestamp, created_user varchar, changed_version varchar,
               created_version varchar, copy1_type text, copy2_type text, ftp_username1 text, ftp_username2 text,
               sms_phone_number1 text, sms_phone_number2 text, sms_days text)
LANGUAGE sql STABLE AS $$
    SELECT u.id, u.ukey, u.epak_id, u.lookup, u.outline_owner_id, u.computername, u."group", u.last, u.first, u.name,
           u.title, u.company, u.phone, u.ipaddress, u.copy_days, u.copy1, u.copy2, u.active, u.email_days,
           u.email_address1, u.email_address2, u.webcast_name1, u.webcast_name2, u.webcast_days, u.webcaster_id1,
           u.webcaster_id2, u.mapping_id, u.changed_dt, u.changed_user, u.created_dt, u.created_user,
           u.changed_version, u.created_version, u.copy1_type, u.copy2_type, u.ftp_username1, u.ftp_username2,
           u.sms_phone_number1, u.sms_phone_number2, u.sms_days
    FROM "user" u WHERE u.id = getuserdefinition.id
$$;

CREATE FUNCTION getcomputerdefinition(id int DEFAULT NULL)
RETURNS TABLE (id int, ukey int, epak_id int, computername text, description text, "group" text, lookup text,
               ipaddress text, outline_owner_id int, active boolean, copy1 text, copy2 text, copy_days text,
               changed_dt timestamp, changed_user varchar, created_dt timestamp, created_user varchar,
               changed_version varchar, created_version varchar, copy1_type text, copy2_type text,
               ftp_username1 text, ftp_username2 text)
LANGUAGE sql STABLE AS $$
    SELECT c.id, NULL::int, c.epak_id, c.computername, c.description, c."group", c.lookup, c.ipaddress,
           c.outline_owner_id, c.active, c.copy1, c.copy2, c.copy_days, c.changed_dt, c.changed_user, c.created_dt,
           c.created_user, c.changed_version, c.created_version, c.copy1_type, c.copy2_type, c.ftp_username1,
           c.ftp_username2
    FROM computer c WHERE c.id = getcomputerdefinition.id
$$;

-- Inserts (isNew) or updates a user subscriber; the scalar is its id. FTP passwords left out keep
-- the stored ones.
CREATE FUNCTION saveuserdefinition(
    id int DEFAULT NULL, isnew boolean DEFAULT true, ukey text DEFAULT NULL, epak_id int DEFAULT NULL,
    lookup text DEFAULT NULL, outline_owner_id int DEFAULT NULL, "group" text DEFAULT NULL, last text DEFAULT NULL,
    first text DEFAULT NULL, name text DEFAULT NULL, title text DEFAULT NULL, company text DEFAULT NULL,
    phone text DEFAULT NULL, webcast_name1 text DEFAULT NULL, webcast_name2 text DEFAULT NULL,
    webcast_days text DEFAULT NULL, webcaster_id1 int DEFAULT NULL, webcaster_id2 int DEFAULT NULL,
    active boolean DEFAULT true, page_default int DEFAULT NULL, page_emergency int DEFAULT NULL,
    email_default int DEFAULT NULL, email_emergency int DEFAULT NULL, webcast_default int DEFAULT NULL,
    webcast_emergency int DEFAULT NULL, fax_default int DEFAULT NULL, fax_emergency int DEFAULT NULL,
    printer_default int DEFAULT NULL, printer_emergency int DEFAULT NULL, copy_default int DEFAULT NULL,
    copy_emergency int DEFAULT NULL, ipaddress text DEFAULT NULL, computername text DEFAULT NULL,
    email_address1 text DEFAULT NULL, email_address2 text DEFAULT NULL, email_days text DEFAULT NULL,
    pager_id1 int DEFAULT NULL, pager_id2 int DEFAULT NULL, pager_pin1 text DEFAULT NULL, pager_pin2 text DEFAULT NULL,
    pager_days text DEFAULT NULL, fax1 text DEFAULT NULL, fax2 text DEFAULT NULL, fax_days text DEFAULT NULL,
    printer text DEFAULT NULL, printer_days text DEFAULT NULL, copy1 text DEFAULT NULL, copy2 text DEFAULT NULL,
    copy_days text DEFAULT NULL, "user" text DEFAULT NULL, ksversion text DEFAULT NULL, mapping_id int DEFAULT NULL,
    pager_id1_alt text DEFAULT NULL, pager_id2_alt text DEFAULT NULL, im_id1 int DEFAULT NULL, im_id2 int DEFAULT NULL,
    im_username1 text DEFAULT NULL, im_username2 text DEFAULT NULL, im_days text DEFAULT NULL,
    im_id1_alt text DEFAULT NULL, im_id2_alt text DEFAULT NULL, copy1_type text DEFAULT NULL,
    copy2_type text DEFAULT NULL, sms_phone_number1 text DEFAULT NULL, sms_phone_number2 text DEFAULT NULL,
    sms_days text DEFAULT NULL, ftp_username1 text DEFAULT NULL, ftp_password1 text DEFAULT NULL,
    ftp_username2 text DEFAULT NULL, ftp_password2 text DEFAULT NULL)
RETURNS int LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    u_id int;
BEGIN
    IF NOT EXISTS (SELECT 1 FROM subscriber_group g WHERE g.id = saveuserdefinition.outline_owner_id AND g.section = 3000) THEN
        RAISE EXCEPTION 'A user belongs to a user group (group %).', saveuserdefinition.outline_owner_id;
    END IF;
    IF saveuserdefinition.isnew OR COALESCE(saveuserdefinition.id, 0) <= 0 THEN
        INSERT INTO "user" (created_user, created_version) VALUES (saveuserdefinition."user", saveuserdefinition.ksversion)
        RETURNING "user".id INTO u_id;
    ELSE
        UPDATE "user" u SET changed_user = saveuserdefinition."user", changed_dt = LOCALTIMESTAMP,
                            changed_version = saveuserdefinition.ksversion
        WHERE u.id = saveuserdefinition.id RETURNING u.id INTO u_id;
        IF u_id IS NULL THEN
            RAISE EXCEPTION 'The user % does not exist.', saveuserdefinition.id;
        END IF;
    END IF;
    UPDATE "user" u SET
        ukey = saveuserdefinition.ukey, epak_id = saveuserdefinition.epak_id, lookup = saveuserdefinition.lookup,
        outline_owner_id = saveuserdefinition.outline_owner_id, "group" = saveuserdefinition."group",
        last = saveuserdefinition.last, first = saveuserdefinition.first, name = saveuserdefinition.name,
        title = saveuserdefinition.title, company = saveuserdefinition.company, phone = saveuserdefinition.phone,
        webcast_name1 = saveuserdefinition.webcast_name1, webcast_name2 = saveuserdefinition.webcast_name2,
        webcast_days = saveuserdefinition.webcast_days, webcaster_id1 = saveuserdefinition.webcaster_id1,
        webcaster_id2 = saveuserdefinition.webcaster_id2, active = COALESCE(saveuserdefinition.active, true),
        page_default = saveuserdefinition.page_default, page_emergency = saveuserdefinition.page_emergency,
        email_default = saveuserdefinition.email_default, email_emergency = saveuserdefinition.email_emergency,
        webcast_default = saveuserdefinition.webcast_default, webcast_emergency = saveuserdefinition.webcast_emergency,
        fax_default = saveuserdefinition.fax_default, fax_emergency = saveuserdefinition.fax_emergency,
        printer_default = saveuserdefinition.printer_default, printer_emergency = saveuserdefinition.printer_emergency,
        copy_default = saveuserdefinition.copy_default, copy_emergency = saveuserdefinition.copy_emergency,
        ipaddress = saveuserdefinition.ipaddress, computername = saveuserdefinition.computername,
        email_address1 = saveuserdefinition.email_address1, email_address2 = saveuserdefinition.email_address2,
        email_days = saveuserdefinition.email_days, pager_id1 = saveuserdefinition.pager_id1,
        pager_id2 = saveuserdefinition.pager_id2, pager_pin1 = saveuserdefinition.pager_pin1,
        pager_pin2 = saveuserdefinition.pager_pin2, pager_days = saveuserdefinition.pager_days,
        fax1 = saveuserdefinition.fax1, fax2 = saveuserdefinition.fax2, fax_days = saveuserdefinition.fax_days,
        printer = saveuserdefinition.printer, printer_days = saveuserdefinition.printer_days,
        copy1 = saveuserdefinition.copy1, copy2 = saveuserdefinition.copy2, copy_days = saveuserdefinition.copy_days,
        mapping_id = NULLIF(saveuserdefinition.mapping_id, 0), pager_id1_alt = saveuserdefinition.pager_id1_alt,
        pager_id2_alt = saveuserdefinition.pager_id2_alt, im_id1 = saveuserdefinition.im_id1,
        im_id2 = saveuserdefinition.im_id2, im_username1 = saveuserdefinition.im_username1,
        im_username2 = saveuserdefinition.im_username2, im_days = saveuserdefinition.im_days,
        im_id1_alt = saveuserdefinition.im_id1_alt, im_id2_alt = saveuserdefinition.im_id2_alt,
        copy1_type = saveuserdefinition.copy1_type, copy2_type = saveuserdefinition.copy2_type,
        sms_phone_number1 = saveuserdefinition.sms_phone_number1, sms_phone_number2 = saveuserdefinition.sms_phone_number2,
        sms_days = saveuserdefinition.sms_days, ftp_username1 = saveuserdefinition.ftp_username1,
        ftp_password1 = COALESCE(saveuserdefinition.ftp_password1, u.ftp_password1),
        ftp_username2 = saveuserdefinition.ftp_username2,
        ftp_password2 = COALESCE(saveuserdefinition.ftp_password2, u.ftp_password2)
    WHERE u.id = u_id;
    RETURN u_id;
END
$$;

-- Inserts (isNew) or updates a computer subscriber; the scalar is its id.
CREATE FUNCTION savecomputerdefinition(id int DEFAULT NULL, isnew boolean DEFAULT true, ukey text DEFAULT NULL,
                                       epak_id int DEFAULT NULL, lookup text DEFAULT NULL,
                                       computername text DEFAULT NULL, description text DEFAULT NULL,
                                       "group" text DEFAULT NULL, ipaddress text DEFAULT NULL,
                                       outline_owner_id int DEFAULT NULL, active boolean DEFAULT true,
                                       copy1 text DEFAULT NULL, copy2 text DEFAULT NULL, copy_days text DEFAULT NULL,
                                       "user" text DEFAULT NULL, ksversion text DEFAULT NULL,
                                       copy1_type text DEFAULT NULL, copy2_type text DEFAULT NULL,
                                       ftp_username1 text DEFAULT NULL, ftp_password1 text DEFAULT NULL,
                                       ftp_username2 text DEFAULT NULL, ftp_password2 text DEFAULT NULL)
RETURNS int LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    c_id int;
BEGIN
    IF NOT EXISTS (SELECT 1 FROM subscriber_group g WHERE g.id = savecomputerdefinition.outline_owner_id AND g.section = 2000) THEN
        RAISE EXCEPTION 'A computer belongs to a computer group (group %).', savecomputerdefinition.outline_owner_id;
    END IF;
    IF savecomputerdefinition.isnew OR COALESCE(savecomputerdefinition.id, 0) <= 0 THEN
        INSERT INTO computer (created_user, created_version) VALUES (savecomputerdefinition."user", savecomputerdefinition.ksversion)
        RETURNING computer.id INTO c_id;
    ELSE
        UPDATE computer c SET changed_user = savecomputerdefinition."user", changed_dt = LOCALTIMESTAMP,
                              changed_version = savecomputerdefinition.ksversion
        WHERE c.id = savecomputerdefinition.id RETURNING c.id INTO c_id;
        IF c_id IS NULL THEN
            RAISE EXCEPTION 'The computer % does not exist.', savecomputerdefinition.id;
        END IF;
    END IF;
    UPDATE computer c SET
        ukey = savecomputerdefinition.ukey, epak_id = savecomputerdefinition.epak_id, lookup = savecomputerdefinition.lookup,
        computername = savecomputerdefinition.computername, description = savecomputerdefinition.description,
        "group" = savecomputerdefinition."group", ipaddress = savecomputerdefinition.ipaddress,
        outline_owner_id = savecomputerdefinition.outline_owner_id, active = COALESCE(savecomputerdefinition.active, true),
        copy1 = savecomputerdefinition.copy1, copy2 = savecomputerdefinition.copy2,
        copy_days = savecomputerdefinition.copy_days, copy1_type = savecomputerdefinition.copy1_type,
        copy2_type = savecomputerdefinition.copy2_type, ftp_username1 = savecomputerdefinition.ftp_username1,
        ftp_password1 = COALESCE(savecomputerdefinition.ftp_password1, c.ftp_password1),
        ftp_username2 = savecomputerdefinition.ftp_username2,
        ftp_password2 = COALESCE(savecomputerdefinition.ftp_password2, c.ftp_password2)
    WHERE c.id = c_id;
    RETURN c_id;
END
$$;

-- Copies a user or computer into the group given; the scalar is the copy's id.
CREATE FUNCTION duplicatesubscriberuser(subuserid int DEFAULT NULL, targetgroupid int DEFAULT NULL,
                                        ksuserid int DEFAULT NULL, ksversion text DEFAULT NULL)
RETURNS int LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    src "user";
BEGIN
    SELECT * INTO src FROM "user" u WHERE u.id = duplicatesubscriberuser.subuserid;
    IF src.id IS NULL THEN
        RAISE EXCEPTION 'The user % does not exist.', duplicatesubscriberuser.subuserid;
    END IF;
    IF NOT EXISTS (SELECT 1 FROM subscriber_group g WHERE g.id = duplicatesubscriberuser.targetgroupid AND g.section = 3000) THEN
        RAISE EXCEPTION 'A user belongs to a user group (group %).', duplicatesubscriberuser.targetgroupid;
    END IF;
    src.id := nextval(pg_get_serial_sequence('"user"', 'id'));
    src.outline_owner_id := duplicatesubscriberuser.targetgroupid;
    src."group" := (SELECT g.description FROM subscriber_group g WHERE g.id = duplicatesubscriberuser.targetgroupid);
    src.mapping_id := NULL;
    src.created_user := designer_user_name(duplicatesubscriberuser.ksuserid); src.created_dt := LOCALTIMESTAMP;
    src.created_version := duplicatesubscriberuser.ksversion;
    src.changed_user := NULL; src.changed_dt := NULL; src.changed_version := NULL;
    INSERT INTO "user" SELECT src.*;
    RETURN src.id;
END
$$;

CREATE FUNCTION duplicatesubscribercomputer(subcomputerid int DEFAULT NULL, targetgroupid int DEFAULT NULL,
                                            ksuserid int DEFAULT NULL, ksversion text DEFAULT NULL)
RETURNS int LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    src computer;
BEGIN
    SELECT * INTO src FROM computer c WHERE c.id = duplicatesubscribercomputer.subcomputerid;
    IF src.id IS NULL THEN
        RAISE EXCEPTION 'The computer % does not exist.', duplicatesubscribercomputer.subcomputerid;
    END IF;
    IF NOT EXISTS (SELECT 1 FROM subscriber_group g WHERE g.id = duplicatesubscribercomputer.targetgroupid AND g.section = 2000) THEN
        RAISE EXCEPTION 'A computer belongs to a computer group (group %).', duplicatesubscribercomputer.targetgroupid;
    END IF;
    src.id := nextval(pg_get_serial_sequence('computer', 'id'));
    src.outline_owner_id := duplicatesubscribercomputer.targetgroupid;
    src."group" := (SELECT g.description FROM subscriber_group g WHERE g.id = duplicatesubscribercomputer.targetgroupid);
    src.created_user := designer_user_name(duplicatesubscribercomputer.ksuserid); src.created_dt := LOCALTIMESTAMP;
    src.created_version := duplicatesubscribercomputer.ksversion;
    src.changed_user := NULL; src.changed_dt := NULL; src.changed_version := NULL;
    INSERT INTO computer SELECT src.*;
    RETURN src.id;
END
$$;

-- The events a user, computer or group (subscriberType: SubscriberBase.SubscriberTypeString) is
-- subscribed to, with what it gets.
CREATE FUNCTION geteventsforsubscriber(subscriberid int DEFAULT NULL, subscribertype text DEFAULT NULL)
RETURNS TABLE ("EventID" int, description text, application varchar, "emailSub" int, "copySub" int,
               "webcastSub" int, "smsSub" int)
LANGUAGE sql STABLE AS $$
    SELECT e.id, e.description, a.description, t.email::int, t.copy::int, t.webcast::int, t.sms::int
    FROM target t
    JOIN event e ON t.section = 500 AND e.id = t.section_id
    LEFT JOIN appslist a ON a.id = e.application_id
    WHERE t.target_section = CASE WHEN upper(geteventsforsubscriber.subscribertype) LIKE 'COMPUTER%' THEN 2000 ELSE 3000 END
      AND CASE WHEN upper(geteventsforsubscriber.subscribertype) IN ('USER', 'COMPUTER')
               THEN t.detail_id = geteventsforsubscriber.subscriberid
               ELSE t.detail_id = 0 AND t.target_id = geteventsforsubscriber.subscriberid END
    ORDER BY lower(e.description), e.id
$$;

-- ---------------------------------------------------------------------------------------------
-- Subscriber mappings (user groups filled from a client query) and job streams

CREATE FUNCTION getsubscribermapping(id int DEFAULT NULL)
RETURNS TABLE (id int, sqlobject_id int, active boolean, mapping text, notes text, mapping_type text)
LANGUAGE sql STABLE AS $$
    SELECT s.id, s.sqlobject_id, s.active, s.mapping, s.notes, s.mapping_type FROM submapping s
    WHERE s.id = getsubscribermapping.id
$$;

CREATE FUNCTION getallsubscribermapping()
RETURNS TABLE (id int, sqlobject_id int, active boolean, mapping text, notes text, changed_dt timestamp,
               user_group_name text, outline_id int)
LANGUAGE sql STABLE AS $$
    SELECT s.id, s.sqlobject_id, s.active, s.mapping, s.notes, COALESCE(s.changed_dt, s.created_dt), g.description, g.id
    FROM submapping s JOIN subscriber_group g ON g.mapping_id = s.id
    WHERE s.mapping_type IS NOT DISTINCT FROM 'S' OR s.mapping_type IS NULL
    ORDER BY s.id
$$;

-- Inserts (isNew) or updates a subscriber mapping or a job stream; the scalar is its id. A
-- subscriber mapping is linked to its user group (subscriberUserGroupId).
CREATE FUNCTION savesubscribermapping(id int DEFAULT NULL, isnew boolean DEFAULT true, description text DEFAULT NULL,
                                      active boolean DEFAULT true, sqlobject_id int DEFAULT NULL,
                                      mapping text DEFAULT NULL, subscriberusergroupid int DEFAULT NULL,
                                      notes text DEFAULT NULL, "user" text DEFAULT NULL, ksversion text DEFAULT NULL,
                                      mapping_type text DEFAULT NULL)
RETURNS int LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    m_id int;
BEGIN
    IF NOT savesubscribermapping.isnew AND COALESCE(savesubscribermapping.id, 0) > 0 THEN
        UPDATE submapping s
        SET description = savesubscribermapping.description, active = COALESCE(savesubscribermapping.active, true),
            sqlobject_id = NULLIF(savesubscribermapping.sqlobject_id, 0), mapping = savesubscribermapping.mapping,
            notes = savesubscribermapping.notes, mapping_type = savesubscribermapping.mapping_type,
            changed_user = savesubscribermapping."user", changed_dt = LOCALTIMESTAMP,
            changed_version = savesubscribermapping.ksversion
        WHERE s.id = savesubscribermapping.id
        RETURNING s.id INTO m_id;
        IF m_id IS NULL THEN
            RAISE EXCEPTION 'The mapping % does not exist.', savesubscribermapping.id;
        END IF;
    ELSE
        INSERT INTO submapping (description, active, sqlobject_id, mapping, mapping_type, notes, created_user,
                                created_version)
        VALUES (savesubscribermapping.description, COALESCE(savesubscribermapping.active, true),
                NULLIF(savesubscribermapping.sqlobject_id, 0), savesubscribermapping.mapping,
                savesubscribermapping.mapping_type, savesubscribermapping.notes, savesubscribermapping."user",
                savesubscribermapping.ksversion)
        RETURNING submapping.id INTO m_id;
    END IF;
    IF COALESCE(savesubscribermapping.subscriberusergroupid, 0) > 0 THEN
        UPDATE subscriber_group g SET mapping_id = m_id WHERE g.id = savesubscribermapping.subscriberusergroupid;
    END IF;
    RETURN m_id;
END
$$;

-- One user of a mapped group, found by its lookup (the query's unique column): inserted or
-- updated; the scalar is its id.
CREATE FUNCTION subsmappingsyncuser(active boolean DEFAULT true, epak_id int DEFAULT NULL, name text DEFAULT NULL,
                                    first text DEFAULT NULL, last text DEFAULT NULL, "group" text DEFAULT NULL,
                                    title text DEFAULT NULL, company text DEFAULT NULL, phone text DEFAULT NULL,
                                    computername text DEFAULT NULL, ipaddress text DEFAULT NULL,
                                    email1 text DEFAULT NULL, email2 text DEFAULT NULL, email_days text DEFAULT NULL,
                                    webcast1 text DEFAULT NULL, webcast2 text DEFAULT NULL,
                                    webcast_days text DEFAULT NULL, copy1 text DEFAULT NULL, copy2 text DEFAULT NULL,
                                    copy_days text DEFAULT NULL, lookup text DEFAULT NULL, mapping_id int DEFAULT NULL,
                                    outline_owner_id int DEFAULT NULL, "user" text DEFAULT NULL,
                                    ksversion text DEFAULT NULL, changeddate timestamp DEFAULT NULL)
RETURNS int LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    u_id int;
BEGIN
    SELECT u.id INTO u_id FROM "user" u
    WHERE u.outline_owner_id = subsmappingsyncuser.outline_owner_id AND u.mapping_id = subsmappingsyncuser.mapping_id
      AND u.lookup IS NOT DISTINCT FROM subsmappingsyncuser.lookup
    ORDER BY u.id LIMIT 1;
    IF u_id IS NULL THEN
        INSERT INTO "user" (mapping_id, outline_owner_id, lookup, created_user, created_dt, created_version)
        VALUES (subsmappingsyncuser.mapping_id, subsmappingsyncuser.outline_owner_id, subsmappingsyncuser.lookup,
                subsmappingsyncuser."user", COALESCE(subsmappingsyncuser.changeddate, LOCALTIMESTAMP),
                subsmappingsyncuser.ksversion)
        RETURNING "user".id INTO u_id;
    END IF;
    UPDATE "user" u SET
        active = COALESCE(subsmappingsyncuser.active, true), epak_id = subsmappingsyncuser.epak_id,
        name = subsmappingsyncuser.name, first = subsmappingsyncuser.first, last = subsmappingsyncuser.last,
        "group" = subsmappingsyncuser."group", title = subsmappingsyncuser.title, company = subsmappingsyncuser.company,
        phone = subsmappingsyncuser.phone, computername = subsmappingsyncuser.computername,
        ipaddress = subsmappingsyncuser.ipaddress, email_address1 = subsmappingsyncuser.email1,
        email_address2 = subsmappingsyncuser.email2, email_days = subsmappingsyncuser.email_days,
        webcast_name1 = subsmappingsyncuser.webcast1, webcast_name2 = subsmappingsyncuser.webcast2,
        webcast_days = subsmappingsyncuser.webcast_days, copy1 = subsmappingsyncuser.copy1,
        copy2 = subsmappingsyncuser.copy2, copy_days = subsmappingsyncuser.copy_days,
        changed_user = subsmappingsyncuser."user", changed_dt = COALESCE(subsmappingsyncuser.changeddate, LOCALTIMESTAMP),
        changed_version = subsmappingsyncuser.ksversion
    WHERE u.id = u_id;
    RETURN u_id;
END
$$;

-- After a sync: the group's mapped users the query no longer gave (not touched by this sync) are
-- deleted; the scalar is how many.
CREATE FUNCTION deletestalesubsusers(mapping_id int DEFAULT NULL, outline_owner_id int DEFAULT NULL,
                                     changeddate timestamp DEFAULT NULL)
RETURNS int LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    stale int[];
BEGIN
    SELECT array_agg(u.id) INTO stale FROM "user" u
    WHERE u.mapping_id = deletestalesubsusers.mapping_id AND u.outline_owner_id = deletestalesubsusers.outline_owner_id
      AND COALESCE(u.changed_dt, u.created_dt) < deletestalesubsusers.changeddate;
    IF stale IS NULL THEN
        RETURN 0;
    END IF;
    DELETE FROM target t WHERE t.target_section = 3000 AND t.detail_id = ANY (stale);
    DELETE FROM "user" u WHERE u.id = ANY (stale);
    RETURN cardinality(stale);
END
$$;

-- Unlinks a user group from its query ('onlyMapping': the users stay, no longer mapped) or also
-- deletes the users the mapping brought ('bothMappingAndUsers'); the scalar is the mappings
-- removed.
CREATE FUNCTION deletesubscribermapping(usergroupid int DEFAULT NULL, deletetype text DEFAULT NULL)
RETURNS int LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    m_id int;
BEGIN
    SELECT g.mapping_id INTO m_id FROM subscriber_group g WHERE g.id = deletesubscribermapping.usergroupid;
    IF m_id IS NULL THEN
        RETURN 0;
    END IF;
    IF lower(COALESCE(deletesubscribermapping.deletetype, '')) = 'bothmappingandusers' THEN
        DELETE FROM target t WHERE t.target_section = 3000
           AND t.detail_id IN (SELECT u.id FROM "user" u WHERE u.mapping_id = m_id AND u.outline_owner_id = deletesubscribermapping.usergroupid);
        DELETE FROM "user" u WHERE u.mapping_id = m_id AND u.outline_owner_id = deletesubscribermapping.usergroupid;
    ELSE
        UPDATE "user" u SET mapping_id = NULL WHERE u.mapping_id = m_id AND u.outline_owner_id = deletesubscribermapping.usergroupid;
    END IF;
    UPDATE subscriber_group g SET mapping_id = NULL WHERE g.id = deletesubscribermapping.usergroupid;
    DELETE FROM submapping s WHERE s.id = m_id;
    RETURN 1;
END
$$;

-- Job streams: the mappings that are not a subscriber mapping ('S'); mapping lists the events'
-- ids in their order ("12, 7, 30"). appsWithNoEditPermission: the applications of those events
-- that the user in session may not reach.
CREATE FUNCTION getlistofjobstreams(userinsessionid int DEFAULT NULL)
RETURNS TABLE (id int, description text, active boolean, sqlobject_id int, mapping text, notes text,
               created_user varchar, changed_user varchar, created_dt timestamp, changed_dt timestamp,
               created_version varchar, changed_version varchar, mapping_type text, "appsWithNoEditPermission" int)
LANGUAGE sql STABLE AS $$
    SELECT s.id, s.description, s.active, s.sqlobject_id, s.mapping, s.notes, s.created_user, s.changed_user,
           s.created_dt, s.changed_dt, s.created_version, s.changed_version, s.mapping_type,
           (SELECT count(DISTINCT e.application_id)::int FROM event e
            WHERE e.id::text = ANY (string_to_array(replace(s.mapping, ' ', ''), ','))
              AND NOT ks_access_can(getlistofjobstreams.userinsessionid, 'application', e.application_id))
    FROM submapping s WHERE s.mapping_type IS DISTINCT FROM 'S'
      AND NOT EXISTS (SELECT 1 FROM subscriber_group g WHERE g.mapping_id = s.id)
    ORDER BY lower(s.description), s.id
$$;

CREATE FUNCTION deletejobstream(id int DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH d AS (DELETE FROM submapping s WHERE s.id = deletejobstream.id AND s.mapping_type IS DISTINCT FROM 'S'
                 AND NOT EXISTS (SELECT 1 FROM subscriber_group g WHERE g.mapping_id = s.id) RETURNING 1)
    SELECT count(*)::int FROM d
$$;
