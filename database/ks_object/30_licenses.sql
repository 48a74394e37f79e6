-- Licence procedures (LicenseDAO). No licence row is shipped: the licence checks stay in force.
CREATE FUNCTION getlicenses()
RETURNS TABLE ("LicID" int, "LicCode" text, "LicOwner" text, "LicType" varchar, "LicLevel" varchar,
               "ExpirationDate" timestamp, "MaxUsers" int, "NumConnections" int, "KSVersion" varchar,
               "ApplicationID" int, "Server" varchar)
LANGUAGE sql STABLE AS $$
    SELECT licid, liccode, licowner, lictype, liclevel, expirationdate, maxusers, numconnections,
           ksversion, applicationid, server
    FROM license ORDER BY licid
$$;
