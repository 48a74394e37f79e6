-- Holiday procedures (HolidayDAO): create and update give the holiday's id (ExecuteScalar),
-- delete gives the number of rows deleted (ExecuteNonQuery, through a `rowcount` column).

CREATE FUNCTION getholidays()
RETURNS TABLE (id int, description varchar, dayoff_d timestamp, perpetual boolean, active boolean,
               notes text, created_user varchar, created_dt timestamp, changed_user varchar,
               changed_dt timestamp)
LANGUAGE sql STABLE AS $$
    SELECT h.id, h.description, h.dayoff_d, h.perpetual, h.active, h.notes, h.created_user,
           h.created_dt, h.changed_user, h.changed_dt
    FROM holiday h ORDER BY h.dayoff_d, h.id
$$;

CREATE FUNCTION createholiday(description text DEFAULT NULL, dayoffd timestamp DEFAULT NULL,
                              perpetual boolean DEFAULT false, active boolean DEFAULT true,
                              notes text DEFAULT '', createdby text DEFAULT NULL)
RETURNS TABLE (id int) LANGUAGE sql AS $$
    INSERT INTO holiday (description, dayoff_d, perpetual, active, notes, created_user, created_dt)
    VALUES (createholiday.description, createholiday.dayoffd, coalesce(createholiday.perpetual, false),
            coalesce(createholiday.active, true), createholiday.notes, createholiday.createdby, LOCALTIMESTAMP)
    RETURNING holiday.id
$$;

CREATE FUNCTION updateholiday(id int DEFAULT NULL, description text DEFAULT NULL,
                              dayoffd timestamp DEFAULT NULL, perpetual boolean DEFAULT false,
                              active boolean DEFAULT true, notes text DEFAULT '',
                              changedby text DEFAULT NULL)
RETURNS TABLE (id int) LANGUAGE sql AS $$
    UPDATE holiday h
    SET description = updateholiday.description, dayoff_d = updateholiday.dayoffd,
        perpetual = coalesce(updateholiday.perpetual, false), active = coalesce(updateholiday.active, true),
        notes = updateholiday.notes, changed_user = updateholiday.changedby, changed_dt = LOCALTIMESTAMP
    WHERE h.id = updateholiday.id
    RETURNING h.id
$$;

CREATE FUNCTION deleteholiday(id int DEFAULT NULL)
RETURNS TABLE (rowcount int) LANGUAGE sql AS $$
    WITH del AS (DELETE FROM holiday h WHERE h.id = deleteholiday.id RETURNING 1)
    SELECT count(*)::int FROM del
$$;
