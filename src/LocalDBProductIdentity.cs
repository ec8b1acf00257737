/*
 * Places the hub's writable data in a folder under the user's local application data, seeds it on
 * first use from the DataHub folder beside the application, and maps provider keywords to
 * registered facilities. The copy step creates the base folder and then its conf and data
 * subfolders, granting the built-in Users group Modify rights on each folder it creates. Default
 * files are copied only into a subfolder that did not exist before, so an existing conf or data
 * folder is left as it is, even when it is empty.
 */
using System;
using System.Collections.Generic;
using Quest.Toad.Map;
using System.Security.AccessControl;
using System.Security.Principal;
using Quest.Toad.Processing;
using System.IO;
using Quest.Toad.Util;

namespace Quest.Toad.LocalDB
{
    public class LocalDBProductIdentity : ProductIdentity
    {
        public override string InternalDatabaseDataDirectory
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Northwind Labs\\Toad for Data Analysts Hub Data");
            }
        }

        public override void CopyInternalDatabaseDataFiles()
        {
            // The Busy object is disposed when the block exits, including when creating, securing
            // or copying throws.
            using (new Busy())
            {
                bool changed;

                string ldDataDir = Instance.InternalDatabaseDataDirectory;
                // Built-in Users group SID; a built-in group needs no domain SID, so null is
                // passed.
                SecurityIdentifier allId = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

                if (!Directory.Exists(ldDataDir))
                {
                    DirectoryInfo dirInfo = Directory.CreateDirectory(ldDataDir);
                    DirectorySecurity security = dirInfo.GetAccessControl();
                    // No inheritance flags are set, so this rule covers the base folder itself and
                    // is not passed to its contents.
                    FileSystemAccessRule rule = new FileSystemAccessRule(
                        allId,
                        FileSystemRights.Modify, AccessControlType.Allow);

                    security.ModifyAccessRule(AccessControlModification.Add, rule, out changed);
                    dirInfo.SetAccessControl(security);
                }

                string ldAppDir = Path.Combine(Global.ApplicationDirectory, "DataHub");

                string ldConfigDir = Path.Combine(ldDataDir, "conf");
                if (!Directory.Exists(ldConfigDir))
                {
                    DirectoryInfo dirInfo = Directory.CreateDirectory(ldConfigDir);
                    DirectorySecurity security = dirInfo.GetAccessControl();

                    // The rule is inheritable by subfolders and files but InheritOnly, so Modify
                    // reaches whatever is created under conf while conf itself gets nothing from
                    // it.
                    FileSystemAccessRule rule = new FileSystemAccessRule(
                        allId,
                        FileSystemRights.Modify, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly, AccessControlType.Allow);

                    security.ModifyAccessRule(AccessControlModification.Add, rule, out changed);
                    dirInfo.SetAccessControl(security);
                    
                    FolderUtils.CopyFolder(Path.Combine(ldAppDir, "conf"), ldConfigDir);
                }

                string ldDataSourceDir = Path.Combine(ldDataDir, "data");
                if (!Directory.Exists(ldDataSourceDir))
                {
                    DirectoryInfo dirInfo = Directory.CreateDirectory(ldDataSourceDir);
                    DirectorySecurity security = dirInfo.GetAccessControl();

                    // Same inheritable rule as for conf, followed by copying the default data
                    // files.
                    FileSystemAccessRule rule = new FileSystemAccessRule(
                        allId,
                        FileSystemRights.Modify, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly, AccessControlType.Allow);

                    security.ModifyAccessRule(AccessControlModification.Add, rule, out changed);
                    dirInfo.SetAccessControl(security);
                    
                    FolderUtils.CopyFolder(Path.Combine(ldAppDir, "data"), ldDataSourceDir);
                }
            }
        }

        public override IEnumerable<Facility> GetProductSpecificFacilitys(params object[] parameters)
        {
            // Only the ToString text of the first parameter is checked: HUBProvider yields the
            // database providers and ODBCProvider the supported ODBC drivers. No parameters, or
            // any other value, returns null rather than an empty sequence, so callers must check
            // for null.
            if (parameters.Length > 0)
            {
                if (parameters[0].ToString().Equals("HUBProvider"))
                {
                    return FacilityFactory.GetFacilities("Database:Local Storage/DatabaseProvider");
                }
                else
                {
                    if (parameters[0].ToString().Equals("ODBCProvider"))
                    {
                        return FacilityFactory.GetFacilities("Database:Local Storage/SupportedODBCDriver");
                    }
                }
            }

            return null;
        }
    }
}
