// Stand-in for the framework's System.DirectoryServices, of which the launcher reads a local
// group's members through ADSI's WinNT provider: only the members that it calls, with this
// machine's groups and their members from /etc/group.
using System.IO;
using System.Linq;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        private readonly string[] members;

        public DirectoryEntry(string path)
        {
            Name = path.Substring(path.LastIndexOf('/') + 1);
        }

        /// <summary>Wraps a member that Invoke("members") gave: its name.</summary>
        public DirectoryEntry(object adsObject)
        {
            Name = (string)adsObject;
        }

        internal DirectoryEntry(string name, string[] members)
        {
            Name = name;
            this.members = members;
        }

        public string Name { get; private set; }

        public DirectoryEntries Children
        {
            get { return new DirectoryEntries(); }
        }

        public object Invoke(string methodName, params object[] args)
        {
            if (members == null || !"members".Equals(methodName, StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("Unknown name: " + methodName);
            }
            // Gives the member names as strings, whereas the real Invoke("members") yields ADSI
            // COM objects for the members.
            return members;
        }

        public void Dispose()
        {
        }
    }

    public class DirectoryEntries
    {
        internal DirectoryEntries()
        {
        }

        public DirectoryEntry Find(string name, string schemaClassName)
        {
            if (!"group".Equals(schemaClassName, StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("Unknown class: " + schemaClassName);
            }
            string[] group = File.ReadAllLines("/etc/group").Select(line => line.Split(':'))
                .FirstOrDefault(fields => fields.Length >= 4 && fields[0].Equals(name, StringComparison.OrdinalIgnoreCase));
            if (group == null)
            {
                throw new InvalidOperationException("The group name could not be found: " + name);
            }
            return new DirectoryEntry(group[0], group[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
