using PelvaVan.Data;
using PelvaVan.Models;
using Dapper;
using Microsoft.Data.Sqlite;

namespace PelvaVan.Services;

/// <summary>
/// Pairs a student with that student's desnotes row for one term.
/// </summary>
public record StudentNote(Student Student, DesNote Note);

/// <summary>Pairing of a student record with its running DRARINIX record.</summary>
public record StudentPresenty(Student Student, Presenty Presenty);

/// <summary>Desnote (teacher notes) access and the autocomplete word bank.</summary>
public static class NoteRepo {
  /// <summary>A class's desnotes row per student for a term, creating missing rows.</summary>
  public static List<StudentNote> LoadClass(int yearId, int std, int div, int sem) {
    var studs = StudentRepo.ActiveInClass(yearId, std, div, sem);
    using var cn = Db.Connect();
    // Only the first row per StudentID is kept, so duplicate rows cannot make ToDictionary throw.
    var have = cn.Query<DesNote>("""
SELECT n.* FROM desnotes n WHERE n.YearID=@yearId AND n.Std=@std AND n.Div=@div AND n.Semister=@sem
""", new { yearId, std, div, sem })
      .GroupBy(c => c.StudentID).Select(c => c.First()).ToDictionary(c => c.StudentID);
    var list = new List<StudentNote>();
    foreach (var s in studs) {
      if (!have.TryGetValue(s.StudentID, out var n)) {
        // The ID depends only on student and term, so INSERT OR IGNORE leaves any row already
        // holding that NoteID unchanged.
        n = new DesNote { NoteID = Ids.Note(s.StudentID, sem), YearID = yearId, Std = std, Div = div, Semister = sem, StudentID = s.StudentID };
        cn.Execute("""
INSERT OR IGNORE INTO desnotes (NoteID,YearID,Std,Div,Semister,StudentID,s1,s2,s3,s4,s5,s6,s7,s8,s9,s10,s11,s12,s13)
VALUES (@NoteID,@YearID,@Std,@Div,@Semister,@StudentID,@s1,@s2,@s3,@s4,@s5,@s6,@s7,@s8,@s9,@s10,@s11,@s12,@s13)
""", n);
      }
      // Output follows the active-student list, one entry per active student.
      list.Add(new StudentNote(s, n));
    }
    return list;
  }

  /// <summary>A class's desnotes rows, keyed by StudentID, without side effects.</summary>
  public static Dictionary<string, DesNote> LoadClassReadOnly(int yearId, int std, int div, int sem) {
    using var cn = Db.Connect();
    return cn.Query<DesNote>("""
SELECT n.* FROM desnotes n WHERE n.YearID=@yearId AND n.Std=@std AND n.Div=@div AND n.Semister=@sem
""", new { yearId, std, div, sem })
      .GroupBy(c => c.StudentID).Select(c => c.First()).ToDictionary(c => c.StudentID);
  }

  /// <summary>Makes the row when it is missing, writes all note columns, then each listed column.</summary>
  public static void SaveCells(DesNote n, IEnumerable<int> columns) {
    using (var cn = Db.Connect()) {
      cn.Execute("""
INSERT OR IGNORE INTO desnotes (NoteID,YearID,Std,Div,Semister,StudentID) VALUES (@NoteID,@YearID,@Std,@Div,@Semister,@StudentID);
UPDATE desnotes SET s1=@s1,s2=@s2,s3=@s3,s4=@s4,s5=@s5,s6=@s6,s7=@s7,s8=@s8,s9=@s9,s10=@s10,s11=@s11,s12=@s12,s13=@s13
WHERE NoteID=@NoteID
""", n);
    }
    // SaveCell skips column numbers outside 1 to 13.
    foreach (var column in columns)
      SaveCell(n, column);
  }

  /// <summary>
  /// Not filtered by year; returns the first matching row, or null when none exists.
  /// </summary>
  public static DesNote? Get(string studentId, int sem) {
    using var cn = Db.Connect();
    return cn.QueryFirstOrDefault<DesNote>(
      "SELECT * FROM desnotes WHERE StudentID=@studentId AND Semister=@sem", new { studentId, sem });
  }

  public static void SaveCell(DesNote n, int column) {
    // Only s1 to s13 are accepted, which also limits the column name built into the SQL.
    if (column is < 1 or > 13)
      return;
    using var cn = Db.Connect();
    cn.Execute($"UPDATE desnotes SET s{column} = @v WHERE NoteID = @id", new { v = n.Get(column), id = n.NoteID });
  }

  public static List<string> Suggestions(int column) {
    if (column is < 1 or > 13)
      return [];
    using var cn = Db.Connect();
    // SQL UNION drops only exact repeats, so texts that differ only in surrounding spaces are
    // merged after trimming.
    return cn.Query<string>($"""
SELECT s{column} FROM desnotes WHERE s{column} <> ''
UNION SELECT T FROM (SELECT C{column} AS T FROM notebank WHERE C{column}<>'')
ORDER BY T
""").Select(c => c.Trim()).Distinct().OrderBy(c => c).ToList();
  }

  /// <summary>Adds text to the column's word bank, ignoring exact duplicates.</summary>
  public static void AddSuggestion(int column, string text) {
    using var cn = Db.Connect();
    var next = (cn.ExecuteScalar<int?>("SELECT COALESCE(MAX(ID),0)+1 FROM notebank") ?? 0) + 1;
    cn.Execute($"INSERT OR IGNORE INTO notebank (ID,C{column}) VALUES (@ID,@T)", new { ID = next, T = text });
  }

  /// <summary>Word-form forwarder.</summary>
  public static string ForGender(string text, bool girl) => Marathi.ForGender(text, girl);
}
