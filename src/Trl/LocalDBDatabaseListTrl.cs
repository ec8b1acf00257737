/*
 * Lists LocalDB databases as child nodes. The query returns schemas absent from hub_databases.
 * Each row becomes a LocalDBDatabaseTrl under this location, and a live cache wraps the results.
 * Names starting with an underscore and system schemas get null instead of a node.
 */
using System;

using Quest.Toad.Db;
using Quest.Toad.MySQL.Trl;
using Quest.FastData;
using Quest.Toad.Trl;

namespace Quest.Toad.LocalDB.Trl
{
	public class LocalDBDatabaseListTrl : DatabaseListTrl
	{
		public LocalDBDatabaseListTrl(string trl, IConnection conn)
			: base(trl, conn)
		{
			Sql = databaseListSql;
		}

		protected override object EncapsulateData(object data)
		{
			return new Quest.Toad.Cache.DBObjectLiveCache(this, data);
		}

		protected override ITrl CreateTrl(FastRow row)
		{
			// The child location is this location, then "/", then the encoded first column.
			LocalDBDatabaseTrl databaseTrl = new LocalDBDatabaseTrl(Location + "/" + TrlParser.Encode(row[0]), Connection);
			
			if (databaseTrl.Name.StartsWith("_"))
				return null;
			
			// Upper-casing makes the match ignore case, so "mysql" is also excluded.
			switch (databaseTrl.Name.ToUpper())
			{
				case "INFORMATION_SCHEMA":
				case "HUB_INFORMATION_SCHEMA":
				case "MYSQL":
					return null;
			}
			
			return databaseTrl;
		}
		
		private static Sql databaseListSql = new Sql(typeof(LocalDBDatabaseListTrl), "DatabaseList", "LocalDB database list",
		  "SELECT a.SCHEMA_NAME FROM information_schema.SCHEMATA a " +
		  "WHERE NOT EXISTS (SELECT 'X' FROM hub_information_schema.hub_databases b WHERE a.SCHEMA_NAME = b.database_name)", "MySQL", "5.0.0");
	}
}
