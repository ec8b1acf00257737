/*
 * Tests of the local storage browser tree: the type folders, database lists, per-database object
 * folders, the LOCAL list of stored objects, dropping those objects and refreshing their tables.
 * Nodes are built from paths with the scheme's ImplementTrl. Stored objects are made by AddObject,
 * which writes a table in _TOADLS and its row in OBJECTTABLE; a row with a query is what the
 * refresh tests treat as refreshable. RefreshEnabled runs the idle handler over a selection of
 * nodes and reads the bar item's Enabled state.
 */
using System;
using System.Linq;
using System.Threading;
using DevExpress.XtraBars;
using Quest.Toad.ActionManagement;
using Quest.Toad.LocalDB;
using Quest.Toad.LocalDB.Trl;
using Quest.Toad.Trl;
using Xunit;

namespace Tests
{
    public class LocalStorageTests
    {
        private static readonly LocalDBConnection local = Hub.Local;

        /// <summary>
        /// Null for a path that maps to no node, as the LOCAL list checks show.
        /// </summary>
        private static ITrl Node(string path) { return local.Scheme.ImplementTrl(path, local); }

        private static string[] Names(string path) { return ((ITrlList)Node(path)).GetTrls().Select(t => t.Name).ToArray(); }

        private static void AddObject(string id, string description, string query)
        {
            // Deleting the row and dropping the table first lets the same id be added on every
            // run; the id is quoted so names like it's work.
            local.Execute("DELETE FROM _TOADLS.OBJECTTABLE WHERE id = ?", id);
            local.Execute("DROP TABLE IF EXISTS _TOADLS." + local.Scheme.Quote(local, id, true));
            local.Execute("CREATE TABLE _TOADLS." + local.Scheme.Quote(local, id, true) + " (id INT, name VARCHAR(40))");
            local.Execute("INSERT INTO _TOADLS.OBJECTTABLE (id, description, query) VALUES (?, ?, ?)", id, description, query);
        }

        [Fact]
        public void TypesNodeListsTheFourFolders()
        {
            Assert.IsType<LocalDBTypeListTrl>(local.TypeTrl);
            Assert.Equal(new[] { "TABLE", "VIEW", "INDEX", "DATABASE" }, Names(local.TypeTrlPath));
        }

        [Fact]
        public void DatabaseListHidesSystemUnderscoreAndHubDatabases()
        {
            // An underscore database and one registered in hub_databases are both hidden from the
            // DATABASE list, while the all-databases type still lists mysql; the registration is
            // removed at the end.
            local.Execute("CREATE DATABASE IF NOT EXISTS _hidden");
            local.Execute("CREATE DATABASE IF NOT EXISTS registered");
            local.Execute("REPLACE INTO hub_information_schema.hub_databases VALUES ('registered', 'ODBC', '<x/>')");
            string[] names = Names(local.TypeTrlPath + "DATABASE");
            Assert.Contains("src", names);
            Assert.DoesNotContain(names, n => n.StartsWith("_") || new[] { "information_schema", "hub_information_schema", "mysql", "registered" }.Contains(n.ToLower()));
            Assert.Contains("mysql", Names(local.TypeTrlPath + LocalDBScheme.DatabaseAllType));
            local.Execute("DELETE FROM hub_information_schema.hub_databases WHERE database_name = 'registered'");
        }

        [Fact]
        public void DatabaseNodeListsTablesViewsAndIndexes()
        {
            local.Execute("CREATE OR REPLACE VIEW src.names AS SELECT name FROM src.people");
            ITrl database = Node(local.TypeTrlPath + "DATABASE/src");
            Assert.IsType<LocalDBDatabaseTrl>(database);
            ITrl[] lists = ((ITrlList)database).GetTrls().ToArray();
            // A database node has TABLE, VIEW and INDEX lists, and the index list includes the
            // primary key.
            Assert.Equal(new[] { "TABLE", "VIEW", "INDEX" }, lists.Select(l => l.Parser.Type).ToArray());
            Assert.Contains("people", ((ITrlList)lists[0]).GetTrls().Select(t => t.Name));
            Assert.Equal(new[] { "names" }, ((ITrlList)lists[1]).GetTrls().Select(t => t.Name).ToArray());
            Assert.Contains("PRIMARY", ((ITrlList)lists[2]).GetTrls().Select(t => t.Name));
        }

