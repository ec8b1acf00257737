/*
 * Shared test harness: the static constructor opens local storage and the sources, then makes
 * src.people with the rows (1, Ann) and (2, Bob). Tests reach the server through Local and the
 * helpers below. Parallel test runs are turned off for the assembly because every test shares this
 * server and its state.
 */
using System.Collections.Generic;
using System.Linq;
using Example;
using Quest.FastData;
using Quest.Toad.Db;
using Quest.Toad.LocalDB;
using Quest.Toad.Parser;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The plug-in loaded as the start loads it, on the Hub server of .ci/run, with source rows in src.people.</summary>
    public static class Hub
    {
        public static readonly LocalDBConnection Local;

        static Hub()
        {
            Local = Start.OpenLocalStorage();
            Start.OpenSources();
            Local.Execute("CREATE DATABASE IF NOT EXISTS src");
            Local.Execute("CREATE TABLE IF NOT EXISTS src.people (id INT PRIMARY KEY, name VARCHAR(40))");
            // REPLACE resets both rows even when a previous run changed them.
            Local.Execute("REPLACE INTO src.people VALUES (1, 'Ann'), (2, 'Bob')");
        }

        public static LocalDBConnection Cross() { return Start.OpenLocalDB(Start.CrossName, true); }

        /// <summary>
        /// First column of the first row of the first result set, or null when no row comes back.
        /// </summary>
        public static object Scalar(string sql, params object[] args) { return Local.Fill(sql, args)[0].Select(r => r[0]).FirstOrDefault(); }

        /// <summary>Each chunk through the connection's SpecialExecute, as the start runs them; the last results.</summary>
        public static FastTable Run(Connection connection, string sql)
        {
            Dictionary<string, string> extra = new Dictionary<string, string>();
            SpecialExecuteContext context = null;
            // Every chunk shares one extra dictionary, so what one chunk leaves there reaches the
            // next; only the last context's results are returned.
            foreach (IParserChunk chunk in connection.Parser.Chunks(sql))
            {
                context = new SpecialExecuteContext(connection, chunk, extra);
                connection.SpecialExecute(context);
            }
            // Null when the last chunk has no results list; LastOrDefault gives null for an empty
            // one.
            return context.Results == null ? null : context.Results.LastOrDefault();
        }

        /// <summary>
        /// Each row's cell through Convert.ToString, which turns DBNull into an empty string.
        /// </summary>
        public static string[] Column(FastTable table, int column) { return table.Select(r => System.Convert.ToString(r[column])).ToArray(); }
    }
}
