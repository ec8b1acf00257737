// Stand-in for the host program's cross-query mapping base (Quest.Toad.Db): finds the tables that a
// statement names through another connection (connection.schema.table) and puts in their place the
// names that the subclass generates.
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Quest.Toad.ConnectionManager;
using Quest.Toad.Grouping;
using Quest.Toad.Parser;
using Quest.Toad.QueryBuilder;
using Quest.Toad.Trl;

namespace Quest.Toad.Db
{
    /// <summary>A table named through another connection, with the columns the statement names for it.</summary>
    public class StatementTableReference
    {
        private readonly Connection source;
        private readonly ITrl tableTrl;
        private readonly DataTable schema;
        private readonly List<string> namedColumns;
        private bool wildcard;

        internal StatementTableReference(string identifier, Connection source, ITrl tableTrl, DataTable schema, List<string> namedColumns, bool wildcard)
        {
            Identifier = identifier;
            this.source = source;
            this.tableTrl = tableTrl;
            this.schema = schema;
            this.namedColumns = namedColumns;
            this.wildcard = wildcard;
        }

        public string Identifier { get; private set; }
        public Connection GetConnection(CrossQueryMapping mapping) { return source; }
        public ITrl GetObjectTrl(CrossQueryMapping mapping) { return tableTrl; }
        public void SetWildcard(CrossQueryMapping mapping) { wildcard = true; }

        public bool SpecifiedColumn(string column, CrossQueryMapping mapping)
        {
            return namedColumns.Contains(column, System.StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The named columns, or every column of the table for a wildcard.</summary>
        public List<string> GetColumns(CrossQueryMapping mapping)
        {
            if (!wildcard || schema == null)
                return namedColumns;
            return schema.Rows.Cast<DataRow>().Select(r => (string)r["ColumnName"]).ToList();
        }

        public IEnumerable<ITrl> GetColumnTrls(CrossQueryMapping mapping)
        {
            foreach (string column in GetColumns(mapping))
            {
                DataRow row = schema == null ? null : schema.Rows.Cast<DataRow>().FirstOrDefault(r => string.Equals((string)r["ColumnName"], column, System.StringComparison.OrdinalIgnoreCase));
                yield return new ColumnTrl(tableTrl.Location + "/" + TrlParser.Encode(column), source, row != null && row["IsKey"] is bool && (bool)row["IsKey"]);
            }
        }
    }

    public abstract class CrossQueryMapping
    {
        protected CrossQueryMapping(Connection connection) { Connection = connection; }

        public Connection Connection { get; private set; }

        protected abstract void EnsureInitialized();

        protected virtual string GenerateReference(StatementTableReference reference, out Connection newConnection)
        {
            newConnection = null;
            return reference.Identifier;
        }

        /// <summary>The statement with each table of another connection replaced by its generated name.</summary>
        public string MapStatement(IParserChunk chunk, out Connection target)
        {
            EnsureInitialized();
            target = null;
            string sql = chunk.Text;
            List<TableName> tables = QueryAnalyzer.Find(sql);
            for (int i = tables.Count - 1; i >= 0; i--)
            {
                TableName table = tables[i];
                Node node = table.Parts.Length == 3 ? ConnectionHierarchy.Instance.Find(table.Parts[0]) : null;
                if (node == null)
                    continue;
                Connection source = node.Connection;
                ITrl tableTrl = new BaseTableTrl(source.TypeTrlPath + "TABLE/" + TrlParser.Encode(table.Parts[1]) + "/" + TrlParser.Encode(table.Parts[2]), source);
                // The table as its source names it, without the prefix that a heterogeneous scheme adds.
                DataTable schema = source.ColumnSchema(TrlScheme.PlainObjectName(tableTrl, source.Scheme));
                string alias = Regex.Escape(table.Alias ?? table.Name);
                List<string> named = Regex.Matches(sql, @"(?<![\w`.])`?" + alias + @"`?\s*\.\s*(`[^`]+`|\w+)").Cast<Match>()
                    .Select(m => m.Groups[1].Value.Trim('`')).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
                bool wildcard = Regex.IsMatch(sql, @"\bSELECT\s+(DISTINCT\s+)?\*|(?<![\w`.])`?" + alias + @"`?\s*\.\s*\*", RegexOptions.IgnoreCase);
                StatementTableReference reference = new StatementTableReference(sql.Substring(table.Index, table.Length), source,
                    schema == null ? null : tableTrl, schema, named, wildcard);
                Connection newConnection;
                string name = GenerateReference(reference, out newConnection);
                if (newConnection != null)
                    target = newConnection;
                sql = sql.Substring(0, table.Index) + name + sql.Substring(table.Index + table.Length);
            }
            return sql;
        }
    }
}
