/*
 * Supplies the local storage variant of the MySQL scheme. It routes TRL strings to local storage
 * TRL classes, builds a code-insight dialect once, and refreshes local storage tables. Refresh
 * work runs on a separate thread over an array of TRLs and reports failures through the
 * notification manager. The idle handler enables the refresh action only when every selected local
 * TABLE object can be refreshed, and it reads that answer through the auxiliary cache.
 */
using System;
using System.Threading;
using Quest.Toad.Trl;
using Quest.Toad.Db;
using Quest.Toad.MySQL;
using Quest.Toad.MySQL.Trl;
using System.Xml;
using System.IO;
using Quest.Toad.LocalDB.Trl;
using Quest.Toad.Plugin;
using Quest.Toad.Notification;
using Quest.Toad.LocalDB.Mapping;
using DevExpress.XtraBars;
using Quest.Toad.ActionManagement;
using Quest.Toad.LocalStorage;
using Quest.Toad.Cache;
using Quest.Toad.Util;

namespace Quest.Toad.LocalDB
{
    public class LocalDBScheme : MySQLScheme
    {
        #region ITrlScheme Members
        public const string DatabaseAllType="DATABASEALL";
        private CodeInsight.LanguageDialect codeInsight;

        public override ITrl ImplementTrl(string trl, IConnection conn)
        {
            // No type gives the type list. DATABASE without a schema lists databases, and with a
            // schema but no object gives one database. DATABASEALL without a schema lists all
            // databases. LOCAL without a schema lists local storage, with exactly one extra part
            // gives one entry, and otherwise returns null. Other DATABASE and DATABASEALL cases
            // fall through to the MySQL scheme.
            TrlParser reader = new TrlParser(trl);
            if (reader.Type == null)
            {
                return new LocalDBTypeListTrl(trl, conn);
            }
            else if (reader.Type == "DATABASE")
            {
                if (reader.Schema == null)
                {
                    return new LocalDBDatabaseListTrl(trl, conn);
                }
                else if(reader.DatabaseObject == null)
                {
                    return new LocalDBDatabaseTrl(trl, conn);
                }
            }
            else if (reader.Type == DatabaseAllType)
            {
                if (reader.Schema == null)
                {
                    return new DatabaseListTrl(trl, conn);
                }
            }
            else if (reader.Type == "LOCAL")
            {
                if (reader.Schema == null)
                {
                    return new LocalStorageListTrl(trl, conn);
                }
                else if (reader.Extra != null && reader.Extra.Length == 1)
                {
                    return new LocalStorageTrl(trl, conn);
                }

                return null;
            }

            return base.ImplementTrl(trl, conn);
        }

        public override CodeInsight.LanguageDialect CodeInsight(IConnection conn)
        {
            // The dialect is loaded once per scheme instance from the default insight template and
            // is returned for every connection.
            if (this.codeInsight == null)
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(Path.Combine(Global.ApplicationDirectory, @"Templates\Insight\Default.xml"));
                this.codeInsight = new LocalDBLanguageDialect(doc);
            }


            return this.codeInsight;
        }

        /// <summary>
        /// The TRL array arrives as the thread state. Only TABLE entries that name an object the
        /// provider can refresh are refreshed, and the first exception ends the whole loop before
        /// it is reported.
        /// </summary>
        private static ParameterizedThreadStart refreshObject = delegate(object state)
            {
                ITrl[] trls = (ITrl[])state;

                try
                {
                    foreach (ITrl trl in trls)
                    {
                        if (trl.Parser.Type == "TABLE" && trl.Parser.DatabaseObject != null
                            && LocalStorage.LocalStorage.Provider.CanRefreshObject(trl.Parser.Schema, trl.Parser.DatabaseObject))
                        {
                            LocalStorage.LocalStorage.Provider.RefreshObject(trl.Parser.Schema, trl.Parser.DatabaseObject);                             
                        }
                    }
                }
                catch (Exception e)
                {
                    NotificationManager.Exception(e, e);
                }
            };

        public static void RefreshObject(object sender, ITrl[] inTrls)
        {
            // Returns as soon as the thread starts, so the caller gets no completion signal.
            Thread t = Plugin.Plugin.CreateThread(refreshObject);
            t.Start(inTrls);
        }

        public static void RefreshObjectIdle(BarItem item)
        {
            UIActionEntry ui = UIActionEntry.GetUIActionEntry(item);
            // If the item has no UI action entry, its enabled state is left unchanged.
            if (ui != null)
            {
                ITrl[] trls = ui.UIInvocationPoint.GetDataTrls();

                // Other schemes and non-table selections are ignored. With two local tables where
                // one cannot refresh, the item is disabled. With no local tables selected,
                // atLeastOne stays false and the item is also disabled.
                bool atLeastOne = false;
                bool refresh = true;
                foreach (ITrl trl in trls)
                {
                    if (trl.Parser.Type == "TABLE"
                        && trl.Parser.DatabaseObject != null
                        && trl.Parser.Scheme == "localdb")
                    {
                        atLeastOne = true;
                        // The answer is read through the auxiliary cache under the Refresh key,
                        // with fetchCanRefresh passed as the function that asks the provider.
                        refresh &= (bool)AuxillaryCache.FetchAuxillaryCache(trl, 60, "Refresh", false, fetchCanRefresh, false);
                    }
                }

                refresh = refresh && atLeastOne;
                item.Enabled = refresh;
            }
        }

        private static object fetchCanRefresh(ITrl trl, string type)
        {
            return LocalStorage.LocalStorage.Provider.CanRefreshObject(trl.Parser.Schema, trl.Parser.DatabaseObject);
        }

        #endregion
    }
}
