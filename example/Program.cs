// The short host program: loads the Local Storage plug-in and runs one job per command (README).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DevExpress.XtraBars;
using Quest.FastData;
using Quest.Toad.ActionManagement;
using Quest.Toad.CodeInsight;
using Quest.Toad.Db;
using Quest.Toad.LocalDB;
using Quest.Toad.LocalDB.Settings;
using Quest.Toad.Map;
using Quest.Toad.Parser;
using Quest.Toad.Trl;
using Quest.Toad.Util;
using LocalStorageProvider = Quest.Toad.LocalStorage.LocalStorage;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Printed to standard error, with exit code 2, when no command is given or the first
        /// argument is not one of these words; the rest of the arguments belong to that command.
        /// </summary>
        private const string Usage = "commands: tree [path] | run [--cross] <sql> | explain [--cross] <sql> [file] | drop <path> | refresh <path>... | insight [--cross] | identity | settings";

        /// <summary>
        /// Windows Forms needs a single-threaded apartment thread, and the settings command runs a
        /// form on this thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Exit codes are 2 for a usage error, 1 for any exception a command lets out, and 0
            // otherwise. Usage goes to standard error, but the "error:" line goes to standard
            // output.
            if (args.Length == 0)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            try
            {
                return Command(args);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message);
                return 1;
            }
        }

        /// <summary>One command; an error in it is shown by its message, as the host shows an action's error.</summary>
        private static int Command(string[] args)
        {
            // Remove takes out only the first "--cross" and reports whether it was there, so the
            // flag may stand before or after the statement. For example, "run --cross <sql>"
            // leaves rest[0] as the statement.
            List<string> rest = args.Skip(1).ToList();
            bool cross = rest.Remove("--cross");
            // The Local Storage connection is opened first, because that step loads the plug-in.
            // The sources are opened next, so that all of them are in the connection hierarchy
            // before any command runs.
            LocalDBConnection local = Start.OpenLocalStorage();
            Start.OpenSources();
            LocalDBConnection connection = local;
            // A path with the heterodb scheme only resolves on the cross-query connection, so such
            // a path switches the connection just as --cross does. The Local Storage connection
            // stays open and registered either way.
            if (cross || rest.Any(a => a.StartsWith("heterodb:")))
                connection = Start.OpenLocalDB(Start.CrossName, true);
            Global.CurrentConnection = connection;
            // An unknown path gives null from ImplementTrl, and that becomes an ArgumentException,
            // which Main prints and turns into exit code 1.
            Func<string, ITrl> node = path => connection.Scheme.ImplementTrl(path, connection) ?? throw new ArgumentException("No node has that path.");
            switch (args[0])
            {
                // Without a path, tree starts at the connection's type node.
                case "tree": Tree(connection, rest.Count > 0 ? node(rest[0]) : connection.TypeTrl); break;
                // When the statement argument is missing, rest[0] throws, so Main reports an error
                // and returns 1.
                case "run": Run(connection, rest[0]); break;
                case "explain": Explain(connection, rest[0], rest.Count > 1 ? rest[1] : null); break;
                // The node must be a table node; any other kind throws InvalidCastException. The
                // drop statement then goes through Run like a typed statement.
                case "drop": Run(connection, ((BaseTableTrl)node(rest[0])).GetDropSql(null)); break;
                // Every path is resolved before anything runs, so one unknown path stops the whole
                // refresh.
                case "refresh": Refresh(connection, rest.Select(node).ToArray()); break;
                case "insight":
                    foreach (IncludeInsight include in connection.Scheme.CodeInsight(connection).Includes)
                        Console.WriteLine(include.Type + " " + include.Name);
                    break;
                case "identity": Identity(); break;
                case "settings": Settings(); break;
                default: Console.Error.WriteLine(Usage); return 2;
            }
            return 0;
        }

        /// <summary>
        /// Prints the node, then its extra columns if it offers them, then one indented line for
        /// each child. A node that is not a list gets an empty collection, so it prints no
        /// children.
        /// </summary>
        private static void Tree(Connection connection, ITrl node)
        {
            Console.WriteLine(node.Name + "\t" + node.Location);
            ITrlExtraColumnsAvailable extra = node as ITrlExtraColumnsAvailable;
            if (extra != null)
                Console.WriteLine("extra columns: " + string.Join(", ", extra.ExtraColumnsAvailable.Select(c => c.Caption)));
            ITrlList list = node as ITrlList;
            foreach (ITrl child in list == null ? new TrlCollection() : list.GetTrls())
            {
                BaseTableTrl table = child as BaseTableTrl;
                ITrlImages images = child as ITrlImages;
                Console.WriteLine("  " + child.Name + "\t" + child.Location + (table != null && table.Description != null ? "\tdescription: " + table.Description : "")
                    + (images != null ? "\timage: " + images.ImageIndex : ""));
            }
        }

        /// <summary>Each chunk through the connection's SpecialExecute; errors as the connection words them.</summary>
        private static void Run(Connection connection, string sql)
        {
            // One dictionary is passed to the context of every chunk, so whatever one chunk's
            // execution stores in it is there for the later chunks.
            Dictionary<string, string> extra = new Dictionary<string, string>();
            foreach (IParserChunk chunk in connection.Parser.Chunks(sql))
            {
                SpecialExecuteContext context = new SpecialExecuteContext(connection, chunk, extra);
                try
                {
                    connection.SpecialExecute(context);
                }
                catch (Exception e)
                {
                    // A failing chunk prints one line and the loop moves on to the next chunk. The
                    // link is dropped, and because the error never reaches Main, the exit code
                    // stays 0.
                    string link;
                    Console.WriteLine("error: " + connection.EnhanceDbErrorMessage(connection.PreProcessException(e), out link));
                    continue;
                }
                // A null Results means the chunk returned no tables. Each table prints a header of
                // captions, then one tab-separated line per row. Convert.ToString turns null and
                // DBNull into empty text.
                foreach (FastTable table in context.Results ?? new List<FastTable>())
                {
                    Console.WriteLine(string.Join("\t", table.Columns.Select(c => c.Caption)));
                    foreach (FastRow row in table)
                        Console.WriteLine(string.Join("\t", table.Columns.Select((c, i) => Convert.ToString(row[i]))));
                }
            }
        }

        private static void Explain(LocalDBConnection connection, string sql, string file)
        {
            // On the cross-query connection, tables named through another connection are replaced
            // by the mapping's generated names before the plan is made. The statement is passed in
            // as a select chunk, and the target connection is not used.
            if (connection.Capabilities.Heterogeneous)
            {
                Connection target;
                sql = connection.Mappings.MapStatement(new ParserChunk(sql, ChunkTypes.Select, new List<string>()), out target);
            }
            Console.WriteLine(connection.GenerateExplainPlan(sql, null, null));
            if (file != null)
                connection.SaveExplainPlan(file);
        }

        /// <summary>RefreshObject returns at once: wait until the provider has stamped each refreshed table.</summary>
        private static void Refresh(Connection connection, ITrl[] selection)
        {
            // RefreshObjectIdle decides Enabled from a bar item that carries the selection. When
            // it leaves the item disabled, nothing is refreshed or polled.
            BarItem item = new BarItem();
            new UIActionEntry(item, new UIInvocationPoint(selection));
            LocalDBScheme.RefreshObjectIdle(item);
            Console.WriteLine("refresh enabled: " + item.Enabled);
            if (!item.Enabled)
                return;
            // The start time comes from the database clock, so it compares on the same clock as
            // the lastaccess stamps. The indexing takes the first table, its first row and its
            // first column. If the value is not a DateTime, MinValue makes any existing stamp
            // count as new.
            DateTime start = connection.Fill("SELECT NOW()")[0].First()[0] is DateTime now ? now : DateTime.MinValue;
            LocalDBScheme.RefreshObject(null, selection);
            // Only nodes that name a database object the provider can refresh are waited on; the
            // others are skipped without output.
            foreach (ITrl trl in selection.Where(t => t.Parser.DatabaseObject != null && LocalStorageProvider.Provider.CanRefreshObject(t.Parser.Schema, t.Parser.DatabaseObject)))
            {
                // Polls up to 100 times at 100 ms, about 10 seconds per table, until the object's
                // row has lastaccess at or after start. When the time runs out, the count is still
                // printed.
                for (int i = 0; i < 100 && connection.Fill("SELECT 1 FROM _TOADLS.OBJECTTABLE WHERE id = ? AND lastaccess >= ?", trl.Parser.DatabaseObject, start)[0].Count() == 0; i++)
                    Thread.Sleep(100);
                // The backquoted alias becomes the caption of the single result column, for
                // example "rows of t".
                Run(connection, "SELECT COUNT(*) AS `rows of " + trl.Parser.DatabaseObject + "` FROM " + TrlScheme.ObjectName(trl));
            }
        }

        private static void Identity()
        {
            // A PlatformNotSupportedException from copying is printed and the command goes on. Any
            // other exception ends the command through Main.
            ProductIdentity identity = ProductIdentity.Instance;
            Console.WriteLine("data folder: " + identity.InternalDatabaseDataDirectory);
            try
            {
                identity.CopyInternalDatabaseDataFiles();
                Console.WriteLine("folders prepared");
            }
            catch (PlatformNotSupportedException e)
            {
                Console.WriteLine("folder preparation stopped: " + e.Message);
            }
            foreach (string provider in new[] { "HUBProvider", "ODBCProvider" })
                Console.WriteLine(provider + ": " + string.Join(", ", identity.GetProductSpecificFacilitys(provider).Select(f => f.Name)));
        }

        private static void Settings()
        {
            // Application.Run blocks until the form closes. Only the OK button saves, calling
            // SaveConfig before Close; closing the window any other way saves nothing. The two
            // folder settings printed afterwards show the result.
            Form form = new Form { Text = "Options", Width = 760, Height = 480 };
            LocalDBConfigControl page = new LocalDBConfigControl { Dock = DockStyle.Fill };
            Button ok = new Button { Text = "OK", Dock = DockStyle.Bottom };
            ok.Click += delegate { page.SaveConfig(); form.Close(); };
            form.Controls.Add(page);
            form.Controls.Add(ok);
            Application.Run(form);
            Console.WriteLine("DataHubDataFolder: " + Global.Settings.DataHubDataFolder + "; NewDataHubDataFolder: " + Global.Settings.NewDataHubDataFolder);
        }
    }
}
