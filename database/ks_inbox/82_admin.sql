-- The inbox table's columns (ERSDAO.GetInboxSchemaColumns: the e-mail account's POP mapping).
CREATE FUNCTION getinboxtableschemainfo()
RETURNS TABLE ("COLUMN_NAME" text, "DATA_TYPE" text, "CHARACTER_MAXIMUM_LENGTH" int)
LANGUAGE sql STABLE AS $$
    SELECT c.column_name::text, c.data_type::text, c.character_maximum_length::int
    FROM information_schema.columns c
    WHERE c.table_schema = current_schema() AND c.table_name = 'inbox'
    ORDER BY c.ordinal_position
$$;
