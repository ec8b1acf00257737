/*
 * Lists the child TRLs of a local database node. It reuses one parser, setting its Type to TABLE,
 * VIEW and INDEX in turn and building a list TRL from its TRL string after each change, so every
 * entry reflects the type set just before it.
 */
using System;
using Quest.Toad.Db;
using Quest.Toad.MySQL.Trl;
using Quest.Toad.MySQL;
using Quest.Toad.Trl;

namespace Quest.Toad.LocalDB.Trl
{
    public class LocalDBDatabaseTrl : DatabaseTrl
    {
        public LocalDBDatabaseTrl(string trl, Db.IConnection conn)
            : base(trl, conn)
        {

        }

        public override TrlCollection GetTrls()
        {
            TrlParser parser = new TrlParser(this);
            TrlCollection tColl = new TrlCollection();

            parser.Type = "TABLE";
            tColl.Add(new Quest.Toad.MySQL.Trl.TableListTrl(parser.Trl, Connection));

            parser.Type = "VIEW";
            tColl.Add(new Quest.Toad.MySQL.Trl.TableListTrl(parser.Trl, Connection));

            parser.Type = "INDEX";
            tColl.Add(new Quest.Toad.MySQL.Trl.IndexSchemaListTrl(parser.Trl, Connection));

            return tColl;
        }
    }
}
