// Stand-in for the host program's Hub support (Quest.Toad.CloudDB): the Hub connection, which
// also stands in for the Hub's answer to "explain <statement>" (rows id, parent, operation, query,
// computed from MariaDB's own EXPLAIN), the remote column lookup of a Hub database, and the table
// mapping that is registered in hub_tables.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Linq;
using System.Xml.Linq;
using Quest.FastData;
using Quest.Toad.Db;
using Quest.Toad.MySQL;
using Quest.Toad.QueryBuilder;
using Quest.Toad.Trl;

namespace Quest.Toad.CloudDB
{
    public class CreateTableFunction { }

    public class CloudDBConnection : MySQLConnection
    {
        public CloudDBConnection(MySQLProvider provider, MySqlConnectMediator mediator) : base(provider, mediator) { }

        public override ToadDataAdapter Adapter(ConnectionType type, string sql, object[] parameters)
        {
            const string explain = "explain ";
            if (type != ConnectionType.ExplainPlan || !sql.StartsWith(explain, StringComparison.OrdinalIgnoreCase))
                return base.Adapter(type, sql, parameters);
            return new ToadDataAdapter(this, () => new List<FastTable> { HubExplain(sql.Substring(explain.Length), parameters) });
        }

        /// <summary>
        /// A root row for the statement, then a row for each row of MariaDB's plan; a row that reads a
        /// table of a Hub database is a Push-Down Query holding the SELECT sent to its source.
        /// </summary>
        private FastTable HubExplain(string statement, object[] parameters)
        {
            FastTable plan = new FastTable("id", "parent", "operation", "query");
            plan.AddRow("1", "", "SELECT", statement);
            List<TableName> tables = QueryAnalyzer.Find(statement);
            int id = 2;
            foreach (FastRow step in Fill("EXPLAIN " + statement, parameters)[0])
            {
                string table = Convert.ToString(step["table"]);
                TableName name = tables.FirstOrDefault(t => string.Equals(t.Alias ?? t.Name, table, StringComparison.OrdinalIgnoreCase));
                string operation = step["select_type"] + " " + step["type"];
                string query = name == null ? table : "SELECT * FROM " + string.Join(".", name.Parts);
                if (name != null && name.Qualifier != null)
                {
                    using (ProxyDataReader hub = Query("SELECT remote_data_object, hub_configuration FROM hub_information_schema.hub_tables WHERE database_name = ? AND table_name = ?", name.Qualifier, name.Name))
                    {
                        if (hub.Read())
                        {
                            operation = "Push-Down Query";
                            IEnumerable<string> columns = XElement.Parse(hub.GetString(1)).Elements("column").Select(c => (string)c.Attribute("remote"));
                            query = "SELECT " + string.Join(", ", columns) + " FROM " + hub.GetString(0);
                        }
                    }
                }
                plan.AddRow((id++).ToString(), "1", operation, query);
            }
            return plan;
        }
    }
}

namespace Quest.Toad.CloudDB.Trl
{
    public class CloudObjectFieldTrl : BaseTrl
    {
        public CloudObjectFieldTrl(string trl, IConnection connection) : base(trl, connection) { }

        public string RemoteDataType { get; set; }
    }

    /// <summary>The columns of a remote object (the path's object) of a Hub database (the path's schema).</summary>
    public class CloudObjectFieldListTrl : BaseTrl
    {
        public CloudObjectFieldListTrl(string trl, IConnection connection) : base(trl, connection) { }

        public TrlCollection GetColumnTrls()
        {
            TrlCollection columns = new TrlCollection();
            Connection hub = (Connection)Connection;
            string configuration;
            using (ProxyDataReader reader = hub.Query("SELECT hub_configuration FROM hub_information_schema.hub_databases WHERE database_name = ?", Parser.Schema))
            {
                if (!reader.Read())
                    return columns;
                configuration = reader.GetString(0);
            }
            string odbc = XElement.Parse(configuration).Descendants().First(e => e.Name.LocalName == "connection").Value;
            try
            {
                using (OdbcConnection remote = new OdbcConnection(odbc))
                {
                    remote.Open();
                    OdbcCommand command = new OdbcCommand("SELECT * FROM " + Parser.DatabaseObject + " WHERE 1=0", remote);
                    using (OdbcDataReader reader = command.ExecuteReader())
                    {
                        foreach (DataRow column in reader.GetSchemaTable().Rows)
                        {
                            CloudObjectFieldTrl field = new CloudObjectFieldTrl(Location + "/" + TrlParser.Encode(column["ColumnName"]), hub);
                            field.RemoteDataType = HubDataType((Type)column["DataType"]);
                            columns.Add(field);
                        }
                    }
                }
            }
            catch (OdbcException)
            {
                // The remote source has no such object.
            }
            return columns;
        }

        private static string HubDataType(Type type)
        {
            if (Db.Connection.IsIntegerType(type, null))
                return "integer";
            if (Db.Connection.IsNumericType(type, null))
                return "real";
            return Db.Connection.IsDateTime(type, null) ? "datetime" : "varchar";
        }
    }
}

namespace Quest.Toad.CloudDB.DatabaseProviders
{
    public class ColumnMapping
    {
        public string ColumnName { get; set; }
        public string RemoteFieldName { get; set; }
        public string DataType { get; set; }
        public bool NotNull { get; set; }
    }

    public class TableMapping
    {
        public TableMapping() { Cols = new List<ColumnMapping>(); }

        public string DatabaseName { get; set; }
        public string RemoteObjectName { get; set; }
        public string TableName { get; set; }
        public List<ColumnMapping> Cols { get; private set; }

        /// <summary>The hub_configuration of a hub_tables row.</summary>
        public XElement ToConfigXML()
        {
            return new XElement("table", new XAttribute("database", DatabaseName), new XAttribute("remote", RemoteObjectName), new XAttribute("name", TableName),
                Cols.Select(c => new XElement("column", new XAttribute("name", c.ColumnName), new XAttribute("remote", c.RemoteFieldName),
                    new XAttribute("type", c.DataType), new XAttribute("notnull", c.NotNull ? "true" : "false"))));
        }
    }
}
