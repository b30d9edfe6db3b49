using System;
using System.IO;
using System.Linq;
using com.brivotix.lpmc.app.launcher;
using Xunit;

namespace Tests
{
    /// <summary>The launcher's helpers, called as a caller of the launcher's assembly calls them.</summary>
    public class IOHelperTests
    {
        [Fact]
        public void AdminUsersAreTheAdministratorsMembersWithAnAccount()
        {
            string groups = File.ReadAllText("/etc/group");
            File.AppendAllText("/etc/group", "administrators:x:4242:nobody,no-such-account\n");
            try
            {
                Assert.Equal(new[] { "nobody" }, IOHelper.GetAdminUsers());
            }
            finally
            {
                File.WriteAllText("/etc/group", groups);
            }
        }

        [Fact]
        public void AUserWithNoDomainAccountFoundGetsTheCurrentDomainsOne()
        {
            Assert.Equal(new[] { "SYSTEM", "Administrators", Environment.MachineName + @"\alice", Environment.UserDomainName + @"\alice" },
                AccessRules.GetUserAccessRules("alice").Select(rule => rule.IdentityReference.Value));
        }

        [Fact]
        public void UserFoldersAreMadeAndFilesChecked()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "nobody");
            IOHelper.CreateDirectoryWithUserSecurity(folder, "nobody");
            Assert.True(Directory.Exists(folder));

            string file = Path.Combine(folder, "RoamingUsers.xml");
            File.WriteAllText(file, "");
            Assert.True(IOHelper.IsValidFile(file));
            File.SetAttributes(file, FileAttributes.ReadOnly);
            Assert.False(IOHelper.IsValidFile(file));
        }
    }
}
