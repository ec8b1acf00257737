using Quest.Toad.MySQL;

namespace Quest.Toad.LocalDB
{
    /// <summary>
    /// Connect options of a local database connection: the MySQL options plus whether the
    /// connection is the heterogeneous (cross-query) one.
    /// </summary>
    public class LocalDBConnectMediator : MySqlConnectMediator
    {
        public bool Heterogeneous { get; set; }
    }
}
