// Stand-in for the host program's database layer (Quest.Toad.Db): connections run SQL for real
// through ADO.NET; server errors become DatabaseException with the server's error number.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Xml.Linq;
using Quest.FastData;
using Quest.QP5;
using Quest.Toad.Exceptions;
using Quest.Toad.Parser;
using Quest.Toad.Trl;

namespace Quest.Toad.Db
{
    public interface IConnection
    {
        ConnectMediator ConnectOptions { get; }
        ConnectionCapabilities Capabilities { get; }
        TrlScheme Scheme { get; }
    }

    public enum ConnectionType { Original, ExplainPlan }

    public enum IncludePasswordEnum { None, IncludePassword }

    /// <summary>What a connection is opened with; Xml describes it without its password.</summary>
    public class ConnectMediator
    {
        public string Name { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public string Database { get; set; }

        public virtual string Xml
        {
            get
            {
                return new XElement("Connection", new XAttribute("type", GetType().Name), new XAttribute("name", Name ?? ""),
                    new XAttribute("server", Server ?? ""), new XAttribute("port", Port), new XAttribute("user", User ?? ""),
                    new XAttribute("database", Database ?? "")).ToString(SaveOptions.DisableFormatting);
            }
        }
    }

    public class ConnectionCapabilities
    {
        public ConnectionCapabilities(bool execution1, bool execution2, bool execution3, bool execution4, bool execution5, bool execution6,
            bool storage1, bool storage2, bool storage3, bool storage4, bool heterogeneous, bool hasOwner, bool changeSchema)
        {
            Heterogeneous = heterogeneous;
            HasOwner = hasOwner;
        }

        public bool Heterogeneous { get; private set; }
        public bool HasOwner { get; private set; }
    }

    /// <summary>A database provider; the bundled database is the one the Local Storage provider works on.</summary>
    public class Provider
    {
        public virtual ConnectMediator ConnectToBundledDatabase(bool connect)
        {
            Connection bundled = LocalStorage.LocalStorage.Provider.Connection;
            if (connect && !bundled.Open)
                bundled.Connect();
            return bundled.ConnectOptions;
        }
    }

    public class DatabaseVersion
    {
        public DatabaseVersion(string version) { Version = version; }
        public string Version { get; private set; }
    }

    /// <summary>Named SQL text per database type; String picks the text for a connection's type.</summary>
    public class Sql
    {
        private readonly string name;
        private readonly List<KeyValuePair<string, string>> texts = new List<KeyValuePair<string, string>>();

        public Sql(Type owner, string name, string description) { this.name = name; }

        public Sql(Type owner, string name, string description, string text, string databaseType, string version)
            : this(owner, name, description)
        {
            Add(text, databaseType, version);
        }

        public void Add(string text, string databaseType, string version)
        {
            texts.Add(new KeyValuePair<string, string>(databaseType, text));
        }

        public string String(Connection connection)
        {
            foreach (KeyValuePair<string, string> text in Enumerable.Reverse(texts))
                if (text.Key == connection.Type)
                    return text.Value;
            throw new BaseException(string.Format("No text of {0} for {1}.", name, connection.Type));
        }
    }

    public class ProxyDataReader : IDisposable
    {
        private readonly IDataReader reader;
        private readonly Action release;

        internal ProxyDataReader(IDataReader reader, Action release) { this.reader = reader; this.release = release; }

        public bool Read() { return reader.Read(); }
        public string GetString(int i) { return reader.GetString(i); }
        public DateTime GetDateTime(int i) { return reader.GetDateTime(i); }
        internal DataTable SchemaTable { get { return reader.GetSchemaTable(); } }
        public void Dispose() { reader.Dispose(); release(); }
    }

    public class ToadDataAdapter
    {
        private readonly Func<List<FastTable>> fill;

        public ToadDataAdapter(Connection connection, Func<List<FastTable>> fill) { Connection = connection; this.fill = fill; }

        public Connection Connection { get; private set; }
        public List<FastTable> Fill() { return fill(); }
    }

    public class SpecialExecuteContext
    {
        public enum SpecialExecuteProcessing { Execute, ConvertToRunableComment, MappedConnection }

