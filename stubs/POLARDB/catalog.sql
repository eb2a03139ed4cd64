-- Stand-in for the Oracle-style catalog views that PolarDB answers (ORMCommon.OperationSQLParams
-- reads primary keys from them), built over PostgreSQL's information_schema with upper-case names.
CREATE OR REPLACE VIEW user_constraints AS
SELECT UPPER(tc.constraint_name::text) AS constraint_name,
       UPPER(tc.table_name::text) AS table_name,
       CASE tc.constraint_type WHEN 'PRIMARY KEY' THEN 'P' WHEN 'UNIQUE' THEN 'U'
            WHEN 'FOREIGN KEY' THEN 'R' ELSE 'C' END AS constraint_type
FROM information_schema.table_constraints tc
WHERE tc.table_schema = current_schema();

CREATE OR REPLACE VIEW user_cons_columns AS
SELECT UPPER(kcu.constraint_name::text) AS constraint_name,
       UPPER(kcu.table_name::text) AS table_name,
       UPPER(kcu.column_name::text) AS column_name,
       kcu.ordinal_position AS position
FROM information_schema.key_column_usage kcu
WHERE kcu.table_schema = current_schema();