        [Fact]
        public void LocalListShowsOneObjectARowAndPathsMapByExtraCount()
        {
            AddObject("listed", "Listed rows", null);
            LocalStorageListTrl list = (LocalStorageListTrl)Node(local.TypeTrlPath + "LOCAL");
            // Each stored object row gives one node, found here by its id; both its name and its
            // description are the row's description text.
            LocalStorageTrl listed = list.GetTrls().OfType<LocalStorageTrl>().Single(t => t.Parser.DatabaseObject == "listed");
            Assert.Equal("Listed rows", listed.Name);
            Assert.Equal("Listed rows", listed.Description);
            Assert.Equal(111, listed.ImageIndex);
            Assert.Equal(new[] { "created", "lastaccess" }, list.ExtraColumnsAvailable.Select(c => c.Column).ToArray());
            // The node's own location maps back to a node, while a path without the description
            // part or with an extra segment gives null.
            Assert.IsType<LocalStorageTrl>(Node(listed.Location));
            Assert.Null(Node(local.TypeTrlPath + "LOCAL/_ToadLS/listed"));
            Assert.Null(Node(listed.Location + "/more"));
        }

        [Fact]
        public void DropRemovesTheRowAndTheTableEvenWithQuotes()
        {
            AddObject("it's", "Quote's", null);
            // The path ends with the id, then a slash, a space and the description; the quotes in
            // both must survive into the drop SQL, which removes the row and the table.
            string path = local.TypeTrlPath + "LOCAL/_ToadLS/it's/ Quote's";
            Hub.Run(local, ((LocalStorageTrl)Node(path)).GetDropSql(null));
            Assert.Null(Hub.Scalar("SELECT id FROM _TOADLS.OBJECTTABLE WHERE id = 'it''s'"));
            Assert.Null(Hub.Scalar("SELECT TABLE_NAME FROM information_schema.TABLES WHERE TABLE_SCHEMA = '_toadls' AND TABLE_NAME = 'it''s'"));
        }

        private static bool RefreshEnabled(params string[] paths)
        {
            // The idle handler reads the action entry built over the chosen nodes and sets Enabled
            // on the bar item.
            BarItem item = new BarItem();
            new UIActionEntry(item, new UIInvocationPoint(paths.Select(Node).ToArray()));
            LocalDBScheme.RefreshObjectIdle(item);
            return item.Enabled;
        }

        [Fact]
        public void RefreshIsEnabledOnlyForRefreshableLocalTables()
        {
            AddObject("fresh", "Fresh", "SELECT * FROM src.people");
            AddObject("fixed", "Fixed", null);
            string table = local.TypeTrlPath + "TABLE/_toadls/";
            // Enabled when the selection holds a table with a refresh query, even beside a
            // database node; disabled when any chosen table lacks a query, when no table is
            // chosen, or for a table path on another connection.
            Assert.True(RefreshEnabled(table + "fresh", local.TypeTrlPath + "DATABASE/src"));
            Assert.False(RefreshEnabled(table + "fresh", table + "fixed"));
            Assert.False(RefreshEnabled(local.TypeTrlPath + "DATABASE/src"));
            Assert.False(RefreshEnabled("mysql://mysrc/TABLE/_toadls/fresh"));
        }

        [Fact]
        public void RefreshFillsTablesAgainOnABackgroundThread()
        {
            AddObject("refreshed", "Refreshed", "SELECT * FROM src.people");
            // RefreshObject returns before the fill is done; the loop polls for up to ten seconds
            // until rows appear, then both source rows must be there.
            LocalDBScheme.RefreshObject(null, new[] { Node(local.TypeTrlPath + "TABLE/_toadls/refreshed") });
            for (int i = 0; i < 100 && Convert.ToInt32(Hub.Scalar("SELECT COUNT(*) FROM _TOADLS.refreshed")) == 0; i++)
                Thread.Sleep(100);
            Assert.Equal(new[] { "Ann", "Bob" }, Hub.Column(local.Fill("SELECT name FROM _TOADLS.refreshed ORDER BY id")[0], 0));
        }
    }
}
