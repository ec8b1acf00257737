/*
 * Tests of the cross-query connection: how it names objects across connections, refuses data
 * changes, splits and rewrites statements, maps ODBC tables into hashed Hub tables, keeps, reuses
 * and drops those mappings, and translates server errors. Every test runs through Hub, whose
 * static setup opens local storage and the sources and fills src.people with the two rows Ann and
 * Bob. Mapping state is kept in _TOADLS.MAPPINGTABLE rows, the hub_information_schema tables and
 * the hashed databases. Several checks read what earlier queries left there, and they find a
 * mapping by its description: the schema, then ".people", then the column list joined with dashes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Example;
using Quest.FastData;
using Quest.Toad.Cache;
using Quest.Toad.ConnectionManager;
using Quest.Toad.Db;
using Quest.Toad.Exceptions;
using Quest.Toad.Grouping;
using Quest.Toad.LocalDB;
using Quest.Toad.MySQL;
using Quest.Toad.Odbc;
using Quest.Toad.Parser;
using Quest.Toad.Trl;
using Quest.Toad.Util;
using Xunit;

namespace Tests
{
    public class CrossQueryTests
    {
        /// <summary>
        /// Reading Hub.Local first runs Hub's static constructor, which opens the sources, so the
        /// ODBC lookup on the next field finds its connection; static field initializers run in
        /// textual order.
        /// </summary>
        private static readonly LocalDBConnection local = Hub.Local;
        private static readonly OdbcToadConnection odbc = (OdbcToadConnection)ConnectionHierarchy.Instance.Find(Start.OdbcSourceName).Connection;
        /// <summary>
        /// Hashed database of the src schema, used by most tests to find mapped tables and their
        /// Hub registrations.
        /// </summary>
        private static readonly string database = Database("src");

        /// <summary>The hashed Hub database of this schema of the ODBC source.</summary>
        private static string Database(string schema)
        {
            // An underscore plus the encoded hash of the connect options XML and the schema joined
            // by a dash, so each schema of one source gets its own database, which keeps the
            // upkeep test's mappings apart from src.
            return "_" + Global.EncodedHash(odbc.ConnectOptions.Xml + "-" + schema);
        }

        /// <summary>The hashed table of a mapping of &lt;schema&gt;.people with these columns in that schema's database, or null.</summary>
        private static string MappedTable(string columns, string schema = "src")
        {
            // The description must match exactly, e.g. MappedTable("-id-name") looks for
            // "src.people-id-name"; with no matching row Scalar gives null, which the tests use to
            // prove a mapping is gone.
            return (string)Hub.Scalar("SELECT objecthash FROM _TOADLS.MAPPINGTABLE WHERE connectionhash = ? AND description = ?", Database(schema), schema + ".people" + columns);
        }

        private static bool TableExists(string schema, string table)
        {
            // With no matching row information_schema returns nothing, Scalar gives null and the
            // result is false.
            return Hub.Scalar("SELECT 1 FROM information_schema.TABLES WHERE TABLE_SCHEMA = ? AND TABLE_NAME = ?", schema, table) != null;
        }

        private static void WaitFor(Func<bool> done)
        {
            // Polls every 100 ms for up to 300 tries, about 30 seconds, then asserts once more so
            // a timeout fails the test.
            for (int i = 0; i < 300 && !done(); i++)
                Thread.Sleep(100);
            Assert.True(done());
        }

        [Fact]
        public void SchemePrefixesConnectionNames()
        {
            // Object names carry the connection name as a prefix, and a connection name with a
            // space is back-quoted, as the MySQL connection named "my src" shows.
            LocalDBConnection cross = Hub.Cross();
            Assert.Equal("heterodb", cross.Scheme.Name);
            Assert.True(cross.Scheme.IsHeterogeneous);
            ITrl own = new BaseTableTrl("heterodb://CrossQuery/TABLE/src/people", cross);
            Assert.Equal("CrossQuery.src.people", cross.Scheme.GetObjectName(own, cross.Scheme));
            MySQLConnection spaced = new MySQLConnection(new MySQLProvider(), new MySqlConnectMediator { Name = "my src" });
            Assert.Equal("`my src`.src.people", cross.Scheme.GetObjectName(new BaseTableTrl("mysql://my src/TABLE/src/people", spaced), cross.Scheme));
            // After changing schema to src the cross connection has no current database:
            // DATABASE() is null and COALESCE turns it into an empty string.
            System.Data.IDbConnection db = cross.Db();
            cross.ChangeSchema(db, "src");
            using (System.Data.IDataReader reader = cross.Query(db, "SELECT COALESCE(DATABASE(), '')"))
                Assert.True(reader.Read() && reader.GetString(0) == "");
            cross.Release(db);
        }

        [Fact]
        public void DataChangesAreRefused()
        {
            LocalDBConnection cross = Hub.Cross();
            // INSERT, UPDATE and DELETE each throw the same message; the count afterwards shows
            // the two seeded rows are untouched.
            foreach (string sql in new[] { "INSERT INTO src.people VALUES (3, 'Cy')", "UPDATE src.people SET name = 'x'", "DELETE FROM src.people" })
                Assert.Equal("Insert, update & delete statement not supported on cross query connection",
                    Assert.Throws<DatabaseException>(() => Hub.Run(cross, sql)).Message);
            Assert.Equal(2, Convert.ToInt32(Hub.Scalar("SELECT COUNT(*) FROM src.people")));
        }

        [Fact]
        public void BlockCommentJoinsOnlyTheNextSelect()
        {
            LocalDBConnection cross = Hub.Cross();
            Dictionary<string, string> extra = new Dictionary<string, string>();
            List<SpecialExecuteContext> contexts = new List<SpecialExecuteContext>();
            // The script holds three statements with block comments before the first two, and the
            // context list has one entry per chunk, so the indexes checked below follow how the
            // parser splits comments from statements.
            foreach (IParserChunk chunk in cross.Parser.Chunks("/* first */ SELECT 1; /* second */ SET @a = 1; SELECT 2"))
            {
                SpecialExecuteContext context = new SpecialExecuteContext(cross, chunk, extra);
                cross.SpecialExecute(context);
                contexts.Add(context);
            }
            // The leading comment alone is marked to become a runnable comment, and the next chunk
            // carries it joined to SELECT 1.
            Assert.Equal(SpecialExecuteContext.SpecialExecuteProcessing.ConvertToRunableComment, contexts[0].Processing);
            Assert.Equal("/* first */ SELECT 1", contexts[1].Sql);
            // The last SELECT comes out without the second comment, and the shared extra
            // dictionary stays empty.
            Assert.Equal("SELECT 2", contexts[4].Sql);
            Assert.Empty(extra);
        }

        [Fact]
        public void MySqlSourceIsReferencedDirectly()
        {
            LocalDBConnection cross = Hub.Cross();
            // A three-part name for the MySQL source is rewritten to a back-quoted schema.table
            // and run directly; the rows are read from the context's results.
            SpecialExecuteContext context = new SpecialExecuteContext(cross, cross.Parser.Chunks("SELECT * FROM mysrc.src.people ORDER BY id").Single(), new Dictionary<string, string>());
            cross.SpecialExecute(context);
            Assert.Equal("SELECT * FROM `src`.`people` ORDER BY id", context.Sql);
            Assert.Equal(new[] { "Ann", "Bob" }, Hub.Column(context.Results[0], 1));

            // Every table of a comma-separated list, and the plug-in's own connections by name.
            context = new SpecialExecuteContext(cross, cross.Parser.Chunks("SELECT p.name FROM mysrc.src.people p, LocalStorage.src.people q, CrossQuery.src.people r WHERE p.id = q.id AND q.id = r.id AND r.id > 1").Single(), new Dictionary<string, string>());
            cross.SpecialExecute(context);
            // Joining three copies of the same two rows on id with r.id > 1 leaves only Bob.
            Assert.Equal("SELECT p.name FROM `src`.`people` p, `src`.`people` q, `src`.`people` r WHERE p.id = q.id AND q.id = r.id AND r.id > 1", context.Sql);
            Assert.Equal(new[] { "Bob" }, Hub.Column(context.Results[0], 0));
        }

        [Fact]
        public void OdbcSourceIsMappedThroughAHubTableAndReused()
        {
            // A query on odbcsrc is answered from a Hub table, yet the column captions keep the
            // remote names id and name.
            FastTable rows = Hub.Run(Hub.Cross(), "SELECT p.id, p.name FROM odbcsrc.src.people p ORDER BY p.id");
            Assert.Equal(new[] { "id", "name" }, rows.Columns.Select(c => c.Caption).ToArray());
            Assert.Equal(new[] { "Ann", "Bob" }, Hub.Column(rows, 1));
            // The mapping is keyed by its column list, here -id-name, and registered in
            // hub_databases with provider ODBC and in hub_tables with the remote object
            // src.people.
            string table = MappedTable("-id-name");
            Assert.Equal("ODBC", Hub.Scalar("SELECT provider_name FROM hub_information_schema.hub_databases WHERE database_name = ?", database));
            Assert.Equal("src.people", Hub.Scalar("SELECT remote_data_object FROM hub_information_schema.hub_tables WHERE database_name = ? AND table_name = ?", database, table));
            Assert.True(TableExists(database, table));

            // Backdating lastaccess by a day and querying the same columns under another alias
            // shows reuse: lastaccess moves back to within the hour and hub_tables still has a
            // single row for the table.
            local.Execute("UPDATE _TOADLS.MAPPINGTABLE SET lastaccess = NOW() - INTERVAL 1 DAY WHERE objecthash = ?", table);
            Hub.Run(Hub.Cross(), "SELECT q.id, q.name FROM odbcsrc.src.people q");
            Assert.True((DateTime)Hub.Scalar("SELECT lastaccess FROM _TOADLS.MAPPINGTABLE WHERE objecthash = ?", table) > DateTime.Now.AddHours(-1));
            Assert.Equal(1, Convert.ToInt32(Hub.Scalar("SELECT COUNT(*) FROM hub_information_schema.hub_tables WHERE table_name = ?", table)));
        }

        [Fact]
        public void FailedMappingsSayWhyAndLeaveNothingBehind()
        {
            LocalDBConnection cross = Hub.Cross();
            // An unknown table names the source in the error, an unknown column gets its own
            // message, and the failed column mapping leaves no row.
            Assert.Contains("not found in \"odbcsrc\"", Assert.Throws<DatabaseException>(() => Hub.Run(cross, "SELECT * FROM odbcsrc.src.nosuch")).Message);
            Assert.Equal("The column nosuch in odbcsrc.src.people is not supported for cross query.",
                Assert.Throws<DatabaseException>(() => Hub.Run(cross, "SELECT p.nosuch FROM odbcsrc.src.people p")).Message);
            Assert.Null(MappedTable("-nosuch"));

            // A table left in the Hub database without its registration makes the CREATE fail.
            Hub.Run(cross, "SELECT p.name FROM odbcsrc.src.people p");
            // Mapping name and then id leaves two mappings; removing only the id mapping's
            // registration rows keeps its table in place.
            Hub.Run(cross, "SELECT p.id FROM odbcsrc.src.people p");
            string table = MappedTable("-id");
            local.Execute("DELETE FROM _TOADLS.MAPPINGTABLE WHERE objecthash = ?", table);
            local.Execute("DELETE FROM hub_information_schema.hub_tables WHERE table_name = ?", table);
            // A fresh cross connection hits the leftover table; after the failure the mapping row,
            // the hub_tables row and the table itself are all gone.
            Assert.Throws<DatabaseException>(() => Hub.Run(Hub.Cross(), "SELECT p.id FROM odbcsrc.src.people p"));
            Assert.Null(MappedTable("-id"));
            Assert.Null(Hub.Scalar("SELECT 1 FROM hub_information_schema.hub_tables WHERE table_name = ?", table));
            Assert.False(TableExists(database, table));
        }

        [Fact]
        public void FirstUseMakesTheLocalStorageSchemaAndMappingTable()
        {
            // Drops the src hash database, its registrations and the whole _TOADLS database, so
            // the next cross query must create them all again; the objecttable comment shows the
            // schema was made anew.
            local.Execute("DROP DATABASE IF EXISTS " + database);
            local.Execute("DELETE FROM hub_information_schema.hub_tables WHERE database_name = ?", database);
            local.Execute("DELETE FROM hub_information_schema.hub_databases WHERE database_name = ?", database);
            local.Execute("DROP DATABASE _TOADLS");
            Hub.Run(Hub.Cross(), "SELECT p.id FROM odbcsrc.src.people p");
            Assert.Equal("version 1", Hub.Scalar("SELECT TABLE_COMMENT FROM information_schema.TABLES WHERE TABLE_SCHEMA = '_toadls' AND TABLE_NAME = 'objecttable'"));
            Assert.NotNull(MappedTable("-id"));
        }

        [Fact]
        public void UpkeepDropsAgedMappingsThenAllOnceTheCacheIsCleared()
        {
            // The upkeep loops of other tests' connections run on: a table no other test maps keeps the aged mapping and the drops waited for out of theirs.
            local.Execute("CREATE DATABASE IF NOT EXISTS upkeep");
            local.Execute("CREATE TABLE IF NOT EXISTS upkeep.people (id INT PRIMARY KEY, name VARCHAR(40))");
            string upkeep = Database("upkeep");
            LocalDBConnection mapper = Hub.Cross();
            // One connection makes two mappings of the upkeep table, with the column lists -id and
            // -name.
            Hub.Run(mapper, "SELECT p.id FROM odbcsrc.upkeep.people p");
            Hub.Run(mapper, "SELECT p.name FROM odbcsrc.upkeep.people p");
            string aged = MappedTable("-id", "upkeep"), recent = MappedTable("-name", "upkeep");
            // Other connections read the mapping table in their first 10 seconds; after those, only user reads both aged, and using the name mapping again makes it recent.
            Thread.Sleep(10000);
            local.Execute("UPDATE _TOADLS.MAPPINGTABLE SET lastaccess = NOW() - INTERVAL 11 DAY WHERE objecthash IN (?, ?)", aged, recent);

            LocalDBConnection user = Hub.Cross();
            Hub.Run(user, "SELECT p.name FROM odbcsrc.upkeep.people p");
            // The user connection read only the name mapping, so the aged id mapping and its table
            // are dropped while the name mapping stays.
            WaitFor(() => MappedTable("-id", "upkeep") == null && !TableExists(upkeep, aged));
            // ResolveHash waits for the pass that dropped the aged mapping to end.
            Assert.Equal("upkeep.people", user.Mappings.ResolveHash(upkeep, recent));
            Assert.Null(Hub.Scalar("SELECT 1 FROM hub_information_schema.hub_tables WHERE table_name = ?", aged));
            Assert.True(TableExists(upkeep, recent));

            // Clearing the cache makes upkeep drop the remaining mapping, then the upkeep hash
            // database and its hub_databases row.
            CacheManager.Instance.ClearCache();
            WaitFor(() => MappedTable("-name", "upkeep") == null && Hub.Scalar("SELECT 1 FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = ?", upkeep) == null);
            Assert.Null(Hub.Scalar("SELECT 1 FROM hub_information_schema.hub_databases WHERE database_name = ?", upkeep));
        }

        [Fact]
        public void OutOfDateOdbcCopyResetsItsMappings()
        {
            LocalDBConnection cross = Hub.Cross();
            Hub.Run(cross, "SELECT p.id FROM odbcsrc.src.people p");
            // Marking the ODBC copy as out of date makes the next query reset the source's
            // mappings: the id mapping goes, CopyCurrent is set again, and the new name mapping is
            // the only row left for the database.
            odbc.CopyCurrent = false;
            Assert.Equal(new[] { "Ann", "Bob" }, Hub.Column(Hub.Run(cross, "SELECT p.name FROM odbcsrc.src.people p ORDER BY p.name"), 0));
            Assert.True(odbc.CopyCurrent);
            Assert.Null(MappedTable("-id"));
            Assert.Equal(new object[] { MappedTable("-name") }, local.Fill("SELECT objecthash FROM _TOADLS.MAPPINGTABLE WHERE connectionhash = ?", database)[0].Select(r => r[0]).ToArray());
        }

        [Fact]
        public void ResolveHashNamesRemoteObjectsAndConnections()
        {
            LocalDBConnection cross = Hub.Cross();
            Hub.Run(cross, "SELECT p.id FROM odbcsrc.src.people p");
            // Registers a MySQL node "src node" whose database is src, so a plain name in database
            // src resolves to that connection.
            ConnectionHierarchy.Instance.Add(new Node("src node", new MySQLConnection(new MySQLProvider(), new MySqlConnectMediator { Name = "src node", Database = "src" })));
            // The hash is found even with text around it, here x_ and _y, and resolves to the
            // remote object.
            Assert.Equal("src.people", cross.Mappings.ResolveHash(database, "x_" + MappedTable("-id") + "_y"));
            Assert.Equal("`src node`.people", cross.Mappings.ResolveHash("src", "people"));
            // A database no node owns keeps its own name, back-quoted for the space.
            Assert.Equal("`no db`.t", cross.Mappings.ResolveHash("no db", "t"));
        }

        [Fact]
        public void ServerErrorsAreTranslatedOnCrossQueryConnectionsOnly()
        {
            LocalDBConnection cross = Hub.Cross();
            // Error 1305, an unknown function, gets advice to use an ANSI function and a help path
            // appended to its message.
            ProcessedExecutionException function = Assert.Throws<ProcessedExecutionException>(() => Hub.Run(cross, "SELECT nosuchfn(1)"));
            Assert.Equal(1305, ((DatabaseException)function.InnerException).ErrorNumber);
            Assert.EndsWith("does not exist. This function is not available for Cross-Connection queries. Please use an equivalent ANSI function. HELPTOPICKPATH/topic/topic.htm", function.InnerException.Message);
            // An unqualified column gets a hint to fully qualify the table; EnhanceDbErrorMessage
            // adds the Cross-Query prefix and gives an empty link.
            ProcessedExecutionException column = Assert.Throws<ProcessedExecutionException>(() => Hub.Run(cross, "SELECT name FROM odbcsrc.src.people p WHERE p.id = 1"));
            Assert.Contains("Unknown column 'name'", column.InnerException.Message);
            Assert.Contains("Make sure that the table is fully qualified", column.InnerException.Message);
            string link;
            Assert.Equal("Cross-Query Database Error: " + column.InnerException.Message, cross.EnhanceDbErrorMessage(column, out link));
            Assert.Equal("", link);

            string hashed = "`" + database + "`.`" + MappedTable("-id") + "`";
            // A hand-built 1146 error naming the hashed table becomes a plain exception whose
            // inner message shows src.people without the trailing carriage return; the local
            // connection hands back the same exception object, and a local unknown function keeps
            // its raw 1305.
            DatabaseException other = new DatabaseException("MySQL error", 1146, 0, 0, cross, new Exception("Table " + hashed + " doesn't exist\r"));
            Exception translated = cross.PreProcessException(other);
            Assert.IsNotType<ProcessedExecutionException>(translated);
            Assert.Equal("Cross Query error", translated.Message);
            Assert.Equal("Table src.people doesn't exist", translated.InnerException.Message);
            Assert.Same(other, local.PreProcessException(other));
            Assert.Contains(1305, new[] { Assert.Throws<DatabaseException>(() => Hub.Run(local, "SELECT nosuchfn(1)")).ErrorNumber });
            // RemoveHashes swaps the hashed name for the remote one and drops the carriage return
            // while keeping the text after it.
            Assert.Equal("src.people x", cross.RemoveHashes(hashed + "\r x"));
        }

        [Fact]
        public void HashedColumnPrefixesLeaveCrossQueryCaptions()
        {
            // The cross connection strips the 32-character prefix up to the dot from a column
            // alias; the local connection keeps the alias whole.
            const string sql = "SELECT 1 AS `0123456789abcdef0123456789abcdef.x`";
            Assert.Equal("x", Hub.Run(Hub.Cross(), sql).Columns[0].Caption);
            Assert.Equal("0123456789abcdef0123456789abcdef.x", Hub.Run(local, sql).Columns[0].Caption);
        }
    }
}
