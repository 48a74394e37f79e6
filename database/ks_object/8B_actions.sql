-- The action module (011 KSActionModule / AppActionsExecutor through ActionDAO): the pending action
-- rows (out_action, 85_monitor.sql) it fetches, counts and runs, and a web API action's call: the
-- deliverable (deliverable, webapi of 84_events.sql) with the values the event engine put in for
-- that action (deliverable_replaced_param, 89_engine.sql), which the monitor may edit. The status
-- update (updateActionStatus) and the monitor's lists are in 85_monitor.sql.
--
-- Pending: NOT complete and fewer attempts than the module's ActionMaxAttempts (the maxAttempts it
-- sends), as for the delivery modules (88_delivery.sql).

-- The pending actions, oldest first, with their package's application (the module runs each
-- application's actions in one task).
CREATE FUNCTION getlistofactions(maxattempts int DEFAULT 1)
RETURNS TABLE (id int, type int, type_desc text, priority int, complete boolean, status int, description text,
               runtime int, section int, section_id int, package_id int, connection_id int,
               connection_name text, runprogram text, runcommand text, runwait boolean,
               runwaitseconds float8, submitsql text, createfilespec text, createfileappend boolean,
               createfileoverwrite boolean, createfiledata text, script_id int, runscript text,
               webapideliverable_id int, start_index int, end_index int, attempts int,
               created_dt timestamp, created_user varchar, created_version varchar, changed_dt timestamp,
               changed_user varchar, changed_version varchar, application_id int, application_name text)
LANGUAGE sql STABLE AS $$
    SELECT a.id, a.type, a.type_desc, a.priority, a.complete, a.status, a.description, a.runtime, a.section,
           a.section_id, a.package_id, a.connection_id, a.connection_name, a.runprogram, a.runcommand,
           a.runwait, a.runwaitseconds, a.submitsql, a.createfilespec, a.createfileappend,
           a.createfileoverwrite, a.createfiledata, a.script_id, a.runscript, a.webapideliverable_id,
           a.start_index, a.end_index, a.attempts, a.created_dt, a.created_user, a.created_version,
           a.changed_dt, a.changed_user, a.changed_version, p.application_id, p.application
    FROM out_action a
    LEFT JOIN package p ON p.id = a.package_id
    WHERE NOT a.complete AND a.attempts < coalesce(getlistofactions.maxattempts, 1)
    ORDER BY a.id
$$;

CREATE FUNCTION countpendingactions(maxattempts int DEFAULT 1)
RETURNS TABLE (count int) LANGUAGE sql STABLE AS $$
    SELECT count(*)::int FROM out_action a
    WHERE NOT a.complete AND a.attempts < coalesce(countpendingactions.maxattempts, 1)
$$;

-- A web API action's deliverable: its web API (id is the web API's, which the executor reads the
-- definition by).
CREATE FUNCTION getwebapideliverable(webapideliverable_id int DEFAULT NULL)
RETURNS TABLE (id int, uri text, resource text, method varchar, format varchar, combine_json_request_body boolean)
LANGUAGE sql STABLE AS $$
    SELECT w.id, w.uri, w.resource, w.method, w.format, w.combine_json_request_body
    FROM deliverable d
    JOIN webapi w ON w.id = d.target_id
    WHERE d.id = getwebapideliverable.webapideliverable_id
$$;

-- The deliverable's parameters (id: deliverable_param) with the values put in for this action.
CREATE FUNCTION getdeliverablereplacedparams(deliverable_id int DEFAULT NULL, actionid int DEFAULT NULL)
RETURNS TABLE (id int, type text, name text, replaced_value text)
LANGUAGE sql STABLE AS $$
    SELECT p.id, p.type, p.name, r.replaced_value
    FROM deliverable_param p
    JOIN deliverable_replaced_param r ON r.deliverable_param_id = p.id
                                     AND r.out_action_id = getdeliverablereplacedparams.actionid
    WHERE p.deliverable_id = getdeliverablereplacedparams.deliverable_id
    ORDER BY p.id, r.id
$$;

-- The monitor's edit of one of those values; the count is what the DAO returns.
CREATE FUNCTION updatedeliverablereplacedparam(deliverableparamid int DEFAULT NULL, replacedvalue text DEFAULT NULL,
                                               outactionid int DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH u AS (
        UPDATE deliverable_replaced_param r SET replaced_value = updatedeliverablereplacedparam.replacedvalue
        WHERE r.deliverable_param_id = updatedeliverablereplacedparam.deliverableparamid
          AND r.out_action_id = updatedeliverablereplacedparam.outactionid
        RETURNING 1
    )
    SELECT count(*)::int FROM u
$$;
