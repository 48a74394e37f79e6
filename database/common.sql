-- Loaded into every product database (ks_object, ks_inbox, ks_epak) before its own files.
-- T-SQL compatibility the text commands need: a bit column compared with 1 or 0
-- (EncryptKsToAes: "encrypted = 1").
CREATE FUNCTION bool_eq_int(boolean, integer) RETURNS boolean
    LANGUAGE sql IMMUTABLE AS $$ SELECT $1 = ($2 <> 0) $$;
CREATE OPERATOR = (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = bool_eq_int);
