// Stand-in Windows host: stands in for WMI's System.Management on the stand-in machine.
// Namespaces, classes and instances come from the state file's "wmi" object (WINDOWS_STANDIN),
// read afresh for every query or bind; Win32_Service StartMode comes from the registry value
// HKLM\SYSTEM\CurrentControlSet\Services\<Name>\Start when present. A namespace or class missing
// from the state file fails as WMI fails for one that does not exist ("Invalid namespace",
// "Invalid class"); a class listed with [] has no instances.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using WindowsStandIn;

namespace System.Management
{
    public enum TextFormat
    {
        Mof = 0
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ObjectGetOptions
    {
    }

    public class EnumerationOptions
    {
        public TimeSpan Timeout { get; set; } = TimeSpan.MaxValue;
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; set; }
    }

    /// <summary>A WMI object path: [\\server\]namespace[:Class[.Key='value',…]] or Class.Key='value'.</summary>
    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            string rest = Wmi.StripServer(path, out string server);
            bool rooted = (path ?? "").Trim().StartsWith("\\") || (path ?? "").Trim().StartsWith("/");
            Server = server;
            int end = rest.IndexOfAny(new[] { '.', '=' });
            string head = end < 0 ? rest : rest.Substring(0, end);
            int colon = head.LastIndexOf(':');
            if (colon >= 0)
            {
                NamespacePath = head.Substring(0, colon);
                ClassName = head.Substring(colon + 1);
            }
            else if (rooted || head.IndexOf('\\') >= 0)
            {
                NamespacePath = head;
                ClassName = "";
            }
            else
            {
                NamespacePath = "";
                ClassName = head;
            }
            Keys = end < 0 ? "" : rest.Substring(end + 1);
        }

        public string Server { get; set; }

        public string NamespacePath { get; set; }

        public string ClassName { get; set; }

        internal string Keys { get; }
    }

    public class ManagementScope
    {
        internal readonly string Namespace;

        public ManagementScope(string path)
        {
            Namespace = Wmi.StripServer(path, out _);
        }

        public ManagementScope(ManagementPath path)
        {
            Namespace = path.NamespacePath;
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly ManagementScope scope;
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(string queryString) : this(null, new ObjectQuery(queryString))
        {
        }

        public ManagementObjectSearcher(ObjectQuery query) : this(null, query)
        {
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        public EnumerationOptions Options { get; set; } = new EnumerationOptions();

        public ManagementObjectCollection Get()
        {
            return Wmi.Select(scope?.Namespace, query?.QueryString);
        }
    }

    public class ManagementClass
    {
        private readonly string ns;
        private readonly string className;

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
        {
            ns = string.IsNullOrEmpty(path.NamespacePath) ? scope?.Namespace : path.NamespacePath;
            className = path.ClassName;
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(Wmi.Instances(ns, className, null, null, null));
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            this.items = items;
        }

        public int Count => items.Count;

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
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

        public object Value { get; }
    }

    public class PropertyDataCollection
    {
        private readonly List<PropertyData> items;

        internal PropertyDataCollection(List<PropertyData> items)
        {
            this.items = items;
        }

        public PropertyData this[string propertyName]
        {
            get
            {
                return items.FirstOrDefault(p => Wmi.Same(p.Name, propertyName))
                    ?? throw new ManagementException("Not found");
            }
        }
    }

    public class ManagementBaseObject
    {
        internal string Namespace;
        internal string ClassName;
        internal JObject Instance;
        private List<PropertyData> properties;

        internal ManagementBaseObject()
        {
        }

        internal void Fill(string ns, string className, JObject instance, List<PropertyData> properties)
        {
            Namespace = ns;
            ClassName = className;
            Instance = instance;
            this.properties = properties;
        }

        internal virtual void Bind()
        {
        }

        public object this[string propertyName] => GetPropertyValue(propertyName);

        public PropertyDataCollection Properties
        {
            get
            {
                Bind();
                return new PropertyDataCollection(properties);
            }
        }

        public object GetPropertyValue(string propertyName)
        {
            return Properties[propertyName].Value;
        }

        public string GetText(TextFormat format)
        {
            Bind();
            var text = new StringBuilder("\ninstance of " + ClassName + "\n{\n");
            foreach (PropertyData p in properties.Where(p => p.Value != null))
                text.Append('\t').Append(p.Name).Append(" = ").Append(Mof(p.Value)).Append(";\n");
            return text.Append("};\n").ToString();
        }

        private static string Mof(object value)
        {
            if (value is string s)
                return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            if (value is bool b)
                return b ? "TRUE" : "FALSE";
            if (value is Array a)
                return "{" + string.Join(", ", a.Cast<object>().Select(Mof)) + "}";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private ManagementPath path;

        internal ManagementObject()
        {
        }

        /// <summary>An instance by path, e.g. Win32_Service.Name='x' (default namespace root\cimv2), bound on first use.</summary>
        public ManagementObject(string path)
        {
            this.path = new ManagementPath(path);
        }

        internal override void Bind()
        {
            if (path == null)
                return;
            Wmi.Bind(this, path);
            path = null;
        }

        public object InvokeMethod(string methodName, object[] args)
        {
            Bind();
            if (Wmi.Same(ClassName, "Win32_Process") && (Wmi.Same(methodName, "GetOwner") || Wmi.Same(methodName, "GetOwnerSid")))
            {
                if (!(Instance["Owner"] is JObject owner))
                    return 2u;
                string[] outs = Wmi.Same(methodName, "GetOwner")
                    ? new[] { (string)owner["User"], (string)owner["Domain"] }
                    : new[] { (string)owner["SID"] };
                for (int i = 0; args != null && i < outs.Length && i < args.Length; i++)
                    args[i] = outs[i];
                return 0u;
            }
            if (Wmi.Same(ClassName, "Win32_Service") && Wmi.Same(methodName, "ChangeStartMode"))
                return Wmi.ChangeStartMode(Namespace, (string)Instance["Name"], args != null && args.Length > 0 ? args[0] as string : null);
            throw new ManagementException("Method not found");
        }
    }

    /// <summary>The state file's WMI repository: WQL, instance lookup and Win32_Service start modes.</summary>
    internal static class Wmi
    {
        private const string DefaultNamespace = @"root\cimv2";
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";
        private static readonly string[] StartModes = { "Boot", "System", "Auto", "Manual", "Disabled" };
        private static readonly string[] StartModeArguments = { "Boot", "System", "Automatic", "Manual", "Disabled" };
        private const string Literal = @"'(?:[^'\\]|\\.)*'|""(?:[^""\\]|\\.)*""";
        private static readonly Regex Query = new Regex(
            @"^\s*SELECT\s+(?<props>\*|\w+(?:\s*,\s*\w+)*)\s+FROM\s+(?<cls>\w+)(?:\s+WHERE\s+(?<where>\w+)\s*=\s*(?<lit>" + Literal + @"))?\s*$",
            RegexOptions.IgnoreCase);
        private static readonly Regex Key = new Regex(@"(?<name>\w+)\s*=\s*(?<lit>" + Literal + @"|[^,]+)");

        internal static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The namespace part of \\server\ns, //server/ns or \ns, with the server in server.</summary>
        internal static string StripServer(string path, out string server)
        {
            string rest = (path ?? "").Trim().Replace('/', '\\');
            server = null;
            if (rest.StartsWith(@"\\"))
            {
                int slash = rest.IndexOf('\\', 2);
                server = slash < 0 ? rest.Substring(2) : rest.Substring(2, slash - 2);
                rest = slash < 0 ? "" : rest.Substring(slash + 1);
            }
            return rest.TrimStart('\\');
        }

        internal static ManagementObjectCollection Select(string ns, string wql)
        {
            Match m = Query.Match(wql ?? "");
            if (!m.Success)
                throw new ManagementException("Invalid query");
            string props = m.Groups["props"].Value;
            string[] select = props == "*" ? null : props.Split(',').Select(p => p.Trim()).ToArray();
            string where = m.Groups["where"].Success ? m.Groups["where"].Value : null;
            string value = m.Groups["lit"].Success ? Unquote(m.Groups["lit"].Value) : null;
            return new ManagementObjectCollection(Instances(ns, m.Groups["cls"].Value, select, where, value));
        }

        internal static List<ManagementObject> Instances(string ns, string className, string[] select, string whereProperty, string whereValue)
        {
            var found = new List<ManagementObject>();
            foreach (JObject instance in Load(ref ns, ref className))
            {
                if (whereProperty != null && !Matches(instance, whereProperty, whereValue))
                    continue;
                var obj = new ManagementObject();
                obj.Fill(ns, className, instance, Properties(instance, select));
                found.Add(obj);
            }
            return found;
        }

        internal static void Bind(ManagementObject obj, ManagementPath path)
        {
            string ns = path.NamespacePath;
            string className = path.ClassName;
            List<Match> keys = Key.Matches(path.Keys).Cast<Match>().ToList();
            foreach (JObject instance in Load(ref ns, ref className))
            {
                if (keys.Count > 0 && keys.All(k => Matches(instance, k.Groups["name"].Value, Unquote(k.Groups["lit"].Value.Trim()))))
                {
                    obj.Fill(ns, className, instance, Properties(instance, null));
                    return;
                }
            }
            throw new ManagementException("Not found");
        }

        internal static uint ChangeStartMode(string ns, string name, string mode)
        {
            int start = Array.FindIndex(StartModeArguments, m => Same(m, mode));
            if (start < 0)
                return 21;
            JObject state = StandInState.Load();
            string className = "Win32_Service";
            JObject instance = Class(state, ref ns, ref className).OfType<JObject>().FirstOrDefault(s => Same((string)s["Name"], name))
                ?? throw new ManagementException("Not found");
            instance["StartMode"] = StartModes[start];
            StandInState.Save(state);
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = machine.CreateSubKey(ServicesKey + name))
                key.SetValue("Start", start, RegistryValueKind.DWord);
            return 0;
        }

        /// <summary>The class's instances from a fresh read of the state file; ns and className take the state's spelling.</summary>
        private static IEnumerable<JObject> Load(ref string ns, ref string className)
        {
            List<JObject> instances = Class(StandInState.Load(), ref ns, ref className).OfType<JObject>().ToList();
            if (Same(className, "Win32_Service"))
            {
                foreach (JObject service in instances)
                {
                    string mode = RegistryStartMode((string)service["Name"]);
                    if (mode != null)
                        service["StartMode"] = mode;
                }
            }
            return instances;
        }

        private static JArray Class(JObject state, ref string ns, ref string className)
        {
            string wanted = string.IsNullOrEmpty(ns) ? DefaultNamespace : ns;
            JProperty space = (state["wmi"] as JObject)?.Properties().FirstOrDefault(p => Same(p.Name, wanted));
            if (!(space?.Value is JObject classes))
                throw new ManagementException("Invalid namespace");
            string cls = className;
            JProperty found = classes.Properties().FirstOrDefault(p => Same(p.Name, cls));
            if (found == null)
                throw new ManagementException("Invalid class");
            ns = space.Name;
            className = found.Name;
            return found.Value as JArray ?? new JArray();
        }

        private static string RegistryStartMode(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = machine.OpenSubKey(ServicesKey + name))
            {
                object start = key?.GetValue("Start");
                return start is int n && n >= 0 && n < StartModes.Length ? StartModes[n] : null;
            }
        }

        private static bool Matches(JObject instance, string property, string value)
        {
            JProperty p = instance.Properties().FirstOrDefault(x => Same(x.Name, property));
            return p != null && p.Value.Type != JTokenType.Null && Same(p.Value.ToString(), value);
        }

        /// <summary>The selected (or all) properties in the state's order, skipping nested objects; a selected property the instance lacks is null.</summary>
        private static List<PropertyData> Properties(JObject instance, string[] select)
        {
            List<PropertyData> props = instance.Properties()
                .Where(p => p.Value.Type != JTokenType.Object && (select == null || select.Any(s => Same(s, p.Name))))
                .Select(p => new PropertyData(p.Name, Value(p.Value)))
                .ToList();
            foreach (string s in select ?? new string[0])
            {
                if (!props.Any(p => Same(p.Name, s)))
                    props.Add(new PropertyData(s, null));
            }
            return props;
        }

        /// <summary>JSON to the CLR types WMI hands out: integers as uint (WMI's usual uint32), integer arrays as ushort[] when they fit.</summary>
        private static object Value(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                case JTokenType.Boolean:
                    return (bool)token;
                case JTokenType.Integer:
                    long n = (long)token;
                    return n >= 0 && n <= uint.MaxValue ? (object)(uint)n : n;
                case JTokenType.Float:
                    return (double)token;
                case JTokenType.String:
                    return (string)token;
                case JTokenType.Array:
                    JArray items = (JArray)token;
                    if (items.All(i => i.Type == JTokenType.Integer))
                    {
                        long[] numbers = items.Select(i => (long)i).ToArray();
                        if (numbers.All(x => x >= 0 && x <= ushort.MaxValue))
                            return numbers.Select(x => (ushort)x).ToArray();
                        if (numbers.All(x => x >= 0 && x <= uint.MaxValue))
                            return numbers.Select(x => (uint)x).ToArray();
                        return numbers;
                    }
                    if (items.All(i => i.Type == JTokenType.String))
                        return items.Select(i => (string)i).ToArray();
                    if (items.All(i => i.Type == JTokenType.Boolean))
                        return items.Select(i => (bool)i).ToArray();
                    return items.Select(Value).ToArray();
                default:
                    return token.ToString();
            }
        }

        /// <summary>A quoted WQL literal without its quotes, \x read as x; an unquoted one as is.</summary>
        private static string Unquote(string literal)
        {
            if (literal.Length < 2 || (literal[0] != '\'' && literal[0] != '"'))
                return literal;
            return Regex.Replace(literal.Substring(1, literal.Length - 2), @"\\(.)", "$1");
        }
    }
}
