// Stand-in for the framework's System.Management (WMI), which Mono does not implement: only the
// members that the launcher and the print queue tool call. The instances come from Providers.cs;
// a query is SELECT list FROM class [WHERE cond [AND cond]...], each cond a property, one of
// = != <> LIKE (with % and _) and a quoted string, a number, true or false.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public enum PutType
    {
        None,
        UpdateOnly,
        CreateOnly,
        UpdateOrCreate
    }

    public class PutOptions
    {
        public PutType Type { get; set; }
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            ClassName = path;
        }

        public string ClassName { get; private set; }
    }

    public class PropertyData
    {
        private readonly ManagementBaseObject owner;
        private readonly string name;

        internal PropertyData(ManagementBaseObject owner, string name)
        {
            this.owner = owner;
            this.name = name;
        }

        public object Value
        {
            get { return owner[name]; }
            set { owner[name] = value; }
        }
    }

    public class PropertyDataCollection
    {
        private readonly ManagementBaseObject owner;

        internal PropertyDataCollection(ManagementBaseObject owner)
        {
            this.owner = owner;
        }

        public PropertyData this[string propertyName]
        {
            get { return new PropertyData(owner, propertyName); }
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal readonly string className;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementBaseObject(string className)
        {
            this.className = className;
        }

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
            set { values[propertyName] = value; }
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(this); }
        }

        public object GetPropertyValue(string propertyName)
        {
            object value;
            // An unknown property gives null in this stub, where the real GetPropertyValue throws
            // ManagementException.
            values.TryGetValue(propertyName, out value);
            return value;
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        /// <summary>A process's owner: user name, then domain.</summary>
        internal string[] owner;

        internal ManagementObject(string className) : base(className)
        {
        }

        public object InvokeMethod(string methodName, object[] args)
        {
            return Providers.Invoke(this, methodName, args);
        }

        /// <summary>
        /// The options argument is ignored here, and the whole inParameters object is handed on as
        /// the only argument.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            ManagementBaseObject result = new ManagementBaseObject("__PARAMETERS");
            result["returnValue"] = Providers.Invoke(this, methodName, new object[] { inParameters });
            return result;
        }

        /// <summary>
        /// PutOptions is ignored, so UpdateOnly and CreateOnly both replace or add the row, where
        /// real WMI fails for a missing or an existing instance respectively.
        /// </summary>
        public void Put(PutOptions options)
        {
            Providers.Put(this);
        }

        public void Delete()
        {
            Providers.Delete(this);
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path) : base(path)
        {
        }

        public ManagementClass(ManagementPath path) : base(path.ClassName)
        {
        }

        public ManagementObject CreateInstance()
        {
            return new ManagementObject(className);
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(Providers.Instances(className));
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            // Gives an empty parameter object for any method name, where the real class looks the
            // method up and throws for one that is not defined.
            return new ManagementBaseObject("__PARAMETERS");
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public int Count
        {
            get { return objects.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex query = new Regex(@"^\s*select\s+.+?\s+from\s+(\w+)(?:\s+where\s+(.+?))?\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex condition = new Regex(@"^\s*(\w+)\s*(=|!=|<>|like)\s*(?:'(.*)'|""(.*)""|(\S+))\s*$", RegexOptions.IgnoreCase);
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match match = query.Match(queryString);
            if (!match.Success)
            {
                // A malformed query throws ArgumentException here, unlike real WMI, which reports
                // an invalid query with ManagementException.
                throw new ArgumentException("Invalid query: " + queryString);
            }
            IEnumerable<ManagementObject> objects = Providers.Instances(match.Groups[1].Value);
            if (match.Groups[2].Success)
            {
                foreach (string part in Regex.Split(match.Groups[2].Value, @"\s+and\s+", RegexOptions.IgnoreCase))
                {
                    Match cond = condition.Match(part);
                    if (!cond.Success)
                    {
                        throw new ArgumentException("Invalid query: " + queryString);
                    }
                    string literal = cond.Groups[3].Success ? cond.Groups[3].Value : cond.Groups[4].Success ? cond.Groups[4].Value : cond.Groups[5].Value;
                    objects = objects.Where(o => Matches(o[cond.Groups[1].Value], cond.Groups[2].Value.ToLower(), literal));
                }
            }
            return new ManagementObjectCollection(objects.ToList());
        }

        /// <summary>Compares as text, ignoring case as WMI does; a null property matches nothing.</summary>
        private static bool Matches(object value, string op, string literal)
        {
            if (value == null)
            {
                return false;
            }
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (op == "like")
            {
                string pattern = "^" + Regex.Escape(literal).Replace("%", ".*").Replace("_", ".") + "$";
                return Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }
            bool equal = string.Equals(text, literal, StringComparison.OrdinalIgnoreCase);
            return op == "=" ? equal : !equal;
        }

        public void Dispose()
        {
        }
    }
}
