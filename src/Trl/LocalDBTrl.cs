/*
 * Defines two TRL kinds for local storage. The type list yields table, view, index and database
 * list TRLs, each built by appending the type keyword to its own location, and reports itself as
 * outside any schema. The storage TRL is a table TRL whose name loses one leading space and whose
 * description is that name. Its drop SQL removes both its registry row and its table in the
 * _TOADLS schema.
 */
using System;
using System.Text;
using Quest.Toad.Db;
using Quest.Toad.Trl;
using Quest.Toad.MySQL.Trl;
using Quest.Toad.UI;
using Quest.Toad.Util;
using System.Windows.Forms;
using Quest.Toad.LocalStorage;

namespace Quest.Toad.LocalDB.Trl
{
    public class LocalDBTypeListTrl : BaseTrl, ITrlList, ITrlType
    {
        public LocalDBTypeListTrl(string trl, IConnection conn) : base(trl, conn) {}

        #region ITrlList Members

        public Quest.Toad.Trl.TrlCollection GetTrls()
        {
            Quest.Toad.Trl.TrlCollection collection = new Quest.Toad.Trl.TrlCollection();

            collection.Add(new Quest.Toad.MySQL.Trl.TableListTrl(this.Location + "TABLE", this.Connection));
            collection.Add(new Quest.Toad.MySQL.Trl.TableListTrl(this.Location + "VIEW", this.Connection));
            collection.Add(new Quest.Toad.MySQL.Trl.IndexSchemaListTrl(this.Location + "INDEX", this.Connection));
            collection.Add(new Quest.Toad.LocalDB.Trl.LocalDBDatabaseListTrl(this.Location + "DATABASE", this.Connection));

            return collection;
        }

        #endregion

        #region ITrlType Members

        public override string Name
        {
            get { return Global.GetString(typeof(LocalDBTypeListTrl), "Types"); }
        }

        public bool InSchema
        {
            get { return false; }
        }

        public string ParentDescription
        {
            get { return null; }
        }

        public string SubFolder
        {
            get { return null; }
        }

        #endregion
    }

    public class LocalStorageTrl : BaseTableTrl
    {
        public LocalStorageTrl(int typeIndex, string trl, string comment, Db.IConnection conn) : base(typeIndex, trl, comment, conn) { }
        public LocalStorageTrl(string trl, Db.IConnection conn) : base(trl, conn) { }

        public override string Name
        {
            get
            {
                // Only one leading space is removed, e.g. "  t" becomes " t".
                string baseName = base.Name;
                if (baseName.StartsWith(" "))
                {
                    return baseName.Substring(1);
                }
                return baseName;
            }
        }
        public override string GetDropSql(object options)
        {
            // Single quotes in the id literal are doubled, so o'k becomes 'o''k', while the table
            // name is quoted by the connection's scheme. The two statements are joined by a
            // newline.
            string objectName = this.Parser.DatabaseObject;

            return
            string.Format("DELETE FROM _TOADLS.OBJECTTABLE WHERE id = '{0}';\nDROP TABLE IF EXISTS _TOADLS.{1};"
                , objectName.Replace("'", "''")
                , Connection.Scheme.Quote(Connection, this.Parser.DatabaseObject, true)
                );

        }

        public override bool InSchema
        {
            get
            {
                return false;
            }
        }
        public override string Description
        {
            get
            {
                return Name;
            }
        }
        /// <summary>
        /// References from this table to other tables are built as local storage TRLs on the same
        /// connection.
        /// </summary>
        protected override ITrl OtherTableTrl(string refLocation)
        {
            return new LocalStorageTrl(refLocation, this.Connection);
        }
    }
}
