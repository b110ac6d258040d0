// Stand-in for Windows' WMI (System.Management), which Mono does not implement: only the members that
// the project's code calls. Every instance, property value, related object and method result comes from
// the repository file named by the environment variable WMI_REPOSITORY (JSON; the format is described at
// the top of Repository.cs). The server part of a path (\\host\root\cimv2, \\.\root\cimv2) is ignored:
// every scope is answered from the one repository file.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ConnectionOptions { }

    public class ObjectGetOptions { }

    public class InvokeMethodOptions { }

    // \\server\namespace:Class.Key="value", or namespace only (root\cimv2), or a class name only.
    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path ?? "";
            string rest = Path;
            Server = "";
            if (rest.StartsWith(@"\\") || rest.StartsWith("//"))
            {
                rest = rest.Substring(2);
                int slash = rest.IndexOfAny(new[] { '\\', '/' });
                Server = slash < 0 ? rest : rest.Substring(0, slash);
                rest = slash < 0 ? "" : rest.Substring(slash + 1);
            }
            int colon = rest.IndexOf(':');
            string classPart = "";
            if (colon >= 0)
            {
                NamespacePath = rest.Substring(0, colon);
                classPart = rest.Substring(colon + 1);
            }
            else if (Server != "" || rest.IndexOfAny(new[] { '\\', '/' }) >= 0)
                NamespacePath = rest;
            else
            {
                NamespacePath = "";
                classPart = rest;
            }
            ClassName = classPart.Split('.', '=')[0];
        }

        public string Path { get; }
        public string Server { get; }
        public string NamespacePath { get; }
        public string ClassName { get; }
        public override string ToString() => Path;
    }

    public class ManagementScope
    {
        public ManagementScope() : this(@"\\.\" + Repository.DefaultNamespace) { }
        public ManagementScope(string path) : this(path, null) { }

        public ManagementScope(string path, ConnectionOptions options)
        {
            Path = new ManagementPath(path);
            Options = options ?? new ConnectionOptions();
        }

        public ManagementPath Path { get; }
        public ConnectionOptions Options { get; }
        public bool IsConnected { get; private set; }

        internal string Namespace => Path.NamespacePath == "" ? Repository.DefaultNamespace : Path.NamespacePath;

        public void Connect()
        {
            Repository.CheckNamespace(Namespace);
            IsConnected = true;
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query) { QueryString = query; }
        public string QueryString { get; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly ManagementScope scope;
        readonly ObjectQuery query;

        public ManagementObjectSearcher(string queryString) : this(new ManagementScope(), new ObjectQuery(queryString)) { }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.scope = scope ?? new ManagementScope();
            this.query = query;
        }

        public ManagementObjectCollection Get() => new ManagementObjectCollection(Repository.Query(scope.Namespace, query?.QueryString));

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }

        public int Count => items.Count;
        public ManagementObjectEnumerator GetEnumerator() => new ManagementObjectEnumerator(items);
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            readonly List<ManagementObject> items;
            int index = -1;

            internal ManagementObjectEnumerator(List<ManagementObject> items) { this.items = items; }

            public ManagementBaseObject Current =>
                index >= 0 && index < items.Count ? items[index] : throw new InvalidOperationException();
            object IEnumerator.Current => Current;

            public bool MoveNext()
            {
                if (index < items.Count)
                    index++;
                return index < items.Count;
            }

            public void Reset() { index = -1; }
            public void Dispose() { }
        }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; set; }
    }

    public class PropertyDataCollection : IEnumerable
    {
        readonly List<PropertyData> items;

        internal PropertyDataCollection(List<PropertyData> items) { this.items = items; }

        public int Count => items.Count;
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class ManagementBaseObject : IDisposable
    {
        internal readonly List<PropertyData> props = new List<PropertyData>();
        internal JObject source; // the repository entry: "__related" and "__methods"
        internal string ns = Repository.DefaultNamespace;
        internal string className;

        internal ManagementBaseObject() { }

        internal PropertyData Lookup(string name) =>
            props.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        public object this[string propertyName]
        {
            get => GetPropertyValue(propertyName);
            set
            {
                var found = Lookup(propertyName);
                if (found == null)
                    props.Add(new PropertyData(propertyName, value));
                else
                    found.Value = value;
            }
        }

        public object GetPropertyValue(string propertyName)
        {
            if (propertyName == null)
                throw new ArgumentNullException(nameof(propertyName));
            return (Lookup(propertyName) ?? throw new ManagementException("Not found ")).Value;
        }

        public PropertyDataCollection Properties => new PropertyDataCollection(props);

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        public ManagementObject() { }

        public ManagementObjectCollection GetRelated(string relatedClass)
        {
            if (source == null)
                throw new ManagementException("Invalid object path ");
            return new ManagementObjectCollection(Repository.Related(ns, Repository.Find(source, "__related"), relatedClass));
        }

        IEnumerable<JToken> MethodCases(string methodName)
        {
            var method = Repository.Find(Repository.Find(source, "__methods") as JObject, methodName)
                         ?? throw new ManagementException("Not found ");
            return method is JArray cases ? (IEnumerable<JToken>) cases : new[] { method };
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            MethodCases(methodName);
            return new ManagementBaseObject { ns = ns, className = "__PARAMETERS" };
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            foreach (var answer in MethodCases(methodName))
            {
                var given = answer as JObject ?? throw new ManagementException("WMI repository: a case of " + methodName + " is not an object");
                var expected = Repository.Find(given, "in") as JObject;
                bool matches = expected == null || expected.Properties().All(p =>
                {
                    string[] nameType = p.Name.Split(new[] { ':' }, 2);
                    var actual = inParameters?.Lookup(nameType[0]);
                    return actual != null && Repository.Compare(actual.Value, "=", Repository.Value(p.Value, nameType.Length > 1 ? nameType[1] : null, ns));
                });
                if (!matches)
                    continue;
                var outParameters = new ManagementBaseObject();
                Repository.Fill(outParameters, Repository.Find(given, "out") as JObject ?? new JObject(), ns, "__PARAMETERS");
                return outParameters;
            }
            throw new ManagementException("WMI repository: no answer for " + className + "." + methodName + " with these in-parameters");
        }
    }

    public class ManagementClass : ManagementObject
    {
        readonly string classNamespace;
        readonly string name;

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
        {
            classNamespace = path != null && path.NamespacePath != "" ? path.NamespacePath : (scope ?? new ManagementScope()).Namespace;
            name = path?.ClassName ?? "";
        }

        public ManagementObjectCollection GetInstances() =>
            new ManagementObjectCollection(Repository.Query(classNamespace, "SELECT * FROM " + name));
    }

    public static class ManagementDateTimeConverter
    {
        // DMTF datetime yyyymmddHHMMSS.mmmmmmsUUU (UUU: minutes from UTC) -> local time.
        public static DateTime ToDateTime(string dmtfDate)
        {
            if (dmtfDate == null || dmtfDate.Length != 25 || dmtfDate[14] != '.' || (dmtfDate[21] != '+' && dmtfDate[21] != '-'))
                throw new ArgumentOutOfRangeException(nameof(dmtfDate));
            int Field(int start, int length, int unset)
            {
                string part = dmtfDate.Substring(start, length);
                if (part.Trim('*') == "")
                    return unset;
                return int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out int n) ? n : throw new ArgumentOutOfRangeException(nameof(dmtfDate));
            }
            var local = new DateTime(Field(0, 4, 1), Field(4, 2, 1), Field(6, 2, 1), Field(8, 2, 0), Field(10, 2, 0), Field(12, 2, 0), DateTimeKind.Local)
                .AddTicks(Field(15, 6, 0) * 10L);
            if (dmtfDate.Substring(22, 3) == "***")
                return local;
            var offset = TimeSpan.FromMinutes((dmtfDate[21] == '-' ? -1 : 1) * Field(22, 3, 0));
            return new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), offset).LocalDateTime;
        }
    }
}
