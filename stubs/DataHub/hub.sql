-- Stand-in for what the Hub added to MySQL: hub_information_schema. Inserting a hub_tables row
-- fills its create_sql with a CREATE TABLE of the mapped columns on the CONNECT engine, which reads
-- the remote rows through the ODBC connection of the row's Hub database.
CREATE DATABASE IF NOT EXISTS hub_information_schema;

CREATE TABLE IF NOT EXISTS hub_information_schema.hub_databases (
  database_name VARCHAR(64) NOT NULL PRIMARY KEY,
  provider_name VARCHAR(64) NOT NULL,
  hub_configuration TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS hub_information_schema.hub_tables (
  database_name VARCHAR(64) NOT NULL,
  table_name VARCHAR(64) NOT NULL,
  remote_data_object VARCHAR(255) NOT NULL,
  hub_configuration TEXT NOT NULL,
  create_sql TEXT,
  PRIMARY KEY (database_name, table_name)
);

DROP TRIGGER IF EXISTS hub_information_schema.hub_tables_create_sql;

DELIMITER //
CREATE TRIGGER hub_information_schema.hub_tables_create_sql BEFORE INSERT ON hub_information_schema.hub_tables
FOR EACH ROW
BEGIN
  DECLARE connection_string TEXT;
  DECLARE columns TEXT DEFAULT '';
  DECLARE column_type TEXT;
  DECLARE i INT DEFAULT 1;
  DECLARE n INT DEFAULT ExtractValue(NEW.hub_configuration, 'count(/table/column)');

  SELECT ExtractValue(hub_configuration, '//connection') INTO connection_string
    FROM hub_information_schema.hub_databases WHERE database_name = NEW.database_name;
  IF connection_string IS NULL THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'The Hub database of this table is not registered.';
  END IF;

  WHILE i <= n DO
    SET column_type = ExtractValue(NEW.hub_configuration, CONCAT('/table/column[', i, ']/@type'));
    SET columns = CONCAT(columns, IF(i > 1, ', ', ''),
      '`', REPLACE(ExtractValue(NEW.hub_configuration, CONCAT('/table/column[', i, ']/@name')), '`', '``'), '` ',
      IF(column_type = 'varchar', 'varchar(255)', column_type),
      IF(ExtractValue(NEW.hub_configuration, CONCAT('/table/column[', i, ']/@notnull')) = 'true', ' NOT NULL', ''));
    SET i = i + 1;
  END WHILE;

  -- The ODBC driver takes no schema in TABNAME: the schema is the connection's Database.
  SET NEW.create_sql = CONCAT('CREATE TABLE `', NEW.table_name, '` (', columns,
    ') ENGINE=CONNECT TABLE_TYPE=ODBC TABNAME=''', REPLACE(REPLACE(SUBSTRING_INDEX(NEW.remote_data_object, '.', -1), '`', ''), '''', ''''''),
    ''' CONNECTION=''', REPLACE(connection_string, '''', ''''''), '''');
END//
DELIMITER ;
