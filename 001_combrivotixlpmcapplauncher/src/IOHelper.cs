/*
 * Creates and secures folders under the common application data root. GetRootFolder builds that
 * path and creates it with the everyone-read rule; GetUserFolder appends a user name to it.
 * CreateDirectoryWithUserSecurity and both UpdateUserFolderAcl overloads get their rules from
 * GetDirectorySecurity, which fills a DirectorySecurity from AccessRules and drops any rule that
 * cannot be added. Those rules are either supplied when a folder is created or merged into an
 * existing folder's ACL. removeAccessRuleForUser stops inheritance and replaces the built-in Users
 * group's access with read-only rights. GetAdminUsers intersects local Administrators group
 * members with enabled local accounts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.DirectoryServices;
using System.Management;

namespace com.brivotix.lpmc.app.launcher
{
    public static class IOHelper
    {
        public enum DirectoryMode
        {
            Roaming,
            Programdata
        }
        /// <summary>
        /// Relative to the common application data folder; GetRootFolder joins the two with a
        /// backslash.
        /// </summary>
        private const string RootFolder = @"Brivotix\Print Management Client";
        private const string PreFolder = @"Pre";
        private const string PostFolder = @"Post";
        private const string RoamingUsers = "RoamingUsers.xml";

        public enum Mode
        {
            /// <summary>
            /// deployment mode on windows active directory (AD)
            /// </summary>
            AD,
            /// <summary>
            /// deployment mode on windows active directory (AD-REST)
            /// </summary>
            Rest,
            /// <summary>
            /// deployment mode on saas for CII PRT work flow only
            /// </summary>
            Saas,
            /// <summary>
            /// deployment mode on all other work flow
            /// </summary>
            Premise,
            /// <summary>
            /// on direct mode without AD and all other work flow
            /// </summary>
            Direct
        }

        /// <summary>
        /// Creates a directory with an optional access rule applied on create
        /// </summary>
        /// <param name="directoryPath">Path to the directory</param>
        /// <param name="accessRule">Optional access rule to be applied on create (supports inheritance)</param>
        public static void CreateDirectory(string directoryPath,  FileSystemAccessRule accessRule = null)
        {
            //assumption: To create a sub directory the parent directory need to have the required privileges.
            if (!Directory.Exists(directoryPath))
            {
                // The rule is applied only when this call creates the folder. A folder that
                // already exists keeps its ACL unchanged.
                DirectoryInfo directoryInfo = Directory.CreateDirectory(directoryPath);

                // The rule is added to the ACL the new folder already has, including inherited
                // entries, rather than replacing it.
                if (accessRule != null)
                {
                    DirectorySecurity _ds = directoryInfo.GetAccessControl();

                    _ds.AddAccessRule(accessRule);

                    directoryInfo.SetAccessControl(_ds);
                }
            }
        }

        /// <summary>
        /// Example: with common application data at "C:\ProgramData", this returns
        /// "C:\ProgramData\" followed by RootFolder. The folder is created, with the everyone rule,
        /// only on the first call that finds it missing. Creation errors propagate to the caller.
        /// </summary>
        public static string GetRootFolder()
        {
                string rootPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\" + RootFolder;
                if (!Directory.Exists(rootPath))
                {
                    CreateDirectory(rootPath, AccessRules.FileSystemSecurityEveryone);
                }
                return rootPath;
        }

        /// <summary>
        /// Only builds the path and never creates the folder. If GetRootFolder throws, the
        /// exception is swallowed and string.Empty is returned.
        /// </summary>
        public static string GetUserFolder(string user)
        {
            string userFolder = string.Empty;
            try
            {
                    userFolder = GetRootFolder() + @"\" + user;
            }
            catch (Exception e1)
            {
            }
            return userFolder;
        }

        /// <summary>
        /// Example: "C:\ProgramData" gives "C:". A path with no colon gives IndexOf -1, so
        /// Substring(0, 0) returns an empty string.
        /// </summary>
        private static string GetSystemDrive()
        {
            string programDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            int indexOfColon = programDataPath.IndexOf(':');
            return programDataPath.Substring(0, indexOfColon + 1);
        }

        //assumption: To create a sub directory the parent directory need to have the required privileges.
        public static void CreateDirectoryWithUserSecurity(string directoryPath, string userName)
        {
            if (!Directory.Exists(directoryPath))
            {
                // The rules are supplied at creation time, so the new folder gets them in its
                // first ACL rather than through a later update.
                DirectorySecurity directorySecurity = GetDirectorySecurity(null, userName);
                Directory.CreateDirectory(directoryPath, directorySecurity);
            }
        }

        /// <summary>
        /// A missing file is a no-op, and delete errors such as a locked or read-only file are
        /// swallowed.
        /// </summary>
        public static void DeleteFile(string filePath)
        {
            if (File.Exists(filePath))
            {
                try
                {
                    File.Delete(filePath);
                }
                catch (Exception e1)
                {
                }
            }
        }

        public static void UpdateUserFolderAcl(string UserName)
        {
            try
            {
                // A null name passes this check. GetUserFolder then returns the root path followed
                // by a backslash, and only the SYSTEM and Administrators rules are applied.
                if (UserName != string.Empty)
                {
                    string folderName = GetUserFolder(UserName);
                    if (folderName != string.Empty && Directory.Exists(folderName))
                    {
                        // Reads back only the explicit rules, as account names, from a fresh
                        // descriptor. Rules whose identity could not be added in
                        // GetDirectorySecurity are therefore already gone.
                        var accessRules = GetDirectorySecurity(null, UserName).GetAccessRules(true, false, typeof(System.Security.Principal.NTAccount));
                        if (accessRules != null && accessRules.Count > 0)
                        {
                            var assignedFolder = new DirectoryInfo(folderName);
                            if (assignedFolder != null)
                            {
                                var access = assignedFolder.GetAccessControl();
                                if (access != null)
                                {
                                    // AddAccessRule merges each rule with any existing entry for
                                    // the same identity and type, so running this again does not
                                    // stack duplicate entries.
                                    foreach (FileSystemAccessRule rule in accessRules)
                                    {
                                        access.AddAccessRule(rule);
                                    }
                                    // Writes the merged ACL back. Any failure, such as missing
                                    // rights to change the ACL, is swallowed by the outer catch.
                                    Directory.SetAccessControl(folderName, access);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e1)
            {
            }
        }

        /// <summary>
        /// Returns true only for a non-empty path to an existing file without the ReadOnly
        /// attribute. A directory path returns false, because File.Exists is false for it.
        /// </summary>
        public static bool IsValidFile(string file)
        {
            bool isValid = false;
            if (!String.IsNullOrEmpty(file) && File.Exists(file))
            {
                isValid = ((File.GetAttributes(file) & FileAttributes.ReadOnly) != FileAttributes.ReadOnly);

            }
            return isValid;
        }
        /// <summary>
        /// With a null di it starts from an empty descriptor; otherwise it starts from the folder's
        /// current ACL. User rules from AccessRules are then added one at a time.
        /// </summary>
        public static DirectorySecurity GetDirectorySecurity(DirectoryInfo di, string userName)
        {
            DirectorySecurity ds;
            if (di == null)
            {
                ds = new DirectorySecurity();
            }
            else
            {
                ds = di.GetAccessControl();
            }

            //creating new directories with identities empty or unknown to the parent directory either throws a nag screen or a exception
            List<FileSystemAccessRule> accessRules = AccessRules.GetUserAccessRules(userName);
            foreach (FileSystemAccessRule rule in accessRules)
            {
                // Each rule is added in its own try, so an account name that cannot be mapped to a
                // SID is dropped without losing the other rules.
                try
                {
                    ds.AddAccessRule(rule);
                }
                catch (IdentityNotMappedException e)
                {
                    //sink
                }
                catch (System.SystemException e)
                {
                    //sink
                }
            }
            return ds;
        }

        /// <summary>
        /// Same flow as the single-name overload, but for several users on a given folder. A null
        /// list throws inside the try and is swallowed, so nothing changes.
        /// </summary>
        public static void UpdateUserFolderAcl(string folderName, List<string> UserNames)
        {
            try
            {
                if (UserNames.Count() != 0)
                {
                    if (folderName != string.Empty && Directory.Exists(folderName))
                    {
                        var accessRules = GetDirectorySecurity(null, UserNames).GetAccessRules(true, false, typeof(System.Security.Principal.NTAccount));
                        if (accessRules != null && accessRules.Count > 0)
                        {
                            var assignedFolder = new DirectoryInfo(folderName);
                            if (assignedFolder != null)
                            {
                                var access = assignedFolder.GetAccessControl();
                                if (access != null)
                                {
                                    foreach (FileSystemAccessRule rule in accessRules)
                                    {
                                        access.AddAccessRule(rule);
                                    }
                                    Directory.SetAccessControl(folderName, access);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e1)
            {
            }
        }
        /// <summary>
        /// List counterpart of the single-name GetDirectorySecurity, built from
        /// AccessRules.GetUserAccessRules(userNames).
        /// </summary>
        public static DirectorySecurity GetDirectorySecurity(DirectoryInfo di, List<string> userNames)
        {
            DirectorySecurity ds;
            if (di == null)
            {
                ds = new DirectorySecurity();
            }
            else
            {
                ds = di.GetAccessControl();
            }

            //creating new directories with identities empty or unknown to the parent directory either throws a nag screen or a exception
            List<FileSystemAccessRule> accessRules = AccessRules.GetUserAccessRules(userNames);
            foreach (FileSystemAccessRule rule in accessRules)
            {
                try
                {
                    ds.AddAccessRule(rule);
                }
                catch (IdentityNotMappedException e)
                {
                    //sink
                }
                catch (System.SystemException e)
                {
                    //sink
                }
            }
            return ds;
        }
        //remove access for "users" user.
        public static void removeAccessRuleForUser(string folderName)
        {
            try
            {
                DirectoryInfo dInfo = new DirectoryInfo(folderName);
                DirectorySecurity dSecurity = dInfo.GetAccessControl();

                // Blocks inheritance from the parent and copies the inherited entries in as
                // explicit ones. Inherited entries cannot be removed from this folder, but
                // explicit copies can.
                dSecurity.SetAccessRuleProtection(true, true);



                // The ACL must be written and read back so that the copied entries appear among
                // the explicit rules enumerated below.
                dInfo.SetAccessControl(dSecurity);

                dSecurity = dInfo.GetAccessControl();

                SecurityIdentifier si = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                // GetAccessRules returns a separate collection, so removing rules from dSecurity
                // while iterating it is allowed. The == comparison between identity references
                // compares SID values.
                foreach (FileSystemAccessRule FSAR in dSecurity.GetAccessRules(true, false, typeof(SecurityIdentifier)))
                {
                    if (FSAR.IdentityReference == si)
                    {
                        dSecurity.RemoveAccessRule(FSAR);
                    }
                }

                /* new access rule */
                FileSystemAccessRule toCreate = new FileSystemAccessRule(
                        si,
                        FileSystemRights.ReadData
                        | FileSystemRights.ReadExtendedAttributes
                        | FileSystemRights.ReadAttributes
                        | FileSystemRights.ReadPermissions
                        | FileSystemRights.Synchronize,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow);

                // The replacement grants read data, extended attributes, attributes, permissions
                // and synchronize, inherited by subfolders and files. If anything here throws, the
                // error is swallowed. The folder may then keep the protection set earlier while
                // the Users entries stay as they were.
                dSecurity.AddAccessRule(toCreate);
                dInfo.SetAccessControl(dSecurity);
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Returns the local account names that are both in the local administrators group and
        /// enabled with status OK. Exceptions from ADSI or WMI are not caught here and reach the
        /// caller.
        /// </summary>
        public static List<string> GetAdminUsers()
        {
            List<string> localAdminInfo = new List<string>();
            // This using statement has no braces, so the foreach below is its body and the entry
            // is disposed after the loop.
            using (DirectoryEntry localMachine = new DirectoryEntry("WinNT://" + Environment.MachineName))

            foreach (object groupMember in (System.Collections.IEnumerable)localMachine.Children.Find("administrators", "group").Invoke("members", null))
            {
                using (DirectoryEntry memberEntry = new DirectoryEntry(groupMember))
                {
                    Console.WriteLine("member name {0} ", memberEntry.Name.ToString());
                    // Only the bare member name is stored. A domain member that shares a local
                    // account's name will therefore also match in the intersection.
                    localAdminInfo.Add(memberEntry.Name);
                }
            }

            List<string> localuserInfo = new List<string>();
            using (var seacher = new ManagementObjectSearcher("SELECT * FROM Win32_UserAccount where LocalAccount = true and Status = 'OK'"))
            {
                using (var users = seacher.Get())
                {
                    foreach (ManagementObject user in users)
                    {
                        localuserInfo.Add(user["Name"].ToString());
                        Console.WriteLine("User name: {0}, Full Name: {1}, AccountType: {2}, SIDType: {3},Status: {4},Domain: {5}", user["Name"].ToString(), user["FullName"].ToString(), user["AccountType"], user["SIDType"], user["Status"], user["Domain"]);
                    }
                }
            }

            // Intersect compares strings exactly, case-sensitively, and yields each name once, in
            // the order of localuserInfo.
            var res = localuserInfo.Intersect(localAdminInfo);

            foreach (var item in res)
            {
                Console.WriteLine(item);
            }

            return res.ToList();
        }
    }
}
