/*
 * Lists the tables held in local storage by querying the _ToadLS object table, and turns each
 * result row into a LocalStorageTrl child. Init registers the query text for the MySQL dialect on
 * the shared Sql object, which every list instance then points at. The class also supplies the
 * node icon and two optional columns, creation date and last access date.
 */
using System.Collections.Generic;
using System.Text;
using Quest.Toad.Trl;
using Quest.Toad.Db;
using Quest.Toad.Util;
using Quest.FastData;
using Quest.Toad.LocalDB.Trl;

namespace Quest.Toad.LocalDB.Trl
{
    public class LocalStorageListTrl : FilteredSqlTrl, ITrlImages, ITrlType, ITrlExtraColumnsAvailable
    {
        private static Sql localStorageList
            = new Sql(typeof(LocalStorageListTrl), "localStorageList", "Local Storage List");

        public static void Init()
        {
            localStorageList.Add(
                "SELECT {{Count(Start)}} id, description {{Count(End)}} FROM _ToadLS.OBJECTTABLE {{Count(Start)}} ORDER BY id {{Count(End)}}", "MySQL", "5.0.3");
        }

        public LocalStorageListTrl(string trl, IConnection connection)
            : base(trl, connection)
        {
            this.Sql = localStorageList;
        }

        public override string Name
        {
            get
            {
                return Global.GetString(typeof(LocalStorageListTrl), "Local Storage");
            }
        }

        #region ITrlImages Members

        public int ImageIndex
        {
            get
            {
                return 111;
            }
        }

        public int SelectedImageIndex
        {
            get
            {
                // Reuses the normal index, so the node looks the same when it is selected.
                return ImageIndex;
            }
        }

        public int StateImageIndex
        {
            get
            {
                return -1;
            }
        }

        #endregion

        #region ITrl Members

        public bool InSchema
        {
            get
            {
                return false;
            }
        }

        public string ParentDescription
        {
            get
            {
                return null;
            }
        }

        public string SubFolder
        {
            get { return null; }
        }


        #endregion

        protected override ITrl CreateTrl(Quest.FastData.FastRow row)
        {
            // The first column becomes the object name under the fixed _ToadLS schema and the
            // second becomes the description. The description, with a leading space, is stored as
            // the only extra part, which matches the one-extra-part case that LocalDBScheme routes
            // to LocalStorageTrl.
            TrlParser parser = new TrlParser(this);
            parser.Schema = "_ToadLS";
            parser.DatabaseObject = row[0].ToString();
            string description = row[1].ToString();
            parser.Extra = new string[]{string.Format(" {0}", description)};
            LocalStorageTrl trl = new LocalStorageTrl(ImageIndex, parser.Trl, description, Connection);

            return trl;
        }

        #region ITrlExtraColumnsAvailable Members

        public List<TrlExtraColumn> ExtraColumnsAvailable
        {
            get
            {
                // A new list is built on every read. Access Date is the only column given true as
                // its third argument.
                return new List<TrlExtraColumn>(new TrlExtraColumn[]
                {
                    new SimpleExtraColumn("Creation Date", "created", false),
                    new SimpleExtraColumn("Access Date", "lastaccess", true)
                });
            }
        }

        #endregion
    }
}
