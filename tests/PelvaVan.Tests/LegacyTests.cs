/*
 * Checks the path an old Access file takes into the data file. The reader program, run under mono,
 * writes the file's tables as a DataSet in XML, together with an extra __drarinix_log table of
 * per-table counts. AccessImporter copies those rows into the open data file, and LegacyFinder
 * lists candidate files taken from a log and from a folder search. Read loads the XML only on exit
 * code 0, so a failing run yields an empty DataSet. Damaged zeroes two 4096-byte pages of the
 * sample so that salvage can be tested.
 */
using System.Data;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Dapper;
using PelvaVan.Data;
using PelvaVan.Services;

namespace PelvaVan.Tests;

/// <summary>The old Access file: the 002_part reader (Mono, mdbtools stand-in), AccessImporter, LegacyFinder.</summary>
public class LegacyTests
{
    /// <summary>../shared/testdata/legacy-sample.accdb beside the repository (see its README).</summary>
    static string Sample([CallerFilePath] string me = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(me)!, "../../../shared/testdata/legacy-sample.accdb"));

    /// <summary>A copy of the sample with page 91, a data page of tblPupils, and page 101, tblLog's definition, zeroed.</summary>
    static string Damaged()
    {
        var file = Path.Combine(TestDb.Folder(), "damaged.accdb");
        File.Copy(Sample(), file);
        using var s = File.OpenWrite(file);
        foreach (var page in new[] { 91, 101 })
        {
            // Page n starts at byte n * 4096, so page 91 is zeroed from byte 372736 and page 101
            // from byte 413696.
            s.Position = page * 4096;
            s.Write(new byte[4096]);
        }
        return file;
    }

    /// <summary>Runs the reader as AccessImporter does; its exit code and the DataSet it wrote.</summary>
    static (int Code, DataSet Data) Read(string file)
    {
        var xml = Path.Combine(TestDb.Folder(), "out.xml");
        var run = new ProcessStartInfo("mono") { RedirectStandardError = true };
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "DrarinixAccessReader.exe"), file, xml }) run.ArgumentList.Add(a);
        using var p = Process.Start(run)!;
        // Standard error is read to its end before waiting, so a reader that writes a lot to it
        // cannot block on a full pipe.
        p.StandardError.ReadToEnd();
        p.WaitForExit();
        var ds = new DataSet();
        // ReadSchema takes the column types from the schema stored with the data, which is why the
        // values below compare as int, DateTime, decimal, bool and short.
        if (p.ExitCode == 0) ds.ReadXml(xml, XmlReadMode.ReadSchema);
        return (p.ExitCode, ds);
    }

    /// <summary>
    /// Single throws unless the log has exactly one row for the table.
    /// </summary>
    static DataRow Log(DataSet ds, string table) =>
        ds.Tables["__drarinix_log"]!.Select().Single(r => (string)r["table"] == table);

    [Fact]
    public void Reader_WritesEveryTblTableWithTypedValues_AndSkipsTheOthers()
    {
        var (code, ds) = Read(Sample());

        Assert.Equal(0, code);
        // Only the tbl tables are written, in this order, with the log table last.
        Assert.Equal(new[] { "tblPupils", "tblClasses", "tblLog", "__drarinix_log" }, ds.Tables.Cast<DataTable>().Select(t => t.TableName));
        var pupils = ds.Tables["tblPupils"]!;
        Assert.Equal(300, pupils.Rows.Count);
        // The first row shows that a non-ASCII letter, and a text with quotes and a newline, come
        // through unchanged.
        Assert.Equal(new object[] { 1, "Pupil 1 ä", new DateTime(2010, 2, 2), 13.5m, false, (short)1, "note \"1\", line\nsecond" }, pupils.Rows[0].ItemArray);
        Assert.Equal(DBNull.Value, pupils.Rows[6]["Notes"]);
        Assert.Equal(3, ds.Tables["tblClasses"]!.Rows.Count);
        Assert.Equal(DBNull.Value, ds.Tables["tblLog"]!.Rows[1]["At"]);
        Assert.Equal(0, Log(ds, "tblPupils")["bad"]);
    }

    [Fact]
    public void DamagedPage_IsSalvagedFromBothEnds_AndLogged()
    {
        var (code, ds) = Read(Damaged());

        Assert.Equal(0, code);
        var ids = ds.Tables["tblPupils"]!.Select().Select(r => (int)r["ID"]).ToList();
        // Zeroing one data page loses 38 of the 300 pupils, yet IDs 1 and 300 both survive, so
        // rows are recovered on both sides of the damaged page.
        Assert.Equal(262, ids.Count);
        Assert.Contains(1, ids);
        Assert.Contains(300, ids);
        Assert.True((int)Log(ds, "tblPupils")["bad"] >= 1);
        Assert.Equal(0, Log(ds, "tblClasses")["bad"]);
    }

    [Fact]
    public void MissingOrNonAccessFile_ExitsWithCode3()
    {
        var junk = Path.Combine(TestDb.Folder(), "junk.accdb");
        File.WriteAllText(junk, "not an Access file");

        Assert.Equal(3, Read(junk).Code);
        Assert.Equal(3, Read(Path.Combine(TestDb.Folder(), "missing.accdb")).Code);
    }

    [Fact]
    public void Import_CopiesSharedColumnsIntoTheTableWithoutTbl_AndReportsEachTable()
    {
        TestDb.Fresh();
        using (var c = Db.Connect())
            c.Execute("CREATE TABLE Pupils (ID INTEGER PRIMARY KEY, Name TEXT, Fee REAL, Notes TEXT, Town TEXT); INSERT INTO Pupils VALUES (1, 'old', 0, '', 'here')");

        var lines = AccessImporter.Import(Damaged()).ToList();

        Assert.Equal(3, lines.Count);
        Assert.Contains("tblPupils: 262 rows brought in, 1 damaged", lines);
        // the table the reader could not read carries the reader's error
        Assert.Contains(lines, l => l.StartsWith("tblLog: 0 rows brought in, 0 damaged, ") && l.Contains("Page 101"));
        using var db = Db.Connect();
        Assert.Equal(262, db.ExecuteScalar<long>("SELECT COUNT(*) FROM Pupils"));
        Assert.Null(db.ExecuteScalar<string?>("SELECT Notes FROM Pupils WHERE ID = 7"));      // a NULL comes in as NULL
        // a row with the same key replaces ours whole
        Assert.Equal(("Pupil 1 ä", 13.5, (string?)null), db.QuerySingle<(string, double, string?)>("SELECT Name, Fee, Town FROM Pupils WHERE ID = 1"));
    }

    [Fact]
    public void ImportOfAnUnreadableFile_ThrowsTheReadersMessage()
    {
        TestDb.Fresh();
        // Assert.Throws never enumerates the returned lines, so Import must throw before it
        // returns.
        Assert.Throws<InvalidOperationException>(() => AccessImporter.Import(Path.Combine(TestDb.Folder(), "missing.accdb")));
    }

    [Fact]
    public void Finder_RanksExistingFilesFirst_NewestFirst_AndFlagsALoggedOneBest()
    {
        // The old file's name is DRARINIX_be.accdb; any folder is searched.
        var dir = TestDb.Folder();
        string At(params string[] parts)
        {
            var f = Path.Combine(new[] { dir }.Concat(parts).ToArray());
            Directory.CreateDirectory(Path.GetDirectoryName(f)!);
            return f;
        }
        var logged = At("school", "DRARINIX_be.accdb");
        var gone = At("gone", "DRARINIX_be.accdb");
        var scanned = At("school", "old", "DRARINIX_be.accdb");
        File.WriteAllText(logged, "");
        File.WriteAllText(scanned, "");
        var log = At("log.txt");
        // The log names logged twice and gone once; gone is never created on disk.
        File.WriteAllLines(log, new[] { $"2024-06-09 10:00 | {logged} | x", $"2024-06-01 10:00 | {gone} | x", $"2024-06-01 10:00 | {logged} | x" });

        var known = LegacyFinder.ReadLog(log, "u1", "y1");
        var all = LegacyFinder.Merge(known, LegacyFinder.SearchFolders(new List<DirectoryInfo> { new(dir) }, null, CancellationToken.None));

        // Both existing files rank ahead of the missing one, and logged appears only once although
        // both the log and the search find it.
        Assert.Equal(new[] { scanned, logged, gone }, all.Select(f => f.Path));
        // Logged's When is the older of its two log lines.
        Assert.Equal(new DateTime(2024, 6, 1, 10, 0, 0), all[1].When);
        Assert.Equal(logged, all.Single(f => f.Best).Path);
        Assert.Equal(LegacyFinder.Source.Used, all[1].Source);
        Assert.False(all[2].Exists);
    }
}