        /// <summary>extraProperties is shared by the chunks of one execution.</summary>
        public SpecialExecuteContext(Connection connection, IParserChunk chunk, Dictionary<string, string> extraProperties)
        {
            Connection = connection;
            Chunk = chunk;
            Sql = chunk.Text;
            ExtraProperties = extraProperties;
        }

        public IParserChunk Chunk { get; private set; }
        public string Sql { get; private set; }
        public void SetSql(string sql) { Sql = sql; }
        public Connection Connection { get; set; }
        public IDbConnection DbConnection { get; private set; }
        public Dictionary<string, string> ExtraProperties { get; private set; }
        public SpecialExecuteProcessing Processing { get; set; }
        public List<FastTable> Results { get; set; }
    }

    public abstract class Connection : IConnection
    {
        protected Connection(Provider provider, ConnectMediator mediator)
        {
            Provider = provider;
            ConnectOptions = mediator;
        }

        public Provider Provider { get; private set; }
        public ConnectMediator ConnectOptions { get; private set; }
        public bool Open { get; private set; }
        public string Description { get { return ConnectOptions.Name; } }
        public abstract string Type { get; }
        public abstract TrlScheme Scheme { get; }
        protected abstract DbConnection CreateDbConnection();

        public virtual ConnectionCapabilities Capabilities
        {
            get { return new ConnectionCapabilities(true, false, false, true, true, false, false, false, false, false, false, true, true); }
        }

        public string TypeTrlPath { get { return Scheme.Name + "://" + TrlParser.Encode(ConnectOptions.Name) + "/"; } }
        public virtual ITrl TypeTrl { get { return Scheme.ImplementTrl(TypeTrlPath, this); } }
        public virtual ITrl SchemaTrl { get { return Scheme.ImplementTrl(TypeTrlPath + "DATABASE", this); } }
        public virtual IParser Parser { get { return new ParserShell(new Shell(Language.MySQL)); } }
        protected virtual bool ExecutionReadOnly { get { return true; } }

        /// <summary>Opens a first session to check the settings, then runs the after-connect work.</summary>
        public void Connect()
        {
            Release(Db());
            Open = true;
            CheckForDatasourceMappings();
            DoAfterConnect();
        }

        protected virtual void DoAfterConnect() { }
        protected virtual void CheckForDatasourceMappings() { }

        public IDbConnection Db()
        {
            DbConnection connection = CreateDbConnection();
            Run(delegate { connection.Open(); return 0; });
            return connection;
        }

        public void Release(IDbConnection connection) { connection.Dispose(); }

        public IDbCommand CreateCommand(string sql) { return Command(Db(), sql, new object[0]); }

        private static IDbCommand Command(IDbConnection db, string sql, object[] args)
        {
            IDbCommand command = db.CreateCommand();
            command.CommandText = sql;
            foreach (object arg in args ?? new object[0])
            {
                IDbDataParameter parameter = command.CreateParameter();
                parameter.Value = arg ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }

        protected virtual int ErrorNumber(DbException exception) { return exception.ErrorCode; }

        private T Run<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (DbException e)
            {
                throw PreProcessException(new DatabaseException(e.Message, ErrorNumber(e), 0, 0, this, e));
            }
        }

        public int Execute(string sql, params object[] args) { return Execute(ConnectionType.Original, sql, args); }
        public int Execute(Sql sql, params object[] args) { return Execute(ConnectionType.Original, sql.String(this), args); }
        public int Execute(ConnectionType type, Sql sql, params object[] args) { return Execute(type, sql.String(this), args); }

        public int Execute(ConnectionType type, string sql, params object[] args)
        {
            IDbConnection db = Db();
            try
            {
                return Run(() => Command(db, sql, args).ExecuteNonQuery());
            }
            finally
            {
                Release(db);
            }
        }

        public ProxyDataReader Query(Sql sql, params object[] args) { return Query(sql.String(this), args); }

        public ProxyDataReader Query(string sql, params object[] args)
        {
            IDbConnection db = Db();
            try
            {
                return new ProxyDataReader(Query(db, sql, args), () => Release(db));
            }
            catch
            {
                Release(db);
                throw;
            }
        }

        public IDataReader Query(IDbConnection db, string sql, params object[] args)
        {
            return Run(() => Command(db, sql, args).ExecuteReader());
        }

