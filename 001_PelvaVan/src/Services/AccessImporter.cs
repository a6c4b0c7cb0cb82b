using System.Data;
using System.Diagnostics;
using PelvaVan.Data;
using Dapper;

namespace PelvaVan.Services;

/// <summary>
/// Imports an old Access database (<c>DRARINIX_be.accdb</c>) into the open data file. The 002_part reader
/// (DrarinixAccessReader, .NET Framework; run with Mono off Windows) writes every tbl* table as DataSet XML;
/// each table's rows go into this program's table of the same name without the tbl prefix, where one exists,
/// for the columns both have. A row with the same key replaces ours, so the school row may be replaced.
/// </summary>
public static class AccessImporter
{
    /// <summary>The reader: PELVAVAN_ACCESS_READER when set, else DrarinixAccessReader.exe beside the program.</summary>
    static string Reader => Environment.GetEnvironmentVariable("PELVAVAN_ACCESS_READER") is { Length: > 0 } p
        ? p : Path.Combine(AppContext.BaseDirectory, "DrarinixAccessReader.exe");

    /// <summary>Brings the file in; one line per table: rows brought in and damaged rows.</summary>
    public static IEnumerable<string> Import(string file)
    {
        var xml = Path.Combine(Path.GetTempPath(), "drarinix-import-" + Guid.NewGuid().ToString("N") + ".xml");
        try
        {
            var run = new ProcessStartInfo(OperatingSystem.IsWindows() ? Reader : "mono")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
            if (!OperatingSystem.IsWindows()) run.ArgumentList.Add(Reader);
            run.ArgumentList.Add(file);
            run.ArgumentList.Add(xml);
            using (var p = Process.Start(run)!)
            {
                var error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException(error.Trim());
            }

            var ds = new DataSet();
            ds.ReadXml(xml, XmlReadMode.ReadSchema);
            var log = ds.Tables["__drarinix_log"];
            var lines = new List<string>();
            // Only columns present in both are copied (none when this program has no such table).
            Dictionary<DataTable, List<string>> here;
            using (var d = Db.Connect()) here = ds.Tables.Cast<DataTable>().ToDictionary(t => t, t => Merge.Cols(d, t.TableName.Substring(3)));
            Db.InTransaction((c, tx) =>
            {
                foreach (DataTable t in ds.Tables)
                {
                    if (t == log) continue;
                    var target = t.TableName.Substring(3);
                    var cols = t.Columns.Cast<DataColumn>().Where(x => here[t].Contains(x.ColumnName, StringComparer.OrdinalIgnoreCase)).ToList();
                    var rows = 0;
                    if (cols.Count > 0)
                    {
                        var sql = $"INSERT OR REPLACE INTO {Merge.Q(target)} ({string.Join(", ", cols.Select(x => Merge.Q(x.ColumnName)))}) " +
                                  $"VALUES ({string.Join(", ", cols.Select((_, i) => "@c" + i))})";
                        foreach (DataRow r in t.Rows)
                        {
                            var vals = new DynamicParameters();
                            for (var i = 0; i < cols.Count; i++) vals.Add("@c" + i, r.IsNull(cols[i]) ? null : r[cols[i]]);
                            rows += c.Execute(sql, vals, tx);
                        }
                    }
                    // A table the reader could not read carries its error on its line.
                    var entry = log?.Select().FirstOrDefault(x => (string)x["table"] == t.TableName);
                    lines.Add($"{t.TableName}: {rows} rows brought in, {entry?["bad"] ?? 0} damaged{(entry?["error"] is string e ? ", " + e : "")}");
                }
            });
            return lines;
        }
        finally { File.Delete(xml); }
    }
}
