/*
 * Loads the plug-in once, then opens and names the database connections the commands use.
 * LoadPlugIn registers four schemes, the product identity and two facilities. It then creates the
 * plug-in assembly's IAssemblyInit types and runs each one's steps in Priority order.
 * OpenLocalStorage calls LoadPlugIn before opening the Local Storage connection and installing the
 * provider on it. Every connection takes its server, port, user and password through Setting, and
 * each one is added to ConnectionHierarchy under its name after it connects.
 */
using System;
using System.Linq;
using System.Reflection;
using Quest.Toad.ConnectionManager;
using Quest.Toad.Grouping;
using Quest.Toad.LocalDB;
using Quest.Toad.Loading;
using Quest.Toad.Map;
using Quest.Toad.MySQL;
using Quest.Toad.Odbc;
using Quest.Toad.Trl;
using LocalStorageProvider = Quest.Toad.LocalStorage.LocalStorage;

namespace Example
{
    /// <summary>
    /// The host's part: registers the plug-in's schemes, product identity and facilities, runs its
    /// init steps, and opens the connections from the settings HUB_HOST, HUB_PORT and HUB_USER.
    /// </summary>
    public static class Start
    {
        public const string LocalName = "LocalStorage", CrossName = "CrossQuery", MySqlSourceName = "mysrc", OdbcSourceName = "odbcsrc";
        /// <summary>
        /// The flag is set before the registrations run, so a second call returns at once even if
        /// the first call threw.
        /// </summary>
        private static bool loaded;

        /// <summary>
        /// The environment variable wins over the default. With neither, it throws and names the
        /// variable. For example, an unset HUB_PASSWORD gives "", but an unset HUB_HOST throws.
        /// </summary>
        public static string Setting(string name, string otherwise = null)
        {
            string value = Environment.GetEnvironmentVariable(name) ?? otherwise;
            if (value == null)
                throw new InvalidOperationException("Set " + name + " (see README).");
            return value;
        }

        private static T Mediator<T>(string name) where T : Quest.Toad.Db.ConnectMediator, new()
        {
            // Every connection gets the same server, port and credentials; only Name differs. A
            // HUB_PORT that is not an integer makes int.Parse throw FormatException.
            return new T { Name = name, Server = Setting("HUB_HOST"), Port = int.Parse(Setting("HUB_PORT")), User = Setting("HUB_USER", "root"), Password = Setting("HUB_PASSWORD", "") };
        }

        public static void LoadPlugIn()
        {
            if (loaded)
                return;
            loaded = true;
            TrlScheme.Register("mysql", new MySQLScheme());
            TrlScheme.Register("odbc", new TrlScheme());
            TrlScheme.Register("localdb", new LocalDBScheme());
            TrlScheme.Register("heterodb", new HeteroLocalDBScheme());
            ProductIdentity.Instance = new LocalDBProductIdentity();
            FacilityFactory.Register(new Facility("Database:Local Storage/DatabaseProvider", "MySQL"));
            FacilityFactory.Register(new Facility("Database:Local Storage/SupportedODBCDriver", "MariaDB Unicode"));
            Assembly plugIn = typeof(LocalDBConnection).Assembly;
            foreach (Type type in plugIn.GetTypes().Where(t => typeof(IAssemblyInit).IsAssignableFrom(t)))
            {
                // The second argument lets CreateInstance use a non-public parameterless
                // constructor. Steps are ordered by ascending Priority within one type only; the
                // types run in the order GetTypes returns them.
                IAssemblyInit init = (IAssemblyInit)Activator.CreateInstance(type, true);
                foreach (IInitStep step in init.GetInitializationSteps.OrderBy(s => s.Priority))
                    step.Run();
            }
        }

        /// <summary>A Local Storage or Cross-Query connection, named in the connection hierarchy.</summary>
        public static LocalDBConnection OpenLocalDB(string name, bool heterogeneous)
        {
            LocalDBConnectMediator mediator = Mediator<LocalDBConnectMediator>(name);
            // The flag is set on the mediator before the connection is built from it.
            mediator.Heterogeneous = heterogeneous;
            LocalDBConnection connection = new LocalDBConnection(new MySQLProvider(), mediator);
            // Connect runs before the node is added, so a connection that fails to connect is
            // never registered.
            connection.Connect();
            ConnectionHierarchy.Instance.Add(new Node(name, connection));
            return connection;
        }

        /// <summary>The Local Storage connection, with the host's Local Storage provider on it.</summary>
        public static LocalDBConnection OpenLocalStorage()
        {
            LoadPlugIn();
            LocalDBConnection local = OpenLocalDB(LocalName, false);
            // Refresh in Program reads this static provider to decide which tables it can refresh.
            LocalStorageProvider.Provider = new LocalStorageProvider(local);
            return local;
        }

        /// <summary>The MySQL and ODBC source connections, named in the connection hierarchy.</summary>
        public static void OpenSources()
        {
            MySQLConnection mysql = new MySQLConnection(new MySQLProvider(), Mediator<MySqlConnectMediator>(MySqlSourceName));
            mysql.Connect();
            ConnectionHierarchy.Instance.Add(new Node(MySqlSourceName, mysql));
            OdbcConnectMediator odbcMediator = Mediator<OdbcConnectMediator>(OdbcSourceName);
            // This is the same driver name that LoadPlugIn registers as a supported ODBC driver.
            odbcMediator.Driver = "MariaDB Unicode";
            OdbcToadConnection odbc = new OdbcToadConnection(new MySQLProvider(), odbcMediator);
            odbc.Connect();
            ConnectionHierarchy.Instance.Add(new Node(OdbcSourceName, odbc));
        }
    }
}
