// Stand-in for Windows' WMI (System.Management), which Mono does not implement.
// Every answer comes from a repository file: a JSON file whose path is the environment variable
// WMI_REPOSITORY. The file is read again on each query, connect, GetRelated and GetInstances, so it may
// be changed while a program runs. Unset variable or absent file: an empty repository.
//
// File format:
//   { "root\\cimv2": { "Win32_Service": [ { "Name": "w32time", "ProcessId": 1044, ... }, ... ],
//                      "Win32_ComputerSystem": [ { "TotalPhysicalMemory:uint64": 17179869184 } ] },
//     "root\\virtualization\\v2": { "Msvm_ComputerSystem": [ ... ] } }
// - Top-level keys are namespaces, then class names, then a list of instances. Namespace, class and
//   property names match case-insensitively ("root/cimv2" is the same as "root\\cimv2").
// - Namespaces: root\cimv2 always exists; any other exists only if the file names it. Querying or
//   connecting to a namespace that does not exist throws ManagementException "Invalid namespace", as WMI
//   does. A class that the file does not list answers no instances.
// - A property's CIM type may follow its name: "Name:type", type one of string, boolean, sint8, uint8,
//   sint16, uint16, sint32, uint32, sint64, uint64, real32, real64, char16, datetime, reference, object,
//   each optionally with "[]". Without a type: JSON string -> string, true/false -> boolean, integer ->
//   uint32 (uint64 when larger, sint32/sint64 when negative), fraction -> real64, object -> embedded
//   object (ManagementBaseObject), array -> array of its elements' type (objects -> ManagementBaseObject[]).
//   Dates are strings in DMTF form ("20240503125459.500000-300"). null is a property whose value is null;
//   a property the instance does not list is "Not found" (ManagementException), as for WMI.
// - "__related": [ "Msvm_KvpExchangeComponent.SystemName=\"1234\"", "Win32_Foo" ]: the objects that
//   ManagementObject.GetRelated answers, as object paths (class, then key=value pairs that the related
//   instances must have) in the same namespace; a bare class name means all its instances.
// - "__methods": { "GetVirtualHardDiskState": [ { "in": { "Path": "C:\\vm\\a.vhdx" },
//                                                  "out": { "ReturnValue": 0, "State": "<INSTANCE ...>" } } ] }
//   answers ManagementObject.InvokeMethod: the first case whose "in" values all equal the given
//   in-parameters (a case without "in" matches any call) gives the out-parameters object. A method that
//   the instance does not list is "Not found".
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    internal static class Repository
    {
        internal const string DefaultNamespace = @"root\cimv2";

        static JObject Load()
        {
            string path = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return new JObject();
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new JsonTextReader(new StreamReader(stream)) { DateParseHandling = DateParseHandling.None })
                    return JObject.Load(reader);
            }
            catch (Exception e) when (e is JsonException || e is IOException)
            {
                throw new ManagementException("WMI repository " + path + ": " + e.Message);
            }
        }

        internal static JToken Find(JObject o, string name) =>
            o?.Properties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;

        static string NormNs(string ns) => (ns ?? "").Replace('/', '\\').Trim('\\').ToLowerInvariant();

        // The classes of a namespace; throws "Invalid namespace" when it does not exist.
        static JObject Namespace(string ns)
        {
            var found = Load().Properties().FirstOrDefault(p => NormNs(p.Name) == NormNs(ns));
            if (found != null && found.Value is JObject classes)
                return classes;
            if (NormNs(ns) == DefaultNamespace)
                return new JObject();
            throw new ManagementException("Invalid namespace ");
        }

        internal static void CheckNamespace(string ns) => Namespace(ns);

        // All instances of a class that satisfy a condition, as full objects.
        static List<ManagementObject> Instances(string ns, string className, Func<ManagementBaseObject, bool> where)
        {
            var result = new List<ManagementObject>();
            var list = Find(Namespace(ns), className);
            if (list == null)
                return result;
            foreach (var item in list is JArray ? (IEnumerable<JToken>) list : new[] { list })
            {
                if (!(item is JObject jo))
                    throw new ManagementException("WMI repository: an instance of " + className + " is not an object");
                var mo = new ManagementObject();
                Fill(mo, jo, ns, className);
                if (where == null || where(mo))
                    result.Add(mo);
            }
            return result;
        }

        // SELECT * | p1, p2 FROM Class [WHERE condition]
        internal static List<ManagementObject> Query(string ns, string wql)
        {
            var p = new Parser(wql);
            p.Keyword("SELECT");
            List<string> selected = null;
            if (!p.TryOp("*"))
            {
                selected = new List<string> { p.Ident() };
                while (p.TryOp(","))
                    selected.Add(p.Ident());
            }
            p.Keyword("FROM");
            string className = p.Ident();
            Func<ManagementBaseObject, bool> where = null;
            if (p.TryKeyword("WHERE"))
                where = p.Or();
            p.End();
            var found = Instances(ns, className, where);
            if (selected != null)
                foreach (var mo in found)
                    mo.props.RemoveAll(pd => !selected.Any(s => string.Equals(s, pd.Name, StringComparison.OrdinalIgnoreCase)));
            return found;
        }

        // Object paths: Class or Class.Key="value",Key2=3
        internal static List<ManagementObject> Related(string ns, JToken related, string relatedClass)
        {
            var result = new List<ManagementObject>();
            if (related == null)
                return result;
            foreach (var entry in related is JArray ? (IEnumerable<JToken>) related : new[] { related })
            {
                var p = new Parser(entry.ToString());
                string className = p.Ident();
                var keys = new List<Func<ManagementBaseObject, bool>>();
                if (p.TryOp("."))
                    do keys.Add(p.Comparison()); while (p.TryOp(","));
                p.End();
                if (relatedClass == null || string.Equals(className, relatedClass, StringComparison.OrdinalIgnoreCase))
                    result.AddRange(Instances(ns, className, mo => keys.All(k => k(mo))));
            }
            return result;
        }

        internal static void Fill(ManagementBaseObject mo, JObject jo, string ns, string className)
        {
            mo.source = jo;
            mo.ns = ns;
            mo.className = className;
            foreach (var prop in jo.Properties())
            {
                if (prop.Name.StartsWith("__"))
                    continue;
                int colon = prop.Name.IndexOf(':');
                string name = colon < 0 ? prop.Name : prop.Name.Substring(0, colon);
                string type = colon < 0 ? null : prop.Name.Substring(colon + 1).Trim().ToLowerInvariant();
                mo.props.Add(new PropertyData(name, Value(prop.Value, type, ns)));
            }
        }

        // --- values ---

        static readonly Dictionary<string, Type> ClrTypes = new Dictionary<string, Type>
        {
            ["string"] = typeof(string), ["datetime"] = typeof(string), ["reference"] = typeof(string),
            ["boolean"] = typeof(bool), ["char16"] = typeof(char), ["object"] = typeof(ManagementBaseObject),
            ["sint8"] = typeof(sbyte), ["uint8"] = typeof(byte), ["sint16"] = typeof(short), ["uint16"] = typeof(ushort),
            ["sint32"] = typeof(int), ["uint32"] = typeof(uint), ["sint64"] = typeof(long), ["uint64"] = typeof(ulong),
            ["real32"] = typeof(float), ["real64"] = typeof(double),
        };

        static string Infer(JToken t)
        {
            switch (t.Type)
            {
                case JTokenType.Boolean: return "boolean";
                case JTokenType.Float: return "real64";
                case JTokenType.Object: return "object";
                case JTokenType.Integer:
                    string s = ((JValue) t).ToString(CultureInfo.InvariantCulture);
                    if (s.StartsWith("-"))
                        return long.TryParse(s, out long l) ? (l >= int.MinValue ? "sint32" : "sint64") : "real64";
                    return ulong.TryParse(s, out ulong u) ? (u <= uint.MaxValue ? "uint32" : "uint64") : "real64";
                default: return "string";
            }
        }

        static string InferArray(JArray a)
        {
            var types = a.Where(e => e.Type != JTokenType.Null).Select(Infer).Distinct().ToList();
            if (types.Count == 0) return "string";
            if (types.Count == 1) return types[0];
            if (types.All(x => x.StartsWith("sint") || x.StartsWith("uint") || x.StartsWith("real")))
                return types.Contains("real64") ? "real64" : types.Any(x => x.StartsWith("sint")) ? "sint64" : "uint64";
            throw new ManagementException("WMI repository: an array mixes values of different types: " + a.ToString(Formatting.None));
        }

        internal static object Value(JToken t, string type, string ns)
        {
            if (t == null || t.Type == JTokenType.Null)
                return null;
            if (t is JArray array || (type != null && type.EndsWith("[]")))
            {
                var arr = t as JArray ?? throw new ManagementException("WMI repository: " + type + " needs an array: " + t);
                string elementType = type != null ? type.Replace("[]", "") : InferArray(arr);
                var result = Array.CreateInstance(ClrType(elementType), arr.Count);
                for (int i = 0; i < arr.Count; i++)
                    result.SetValue(Value(arr[i], elementType, ns), i);
                return result;
            }
            type = type ?? Infer(t);
            if (type == "object")
            {
                var mbo = new ManagementBaseObject();
                Fill(mbo, t as JObject ?? throw new ManagementException("WMI repository: an object is needed: " + t), ns, null);
                return mbo;
            }
            string text = t is JValue v ? v.ToString(CultureInfo.InvariantCulture) : t.ToString(Formatting.None);
            if (type == "char16")
                return text.Length == 1 ? text[0] : Convert.ToChar(ushort.Parse(text, CultureInfo.InvariantCulture));
            return Convert.ChangeType(text, ClrType(type), CultureInfo.InvariantCulture);
        }

        static Type ClrType(string type) =>
            ClrTypes.TryGetValue(type, out Type clr) ? clr : throw new ManagementException("WMI repository: unknown CIM type " + type);

        // WQL comparison: strings case-insensitively, numbers and booleans by value; arrays compare as nothing.
        internal static bool Compare(object left, string op, object right)
        {
            if (left is Array || right is Array || left is ManagementBaseObject || right is ManagementBaseObject)
                return false;
            int? c;
            if (left == null || right == null)
                c = left == right ? 0 : (int?) null;
            else if (left is bool || right is bool)
                c = TryBool(left, out bool a) && TryBool(right, out bool b) ? a.CompareTo(b) : (int?) null;
            else if (IsNumber(left) || IsNumber(right))
                c = TryDouble(left, out double a) && TryDouble(right, out double b) ? a.CompareTo(b) : (int?) null;
            else
                c = string.Compare(left.ToString(), right.ToString(), StringComparison.OrdinalIgnoreCase);
            switch (op)
            {
                case "=": return c == 0;
                case "<>": case "!=": return c != 0;
                case "<": return c < 0;
                case ">": return c > 0;
                case "<=": return c <= 0;
                case ">=": return c >= 0;
            }
            return false;
        }

        static bool IsNumber(object o) => o is sbyte || o is byte || o is short || o is ushort || o is int || o is uint
                                          || o is long || o is ulong || o is float || o is double || o is decimal;

        static bool TryDouble(object o, out double d)
        {
            if (IsNumber(o)) { d = Convert.ToDouble(o, CultureInfo.InvariantCulture); return true; }
            return double.TryParse(o.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }

        static bool TryBool(object o, out bool b)
        {
            if (o is bool x) { b = x; return true; }
            if (IsNumber(o)) { b = Convert.ToDouble(o, CultureInfo.InvariantCulture) != 0; return true; }
            return bool.TryParse(o.ToString(), out b);
        }

        static bool Like(object value, string pattern)
        {
            if (value == null || value is Array || value is ManagementBaseObject)
                return false;
            var re = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char ch = pattern[i];
                int close = ch == '[' ? pattern.IndexOf(']', i + 1) : -1;
                if (ch == '%') re.Append(".*");
                else if (ch == '_') re.Append('.');
                else if (close > i + 1)
                {
                    string set = pattern.Substring(i + 1, close - i - 1);
                    re.Append('[').Append(set[0] == '^' ? "^" + set.Substring(1).Replace("\\", "\\\\") : set.Replace("\\", "\\\\")).Append(']');
                    i = close;
                }
                else re.Append(Regex.Escape(ch.ToString()));
            }
            return Regex.IsMatch(value.ToString(), re.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        // --- WQL lexer and parser (recursive descent, conditions become predicates) ---

        sealed class Parser
        {
            readonly string text;
            readonly List<(char kind, string s)> toks = new List<(char, string)>(); // kind: i(dent) s(tring) n(umber) o(perator)
            int pos;

            internal Parser(string text)
            {
                this.text = text ?? "";
                int i = 0;
                while (i < this.text.Length)
                {
                    char c = this.text[i];
                    if (char.IsWhiteSpace(c)) { i++; continue; }
                    int start = i;
                    if (c == '\'' || c == '"')
                    {
                        var sb = new StringBuilder();
                        for (i++; i < this.text.Length && this.text[i] != c; i++)
                        {
                            if (this.text[i] == '\\' && i + 1 < this.text.Length) i++;
                            sb.Append(this.text[i]);
                        }
                        if (i++ >= this.text.Length) throw Invalid();
                        toks.Add(('s', sb.ToString()));
                    }
                    else if (char.IsDigit(c) || (c == '-' && i + 1 < this.text.Length && char.IsDigit(this.text[i + 1])))
                    {
                        for (i++; i < this.text.Length && (char.IsDigit(this.text[i]) || this.text[i] == '.'); i++) { }
                        toks.Add(('n', this.text.Substring(start, i - start)));
                    }
                    else if (char.IsLetter(c) || c == '_')
                    {
                        for (i++; i < this.text.Length && (char.IsLetterOrDigit(this.text[i]) || this.text[i] == '_'); i++) { }
                        toks.Add(('i', this.text.Substring(start, i - start)));
                    }
                    else
                    {
                        string op = new[] { "<>", "!=", "<=", ">=", "=", "<", ">", "(", ")", ",", "*", "." }
                            .FirstOrDefault(o => string.CompareOrdinal(this.text, i, o, 0, o.Length) == 0) ?? throw Invalid();
                        toks.Add(('o', op));
                        i += op.Length;
                    }
                }
            }

            ManagementException Invalid() => new ManagementException("Invalid query: " + text);
            (char kind, string s) Peek => pos < toks.Count ? toks[pos] : ('\0', null);
            bool IsKeyword(string k) => Peek.kind == 'i' && string.Equals(Peek.s, k, StringComparison.OrdinalIgnoreCase);
            internal bool TryKeyword(string k) { if (!IsKeyword(k)) return false; pos++; return true; }
            internal void Keyword(string k) { if (!TryKeyword(k)) throw Invalid(); }
            internal bool TryOp(string o) { if (Peek.kind != 'o' || Peek.s != o) return false; pos++; return true; }
            internal string Ident() { if (Peek.kind != 'i') throw Invalid(); return toks[pos++].s; }
            internal void End() { if (pos != toks.Count) throw Invalid(); }

            internal Func<ManagementBaseObject, bool> Or()
            {
                var left = And();
                while (TryKeyword("OR")) { var a = left; var b = And(); left = mo => a(mo) || b(mo); }
                return left;
            }

            Func<ManagementBaseObject, bool> And()
            {
                var left = Not();
                while (TryKeyword("AND")) { var a = left; var b = Not(); left = mo => a(mo) && b(mo); }
                return left;
            }

            Func<ManagementBaseObject, bool> Not()
            {
                if (TryKeyword("NOT")) { var a = Not(); return mo => !a(mo); }
                if (TryOp("(")) { var a = Or(); if (!TryOp(")")) throw Invalid(); return a; }
                return Comparison();
            }

            internal Func<ManagementBaseObject, bool> Comparison()
            {
                var left = Operand();
                if (TryKeyword("IS"))
                {
                    bool not = TryKeyword("NOT");
                    Keyword("NULL");
                    return mo => (left(mo) == null) != not;
                }
                bool notLike = TryKeyword("NOT");
                if (TryKeyword("LIKE"))
                {
                    if (Peek.kind != 's') throw Invalid();
                    string pattern = toks[pos++].s;
                    return mo => Like(left(mo), pattern) != notLike;
                }
                if (notLike || Peek.kind != 'o' || !new[] { "=", "<>", "!=", "<", ">", "<=", ">=" }.Contains(Peek.s))
                    throw Invalid();
                string op = toks[pos++].s;
                var right = Operand();
                return mo => Compare(left(mo), op, right(mo));
            }

            Func<ManagementBaseObject, object> Operand()
            {
                var t = Peek;
                pos++;
                switch (t.kind)
                {
                    case 's': return mo => t.s;
                    case 'n':
                        object n = double.Parse(t.s, CultureInfo.InvariantCulture);
                        return mo => n;
                    case 'i':
                        if (string.Equals(t.s, "TRUE", StringComparison.OrdinalIgnoreCase)) return mo => true;
                        if (string.Equals(t.s, "FALSE", StringComparison.OrdinalIgnoreCase)) return mo => false;
                        if (string.Equals(t.s, "NULL", StringComparison.OrdinalIgnoreCase)) return mo => null;
                        return mo => mo.Lookup(t.s)?.Value;
                }
                throw Invalid();
            }
        }
    }
}