        /// <summary>Reads every result set of the statement into tables.</summary>
        public List<FastTable> Fill(string sql, params object[] args)
        {
            List<FastTable> tables = new List<FastTable>();
            IDbConnection db = Db();
            try
            {
                using (IDataReader reader = Query(db, sql, args))
                {
                    do
                    {
                        if (reader.FieldCount == 0)
                            continue;
                        FastTable table = new FastTable();
                        DataTable schema = reader.GetSchemaTable();
                        for (int i = 0; i < reader.FieldCount; i++)
                            table.Columns.Add(CreateTableColumn(reader, schema.Rows[i], i, new FastReadOptions()));
                        while (Run(() => reader.Read()))
                        {
                            object[] values = new object[reader.FieldCount];
                            reader.GetValues(values);
                            table.AddRow(values);
                        }
                        tables.Add(table);
                    } while (Run(() => reader.NextResult()));
                }
            }
            finally
            {
                Release(db);
            }
            return tables;
        }

        /// <summary>The schema of a table's columns, or null when the table cannot be read.</summary>
        internal DataTable ColumnSchema(string objectName)
        {
            try
            {
                using (ProxyDataReader reader = Query("SELECT * FROM " + objectName + " WHERE 1=0"))
                    return reader.SchemaTable;
            }
            catch (DatabaseException)
            {
                return null;
            }
        }

        public virtual ToadDataAdapter Adapter(ConnectionType type, string sql, object[] parameters)
        {
            return new ToadDataAdapter(this, () => Fill(sql, parameters));
        }

        /// <summary>Runs the context's SQL on the context's connection.</summary>
        public virtual void SpecialExecute(SpecialExecuteContext context)
        {
            context.Results = context.Connection.Fill(context.Sql);
        }

        public virtual void ChangeSchema(IDbConnection conn, string database) { conn.ChangeDatabase(database); }

        public virtual string ExplainPlanMetaData { get { return null; } }
        public virtual DataTable ExplainPlanDataSet { get { return null; } }
        public virtual string ExplainPlan { get { return null; } }
        public virtual string ExplainPlanColDefs { get { return null; } }
        public virtual string GenerateExplainPlan(string sql, string currentSchema, object[] parameters) { throw new NotSupportedException(); }
        public virtual void SaveExplainPlan(string fileName) { throw new NotSupportedException(); }
        public virtual void LoadExplainPlan(string plan) { throw new NotSupportedException(); }

        public virtual Exception PreProcessException(Exception exc) { return exc; }
        protected virtual string TranslateExceptionMessage(string message) { return message; }

        /// <summary>A copy of the exception and its inner exception with both messages translated.</summary>
        protected Exception TranslateExceptionMessages(DatabaseException exception)
        {
            Exception inner = exception.InnerException == null ? null
                : new Exception(TranslateExceptionMessage(exception.InnerException.Message), exception.InnerException.InnerException);
            return new DatabaseException(TranslateExceptionMessage(exception.Message), exception.ErrorNumber,
                exception.ErrorLine, exception.ErrorPosition, this, inner);
        }

        public virtual bool NeedsHashedTranslation() { return false; }
        public virtual string RemoveHashes(string message) { return message; }
        protected virtual string ExceptionConnectionTypeName() { return Type; }

        public virtual string EnhanceDbErrorMessage(Exception exception, out string link)
        {
            link = string.Empty;
            return exception.Message;
        }

        protected virtual FastColumn CreateTableColumn(IDataReader reader, DataRow schemaRow, int columnIndex, FastReadOptions options)
        {
            return new FastColumn((string)schemaRow["ColumnName"], reader.GetFieldType(columnIndex));
        }

        public virtual bool OdbcAccurateColumnInformation() { return true; }

        public virtual string GetODBCString(string schema, IncludePasswordEnum includePassword)
        {
            throw new NotSupportedException(Type + " connections have no ODBC connection string.");
        }

        public static bool IsIntegerType(Type type, object provider)
        {
            return type == typeof(byte) || type == typeof(sbyte) || type == typeof(short) || type == typeof(ushort)
                || type == typeof(int) || type == typeof(uint) || type == typeof(long) || type == typeof(ulong);
        }

        public static bool IsNumericType(Type type, object provider)
        {
            return IsIntegerType(type, provider) || type == typeof(float) || type == typeof(double) || type == typeof(decimal);
        }

        public static bool IsDateTime(Type type, object provider) { return type == typeof(DateTime); }
    }
}
