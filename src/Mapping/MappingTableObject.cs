using Quest.Toad.Doe;

namespace Quest.Toad.LocalDB.Mapping
{
	/// <summary>
	/// Versioned definition of MAPPINGTABLE in the local storage schema: one row for each mapped
	/// table, keyed by its hashed database and table name. Init registers the instance.
	/// </summary>
	public class MappingTableObject : DatabaseObjectDefinition
	{
		private static MappingTableObject instance;

		public static void Init()
		{
			instance = new MappingTableObject();
		}

		public static MappingTableObject Instance
		{
			get { return instance; }
		}

		protected override string Schema
		{
			get { return "_TOADLS"; }
		}

		protected override string Table
		{
			get { return "MAPPINGTABLE"; }
		}

		protected override string CreateSql
		{
			get
			{
				return "CREATE TABLE IF NOT EXISTS {0}.MAPPINGTABLE (connectionhash VARCHAR(64) NOT NULL, objecthash VARCHAR(64) NOT NULL, " +
					"description TEXT, lastaccess TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP, PRIMARY KEY (connectionhash, objecthash)) COMMENT='version 1'";
			}
		}
	}
}
