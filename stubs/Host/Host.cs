// Stand-in for the host program's services that the plug-in calls: settings and strings (Util),
// exceptions, loading steps, threads, notifications and dialogs, licence and product identity
// (Map), caches, the connection hierarchy, the Local Storage provider, UI actions, logging and
// the versioned local storage objects (Doe).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DevExpress.XtraBars;
using Quest.Toad.Db;
using Quest.Toad.Doe;
using Quest.Toad.Grouping;
using Quest.Toad.MySQL.LocalStorage;
using Quest.Toad.Parser;
using Quest.Toad.Trl;

namespace Quest.Toad.Util
{
    public class UserSettings
    {
        public UserSettings() { DataHubDataFolder = ""; }

        public string DataHubDataFolder { get; set; }
        public string NewDataHubDataFolder { get; set; }
    }

    public static class Global
    {
        public static readonly UserSettings Settings = new UserSettings();

        /// <summary>The folder of the running program.</summary>
        public static string ApplicationDirectory { get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'); } }
        public static IConnection CurrentConnection { get; set; }
        public static IWin32Window MainForm { get; set; }

        public static string GetString(Type owner, string text, params object[] args)
        {
            return args.Length == 0 ? text : string.Format(text, args);
        }

        /// <summary>32 hexadecimal digits (MD5).</summary>
        public static string EncodedHash(string text)
        {
            using (MD5 md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        public static bool InvokeRequired { get { Control main = MainForm as Control; return main != null && main.InvokeRequired; } }
        public static object Invoke(Delegate method, params object[] args) { return ((Control)MainForm).Invoke(method, args); }
    }

    public static class FolderUtils
    {
        public static void CopyFolder(string source, string target)
        {
            if (!Directory.Exists(source))
                return;
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            foreach (string folder in Directory.GetDirectories(source))
                CopyFolder(folder, Path.Combine(target, Path.GetFileName(folder)));
        }
    }
}

namespace Quest.Toad.SupportBundle
{
    public static class DebugLogging
    {
        public static void Debug(string category, string format, params object[] args) { Log(category, format, args); }
        public static void Warning(string category, string format, params object[] args) { Log(category, format, args); }
        public static void Error(string category, string format, params object[] args) { Log(category, format, args); }

        private static void Log(string category, string format, object[] args)
        {
            System.Diagnostics.Trace.WriteLine(category + ": " + string.Format(format, args));
        }
    }
}

namespace Quest.Toad.Exceptions
{
    public class BaseException : Exception
    {
        public BaseException(string message) : base(message) { }
        public BaseException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class IgnoredException : BaseException
    {
        public IgnoredException(string message) : base(message) { }
    }

    public class DatabaseException : BaseException
    {
        public DatabaseException(string message, Connection connection) : this(message, 0, 0, 0, connection, null) { }
        public DatabaseException(string message, Connection connection, Exception innerException) : this(message, 0, 0, 0, connection, innerException) { }
        public DatabaseException(string message, Exception innerException, Connection connection, IDbConnection db) : this(message, 0, 0, 0, connection, innerException) { }

        public DatabaseException(string message, int errorNumber, int errorLine, int errorPosition, Connection connection, Exception innerException)
            : base(message, innerException)
        {
            ErrorNumber = errorNumber;
            ErrorLine = errorLine;
            ErrorPosition = errorPosition;
        }

        public int ErrorNumber { get; private set; }
        public int ErrorLine { get; private set; }
        public int ErrorPosition { get; private set; }
    }

    /// <summary>An error that its connection has already translated.</summary>
    public class ProcessedExecutionException : DatabaseException
    {
        public ProcessedExecutionException(string message, Connection connection, Exception innerException) : base(message, connection, innerException) { }
    }
}

namespace Quest.Toad.Loading
{
    public enum InitPriority { Highest, High, Normal, Low, Lowest }

    public interface IInitStep
    {
        InitPriority Priority { get; }
        void Run();
    }

    public class InitStep : IInitStep
    {
        private readonly ThreadStart step;

        public InitStep(InitPriority priority, ThreadStart step) { Priority = priority; this.step = step; }

        public InitPriority Priority { get; private set; }
        public void Run() { step(); }
    }

    public class InitSteps : List<IInitStep>
    {
        public InitSteps(IInitStep[] steps) : base(steps) { }
    }

    public interface IAssemblyInit { InitSteps GetInitializationSteps { get; } }
}

namespace Quest.Toad.Plugin
{
    public static class Plugin
    {
        public static Thread CreateThread(ThreadStart start) { return new Thread(start) { IsBackground = true }; }
        public static Thread CreateThread(ParameterizedThreadStart start) { return new Thread(start) { IsBackground = true }; }
    }
}

namespace Quest.Toad.Notification
{
    public static class NotificationManager
    {
        public static void Exception(object sender, Exception exception) { PreProcessException(exception); }

        /// <summary>Shows the error, unless the program is ending (its background threads are stopped then).</summary>
        public static void PreProcessException(Exception exception)
        {
            if (!Environment.HasShutdownStarted)
                Console.Error.WriteLine(exception.Message + (exception.InnerException == null ? "" : ": " + exception.InnerException.Message));
        }
    }
}

namespace Quest.Toad.Gui.Confirmations
{
    /// <summary>Shows a message on the console and keeps it, so that nothing waits for a click.</summary>
    public static class ConfirmationForm
    {
        public static readonly List<string> Shown = new List<string>();

        public static void Show(string message)
        {
            Shown.Add(message);
            Console.WriteLine(message);
        }
    }
}

namespace Quest.Toad.Processing
{
    /// <summary>Marks the program busy while it lives.</summary>
    public class Busy : IDisposable
    {
        private static int depth;

        public Busy() { Interlocked.Increment(ref depth); }
        public void Dispose() { Interlocked.Decrement(ref depth); }
    }
}

namespace Quest.Toad.Map
{
    /// <summary>The analytics licence: never granted here.</summary>
    public static class MapValidation
    {
        public static bool AnalyticsLicensed { get { return false; } }
    }

    public class Facility
    {
        public Facility(string path, string name) { Path = path; Name = name; }
        public string Path { get; private set; }
        public string Name { get; private set; }
    }

    public static class FacilityFactory
    {
        private static readonly List<Facility> facilities = new List<Facility>();

        public static void Register(Facility facility) { facilities.Add(facility); }
        public static IEnumerable<Facility> GetFacilities(string path) { return facilities.Where(f => f.Path == path).ToList(); }
    }

    public abstract class ProductIdentity
    {
        public static ProductIdentity Instance { get; set; }
        public abstract string InternalDatabaseDataDirectory { get; }
        public abstract void CopyInternalDatabaseDataFiles();
        public abstract IEnumerable<Facility> GetProductSpecificFacilitys(params object[] parameters);
    }
}

namespace Quest.Toad.Cache
{
    public delegate object FetchAuxillaryData(ITrl trl, string type);

    /// <summary>Values per node and type, fetched again once older than their lifetime in seconds.</summary>
    public static class AuxillaryCache
    {
        private static readonly Dictionary<string, KeyValuePair<DateTime, object>> entries = new Dictionary<string, KeyValuePair<DateTime, object>>();

        public static object FetchAuxillaryCache(ITrl trl, int lifetime, string type, bool refresh, FetchAuxillaryData fetch, bool background)
        {
            string key = trl.Location + "\n" + type;
            KeyValuePair<DateTime, object> entry;
            lock (entries)
                if (!refresh && entries.TryGetValue(key, out entry) && (DateTime.Now - entry.Key).TotalSeconds < lifetime)
                    return entry.Value;
            object value = fetch(trl, type);
            lock (entries)
                entries[key] = new KeyValuePair<DateTime, object>(DateTime.Now, value);
            return value;
        }

        internal static void Clear() { lock (entries) entries.Clear(); }
    }

    public static class LiveCache
    {
        public static void ClearCache(bool notify) { AuxillaryCache.Clear(); }
    }

    /// <summary>Data read for a node, kept with it; enumerates the data's rows.</summary>
    public class DBObjectLiveCache : IEnumerable
    {
        private readonly object data;

        public DBObjectLiveCache(ITrl trl, object data) { this.data = data; }
        public IEnumerator GetEnumerator() { return ((IEnumerable)data).GetEnumerator(); }
    }

    public class CacheManager
    {
        public static readonly CacheManager Instance = new CacheManager();

        public event EventHandler CacheCleared;

        public void ClearCache()
        {
            LiveCache.ClearCache(true);
            EventHandler cleared = CacheCleared;
            if (cleared != null)
                cleared(this, EventArgs.Empty);
        }
    }
}

namespace Quest.Toad.Grouping
{
    public class Node
    {
        public Node(string name, Connection connection) { Name = name; Connection = connection; }
        public string Name { get; private set; }
        public Connection Connection { get; private set; }
    }
}

namespace Quest.Toad.ConnectionManager
{
    /// <summary>The connections the user has opened, by node name.</summary>
    public class ConnectionHierarchy
    {
        public static readonly ConnectionHierarchy Instance = new ConnectionHierarchy();
        private readonly List<Node> nodes = new List<Node>();

        public void Add(Node node) { lock (nodes) nodes.Add(node); }

        public Node Find(string name)
        {
            lock (nodes)
                return nodes.LastOrDefault(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerable<Node> FindAll<T>(T input, Func<ConnectMediator, T, bool> match)
        {
            lock (nodes)
                return nodes.Where(n => match(n.Connection.ConnectOptions, input)).ToList();
        }
    }
}

namespace Quest.Toad.LocalStorage
{
    /// <summary>
    /// The Local Storage provider on the Local Storage connection: it makes the local storage schema,
    /// and refreshes a table from the query that OBJECTTABLE records for it.
    /// </summary>
    public class LocalStorage
    {
        public static LocalStorage Provider { get; set; }

        public LocalStorage(Connection connection)
        {
            Connection = connection;
            if (ObjectSchemaObject.Instance.ExistingVersion(connection) == null)
                ObjectSchemaObject.Instance.GetScript(ObjectSchemaObject.Instance.GetCustomizationObject(connection), null, connection).Run(connection);
        }

        public Connection Connection { get; private set; }

        private string RecordedQuery(string schema, string name)
        {
            if (!string.Equals(schema, "_TOADLS", StringComparison.OrdinalIgnoreCase))
                return null;
            using (ProxyDataReader reader = Connection.Query("SELECT COALESCE(query, '') FROM _TOADLS.OBJECTTABLE WHERE id = ?", name))
                return reader.Read() && reader.GetString(0).Length > 0 ? reader.GetString(0) : null;
        }

        public bool CanRefreshObject(string schema, string name) { return RecordedQuery(schema, name) != null; }

        public void RefreshObject(string schema, string name)
        {
            string query = RecordedQuery(schema, name);
            if (query == null)
                throw new Exceptions.BaseException(string.Format("{0}.{1} can not be refreshed.", schema, name));
            string table = "_TOADLS." + Connection.Scheme.Quote(Connection, name, true);
            Connection.Execute("DELETE FROM " + table);
            Connection.Execute("INSERT INTO " + table + " " + query);
            Connection.Execute("UPDATE _TOADLS.OBJECTTABLE SET lastaccess = now() WHERE id = ?", name);
        }
    }
}

namespace Quest.Toad.ActionManagement
{
    public class UIInvocationPoint
    {
        private readonly ITrl[] trls;

        public UIInvocationPoint(params ITrl[] trls) { this.trls = trls; }
        public ITrl[] GetDataTrls() { return trls; }
    }

    /// <summary>An action of a bar item, invoked on the selection of an invocation point.</summary>
    public class UIActionEntry
    {
        public UIActionEntry(BarItem item, UIInvocationPoint point)
        {
            UIInvocationPoint = point;
            item.Tag = this;
        }

        public UIInvocationPoint UIInvocationPoint { get; private set; }
        public static UIActionEntry GetUIActionEntry(BarItem item) { return item.Tag as UIActionEntry; }
    }
}

namespace Quest.Toad.Doe
{
    public class ScriptInfo
    {
        private readonly string script;

        public ScriptInfo(string script) { this.script = script; }
        public override string ToString() { return script; }

        internal void Run(Connection connection)
        {
            foreach (IParserChunk chunk in connection.Parser.Chunks(script))
                connection.Execute(chunk.Text);
        }
    }

    /// <summary>
    /// A versioned table of the local storage schema: its version is kept in the table's comment,
    /// the customization is the schema it is made in, and the script makes what is missing.
    /// </summary>
    public abstract class DatabaseObjectDefinition
    {
        protected abstract string Schema { get; }
        protected abstract string Table { get; }
        /// <summary>The CREATE statements; {0} is the schema.</summary>
        protected abstract string CreateSql { get; }

        public DatabaseVersion ExistingVersion(Connection connection)
        {
            using (ProxyDataReader reader = connection.Query("SELECT TABLE_COMMENT FROM information_schema.TABLES WHERE TABLE_SCHEMA = ? AND TABLE_NAME = ?", Schema, Table))
                return reader.Read() ? new DatabaseVersion(reader.GetString(0)) : null;
        }

        public object GetCustomizationObject(Connection connection) { return Schema; }

        public ScriptInfo GetScript(object customization, DatabaseVersion existingVersion, Connection connection)
        {
            return new ScriptInfo(existingVersion == null ? string.Format(CreateSql, customization) + ";" : "");
        }
    }
}
