// Stand-in for the host program's MySQL support (Quest.Toad.MySQL): connections through the
// MySqlConnector package, backquote quoting, and the table, view, index and database lists.
using System.Data.Common;
using System.Xml;
using MySqlConnector;
using Quest.FastData;
using Quest.Toad.CodeInsight;
using Quest.Toad.Db;
using Quest.Toad.Doe;
using Quest.Toad.MySQL.Trl;
using Quest.Toad.Trl;

namespace Quest.Toad.MySQL
{
    public enum MySqlProtocolType { MySqlClient }

    public class MySqlConnectMediator : ConnectMediator
    {
        public MySqlProtocolType Protocol { get; set; }
    }

    public class MySQLProvider : Provider { }

    public class MySQLConnection : Connection
    {
        public MySQLConnection(MySQLProvider provider, MySqlConnectMediator mediator) : base(provider, mediator) { }

        public override string Type { get { return "MySQL"; } }
        public override TrlScheme Scheme { get { return TrlScheme.SchemeHandler("mysql"); } }

        protected override DbConnection CreateDbConnection()
        {
            MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder
            {
                Server = ConnectOptions.Server,
                Port = (uint)ConnectOptions.Port,
                UserID = ConnectOptions.User,
                Password = ConnectOptions.Password ?? "",
                Database = ConnectOptions.Database ?? "",
                AllowUserVariables = true,
            };
            return new MySqlConnection(builder.ConnectionString);
        }

        protected override int ErrorNumber(DbException exception)
        {
            MySqlException mysql = exception as MySqlException;
            return mysql == null ? 0 : mysql.Number;
        }
    }

    public class MySQLScheme : TrlScheme
    {
        protected override char QuoteCharacter { get { return '`'; } }

        public override ITrl ImplementTrl(string trl, IConnection conn)
        {
            TrlParser parser = new TrlParser(trl);
            switch (parser.Type)
            {
                case "TABLE":
                case "VIEW":
                    return parser.DatabaseObject == null ? new TableListTrl(trl, conn) : (ITrl)new BaseTableTrl(trl, conn);
                case "INDEX":
                    return parser.DatabaseObject == null ? new IndexSchemaListTrl(trl, conn) : new BaseTrl(trl, conn);
            }
            return null;
        }
    }

    public class MySQLLanguageDialect : LanguageDialect
    {
        public MySQLLanguageDialect(XmlDocument doc) : base(doc) { }
    }
}

namespace Quest.Toad.MySQL.Trl
{
    /// <summary>Tables or views (by the path's type) of the path's schema, or of the current database.</summary>
    public class TableListTrl : FilteredSqlTrl
    {
        private static readonly Sql tableListSql = new Sql(typeof(TableListTrl), "TableList", "Tables or views",
            "SELECT TABLE_SCHEMA, TABLE_NAME FROM information_schema.TABLES WHERE TABLE_TYPE = ? AND TABLE_SCHEMA = COALESCE(?, DATABASE()) ORDER BY TABLE_NAME", "MySQL", "5.0.0");

        public TableListTrl(string trl, IConnection connection) : base(trl, connection) { Sql = tableListSql; }

        protected override object[] SqlParameters
        {
            get { return new object[] { Parser.Type == "VIEW" ? "VIEW" : "BASE TABLE", Parser.Schema }; }
        }

        protected override ITrl CreateTrl(FastRow row)
        {
            TrlParser parser = Parser;
            parser.Schema = row[0].ToString();
            parser.DatabaseObject = row[1].ToString();
            return new BaseTableTrl(parser.Trl, Connection);
        }
    }

    public class IndexSchemaListTrl : FilteredSqlTrl
    {
        private static readonly Sql indexListSql = new Sql(typeof(IndexSchemaListTrl), "IndexList", "Indexes",
            "SELECT DISTINCT TABLE_SCHEMA, INDEX_NAME FROM information_schema.STATISTICS WHERE TABLE_SCHEMA = COALESCE(?, DATABASE()) ORDER BY INDEX_NAME", "MySQL", "5.0.0");

        public IndexSchemaListTrl(string trl, IConnection connection) : base(trl, connection) { Sql = indexListSql; }

        protected override object[] SqlParameters { get { return new object[] { Parser.Schema }; } }

        protected override ITrl CreateTrl(FastRow row)
        {
            TrlParser parser = Parser;
            parser.Schema = row[0].ToString();
            parser.DatabaseObject = row[1].ToString();
            return new BaseTrl(parser.Trl, Connection);
        }
    }

    public class DatabaseListTrl : FilteredSqlTrl
    {
        private static readonly Sql allDatabasesSql = new Sql(typeof(DatabaseListTrl), "AllDatabases", "Databases",
            "SELECT SCHEMA_NAME FROM information_schema.SCHEMATA ORDER BY SCHEMA_NAME", "MySQL", "5.0.0");

        public DatabaseListTrl(string trl, IConnection connection) : base(trl, connection) { Sql = allDatabasesSql; }

        protected override ITrl CreateTrl(FastRow row)
        {
            return new DatabaseTrl(Location + "/" + TrlParser.Encode(row[0]), Connection);
        }
    }

    /// <summary>A database node: its tables and views.</summary>
    public class DatabaseTrl : BaseTrl, ITrlList
    {
        public DatabaseTrl(string trl, IConnection connection) : base(trl, connection) { }

        public virtual TrlCollection GetTrls()
        {
            TrlParser parser = Parser;
            TrlCollection lists = new TrlCollection();
            parser.Type = "TABLE";
            lists.Add(new TableListTrl(parser.Trl, Connection));
            parser.Type = "VIEW";
            lists.Add(new TableListTrl(parser.Trl, Connection));
            return lists;
        }
    }
}

namespace Quest.Toad.MySQL.LocalStorage
{
    /// <summary>The local storage schema and its OBJECTTABLE, with the query each table was made from.</summary>
    public class ObjectSchemaObject : DatabaseObjectDefinition
    {
        public static readonly ObjectSchemaObject Instance = new ObjectSchemaObject();

        protected override string Schema { get { return "_TOADLS"; } }
        protected override string Table { get { return "OBJECTTABLE"; } }

        protected override string CreateSql
        {
            get
            {
                return "CREATE DATABASE IF NOT EXISTS {0};\n" +
                    "CREATE TABLE IF NOT EXISTS {0}.OBJECTTABLE (id VARCHAR(64) NOT NULL PRIMARY KEY, description TEXT, " +
                    "created TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP, lastaccess TIMESTAMP NULL, query TEXT) COMMENT='version 1'";
            }
        }
    }
}
