// Stand-in for the host program's ODBC connection (Quest.Toad.Odbc), through System.Data.Odbc.
using System.Data.Common;
using System.Data.Odbc;
using System.Xml.Linq;
using Quest.Toad.Db;
using Quest.Toad.Trl;

namespace Quest.Toad.Odbc
{
    public class OdbcConnectMediator : ConnectMediator
    {
        public string Driver { get; set; }

        public override string Xml
        {
            get
            {
                XElement xml = XElement.Parse(base.Xml);
                xml.Add(new XAttribute("driver", Driver ?? ""));
                return xml.ToString(SaveOptions.DisableFormatting);
            }
        }
    }

    public class OdbcToadConnection : Connection
    {
        public OdbcToadConnection(Provider provider, OdbcConnectMediator mediator) : base(provider, mediator) { }

        public override string Type { get { return "ODBC"; } }
        public override TrlScheme Scheme { get { return TrlScheme.SchemeHandler("odbc"); } }

        /// <summary>Whether the source's copy is current; this stand-in keeps no copy of its own.</summary>
        public bool CopyCurrent { get; set; }
        public void CreateCopy() { CopyCurrent = true; }

        public override string GetODBCString(string schema, IncludePasswordEnum includePassword)
        {
            ConnectMediator m = ConnectOptions;
            return string.Format("Driver={{{0}}};Server={1};Port={2};Database={3};User={4};Password={5};", ((OdbcConnectMediator)m).Driver,
                m.Server, m.Port, schema, m.User, includePassword == IncludePasswordEnum.IncludePassword ? m.Password : "");
        }

        protected override DbConnection CreateDbConnection()
        {
            return new OdbcConnection(GetODBCString(ConnectOptions.Database, IncludePasswordEnum.IncludePassword));
        }

        protected override int ErrorNumber(DbException exception)
        {
            OdbcException odbc = exception as OdbcException;
            return odbc == null || odbc.Errors.Count == 0 ? 0 : odbc.Errors[0].NativeError;
        }
    }
}
