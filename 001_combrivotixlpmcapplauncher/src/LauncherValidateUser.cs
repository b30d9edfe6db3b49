namespace com.brivotix.lpmc.app.launcher
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Reports a user as valid only when a process outside the system accounts runs under that
    /// name; prints nothing otherwise, so silence means not valid.
    /// </summary>
    public class LauncherValidateUser : ILauncher
    {
        public LauncherValidateUser()
        {

        }

        public void launch(string username, string appArgs)
        {
            var processes = ProcessManager.GetProcessNotSystemOwned(ProcessManager.GetRunningProcessOnUserSessions());
            List<string> remoteUsers = new List<string>();
            RemoteUserEnumerator.ListUsers(Environment.MachineName, ref remoteUsers);

            foreach (var process in processes)
            {
                // Compares the bare account name without domain and ignoring case, so
                // "DOMAIN\Alice" matches "alice".
                if (ProcessManager.StripDomainFromUsername(ProcessManager.GetProcessUser(process))
                        .Equals(username,StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine("User {0} is Valid", username);
                    // One match is enough; further processes of the same user are not checked.
                    break;
                }
            }
        }
    }
}
