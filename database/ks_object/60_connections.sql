-- Client connection procedures (ConnectionDAO). getAllConnectionDetails is read with MARS: the
-- properties of each connection are read on the same connection while its reader is open.

CREATE FUNCTION getallconnectiondetails()
RETURNS SETOF connection LANGUAGE sql STABLE AS $$
    SELECT * FROM connection ORDER BY id
$$;

CREATE FUNCTION getconnectionproperties(id int DEFAULT NULL)
RETURNS TABLE (name varchar, value text, encrypted boolean) LANGUAGE sql STABLE AS $$
    SELECT p.name, p.value, p.encrypted FROM connection_properties p
    WHERE p.connection_id = getconnectionproperties.id ORDER BY p.id
$$;
