/*
 * Maps tables from other connections into generated databases on the bundled hub server, so one
 * cross-connection query can read them all through this connection. GenerateReference turns each
 * table reference into a hashed database.table pair, creating the database, the hub_tables entry
 * and the local table the first time. Each mapping is recorded both in a mapping table and in the
 * in-memory existingObjects tree. A background thread started by the constructor loads that tree
 * and then runs CleanUnused every five minutes; a cache-cleared event wakes it early with force
 * set. ResolveHash turns a generated name back into the remote object name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Quest.Toad.Trl;
using Quest.Toad.LocalStorage;
using Quest.Toad.Db;
using Quest.Toad.MySQL.LocalStorage;
using Quest.Toad.Cache;
using Quest.Toad.Util;
using Quest.Toad.Grouping;
using Quest.Toad.ConnectionManager;
using Quest.Toad.Odbc;
using Quest.Toad.SupportBundle;

namespace Quest.Toad.LocalDB.Mapping
{
	public class HUBCrossQueryMapping : CrossQueryMapping
	{
		public static void Init()
		{
		}

		/// <summary>
		/// Serves as the lock for Initialize and the background loop, and as the monitor for
		/// Monitor.Wait and PulseAll between BackgroundInitialize and CleanAll.
		/// </summary>
		private object syncObject = new object();
		/// <summary>
		/// Maps generated database name to generated table name to last access time. It stays null
		/// until Initialize reads the mapping table, and the dictionary object itself is the lock
		/// for every read or change of the mappings.
		/// </summary>
		private Dictionary<string, Dictionary<string, DateTime>> existingObjects;
		/// <summary>
		/// Ten days: a mapping not used for longer than this is dropped by CleanUnused on its next
		/// pass.
		/// </summary>
		private static readonly TimeSpan maximumAge = new TimeSpan(10, 0, 0, 0);

		/// <summary>
		/// The mapping table's connectionhash column holds the generated database name and
		/// objecthash holds the generated table name, as insertObjectSql is called with those
		/// values; "?" placeholders are bound in order.
		/// </summary>
		private static readonly Sql readMappingSql = new Sql(
			typeof(HUBCrossQueryMapping), "readMapping",
			"Read existing object mappings", @"SELECT connectionhash, objecthash, lastaccess FROM _TOADLS.MAPPINGTABLE", "MySQL", "5.0.3");

		private static readonly Sql updateAccessSql = new Sql(
			typeof(HUBCrossQueryMapping), "updateAccess",
			"Update access of used objects", @"UPDATE _TOADLS.MAPPINGTABLE SET lastaccess = now() WHERE connectionhash = ? AND objecthash = ?", "MySQL", "5.0.3");

		/// <summary>
		/// The description column receives the readable object name with its column list, built in
		/// GenerateReference.
		/// </summary>
		private static readonly Sql insertObjectSql = new Sql(
			typeof(HUBCrossQueryMapping), "insertObject",
			"Insert a new object", @"INSERT INTO _TOADLS.MAPPINGTABLE (connectionhash, objecthash, description) VALUES (?, ?,?)", "MySQL", "5.0.3");

		private static readonly Sql deleteObjectSql = new Sql(
			typeof(HUBCrossQueryMapping), "deleteObject",
			"Delete an old object", @"DELETE FROM _TOADLS.MAPPINGTABLE WHERE connectionhash = ? AND objecthash = ?", "MySQL", "5.0.3");

		public HUBCrossQueryMapping(Connection connection)
			: base(connection)
		{
			// Loading the existing mappings and the cleanup loop run on their own thread, so the
			// constructor returns without touching the database.
			Plugin.Plugin.CreateThread(BackgroundInitialize).Start();
		}

		/// <summary>
		/// Runs for the life of the connection, holding syncObject except while inside
		/// Monitor.Wait. The thread returns once it sees the connection closed, and any failure is
		/// reported through the notification manager, never rethrown.
		/// </summary>
		private void BackgroundInitialize()
		{
			try {
				bool force;

				lock (syncObject) {
					// Waits up to ten seconds before loading the mappings. Wait returns true only
					// when CleanAll pulsed during the wait, and that value becomes the force flag
					// of the first cleanup.
					force = Monitor.Wait(syncObject, new TimeSpan(0, 0, 10));
					// Stops if the connection is closed.
					if (!Connection.Open)
						return;

					// Initialize locks syncObject again; this works because the monitor is
					// re-entrant on the thread that already holds it.
					Initialize();

					// Subscribes only after the mapping tree exists, so CleanAll can never force a
					// cleanup of an unloaded tree.
					CacheManager.Instance.CacheCleared += CleanAll;

					try {
						while (true) {
							try {
								if (!Connection.Open)
									return;

								// A failed pass is reported and the loop continues; entries that
								// failed to drop stay in the tree and are tried again on the next
								// pass.
								CleanUnused(force);
							} catch (Exception exception) {
								Notification.NotificationManager.Exception(this, Connection.PreProcessException(exception is Toad.Exceptions.DatabaseException ? exception : new Toad.Exceptions.DatabaseException(Global.GetString(typeof(HUBCrossQueryMapping), "Cross-Query Database Error"), Connection, exception)));
							}
							// Releases syncObject for up to five minutes. If CleanAll pulses
							// during the wait, force becomes true and the next pass drops every
							// mapping regardless of age.
							force = Monitor.Wait(syncObject, new TimeSpan(0, 5, 0));
						}
					} finally {
						// Unsubscribes when the loop ends, including on return after the
						// connection closes.
						CacheManager.Instance.CacheCleared -= CleanAll;
					}
				}
			} catch (Exception exception) {
				Notification.NotificationManager.Exception(this, Connection.PreProcessException(exception is Toad.Exceptions.DatabaseException ? exception : new Toad.Exceptions.DatabaseException(Global.GetString(typeof(HUBCrossQueryMapping), "Cross-Query Database Error"), Connection, exception)));
			}
		}

		/// <summary>
		/// Takes the lock only because PulseAll needs it; the waiting loop thread wakes with force
		/// set once this handler releases the lock.
		/// </summary>
		private void CleanAll(object sender, EventArgs e)
		{
			lock (syncObject) {
				Monitor.PulseAll(syncObject);
			}
		}

		/// <summary>
		/// Walks snapshots taken with ToArray so entries can be removed from the live dictionaries
		/// during the loop. Each expired table is dropped, then removed from hub_tables and from
		/// the mapping table, and only then removed from memory. A database whose table list ends
		/// up empty, including one that was already empty, is dropped and removed from
		/// hub_databases.
		/// </summary>
		private void CleanUnused(bool force)
		{
			DateTime now = DateTime.Now;
			lock (existingObjects) {
				foreach (KeyValuePair<string, Dictionary<string, DateTime>> tables in existingObjects.ToArray()) {
					string databaseName = tables.Key;
					foreach (KeyValuePair<string, DateTime> table in tables.Value.ToArray()) {
						// With force false, a table last used eleven days ago is dropped, since
						// eleven days exceeds maximumAge, while one used nine days ago stays.
						if (force || now.Subtract(table.Value) > maximumAge) {
							string tableName = table.Key;
							try {
								DebugLogging.Error("CROSSQUERYMAPPING", "remove table {0}.{1}", databaseName, tableName);
								Connection.Execute(ConnectionType.Original, string.Format("DROP TABLE IF EXISTS {0}.{1}", Connection.Scheme.Quote(Connection, databaseName, true), Connection.Scheme.Quote(Connection, tableName, true)));
								DebugLogging.Error("CROSSQUERYMAPPING", "delete from hub_information_schema.hub_tables: {0}.{1}", databaseName, tableName);
								Connection.Execute(@"DELETE FROM hub_information_schema.hub_tables WHERE database_name = ? AND table_name = ?", databaseName, tableName);
								DebugLogging.Error("CROSSQUERYMAPPING", "delete from mappingtable: {0}.{1}", databaseName, tableName);
								Connection.Execute(ConnectionType.Original, deleteObjectSql, databaseName, tableName);
								// Reached only when all three statements succeeded; otherwise the
								// entry remains so the database is not treated as empty.
								tables.Value.Remove(tableName);
							} catch (Exception exception) {
								Notification.NotificationManager.PreProcessException(exception);
							}
						}
					}

					if (tables.Value.Count == 0) {
						try {
							DebugLogging.Debug("CROSSQUERYMAPPING", "drop unused database: {0}", databaseName);
							Connection.Execute(string.Format("drop database if exists {0}", databaseName));
							DebugLogging.Debug("CROSSQUERYMAPPING", "delete from hub_information_schema.hub_databases: {0}", databaseName);
							Connection.Execute(@"delete from hub_information_schema.hub_databases where database_name = ?", databaseName);
							existingObjects.Remove(databaseName);
						} catch (Exception exception) {
							Notification.NotificationManager.PreProcessException(exception);
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns the SQL name that the cross query should use for one table reference, and holds
		/// the existingObjects lock while it creates or refreshes the mapping. A source on the
		/// bundled server itself is used directly. Otherwise the same source connection and schema
		/// always share one generated database, and each distinct column list gets its own
		/// generated table. Errors are logged and rethrown.
		/// </summary>
		protected override string GenerateReference(StatementTableReference reference, out Connection newConnection)
		{
			base.GenerateReference(reference, out newConnection);

			try {
				Connection source = reference.GetConnection(this);
				// No mapping is needed when source and bundled database are both MySQL mediators
				// using the MySqlClient protocol, or when the source is a local database
				// connection with the same connect options as the bundled one. The table is then
				// named directly with backtick quoting.
				if (source.ConnectOptions is MySQL.MySqlConnectMediator && Connection.Provider.ConnectToBundledDatabase(true) is MySQL.MySqlConnectMediator && ((MySQL.MySqlConnectMediator)source.ConnectOptions).Protocol == MySQL.MySqlProtocolType.MySqlClient && ((MySQL.MySqlConnectMediator)Connection.Provider.ConnectToBundledDatabase(true)).Protocol == MySQL.MySqlProtocolType.MySqlClient || source is LocalDBConnection && source.ConnectOptions.Equals(Connection.Provider.ConnectToBundledDatabase(true))) {
					DebugLogging.Debug("CROSSQUERYMAPPING", "bundled database: {0}", source.ConnectOptions.ToString());
					ITrl objectTrl = reference.GetObjectTrl(this);
					return string.Format("`{0}`.`{1}`", objectTrl.Parser.Schema, objectTrl.Parser.DatabaseObject);
				}

				ITrl tableTrl = reference.GetObjectTrl(this);
				if (tableTrl == null)
					throw new Toad.Exceptions.DatabaseException(
						Global.GetString(typeof(HUBCrossQueryMapping), "Table \"{0}\" not found in \"{1}\".", reference.Identifier, source.Description),
						Connection);

				DebugLogging.Debug("CROSSQUERYMAPPING", "object trl: {0}", tableTrl.Location);

				StringBuilder columns = new StringBuilder(TrlScheme.ObjectName(tableTrl));

				// With no referenced columns, SetWildcard is called before the columns are read
				// back for the name below.
				if (reference.GetColumns(this).Count == 0)
					reference.SetWildcard(this);

				// Builds the mapping key from the object name plus each referenced column in lower
				// case, each preceded by "-". Two queries on one table with different column lists
				// therefore get different tables.
				foreach (string column in reference.GetColumns(this)) {
					columns.Append("-");
					columns.Append(column.ToLower());
				}

				string objectSchema = tableTrl.Parser.Schema;
				string objectName = columns.ToString();

				// The database name depends only on the source's connect XML and the schema. It
				// starts with "_" followed by the encoded hash.
				string databaseName = "_" + Global.EncodedHash(source.ConnectOptions.Xml + "-" + objectSchema);
				string tableName = Global.EncodedHash(objectName);
				Dictionary<string, DateTime> tables;
				lock (existingObjects) {
					tables = new Dictionary<string, DateTime>();
					// An ODBC source whose copy is no longer current has its whole generated
					// database and every mapping in it removed before CreateCopy is called.
					// Everything in it is then built again below.
					if (source is OdbcToadConnection && !((OdbcToadConnection)source).CopyCurrent) {
						// Reset is copy needs to be done again
						if (existingObjects.TryGetValue(databaseName, out tables)) {
							foreach (string table in tables.Keys) {
								DebugLogging.Debug("CROSSQUERYMAPPING", "removing database: {0}  (out of date)", databaseName);
								Connection.Execute(ConnectionType.Original, deleteObjectSql, databaseName, table);
								Connection.Execute(@"DELETE FROM hub_information_schema.hub_tables WHERE database_name = ? AND table_name = ?", databaseName, table);
							}
							DebugLogging.Debug("CROSSQUERYMAPPING", "removing database: {0}  (out of date)", databaseName);
							Connection.Execute(string.Format("drop database if exists {0}", databaseName));
							Connection.Execute(@"delete from hub_information_schema.hub_databases where database_name = ?", databaseName);
							Connection.Execute("FLUSH TABLES");
							existingObjects.Remove(databaseName);
						}
						((OdbcToadConnection)source).CreateCopy();
					}
					// An existing mapping only has its last access updated; this resets its
					// ten-day age in the mapping table and in memory.
					if (existingObjects.TryGetValue(databaseName, out tables) && tables.ContainsKey(tableName)) {
						DebugLogging.Debug("CROSSQUERYMAPPING", "update database: {0} : {1}.{2}", updateAccessSql.String(Connection), databaseName, tableName);
						Connection.Execute(ConnectionType.Original, updateAccessSql, databaseName, tableName);
						tables[tableName] = DateTime.Now;
					} else {
						// #TFC-4270: If the database is not in the existing objects tree,
						// create a new tabs list
						if (tables == null) {
							// Attach the database to the hub on the node.
							XElement hubConfigOdbc = GetODBCConnectXML(source, objectSchema, true);
							// The copy without the password is used only in the log line below;
							// the stored hub configuration uses the copy that includes it.
							XElement hubConfigOdbcClean = GetODBCConnectXML(source, objectSchema, false);
							DebugLogging.Debug("CROSSQUERYMAPPING", "create database: {0}", databaseName);
							Connection.Execute(string.Format("create database {0}", Connection.Scheme.Quote(Connection, databaseName, true)));
							try {
								DebugLogging.Debug("CROSSQUERYMAPPING", "insert hub_information_schema.hub_databases: {0}.ODBC : {1}", databaseName, hubConfigOdbcClean.ToString(SaveOptions.DisableFormatting));
								// If the insert fails, the new database and any hub_databases row
								// are removed before the exception is rethrown, so nothing is left
								// behind.
								Connection.Execute("insert into hub_information_schema.hub_databases(database_name, provider_name, hub_configuration) values(?,?,?) on duplicate key update hub_configuration = VALUES(hub_configuration)", databaseName, "ODBC", hubConfigOdbc.ToString(SaveOptions.DisableFormatting));
							} catch (Exception exception) {
								DebugLogging.Error("CROSSQUERYMAPPING", "drop database: {0} - {1}", databaseName, exception.Message);
								Connection.Execute(string.Format("drop database if exists {0}", databaseName));
								DebugLogging.Error("CROSSQUERYMAPPING", "delete from hub_information_schema.hub_databases: {0}", databaseName);
								Connection.Execute(@"delete from hub_information_schema.hub_databases where database_name = ?", databaseName);
								throw;
							}
							tables = new Dictionary<string, DateTime>();
							existingObjects.Add(databaseName, tables);
						}

						// Builds a path to the hub's view of the remote object inside the
						// generated database, so the hub can report the columns it sees for it.
						TrlParser objectTrlParser = new TrlParser(Connection.TypeTrlPath);
						objectTrlParser.Type = "CLOUDDB REMOTE OBJECTS";
						objectTrlParser.Schema = databaseName;
						string remoteName = TrlScheme.ObjectName(tableTrl);
						objectTrlParser.DatabaseObject = TrlScheme.ObjectNameUnquoted(tableTrl);

						CloudDB.Trl.CloudObjectFieldListTrl fieldListTrl = new CloudDB.Trl.CloudObjectFieldListTrl(objectTrlParser.Trl, Connection);
                        TrlCollection columnTrls = fieldListTrl.GetColumnTrls();

						// When the hub reports no columns under the qualified name, two fallbacks
						// are tried in turn. For owner-based sources the "schema." prefix is
						// stripped from both names. After that, the bare table name is used, and
						// if that also yields nothing the table cannot be mapped.
						if (columnTrls.Count == 0) {
							if (tableTrl.Connection.Capabilities.HasOwner) {
								string schemaQuoted = tableTrl.Parser.Schema;
								if (tableTrl.Connection.Scheme.NeedsQuoteInSql(tableTrl.Connection, schemaQuoted))
									schemaQuoted = tableTrl.Connection.Scheme.Quote(tableTrl.Connection, schemaQuoted, true);
								if (remoteName.StartsWith(schemaQuoted + ".")) {
									remoteName = remoteName.Remove(0, schemaQuoted.Length + 1);
									objectTrlParser.DatabaseObject = objectTrlParser.DatabaseObject.Substring(tableTrl.Parser.Schema.Length + 1);

									fieldListTrl = new CloudDB.Trl.CloudObjectFieldListTrl(objectTrlParser.Trl, Connection);
                                    columnTrls = fieldListTrl.GetColumnTrls();
								}
							}
							if (columnTrls.Count == 0) {
								remoteName = Connection.Scheme.Quote(source, tableTrl.Name, true);
								objectTrlParser.DatabaseObject = tableTrl.Name;
								fieldListTrl = new CloudDB.Trl.CloudObjectFieldListTrl(objectTrlParser.Trl, Connection);
                                columnTrls = fieldListTrl.GetColumnTrls();
								if (columnTrls.Count == 0)
									throw new Toad.Exceptions.DatabaseException(Global.GetString(typeof(HUBCrossQueryMapping), "The table {0} can not be mapped.", TrlScheme.ObjectName(tableTrl)), Connection);
							}
						}

						FastData.FastTable columnData = null;
						Dictionary<string, CloudDB.Trl.CloudObjectFieldTrl> columnDataTrls = new Dictionary<string, CloudDB.Trl.CloudObjectFieldTrl>(StringComparer.InvariantCultureIgnoreCase);
						// If ODBC gives accurate column type information
						if (source.OdbcAccurateColumnInformation()) {
							foreach (CloudDB.Trl.CloudObjectFieldTrl columnTrl in columnTrls) {
								if (!columnDataTrls.ContainsKey(columnTrl.Name)) {
									// Only columns the hub reports as "identifier" get a type
									// estimated from fetched data; the data is fetched at most
									// once for all of them. The hub's own entry is kept when the
									// estimate finds no matching column.
									if (columnTrl.RemoteDataType == "identifier") {
										if (columnData == null)
											columnData = Quest.Toad.Trl.DataTabShowTrl.FetchObjectdata(tableTrl, 0);
										CloudDB.Trl.CloudObjectFieldTrl newFieldTrl = EstimateDatatype(fieldListTrl, columnTrl.Name, columnData);
										if (newFieldTrl != null)
											columnDataTrls.Add(columnTrl.Name, newFieldTrl);
										else
											columnDataTrls.Add(columnTrl.Name, columnTrl);
									} else
										columnDataTrls.Add(columnTrl.Name, columnTrl);
								}
							}
						} else {
							DebugLogging.Warning("CROSSQUERYMAPPING", "ODBC driver does not give accurate column information. Will not not use.", databaseName);

							// Without reliable driver metadata, types are estimated from fetched
							// data for the referenced columns only. A column missing from that
							// data gets no entry at all.
							columnData = Quest.Toad.Trl.DataTabShowTrl.FetchObjectdata(tableTrl, 0);

							foreach (ITrl specifiedTrl in reference.GetColumnTrls(this)) {
								if (!columnDataTrls.ContainsKey(specifiedTrl.Name)) {
									CloudDB.Trl.CloudObjectFieldTrl newFieldTrl = EstimateDatatype(fieldListTrl, specifiedTrl.Name, columnData);
									if (newFieldTrl != null)
										columnDataTrls.Add(specifiedTrl.Name, newFieldTrl);
								}
							}
						}

						// Build up the mapping object
						CloudDB.DatabaseProviders.TableMapping mapper = new CloudDB.DatabaseProviders.TableMapping();
						// DatabaseName is the source schema, while TableName is the generated hash
						// name used on the hub side.
						mapper.DatabaseName = objectSchema;
						mapper.RemoteObjectName = remoteName;
						mapper.TableName = tableName;

						HashSet<string> specifiedColumns = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
						foreach (string columnName in reference.GetColumns(this))
							specifiedColumns.Add(columnName);

						// A referenced column with no type entry causes an error only when the
						// reference explicitly specified it; otherwise it is left out of the
						// mapping. Primary key columns are mapped as NOT NULL.
						foreach (ITrl targetTrl in reference.GetColumnTrls(this)) {
							string sourceColumn = targetTrl.Name;
							if (specifiedColumns.Contains(sourceColumn)) {
								CloudDB.Trl.CloudObjectFieldTrl columnDataTrl;
								if (columnDataTrls.TryGetValue(sourceColumn, out columnDataTrl)) {
									string dataType = columnDataTrl.RemoteDataType;
                                    mapper.Cols.Add(
                                        new CloudDB.DatabaseProviders.ColumnMapping
                                        {
                                            ColumnName = targetTrl.Name,
                                            RemoteFieldName = sourceColumn,
                                            DataType = dataType,
                                            NotNull = targetTrl.PrimaryKey()
                                        });
								} else if (reference.SpecifiedColumn(sourceColumn, this)) {
									throw new Toad.Exceptions.DatabaseException(Global.GetString(typeof(HUBCrossQueryMapping), "The column {0} in {1} is not supported for cross query.", sourceColumn, Connection.Scheme.GetObjectName(tableTrl, Connection.Scheme)), Connection);
								}
							}
						}

						XElement connectionConfiguration = mapper.ToConfigXML();

						try {
							string connectionConfigurationAsString = connectionConfiguration.ToString(SaveOptions.DisableFormatting);
							DebugLogging.Debug("CROSSQUERYMAPPING", "insert hub_information_schema.hub_tables: {0}.{1} : {2} : {3}", databaseName, tableName, remoteName, connectionConfigurationAsString);
							Connection.Execute(@"INSERT INTO hub_information_schema.hub_tables (database_name, table_name, remote_data_object, hub_configuration) VALUES (?, ?, ?, ?)", databaseName, tableName, remoteName, connectionConfigurationAsString);

							string createSql;
							// The CREATE statement is read back from hub_tables after the insert.
							// If no row comes back, the mapping fails and is rolled back by the
							// catch below.
							using (ProxyDataReader getDdlData = Connection.Query(@"SELECT create_sql FROM hub_information_schema.hub_tables WHERE database_name = ? AND table_name = ?", databaseName, tableName)) {
								if (getDdlData.Read())
									createSql = getDdlData.GetString(0);
								else
									throw new Toad.Exceptions.DatabaseException(Global.GetString(typeof(CloudDB.CreateTableFunction), string.Format("Failed to recieve table DDL from hub_tables for {0}.", TrlScheme.ObjectName(tableTrl))), Connection);
							}

							// The statement names only the table; qualifying it with the generated
							// database makes the table land there whatever database the session is
							// using.
							string createNewSql = createSql.Replace(string.Format("`{0}`", tableName), string.Format("`{0}`.`{1}`", databaseName, tableName));
							foreach (Parser.IParserChunk chunk in Connection.Parser.Chunks(createNewSql)) {
								Connection.Execute(chunk.Text);
							}

							// The mapping row is written only after the local table exists, and
							// the in-memory entry after that, so a failure at any step leaves no
							// record of the mapping.
							Connection.Execute(insertObjectSql, databaseName, tableName, objectName);

							tables.Add(tableName, DateTime.Now);
						} catch (Exception exception) {
							// Undoes the hub_tables row, the mapping row and the local table, then
							// rethrows. A database created earlier in this call is kept in
							// existingObjects.
							DebugLogging.Error("CROSSQUERYMAPPING", "delete from hub_information_schema.hub_tables: {0}.{1} - {2}", databaseName, tableName, exception.Message);
							Connection.Execute(@"DELETE FROM hub_information_schema.hub_tables WHERE database_name = ? AND table_name = ?", databaseName, tableName);
							DebugLogging.Error("CROSSQUERYMAPPING", "delete from mappingtable: {0}.{1}", databaseName, tableName);
							Connection.Execute(deleteObjectSql, databaseName, tableName);
							DebugLogging.Error("CROSSQUERYMAPPING", "remove table {0}.{1}", databaseName, tableName);
							Connection.Execute(string.Format("DROP TABLE IF EXISTS {0}.{1}", Connection.Scheme.Quote(Connection, databaseName, true), Connection.Scheme.Quote(Connection, tableName, true)));
							throw;
						}
					}
				}
				// The returned name is not quoted, for example "_abc.def" for database "_abc" and
				// table "def".
				string combinedName = string.Format("{0}.{1}", databaseName, tableName);
				DebugLogging.Debug("CROSSQUERYMAPPING", "mapping: {0}", combinedName);
				return combinedName;
			} catch (Exception exception) {
				DebugLogging.Error("CROSSQUERYMAPPING", "error: {0}", exception.Message);
				throw;
			} finally {
				DebugLogging.Debug("CROSSQUERYMAPPING", "leaving: HUBCrossQueryMapping.GenerateReference()");
			}
		}

		/// <summary>
		/// Builds the hub datasource document for an ODBC provider, with the connection string for
		/// the given schema wrapped in CDATA. includePassword decides whether that string carries
		/// the password.
		/// </summary>
		private XElement GetODBCConnectXML(Connection conn, string schema, bool includePassword)
		{
			XNamespace dsNamespace = @"http://wiki.datasource-hub.example/index.php/Xmlns/datasource";
			XNamespace xsi = @"http://www.w3.org/2001/XMLSchema-instance";

			string ODBCConnectionString = conn.GetODBCString(schema, includePassword ? IncludePasswordEnum.IncludePassword : IncludePasswordEnum.None);
			XElement hubConfig = new XElement(dsNamespace + "datasource"
				, new XAttribute("xmlns", @"http://wiki.datasource-hub.example/index.php/Xmlns/datasource")
				, new XAttribute(XNamespace.Xmlns + "xsi", @"http://www.w3.org/2001/XMLSchema-instance")
				, new XAttribute(xsi + "schemaLocation", @"http://wiki.datasource-hub.example/index.php/Xmlns/datasource datasource.xsd")
				, new XElement(dsNamespace + "provider"
					, new XAttribute("type", "ODBC")
					, new XElement(dsNamespace + "connection", new XCData(ODBCConnectionString))
					));
			return hubConfig;
		}

		/// <summary>
		/// Loads the mapping tree synchronously when the caller needs it before the background
		/// thread has done so; Initialize does nothing once the tree exists.
		/// </summary>
		protected override void EnsureInitialized()
		{
			Initialize();
		}

		/// <summary>
		/// Finds the column in the fetched data by case-insensitive name and returns a new field
		/// entry under fieldTrl with a coarse type. The type defaults to "varchar" when the column
		/// cannot be converted or matches none of the tests. Integer is tested first, so a type
		/// that both integer and numeric tests accept becomes "integer". Returns null when the data
		/// has no such column.
		/// </summary>
		private static CloudDB.Trl.CloudObjectFieldTrl EstimateDatatype(ITrl fieldTrl, string columnName, FastData.FastTable table)
		{
			foreach (FastData.FastColumn column in table.Columns) {
				if (string.Compare(column.ColumnName, columnName, true) == 0) {
					string dataType = "varchar";
					FastData.FastColumn safeColumn = FastData.SystemDatatypeConversion.ConvertColumn(column);
					if (safeColumn != null) {
						if (Toad.Db.Connection.IsIntegerType(safeColumn.DataType, null)) {
							dataType = "integer";
						} else if (Toad.Db.Connection.IsNumericType(safeColumn.DataType, null)) {
							dataType = "real";
						} else if (Toad.Db.Connection.IsDateTime(safeColumn.DataType, null)) {
							dataType = "date";
						}
					}
					CloudDB.Trl.CloudObjectFieldTrl fieldColumnTrl = new CloudDB.Trl.CloudObjectFieldTrl(fieldTrl.Location + "/" + TrlParser.Encode(columnName), fieldTrl.Connection);
					fieldColumnTrl.RemoteDataType = dataType;
					return fieldColumnTrl;
				}
			}
			return null;
		}

		/// <summary>
		/// Runs once per instance: it creates the mapping table (and the object schema if that is
		/// also absent), then reads every mapping row into existingObjects. The script runs chunk
		/// by chunk and the cache is cleared so the version check sees the new table. If the table
		/// is still absent, an IgnoredException stops initialization.
		/// </summary>
		private void Initialize()
		{
			lock (syncObject) {
				if (existingObjects == null) {
					// Make sure prerequisites are created, that is the metadata table and other database objects
					DatabaseVersion existingVersion = MappingTableObject.Instance.ExistingVersion(Connection);
					if (existingVersion == null) {
						StringBuilder script = new StringBuilder();

						if (ObjectSchemaObject.Instance.ExistingVersion(Connection) == null) {
							object cust = ObjectSchemaObject.Instance.GetCustomizationObject(Connection);
							Doe.ScriptInfo sc = ObjectSchemaObject.Instance.GetScript(cust, existingVersion, Connection);
							script.AppendLine(sc.ToString());
						}

						object customization = MappingTableObject.Instance.GetCustomizationObject(Connection);
						Doe.ScriptInfo schemaScript = MappingTableObject.Instance.GetScript(customization, existingVersion, Connection);
						script.AppendLine(schemaScript.ToString());

						foreach (Parser.IParserChunk chunk in Connection.Parser.Chunks(script.ToString())) {
							Connection.Execute(chunk.Text);
						}
						LiveCache.ClearCache(false);
						if (MappingTableObject.Instance.ExistingVersion(Connection) == null)
							throw new Toad.Exceptions.IgnoredException("Missing local storage table");
					}

					// Read existing objects
					existingObjects = new Dictionary<string, Dictionary<string, DateTime>>();

					// Rows are grouped by database name; if the same table appears twice, the
					// later row's access time wins.
					using (ProxyDataReader reader = Connection.Query(readMappingSql)) {
						while (reader.Read()) {
							string database = reader.GetString(0);
							Dictionary<string, DateTime> tableList;
							if (!existingObjects.TryGetValue(database, out tableList)) {
								existingObjects.Add(database, tableList = new Dictionary<string, DateTime>());
							}
							tableList[reader.GetString(1)] = reader.GetDateTime(2);
						}
					}
				}
			}
		}

		/// <summary>
		/// Pulls a 32-character alphanumeric run out of a name that may carry a prefix ending in
		/// "_" and a suffix starting with "_". For example, "tmp_" followed by 32 letters and then
		/// "_1" yields just the 32 letters.
		/// </summary>
		private static readonly Regex findActualName = new Regex("^(.*_)?([a-zA-Z0-9]{32})(_.*)?$", RegexOptions.Singleline);

		/// <summary>
		/// Turns a generated database.table pair back into the remote object name stored in
		/// hub_tables. A database name that is not a known mapping may instead match a connection
		/// whose Database equals it; in that case the connection's name replaces the database name.
		/// Otherwise, or when no hub_tables row matches, database and object are joined with a dot,
		/// each part quoted only when needed.
		/// </summary>
		public string ResolveHash(string database, string obj)
		{
			bool known;
			lock (existingObjects) {
				known = existingObjects.ContainsKey(database);
			}
			if (known) {
				System.Data.IDbConnection connection = Connection.Db();
				try {
					// Only the hashed part of the object name is looked up; the stripped name is
					// also what the fallback at the end returns.
					Match nameMatch = findActualName.Match(obj);
					if (nameMatch.Success) {
						obj = nameMatch.Groups[2].Value;
					}
					// Runs on a connection taken from Connection.Db(), which the finally block
					// always hands back through Release.
					using (System.Data.IDataReader reader = Connection.Query(connection, @"select remote_data_object from hub_information_schema.hub_tables " + " where database_name = ? and table_name = ?", database, obj)) {
						if (reader.Read()) {
							return reader.GetString(0);
						}
					}
				} finally {
					Connection.Release(connection);
				}
			} else {
				string localDatabase = FindConnectionName(database);
				if (localDatabase != null) {
					return (Connection.Scheme.NeedsQuoteInSql(Connection, localDatabase) ? Connection.Scheme.Quote(Connection, localDatabase, true) : localDatabase) + "." + (Connection.Scheme.NeedsQuoteInSql(Connection, obj) ? Connection.Scheme.Quote(Connection, obj, true) : obj);
				}
			}
			return (Connection.Scheme.NeedsQuoteInSql(Connection, database) ? Connection.Scheme.Quote(Connection, database, true) : database) + "." + (Connection.Scheme.NeedsQuoteInSql(Connection, obj) ? Connection.Scheme.Quote(Connection, obj, true) : obj);
		}

		private delegate string FindConnectionNameDelegate(string database);

		/// <summary>
		/// Searches the connection hierarchy on the UI thread, marshalling the call there through
		/// Global.Invoke when needed, and returns the name of the first matching node or null.
		/// </summary>
		string FindConnectionName(string database)
		{
			if (Global.InvokeRequired)
				return (string)Global.Invoke(new FindConnectionNameDelegate(FindConnectionName), database);
			foreach (Node node in ConnectionHierarchy.Instance.FindAll<string>(database, MatchingConnection))
				return node.Name;
			return null;
		}

		/// <summary>
		/// Compares the mediator's database with exact, case-sensitive string equality.
		/// </summary>
		bool MatchingConnection(ConnectMediator mediator, string input)
		{
			if (mediator.Database == input)
				return true;
			return false;
		}
	}
}
