/*
 * Tests of the plug-in's host-facing parts: code insight dialects, product identity, and the
 * settings page for the data folder. The dialects must keep the four template includes while
 * analytics stays unlicensed and mysql.func is empty, and the hetero dialect unquotes names only
 * for cross connections. Each settings test builds a fresh page through Page, which resets the two
 * folder settings first, and counts ConfirmationForm.Shown to see whether the restart notice was
 * raised. The browse test closes its modal dialog from a timer.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Quest.Toad.CodeInsight;
using Quest.Toad.Gui.Confirmations;
using Quest.Toad.LocalDB;
using Quest.Toad.LocalDB.Settings;
using Quest.Toad.Map;
using Quest.Toad.MySQL;
using Quest.Toad.Util;
using Xunit;

namespace Tests
{
    public class HostPartsTests
    {
        /// <summary>
        /// Each include as its type then its name, e.g. "INCLUDE KEYWORD".
        /// </summary>
        private static string[] Includes(LanguageDialect dialect) { return dialect.Includes.Select(i => i.Type + " " + i.Name).ToArray(); }

        [Fact]
        public void DialectsKeepTheTemplateIncludesWithoutAnalytics()
        {
            LocalDBConnection local = Hub.Local, cross = Hub.Cross();
            string[] template = { "INCLUDE KEYWORD", "INCLUDE FUNCTION", "Column FUNCTION", "Column TABLE" };
            Assert.IsType<LocalDBLanguageDialect>(local.Scheme.CodeInsight(local));
            // The local scheme returns one shared dialect object whichever connection asks.
            Assert.Same(local.Scheme.CodeInsight(local), local.Scheme.CodeInsight(cross));
            Assert.Equal(template, Includes(local.Scheme.CodeInsight(local)));
            HeteroLocalDBLanguageDialect hetero = (HeteroLocalDBLanguageDialect)cross.Scheme.CodeInsight(cross);
            Assert.Equal(template, Includes(hetero));
            Assert.False(MapValidation.AnalyticsLicensed);
            Assert.Equal(0L, Hub.Scalar("SELECT COUNT(*) FROM mysql.func"));

            // Back-quotes are removed only for the cross connection; local and plain MySQL
            // connections keep them.
            Assert.Equal("a b", hetero.ObjectName(cross, "`a b`"));
            Assert.Equal("`a b`", hetero.ObjectName(local, "`a b`"));
            Assert.Equal("`a b`", hetero.ObjectName(new MySQLConnection(new MySQLProvider(), new MySqlConnectMediator()), "`a b`"));
        }

        [Fact]
        public void IdentityGivesDataFolderAndFacilities()
        {
            ProductIdentity identity = ProductIdentity.Instance;
            string home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // Even with XDG_DATA_HOME pointed at a new temp path, the data folder stays under
            // LocalApplicationData; copying data files throws, yet the folder exists afterwards,
            // and the variable is restored before the facility checks.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            string folder = identity.InternalDatabaseDataDirectory;
            Assert.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), folder);
            Assert.Throws<PlatformNotSupportedException>(() => identity.CopyInternalDatabaseDataFiles());
            Assert.True(Directory.Exists(folder));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            // Only HUBProvider and ODBCProvider give one facility each; any other name, or none,
            // gives null.
            Assert.Equal("MySQL", identity.GetProductSpecificFacilitys("HUBProvider").Single().Name);
            Assert.Equal("MariaDB Unicode", identity.GetProductSpecificFacilitys("ODBCProvider").Single().Name);
            Assert.Null(identity.GetProductSpecificFacilitys("Other"));
            Assert.Null(identity.GetProductSpecificFacilitys());
        }

        private static LocalDBConfigControl Page(string setting, out Control folder)
        {
            // Both settings are reset so each page starts alike; the folder control is found by
            // name anywhere in the page's control tree.
            Global.Settings.DataHubDataFolder = setting;
            Global.Settings.NewDataHubDataFolder = null;
            LocalDBConfigControl page = new LocalDBConfigControl();
            folder = page.Controls.Find("buttonEditLocalDBFolder", true).Single();
            return page;
        }

        [Fact]
        public void SettingsPageShowsTheFolderAndSavesOnlyAChange()
        {
            Control folder;
            Example.Start.LoadPlugIn();
            // An empty or null stored folder shows the default data directory, and saving such a
            // page records the default as the new folder.
            Page("", out folder);
            Assert.Equal(ProductIdentity.Instance.InternalDatabaseDataDirectory, folder.Text);
            Page(null, out folder).SaveConfig();
            Assert.Equal(ProductIdentity.Instance.InternalDatabaseDataDirectory, Global.Settings.NewDataHubDataFolder);

            LocalDBConfigControl page = Page("/data/Hub", out folder);
            Assert.Equal("/data/Hub", folder.Text);
            Assert.NotEmpty(page.Controls.Find("labelControl1", true).Single().Text);
            int shown = ConfirmationForm.Shown.Count;
            // A folder differing only in case counts as unchanged: nothing is recorded and no
            // confirmation is shown.
            folder.Text = "/DATA/hub";
            page.SaveConfig();
            Assert.Null(Global.Settings.NewDataHubDataFolder);
            Assert.Equal(shown, ConfirmationForm.Shown.Count);

            // A real change is stored only as the new folder, the current one stays, and the
            // restart notice is shown.
            folder.Text = "/data/other";
            page.SaveConfig();
            Assert.Equal("/data/other", Global.Settings.NewDataHubDataFolder);
            Assert.Equal("/data/Hub", Global.Settings.DataHubDataFolder);
            Assert.Equal("You must restart the Local Storage connection to make this change.", ConfirmationForm.Shown.Last());
        }

        [Fact]
        public void CancelledBrowseKeepsTheFolder()
        {
            Control folder;
            Page("/tmp", out folder);
            int closed = 0;
            // Clicking browse opens a modal dialog and blocks; this WinForms timer still ticks on
            // the dialog's message loop, cancels each open modal form and counts it, so exactly
            // one dialog must have opened.
            Timer close = new Timer { Interval = 500 };
            close.Tick += delegate
            {
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray())
                {
                    dialog.DialogResult = DialogResult.Cancel;
                    closed++;
                }
            };
            close.Start();
            folder.Controls.OfType<Button>().Single().PerformClick();
            close.Stop();
            Assert.Equal(1, closed);
            Assert.Equal("/tmp", folder.Text);
        }
    }
}
