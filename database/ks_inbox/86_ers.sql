-- E-mail responses (020 ERSModule) in KS_Inbox: when a mailbox was last checked, whether a
-- message is already in the inbox, and the inbox table's columns the module builds its rows from.
-- The checks (inbox_status, ERSInboxStatusUpsert) and the inbox columns are 85_monitor.sql's; the
-- rows are written by ERSDAO's text command (INSERT INTO dbo.[inbox](...) VALUES (...)).

-- The time of the mailbox's last check (its newest inbox_status row). A mailbox never checked
-- gives 1900-01-01: the module reads a mailbox once its interval has passed since that time, and
-- skips one whose time is missing (no row, or the year-1 value of a NULL).
CREATE FUNCTION getlastcheckeddateofemail(id int DEFAULT NULL)
RETURNS TABLE (created_dt timestamp) LANGUAGE sql STABLE AS $$
    SELECT coalesce(max(s.created_dt), timestamp '1900-01-01')
    FROM inbox_status s WHERE s.email_account_id = getlastcheckeddateofemail.id
$$;

-- How many inbox rows have this message id.
CREATE FUNCTION getersmessageid(message_id text DEFAULT NULL)
RETURNS TABLE (count int) LANGUAGE sql STABLE AS $$
    SELECT count(*)::int FROM inbox i WHERE i.message_id = getersmessageid.message_id
$$;

-- The inbox table's columns as SQL Server's INFORMATION_SCHEMA.COLUMNS names their types
-- (replaces 82_admin.sql's definition, which gave PostgreSQL's names): ERSModule types each
-- column of the row it inserts by these names (int, varchar/nvarchar/text, datetime; any other
-- is text), and the portal's inbox mapping shows them.
CREATE OR REPLACE FUNCTION getinboxtableschemainfo()
RETURNS TABLE ("COLUMN_NAME" text, "DATA_TYPE" text, "CHARACTER_MAXIMUM_LENGTH" int)
LANGUAGE sql STABLE AS $$
    SELECT c.column_name::text,
           CASE c.data_type
               WHEN 'integer' THEN 'int'
               WHEN 'smallint' THEN 'smallint'
               WHEN 'bigint' THEN 'bigint'
               WHEN 'boolean' THEN 'bit'
               WHEN 'character varying' THEN 'varchar'
               WHEN 'character' THEN 'char'
               WHEN 'timestamp without time zone' THEN 'datetime'
               WHEN 'timestamp with time zone' THEN 'datetimeoffset'
               WHEN 'double precision' THEN 'float'
               WHEN 'numeric' THEN 'decimal'
               WHEN 'bytea' THEN 'varbinary'
               ELSE c.data_type
           END::text,
           c.character_maximum_length::int
    FROM information_schema.columns c
    WHERE c.table_schema = current_schema() AND c.table_name = 'inbox'
    ORDER BY c.ordinal_position
$$;
