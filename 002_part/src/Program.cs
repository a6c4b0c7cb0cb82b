using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

// Reads a Microsoft ACCDB with the ACE OLEDB provider and emits a DataSet XML with all
// tbl* tables. When a table carries a damaged page, reading it in one pass aborts,
// losing every row that follows. Salvage instead enumerates the primary key sorted
// forwards AND backwards, so the keys on the healthy pages of both ends come through,
// merged and de-duplicated, and then fetches each row by its key.
internal static class Program
{
    private static readonly string[] Providers =
    {
        "Microsoft.ACE.OLEDB.16.0",
        "Microsoft.ACE.OLEDB.12.0"
    };

    private static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: DrarinixAccessReader <file.accdb> <out.xml>");
            return 1;
        }

        string input = args[0];                    // access file to read
        string output = args[1];                   // XML out
        string temp = Path.Combine(Path.GetTempPath(), "DRARINIX-reader-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        try
        {
            if (!ProviderInstalled())
            {
                Console.Error.WriteLine("ACE provider not installed (" + (Environment.Is64BitProcess ? "64" : "32") + "-bit)");
                return 2;
            }

            // Work on a compacted copy when possible; fall back to the plain copy or,
            // when even copying fails, to the original file.
            string source = PrepareCopy(input, temp);
            OleDbConnection outer;
            try { outer = Open(source); }
            catch (Exception openEx)
            {
                Console.Error.WriteLine(openEx.Message);
                return 3;
            }

            using (OleDbConnection cn = outer)
            {
                DataSet ds = new DataSet("drarinix");
                DataTable report = new DataTable("__drarinix_log");
                report.Columns.Add("table"); report.Columns.Add("rows", typeof(int));
                report.Columns.Add("bad", typeof(int)); report.Columns.Add("error"); report.Columns.Add("repaired", typeof(bool));
                // Repaired is true only when compaction produced a new file; the plain copy and
                // the original both report false.
                bool repairedInput = !string.Equals(source, input, StringComparison.OrdinalIgnoreCase) && source.EndsWith("repaired.accdb");
                foreach (DataRow row in cn.GetSchema("Tables").Rows)
                {
                    // Only user tables are exported; views, system and link entries are skipped.
                    if ((string)row["TABLE_TYPE"] != "TABLE") continue;
                    string name = (string)row["TABLE_NAME"];
                    if (!name.StartsWith("tbl", StringComparison.OrdinalIgnoreCase)) continue;
                    string error;
                    int bad;
                    DataTable dt = ReadTable(cn, name, out bad, out error);
                    ds.Tables.Add(dt);
                    report.Rows.Add(name, dt.Rows.Count, bad, error, repairedInput);
                }
                ds.Tables.Add(report);
                ds.WriteXml(output, XmlWriteMode.WriteSchema);
            }

            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
        finally
        {
            // The temp folder holds the copies and is removed on every exit path; a failed delete
            // is ignored so it cannot replace the exit code.
            try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch { }
        }
    }

    private static bool ProviderInstalled()
    {
        foreach (string provider in Providers)
        {
            try
            {
                using (var cn = new OleDbConnection("Provider=" + provider + ";Data Source=:memory:"))
                {
                    cn.Open();
                }
            }
            catch (InvalidOperationException) { }
            catch (Exception) { return true; }
        }
        return false;
    }

    private static OleDbConnection Open(string path)
    {
        Exception last = null;
        foreach (string provider in Providers)
        {
            try
            {
                var cn = new OleDbConnection("Provider=" + provider + ";Data Source=" + path + ";Persist Security Info=False;");
                cn.Open();
                return cn;
            }
            catch (Exception ex) { last = ex; }
        }
        // Rethrows the error from the last provider tried, which is the 12.0 one when both fail.
        throw last ?? new InvalidOperationException("cannot open");
    }

    // returns a compacted copy when DAO can produce one, else the plain copy; the original path if copying fails
    private static string PrepareCopy(string input, string temp)
    {
        string copy;
        try
        {
            Directory.CreateDirectory(temp);
            copy = Path.Combine(temp, "source.accdb");
            File.Copy(input, copy, true);
            // Clears read-only and other attributes inherited from the source so DAO can compact
            // the copy.
            File.SetAttributes(copy, FileAttributes.Normal);
        }
        catch { return input; }

        string repaired = Path.Combine(temp, "repaired.accdb");
        object dbe = null;
        try
        {
            // Late-bound DAO engine. We compact INTO a new file rather than "repairing" in place.
            var t = Type.GetTypeFromProgID("DAO.DBEngine.120");
            if (t == null) return copy;
            dbe = Activator.CreateInstance(t);
            // Compaction writes to a new path; when it fails or leaves no file, the uncompacted
            // copy is used.
            t.InvokeMember("CompactDatabase", BindingFlags.InvokeMethod, null, dbe, new object[] { copy, repaired });
            if (File.Exists(repaired)) return repaired;
        }
        catch { /* DAO unavailable or compaction failed — fall back to the copy */ }
        finally { if (dbe != null && Marshal.IsComObject(dbe)) Marshal.FinalReleaseComObject(dbe); }
        return copy;
    }

    // bulk copy, falling back to key-by-key reads so corruption on one page/region does
    // not discard every healthy row after (or before) the aborting record
    private static DataTable ReadTable(OleDbConnection src, string table, out int bad, out string error)
    {
        bad = 0; error = null;
        DataTable dt = new DataTable(table);
        List<string> cols;
        try
        {
            // Column list via a forward-only reader on the same connection
            using (var cmd = new OleDbCommand("SELECT * FROM [" + table + "] WHERE 1=0", src))
            using (OleDbDataReader r = cmd.ExecuteReader())
            {
                cols = new List<string>();
                for (int i = 0; i < r.FieldCount; i++)
                {
                    cols.Add(r.GetName(i));
                    dt.Columns.Add(r.GetName(i), r.GetFieldType(i));
                }
            }
        }
        catch (Exception ex) { error = ex.Message; return dt; }

        string select = "SELECT " + string.Join(",", cols.Select(c => "[" + c + "]")) + " FROM [" + table + "]";
        bool sound = true;
        try
        {
            using (var cmd = new OleDbCommand(select, src))
            using (OleDbDataReader r = cmd.ExecuteReader())
            {
                for (;;)
                {
                    bool more;
                    // Read() is wrapped on its own so a provider error at a damaged page ends the
                    // pass while the rows already copied into dt stay; sound=false then triggers
                    // salvage.
                    try { more = r.Read(); }
                    catch { sound = false; break; } // error surfaces at the damaged page
                    if (!more) break;
                    if (!AddRow(dt, r)) bad++;
                }
            }
        }
        catch { sound = false; }
        if (sound) return dt;

        // salvage: enumerate the primary key in both directions and merge the healthy
        // ends; without a primary key the rows read so far are kept
        List<string> key = PrimaryKey(src, table).Where(cols.Contains).ToList();
        // Without a primary key there is nothing to enumerate, so the partial bulk result stays
        // and bad is forced to at least 1 to flag the table.
        if (key.Count == 0) { bad = Math.Max(bad, 1); return dt; }

        // Salvage rebuilds the table from scratch, so the partial bulk rows are dropped here and
        // bad restarts from zero to count only failed key fetches.
        dt.Rows.Clear();
        bad = 0;
        List<object[]> keys = new List<object[]>();
        HashSet<string> seen = new HashSet<string>();
        string keyCols = string.Join(",", key.Select(k => "[" + k + "]"));
        string[] orders = { "ASC", "DESC" };
        foreach (var order in orders)
        {
            try
            {
                // The ASC pass yields keys up to the first damaged page from the low end and the
                // DESC pass from the high end; rows whose keys sit only between the two failures
                // are not recovered.
                using (var kcmd = new OleDbCommand("SELECT " + keyCols + " FROM [" + table + "] ORDER BY " + string.Join(",", key.Select(k => "[" + k + "] " + order)), src))
                using (OleDbDataReader kr = kcmd.ExecuteReader())
                {
                    for (;;)
                    {
                        // A read error ends only this direction; keys gathered so far are kept and
                        // the other order still runs.
                        try { if (!kr.Read()) break; }
                        catch { break; }
                        var vals = new object[key.Count];
                        kr.GetValues(vals);
                        // A key containing DBNull is skipped because "[k] = ?" never matches NULL,
                        // so the row could not be fetched by it.
                        if (vals.Any(x => x is DBNull)) continue;
                        // Keys are de-duplicated on their text form joined with \x1, so a key seen
                        // from both ends is fetched once; values with equal ToString() output
                        // collapse into one entry.
                        string fp = string.Join("\x1", vals.Select(x => x.ToString()));
                        if (seen.Add(fp)) keys.Add(vals);
                    }
                }
            }
            catch { /* key enumeration also damaged at this end */ }
        }

        string where = string.Join(" AND ", key.Select(k => "[" + k + "] = ?"));
        foreach (var kv in keys)
        {
            try
            {
                using (var rcmd = new OleDbCommand(select + " WHERE " + where, src))
                {
                    // OLE DB binds "?" by position, so parameters must be added in the same order
                    // as the key columns in the WHERE clause.
                    foreach (var v in kv) rcmd.Parameters.AddWithValue("?", v);
                    using (OleDbDataReader r = rcmd.ExecuteReader())
                    {
                        // Success needs both a returned row and a successful copy; a missing row
                        // or an unreadable value counts as bad.
                        if (r.Read() && AddRow(dt, r)) continue;
                        bad++;
                    }
                }
            }
            catch { bad++; }
        }
        // After any salvage bad is at least 1, so the log marks the table as damaged even when
        // every key was fetched.
        bad = Math.Max(bad, 1);
        return dt;
    }

    // copy the current row from the provider's reader by value; false if unreadable
    private static bool AddRow(DataTable dt, IDataRecord r)
    {
        try
        {
            var values = new object[r.FieldCount];
            // Values are copied one by one so a failing field rejects the whole row instead of
            // adding part of it.
            for (int i = 0; i < values.Length; i++) values[i] = r.GetValue(i);
            dt.Rows.Add(values);
            return true;
        }
        catch { return false; }
    }

    private static List<string> PrimaryKey(OleDbConnection cn, string table)
    {
        try
        {
            DataTable pk = cn.GetOleDbSchemaTable(OleDbSchemaGuid.Primary_Keys, new object[] { null, null, table });
            if (pk == null) return new List<string>();
            return pk.Rows.Cast<DataRow>().OrderBy(x => Convert.ToInt32(x["ORDINAL"])).Select(x => (string)x["COLUMN_NAME"]).ToList();
        }
        catch { return new List<string>(); }
    }
}
