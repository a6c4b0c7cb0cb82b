// STAND-IN for System.Data.OleDb with Microsoft's ACE provider (Microsoft.ACE.OLEDB.12.0/16.0), which
// cannot be had off Windows. Only the members 002_part/src/Program.cs calls exist. The Access file is read
// through Debian's mdbtools: mdb-tables (tables), mdb-schema (columns, primary keys), mdb-json (typed rows).
// It runs the few SELECT shapes the reader sends: all columns WHERE 1=0, a column list, key columns ORDER BY
// ASC/DESC, and a fetch by key (`[k] = ?` AND ...). mdbtools only warns on stderr at a damaged page; here
// that warning is a read error at the row where it appeared, as ACE would raise it. A sequential or
// ascending read stops at the first damaged page, a descending one at the last. A provider that is not
// ACE, or no mdbtools installed, throws InvalidOperationException ("provider not registered").
// Compiled into DrarinixAccessReader off Windows only (see 002_part/DrarinixAccessReader.csproj).
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Data.OleDb
{
    public static class OleDbSchemaGuid
    {
        public static readonly Guid Primary_Keys = new Guid("c8b522ff-5cf3-11ce-ade5-00aa0044773d");
    }

    public sealed class OleDbException : DbException
    {
        public OleDbException(string message) : base(message) { }
    }

    public sealed class OleDbConnection : IDisposable
    {
        private readonly string _provider, _file;
        private readonly Dictionary<string, Table> _tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);

        public OleDbConnection(string connectionString)
        {
            var b = new DbConnectionStringBuilder { ConnectionString = connectionString };
            _provider = b.ContainsKey("Provider") ? (string)b["Provider"] : "";
            _file = b.ContainsKey("Data Source") ? (string)b["Data Source"] : "";
        }

        public void Open()
        {
            if (!_provider.StartsWith("Microsoft.ACE.OLEDB.", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The '" + _provider + "' provider is not registered on the local machine.");
            Tool("mdb-tables", "-1", _file);
        }

        /// <summary>
        /// The collection argument is ignored in this stub. Every name mdb-tables lists comes back
        /// with TABLE_TYPE "TABLE" and only two columns, whereas OleDbConnection.GetSchema returns
        /// the collection that is named.
        /// </summary>
        public DataTable GetSchema(string collection)
        {
            var t = new DataTable(collection);
            t.Columns.Add("TABLE_NAME"); t.Columns.Add("TABLE_TYPE");
            foreach (var name in Lines(Tool("mdb-tables", "-1", _file)).Where(n => n.Length > 0)) t.Rows.Add(name, "TABLE");
            return t;
        }

        public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
        {
            // The schema Guid is ignored, and restrictions[2] must hold a table name. The real
            // method returns the rowset the Guid names, with more columns, and a null restriction
            // there matches every table.
            var table = (string)restrictions[2];
            var t = new DataTable("Primary_Keys");
            t.Columns.Add("TABLE_NAME"); t.Columns.Add("COLUMN_NAME"); t.Columns.Add("ORDINAL", typeof(int));
            var m = Regex.Match(Tool("mdb-schema", "--indexes", "-T", table, _file, "mysql"), @"ADD PRIMARY KEY \((.*)\);");
            var cols = m.Success ? Regex.Matches(m.Groups[1].Value, "`([^`]*)`").Cast<Match>().ToList() : new List<Match>();
            for (int i = 0; i < cols.Count; i++) t.Rows.Add(table, cols[i].Groups[1].Value, i + 1);
            return t;
        }

        public void Dispose() { _tables.Clear(); }

        internal Table Load(string name, bool rows)
        {
            Table t;
            if (!_tables.TryGetValue(name, out t))
            {
                t = new Table();
                foreach (Match c in Regex.Matches(Tool("mdb-schema", "-T", name, _file, "access"), @"^\t\[(.*)\]\t+(.*?)( \(\d+\))?( NOT NULL)?,? ?$", RegexOptions.Multiline))
                {
                    t.Names.Add(c.Groups[1].Value);
                    t.Types.Add(TypeOf(c.Groups[2].Value));
                }
                if (t.Names.Count == 0) throw new OleDbException("The Microsoft Access database engine cannot find the input table or query '" + name + "'.");
                _tables[name] = t;
            }
            if (rows && t.Rows == null)
            {
                t.Rows = new List<object[]>();
                foreach (var line in Lines(Tool("mdb-json", "-T", "%Y-%m-%dT%H:%M:%S", _file, name)).Where(l => l.Length > 0))
                {
                    if (!line.StartsWith("{"))
                    {
                        // a warning of mdbtools: a damaged page at this point of the scan
                        if (t.FirstBad < 0) t.FirstBad = t.Rows.Count;
                        t.LastBad = t.Rows.Count;
                        continue;
                    }
                    var row = Enumerable.Repeat((object)DBNull.Value, t.Names.Count).ToArray();
                    foreach (Match kv in Regex.Matches(line, @"""((?:[^""\\]|\\.)*)"":(""(?:[^""\\]|\\.)*""|[^,}]*)"))
                    {
                        int i = t.Names.FindIndex(n => n == Regex.Unescape(kv.Groups[1].Value));
                        var tok = kv.Groups[2].Value;
                        if (i >= 0 && tok != "null") row[i] = Value(tok.StartsWith("\"") ? Regex.Unescape(tok.Substring(1, tok.Length - 2)) : tok, t.Types[i]);
                    }
                    t.Rows.Add(row);
                }
            }
            return t;
        }

        private static Type TypeOf(string access)
        {
            switch (access)
            {
                case "Boolean": return typeof(bool);
                case "Byte": return typeof(byte);
                case "Integer": return typeof(short);
                case "Long Integer": return typeof(int);
                case "Currency": case "Numeric": return typeof(decimal);
                case "Single": return typeof(float);
                case "Double": return typeof(double);
                case "DateTime": return typeof(DateTime);
                case "Replication ID": return typeof(Guid);
                // Any type not listed, binary ones included, is read as string here, where ACE
                // gives byte[] for Binary and OLE Object columns.
                default: return typeof(string);
            }
        }

        private static object Value(string s, Type t)
        {
            var inv = CultureInfo.InvariantCulture;
            if (t == typeof(string)) return s;
            if (t == typeof(bool)) return s != "0" && s != "false";
            if (t == typeof(DateTime)) return DateTime.Parse(s, inv);
            if (t == typeof(Guid)) return new Guid(s);
            if (t == typeof(double) || t == typeof(float)) return Convert.ChangeType(double.Parse(s, NumberStyles.Float, inv), t, inv);
            return Convert.ChangeType(decimal.Parse(s, NumberStyles.Float, inv), t, inv);
        }

        private static IEnumerable<string> Lines(string text) { return text.Split('\n').Select(l => l.TrimEnd('\r')); }

        // Runs an mdbtools command with stderr merged into stdout, line by line in the order written.
        private static string Tool(params string[] argv)
        {
            var psi = new ProcessStartInfo("sh", "-c \"exec stdbuf -oL \\\"\\$@\\\" 2>&1\" sh " + string.Join(" ", argv.Select(a => "'" + a.Replace("'", "'\\''") + "'")))
            { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = new UTF8Encoding(false) };
            using (var p = Process.Start(psi))
            {
                var text = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode == 126 || p.ExitCode == 127)
                    throw new InvalidOperationException("The 'Microsoft.ACE.OLEDB' provider is not registered on the local machine (" + text.Trim() + ").");
                if (p.ExitCode != 0) throw new OleDbException(text.Trim());
                return text;
            }
        }

        internal sealed class Table
        {
            public readonly List<string> Names = new List<string>();
            public readonly List<Type> Types = new List<Type>();
            public List<object[]> Rows;
            public int FirstBad = -1, LastBad = -1;
        }
    }

    public sealed class OleDbParameterCollection
    {
        internal readonly List<object> Values = new List<object>();
        public void AddWithValue(string name, object value) { Values.Add(value); }
    }

    public sealed class OleDbCommand : IDisposable
    {
        private readonly string _sql;
        private readonly OleDbConnection _cn;
        public OleDbParameterCollection Parameters { get; private set; }

        public OleDbCommand(string sql, OleDbConnection cn) { _sql = sql; _cn = cn; Parameters = new OleDbParameterCollection(); }

        public OleDbDataReader ExecuteReader()
        {
            var m = Regex.Match(_sql, @"^SELECT (.+?) FROM \[([^\]]+)\](?: WHERE (.+?))?(?: ORDER BY (.+))?$", RegexOptions.Singleline);
            if (!m.Success) throw new OleDbException("Syntax error in query: " + _sql);
            string where = m.Groups[3].Value, order = m.Groups[4].Value;
            var t = _cn.Load(m.Groups[2].Value, where != "1=0");
            var cols = m.Groups[1].Value == "*" ? Enumerable.Range(0, t.Names.Count).ToArray() : Names(m.Groups[1].Value).Select(n => Index(t, n)).ToArray();
            IEnumerable<object[]> rows;
            bool fails = t.FirstBad >= 0;
            if (where == "1=0") { rows = new object[0][]; fails = false; }
            else if (where.Length > 0)
            {
                // fetch by key: an index seek reaches every readable row
                var keys = Names(where).Select(n => Index(t, n)).ToArray();
                // Key values are matched with object.Equals on boxed values, so a parameter of
                // another numeric type than the column matches no row here (an int against a short
                // column, for example). ACE converts the parameter to the column type.
                rows = t.Rows.Where(r => keys.Select((k, i) => Equals(r[k], Parameters.Values[i])).All(x => x));
                fails = false;
            }
            else if (order.Length > 0)
            {
                var keys = Names(order).Select(n => Index(t, n)).ToArray();
                Comparison<object[]> cmp = (a, b) => keys.Select(k => Compare(a[k], b[k])).FirstOrDefault(c => c != 0);
                var list = (order.EndsWith("DESC") ? t.Rows.Skip(Math.Max(t.LastBad, 0)) : t.Rows.Take(fails ? t.FirstBad : t.Rows.Count)).ToList();
                list.Sort(order.EndsWith("DESC") ? (a, b) => cmp(b, a) : cmp);
                rows = list;
            }
            else rows = t.Rows.Take(fails ? t.FirstBad : t.Rows.Count);
            return new OleDbDataReader(cols.Select(i => t.Names[i]).ToArray(), cols.Select(i => t.Types[i]).ToArray(),
                rows.Select(r => cols.Select(i => r[i]).ToArray()).ToList(), fails);
        }

        private static IEnumerable<string> Names(string text) { return Regex.Matches(text, @"\[([^\]]+)\]").Cast<Match>().Select(x => x.Groups[1].Value); }

        private static int Index(OleDbConnection.Table t, string name)
        {
            int i = t.Names.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (i < 0) throw new OleDbException("No value given for one or more required parameters.");
            return i;
        }

        private static int Compare(object a, object b)
        {
            if (a is DBNull || b is DBNull) return (a is DBNull ? 0 : 1) - (b is DBNull ? 0 : 1);
            return Comparer<object>.Default.Compare(a, b);
        }

        public void Dispose() { }
    }

    public sealed class OleDbDataReader : IDataRecord, IDisposable
    {
        private readonly string[] _names;
        private readonly Type[] _types;
        private readonly List<object[]> _rows;
        private readonly bool _fails;
        private int _at = -1;

        internal OleDbDataReader(string[] names, Type[] types, List<object[]> rows, bool fails) { _names = names; _types = types; _rows = rows; _fails = fails; }

        public int FieldCount { get { return _names.Length; } }
        public string GetName(int i) { return _names[i]; }
        public Type GetFieldType(int i) { return _types[i]; }
        public object GetValue(int i) { return _rows[_at][i]; }
        public int GetValues(object[] values) { int n = Math.Min(values.Length, FieldCount); Array.Copy(_rows[_at], values, n); return n; }

        public bool Read()
        {
            if (_at + 1 < _rows.Count) { _at++; return true; }
            if (_fails) throw new OleDbException("The Microsoft Access database engine could not read a damaged page of this table.");
            return false;
        }

        public void Dispose() { }

        // the rest of IDataRecord, only for the interface
        public object this[int i] { get { return GetValue(i); } }
        public object this[string name] { get { return GetValue(GetOrdinal(name)); } }
        /// <summary>
        /// An unknown name gives -1 here, where OleDbDataReader.GetOrdinal throws
        /// IndexOutOfRangeException.
        /// </summary>
        public int GetOrdinal(string name) { return Array.FindIndex(_names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)); }
        public bool IsDBNull(int i) { return GetValue(i) is DBNull; }
        public string GetDataTypeName(int i) { return _types[i].Name; }
        public bool GetBoolean(int i) { return (bool)GetValue(i); }
        public byte GetByte(int i) { return (byte)GetValue(i); }
        public char GetChar(int i) { return (char)GetValue(i); }
        public Guid GetGuid(int i) { return (Guid)GetValue(i); }
        public short GetInt16(int i) { return (short)GetValue(i); }
        public int GetInt32(int i) { return (int)GetValue(i); }
        public long GetInt64(int i) { return Convert.ToInt64(GetValue(i)); }
        public float GetFloat(int i) { return (float)GetValue(i); }
        public double GetDouble(int i) { return (double)GetValue(i); }
        public string GetString(int i) { return (string)GetValue(i); }
        public decimal GetDecimal(int i) { return (decimal)GetValue(i); }
        public DateTime GetDateTime(int i) { return (DateTime)GetValue(i); }
        /// <summary>
        /// GetBytes, GetChars and GetData throw NotSupportedException in this stub, while
        /// OleDbDataReader implements them.
        /// </summary>
        public long GetBytes(int i, long o, byte[] b, int bo, int n) { throw new NotSupportedException(); }
        public long GetChars(int i, long o, char[] b, int bo, int n) { throw new NotSupportedException(); }
        public IDataReader GetData(int i) { throw new NotSupportedException(); }
    }
}
