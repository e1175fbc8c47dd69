-- Stand-in for the T-SQL built-ins the given SQL uses (CHARINDEX, STUFF, + on strings) on PostgreSQL 15.
-- Loaded after the schema file, so it lands in the first schema of the search_path (agas dbo, egas chxd).
CREATE FUNCTION charindex(find text, search text) RETURNS int
    LANGUAGE sql IMMUTABLE STRICT AS $$ SELECT strpos(search, find) $$;

-- NULL when start is outside the string or len is negative; a NULL replacement only deletes.
CREATE FUNCTION stuff(s text, start int, len int, r text) RETURNS text
    LANGUAGE sql IMMUTABLE AS $$
    SELECT CASE WHEN start < 1 OR start > length(s) OR len < 0 THEN NULL
                ELSE left(s, start - 1) || coalesce(r, '') || substr(s, start + len) END $$;

-- 'a' + 'b' concatenates as in T-SQL; NULL + 'b' is NULL.
CREATE FUNCTION tsql_concat(a text, b text) RETURNS text
    LANGUAGE sql IMMUTABLE STRICT AS $$ SELECT a || b $$;
CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = tsql_concat);
