-- Stand-in for Microsoft SQL Server, for procesalince only: run once per database as superuser,
-- these let PostgreSQL accept the T-SQL the program sends (after the proxy's rewrites).

-- substring(fechatxt,1,4) + '-' + ...
CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);

-- set fechahora = <text>
CREATE CAST (text AS timestamp) WITH INOUT AS ASSIGNMENT;
CREATE CAST (varchar AS timestamp) WITH INOUT AS ASSIGNMENT;

-- values (...,1,...), esprocesado = 1, autorizado = 1, esfalta = 0
UPDATE pg_cast SET castcontext = 'i' WHERE castsource = 'integer'::regtype AND casttarget = 'boolean'::regtype;

-- dateadd(minute, n, t), datepart(minute, t), datediff(second, 0, t): the proxy quotes the unit
CREATE FUNCTION dateadd(text, integer, time) RETURNS time LANGUAGE sql IMMUTABLE
    AS $$ SELECT $3 + $2 * ('1 ' || $1)::interval $$;
CREATE FUNCTION datepart(text, time) RETURNS integer LANGUAGE sql IMMUTABLE
    AS $$ SELECT date_part($1, $2)::integer $$;
CREATE FUNCTION datediff(text, integer, time) RETURNS integer LANGUAGE sql IMMUTABLE
    AS $$ SELECT floor(extract(epoch FROM $3) / extract(epoch FROM ('1 ' || $1)::interval))::integer - $2 $$;
