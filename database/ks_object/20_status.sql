-- Module status procedures (UtilityDAO, ServiceDAO): the service's and modules' status rows and
-- the requests to start a module.

-- One row per server id, inserted the first time a module reports; server is the module's name
-- (the changing user each module reports: KSModule's name, "Scheduler" for the service host).
CREATE FUNCTION updatestatus(changed_version text DEFAULT NULL, "current" text DEFAULT NULL,
                             computername text DEFAULT NULL, username text DEFAULT NULL,
                             osversion text DEFAULT NULL, osplatform text DEFAULT NULL,
                             description text DEFAULT NULL, changed_dt timestamp DEFAULT NULL,
                             changeduser text DEFAULT NULL, serverid int DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
    INSERT INTO status AS s (serverid, server, "current", description, computername, username, osversion,
                             osplatform, changed_user, changed_dt, changed_version)
    VALUES (updatestatus.serverid, updatestatus.changeduser, updatestatus."current", updatestatus.description,
            updatestatus.computername, updatestatus.username, updatestatus.osversion,
            updatestatus.osplatform, updatestatus.changeduser,
            coalesce(updatestatus.changed_dt, LOCALTIMESTAMP), updatestatus.changed_version)
    ON CONFLICT (serverid) DO UPDATE
        SET server = EXCLUDED.server, "current" = EXCLUDED."current", description = EXCLUDED.description,
            computername = EXCLUDED.computername, username = EXCLUDED.username,
            osversion = EXCLUDED.osversion, osplatform = EXCLUDED.osplatform,
            changed_user = EXCLUDED.changed_user, changed_dt = EXCLUDED.changed_dt,
            changed_version = EXCLUDED.changed_version
$$;

-- Product version (the service compares it with its own KSCURRENTVERSION).
CREATE FUNCTION getksversion()
RETURNS TABLE (code varchar, codevalue text) LANGUAGE sql STABLE AS $$
    SELECT p.code, p.codevalue FROM param p WHERE lower(p.code) = 'ksversion'
$$;

-- At service start: no module runs until it reports again.
CREATE FUNCTION clearallmodules()
RETURNS void LANGUAGE sql AS $$
    UPDATE status SET "current" = 'Shutdown', changed_dt = LOCALTIMESTAMP
$$;

-- Start requests with the module's name and whether it is paused (pause flag 'N').
CREATE FUNCTION getmessagedetails()
RETURNS TABLE ("ReadStatus" boolean, "serverID" int, "serverPause" boolean, "serverName" varchar)
LANGUAGE sql STABLE AS $$
    SELECT m.readstatus, m.serverid, coalesce(upper(p.codevalue) = 'N', false), s.server
    FROM message m
    LEFT JOIN status s ON s.serverid = m.serverid
    LEFT JOIN param p ON lower(p.code) = lower('Server Pause V10 ' || m.serverid)
    ORDER BY m.serverid
$$;

CREATE FUNCTION updatemessagedetails(serverid int DEFAULT NULL, "read" boolean DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
    UPDATE message SET readstatus = coalesce(updatemessagedetails."read", true), changed_dt = LOCALTIMESTAMP
    WHERE message.serverid = updatemessagedetails.serverid
$$;

-- Asks the service to start module id (a new unread request).
CREATE FUNCTION enablemodule(id int DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
    INSERT INTO message (serverid, readstatus) VALUES (enablemodule.id, false)
    ON CONFLICT (serverid) DO UPDATE SET readstatus = false, changed_dt = LOCALTIMESTAMP
$$;
