/*
 * Builds Windows access-control rules for folders and mutexes. Two shared static rules give the
 * world SID read-and-execute on files and full control of mutexes. GetUserAccessRules grants full
 * control to SYSTEM, Administrators, the machine-local account and any matching domain-qualified
 * accounts. GetDomainUsers finds those accounts through a chain of lookups: owners of running
 * service processes, then the per-user Volatile Environment registry keys, then the WMI console
 * user, then this process's own domain. Each lookup runs only when the previous one returned
 * nothing. The results are then filtered down to entries whose part after the backslash equals the
 * requested name, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;


namespace com.brivotix.lpmc.app.launcher
{
    public static class AccessRules
    {
        /// <summary>
        /// With ObjectInherit plus InheritOnly, this entry does not apply to the folder it is set
        /// on. It is inherited only by files created in that folder, and not by subfolders, because
        /// ContainerInherit is absent.
        /// </summary>
        private static FileSystemAccessRule everyone = new FileSystemAccessRule(
            new SecurityIdentifier(
            WellKnownSidType.WorldSid, null), 
            FileSystemRights.ReadAndExecute, 
            InheritanceFlags.ObjectInherit, 
            PropagationFlags.InheritOnly, 
            AccessControlType.Allow);

        /// <summary>
        /// Returns the same shared instance on every call. GetRootFolder passes it to
        /// CreateDirectory when the root folder is first created.
        /// </summary>
        public static FileSystemAccessRule FileSystemSecurityEveryone
        {
            get { return everyone; }
        }

        /// <summary>
        /// Full control for the world SID lets processes running under any account open, wait on
        /// and release a mutex secured with this rule.
        /// </summary>
        private static MutexAccessRule mutexAccessEveryone =
            new MutexAccessRule(
            new SecurityIdentifier(
            WellKnownSidType.WorldSid, null),
            MutexRights.FullControl,
            AccessControlType.Allow);

        public static MutexAccessRule MutexSecurityEveryone
        {
            get { return mutexAccessEveryone; }
        }

        /// <summary>
        /// Returns List of FileSystemAccessRules that were created using usernames 
        /// This will include local user account and any domain user account associate with username
        /// </summary>
        /// <param name="userName">username</param>
        /// <returns>List of FileSystemAccessRule</returns>
        public static List<FileSystemAccessRule> GetUserAccessRules(string userName)
        {
            // SYSTEM and Administrators are always added first, so the result is never empty, even
            // for a null or empty user name. Identities given as strings are only resolved to SIDs
            // when the rule is added to a security object; an unknown name fails at that point.
            List<FileSystemAccessRule> rules = new List<FileSystemAccessRule> {
                new FileSystemAccessRule(
                    @"SYSTEM", 
                    FileSystemRights.FullControl, 
                    InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, 
                    PropagationFlags.None,
                    AccessControlType.Allow),
                new FileSystemAccessRule(
                    @"Administrators", 
                    FileSystemRights.FullControl, 
                    InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, 
                    PropagationFlags.None,
                    AccessControlType.Allow),
            };
            // A null or empty name stops here, and only the two built-in rules are returned.
            if (userName != null && userName != string.Empty)
            {
                rules.Add(new FileSystemAccessRule(
                        Environment.MachineName + @"\" + userName,
                        FileSystemRights.FullControl,
                        InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow));

                // GetDomainUsers returns only accounts whose name part matches userName, so each
                // rule added below refers to the same person under a domain qualifier.
                List<string> domainUsers = GetDomainUsers(userName);
                foreach (string domainUser in domainUsers)
                {
                    // Defensive skip, so no rule is built with an empty identity.
                    if (!string.IsNullOrEmpty(domainUser))
                    {
                        rules.Add(
                        new FileSystemAccessRule(
                            domainUser,
                            FileSystemRights.FullControl,
                            InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                            PropagationFlags.None,
                            AccessControlType.Allow));
                    }
                }
            }
            return rules;
        }

        /// <summary>
        /// Same rules as the single-name overload, applied to each name in turn. Nothing is
        /// de-duplicated, so a repeated name adds its rules twice. The list itself must not be
        /// null, because the foreach would throw.
        /// </summary>
        public static List<FileSystemAccessRule> GetUserAccessRules(List<string> userNames)
        {
            List<FileSystemAccessRule> rules = new List<FileSystemAccessRule> {
                new FileSystemAccessRule(
                    @"SYSTEM", 
                    FileSystemRights.FullControl, 
                    InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, 
                    PropagationFlags.None,
                    AccessControlType.Allow),
                new FileSystemAccessRule(
                    @"Administrators", 
                    FileSystemRights.FullControl, 
                    InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, 
                    PropagationFlags.None,
                    AccessControlType.Allow),
            };
            foreach (string userName in userNames)
            {
                if (userName != null && userName != string.Empty)
                {
                    rules.Add(new FileSystemAccessRule(
                            Environment.MachineName + @"\" + userName,
                            FileSystemRights.FullControl,
                            InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                            PropagationFlags.None,
                            AccessControlType.Allow));

                    List<string> domainUsers = GetDomainUsers(userName);
                    foreach (string domainUser in domainUsers)
                    {
                        if (!string.IsNullOrEmpty(domainUser))
                        {
                            rules.Add(
                            new FileSystemAccessRule(
                                domainUser,
                                FileSystemRights.FullControl,
                                InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                                PropagationFlags.None,
                                AccessControlType.Allow));
                        }
                    }
                }
            }
            return rules;
        }

        /// <summary>
        /// Tries each source only when all earlier sources returned no entries. A source that
        /// returns accounts, none of which match, still stops the chain. In that case the filter at
        /// the end leaves the result empty.
        /// </summary>
        private static List<string> GetDomainUsers(string userName)
        {
            List<string>  users = new List<string>();
            if((userName != null) && (userName.Length > 0))
            {
                List<string> domainUsers = GetDomainUsersUsingWin32();
                // The service-process lookup returns the owners of those processes whatever their
                // names; the matching happens in the loop below.
                if (domainUsers.Count == 0)
                {
                    //if win32 process approach fails, fallback to Microsoft.Win32.Registry approach
                    domainUsers = GetDomainUserFromAllRegistryUsers(userName);
                }
                if (domainUsers.Count == 0)
                {
                    //if Microsoft.Win32.Registry fails, fallback to Management Object approach
                    domainUsers.Add(GetDomainUserFromManagementObject(userName));
                    // GetDomainUserFromManagementObject returns an empty string when nothing
                    // matches. Removing it restores a count of zero, so the last fallback still
                    // runs.
                    domainUsers.Remove(string.Empty); //an empty result is no match
                }
                if (domainUsers.Count == 0)
                { 
                    //if all other methods fails just go back to local machine user
                    domainUsers.Add(Environment.UserDomainName + @"\" + userName);
                }
                //find users that matching the userName and add them to return list
                foreach(string domainUser in domainUsers)
                {
                    string coreDomainUser = domainUser;
                    int slashIndex = coreDomainUser.IndexOf("\\");
                    if(slashIndex != -1) //remove everything before user
                    {
                        coreDomainUser = coreDomainUser.Remove(0, slashIndex+1);
                        if (coreDomainUser.Length > 0 && coreDomainUser.ToLower().CompareTo(userName.ToLower()) == 0)
                        {
                            users.Add(domainUser);
                        }
                    }
                }
            }
            return users;
        }

        /// <summary>
        /// Reads the console user from WMI Win32_ComputerSystem, normally as DOMAIN\name. It
        /// returns that string only when the name part equals userName ignoring case. In every
        /// other case, including any WMI exception, it returns string.Empty.
        /// </summary>
        private static string GetDomainUserFromManagementObject(string userName)
        {
            string domainUser = string.Empty;
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem")) //reads actual current logged in user
                {
                    using (ManagementObjectCollection matches = searcher.Get())
                    {
                        // When no user is logged on at the console, UserName is null, and the
                        // empty default is returned.
                        if (matches != null && matches.Count > 0)//return for none active user sessions
                        {
                            using (ManagementObject mObject = matches.Cast<ManagementObject>().First())
                            {
                                var value = mObject["UserName"];
                                if (value != null)
                                {
                                    domainUser = value.ToString();
                                    string checkUsername = PullUserStringFromDomainUserString(domainUser);
                                    if (checkUsername.ToLower() != userName.ToLower())
                                    {
                                        domainUser = string.Empty;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }
            return domainUser;
        }

        //comman logic to many parse username string from domainUserString
        private static string PullUserStringFromDomainUserString(string domainUser)
        {
            string pulledUserName = domainUser;
            int slashIndex = pulledUserName.IndexOf("\\");
            if (slashIndex != -1) //remove everything before user
            {
                pulledUserName = pulledUserName.Remove(0, slashIndex + 1);
            }
            else
            {
                //remove everything after any leading @ domain symbols EX: username@usdomain
                slashIndex = pulledUserName.IndexOf("@");
                if (slashIndex != -1)
                {
                    pulledUserName = pulledUserName.Remove(slashIndex);
                }
            }
            return pulledUserName;
        }

        /// <summary>
        /// Collects the non-empty owner names, as given by ProcessManager.GetProcessUser, of
        /// processes found by that name. An exception ends the scan but keeps the names already
        /// gathered.
        /// </summary>
        private static List<string> GetDomainUsersUsingWin32()
        {
            List<string> users = new List<string>();
            try
            {
                //LPMC service process is always run as a system user
                Process[] lpmcProcesses = Process.GetProcessesByName("lpmc-universal-service.exe"); 
                foreach (Process p in lpmcProcesses)
                {
                    string processOwnerDomainUser = ProcessManager.GetProcessUser(p);
                    if(processOwnerDomainUser != null && processOwnerDomainUser != string.Empty)
                    {
                        users.Add(processOwnerDomainUser);
                    }
                }
            }
            catch (Exception e)
            {
            }
            return users;
        }

        //mask all but DOMAIN of username that may contain PII data
        private static string FilterUsernameDisplayDomain(string username)
        {
            string filteredUsername = username;
            if (filteredUsername != null && filteredUsername != string.Empty)
            {
                try
                {
                    int slashIndex = filteredUsername.IndexOf("\\");
                    if (slashIndex > -1 && filteredUsername.Length - slashIndex > 1)
                    {
                        filteredUsername = filteredUsername.Substring(0, slashIndex + 1) + "[filtered]";
                    }
                }
                catch (Exception e)
                {
                }
            }
            else
            {
                filteredUsername = "Process owner username is Null or Empty";
            }
            return filteredUsername;
        }

        //brute force method of just reading all user currently logged into the machine
        private static List<string> GetDomainUserFromAllRegistryUsers(string userName)
        {
            // Each HKEY_USERS subkey is one loaded user hive. The Volatile Environment key exists
            // only for profiles with an interactive logon. Any registry exception ends the scan
            // but keeps the matches found so far.
            List<string> users = new List<string>();
            try
            {
                foreach (string s in Microsoft.Win32.Registry.Users.GetSubKeyNames())
                {
                    string path = @"HKEY_USERS\" + s + @"\Volatile Environment\";

                    object value = Registry.GetValue(path, "USERNAME", string.Empty);
                    // Registry.GetValue returns null when the key itself is missing. It returns
                    // the string.Empty default when the key exists but the value does not.
                    if (value != null) //indicates active user profile
                    {
                        string username = value.ToString();
                        //bring it all together username match with domain included to use for ACL rules
                        if (username.ToLower().CompareTo(userName.ToLower()) == 0)
                        {
                            object usedDomain = Registry.GetValue(path, "USERDOMAIN", string.Empty);
                            if (usedDomain != null)
                            {
                                // A domain equal to the machine name is skipped, because
                                // GetUserAccessRules already adds that MACHINE\name rule itself.
                                if (usedDomain.ToString().ToLower().CompareTo(Environment.MachineName.ToLower()) != 0)
                                {
                                    string activeDomainUser = usedDomain.ToString() + @"\" + value.ToString();
                                    users.Add(activeDomainUser);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }
            return users;
        }
    }
}
