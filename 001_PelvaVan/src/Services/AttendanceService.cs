using PelvaVan.Data;
using PelvaVan.Models;
using Dapper;
using Microsoft.Data.Sqlite;

namespace PelvaVan.Services;

/// <summary>Running DRARINIX totals per student per term. Rows are created on demand.</summary>
public static class AttendanceRepo {
  /// <summary>
  /// The term only selects the students; presenty rows are matched on year, standard and division,
  /// one per student.
  /// </summary>
  public static List<StudentPresenty> LoadClass(int yearId, int std, int div, int sem) {
    var studs = StudentRepo.ActiveInClass(yearId, std, div, sem);
    using var cn = Db.Connect();
    // Only the first row per StudentID is kept, so duplicates cannot make ToDictionary throw.
    var have = cn.Query<Presenty>("""
SELECT p.* FROM presenty_de p WHERE p.YearID=@yearId AND p.Std=@std AND p.Div=@div
""", new { yearId, std, div })
      .GroupBy(c => c.StudentID).Select(c => c.First()).ToDictionary(c => c.StudentID);
    var list = new List<StudentPresenty>();
    foreach (var s in studs) {
      if (!have.TryGetValue(s.StudentID, out var p)) {
        // The ID depends on the student alone; INSERT OR IGNORE leaves an existing row with that
        // ID as it is.
        p = new Presenty { PresentyID = Ids.Presenty(s.StudentID), YearID = yearId, Std = std, Div = div, StudentID = s.StudentID };
        cn.Execute("""
INSERT OR IGNORE INTO presenty_de (PresentyID,YearID,Std,Div,StudentID)
VALUES (@PresentyID,@YearID,@Std,@Div,@StudentID)
""", p);
      }
      list.Add(new StudentPresenty(s, p));
    }
    return list;
  }

  /// <summary>Whole-class running totals keyed by StudentID.</summary>
  public static Dictionary<string, Presenty> ClassMap(int yearId, int std, int div) {
    using var cn = Db.Connect();
    return cn.Query<Presenty>("""
SELECT p.* FROM presenty_de p WHERE p.YearID=@yearId AND p.Std=@std AND p.Div=@div
""", new { yearId, std, div })
      .GroupBy(c => c.StudentID).Select(c => c.First()).ToDictionary(c => c.StudentID);
  }

  /// <summary>
  /// The insert must come first because Save is an UPDATE, which changes nothing when no row
  /// exists. The totals are written by Save.
  /// </summary>
  public static void Upsert(Presenty p) {
    using (var cn = Db.Connect()) {
      cn.Execute("""
INSERT OR IGNORE INTO presenty_de (PresentyID,YearID,Std,Div,StudentID,Jun_,Jul_,Aug_,Sep_,Oct_,Nov_,Dec_,Jan_,Feb_,Mar_,Apr_,May_)
VALUES (@PresentyID,@YearID,@Std,@Div,@StudentID,@Jun_,@Jul_,@Aug_,@Sep_,@Oct_,@Nov_,@Dec_,@Jan_,@Feb_,@Mar_,@Apr_,@May_)
""", p);
    }
    Save(p);
  }

  public static void Save(Presenty p) {
    // Totals are recomputed before writing so the stored TotA to TotAll match the marks.
    p.RecalcTotals();
    using var cn = Db.Connect();
    cn.Execute("""
UPDATE presenty_de SET Jun_=@Jun_,Jul_=@Jul_,Aug_=@Aug_,Sep_=@Sep_,Oct_=@Oct_,Nov_=@Nov_,Dec_=@Dec_,
Jan_=@Jan_,Feb_=@Feb_,Mar_=@Mar_,Apr_=@Apr_,May_=@May_,sem1=@sem1,total=@total
WHERE PresentyID=@PresentyID
""", p);
  }

  /// <summary>Sets a monthly day count on each row, keeping existing values unless overwrite is set.</summary>
  public static void FillMonth(IEnumerable<Presenty> rows, int monthIndex, double days, bool overwrite = false) {
    foreach (var p in rows) {
      var months = p.Months;
      // A null entry counts as unfilled; a stored 0 is kept unless overwrite is set.
      if (!overwrite && months[monthIndex] != null)
        continue;
      months[monthIndex] = days;
      p.Months = months;
      // Each changed row is saved on its own, with its totals recomputed.
      Save(p);
    }
  }
}

/// <summary>One word-bank suggestion.</summary>
public class NoteBankEntry {
  public long ID { get; set; }
  public int Std { get; set; }
  public int Col { get; set; }
  public int Sem { get; set; }
  public string Lang { get; set; } = NoteBank.Marathi_;
  public string Text { get; set; } = "";
  public string? TextGirl { get; set; }
  public bool BuiltIn { get; set; }
  public bool Hidden { get; set; }

  /// <summary>Gender-specific text, falling back to the gender-aware generator.</summary>
  public string For(bool girl) {
    // Boys always get Text; girls get TextGirl, or a form generated from Text when TextGirl is
    // blank or whitespace.
    if (!girl)
      return Text;
    return string.IsNullOrWhiteSpace(TextGirl) ? Marathi.ForGender(Text, true) : TextGirl!;
  }

  /// <summary>
  /// Judged on Text only, never on TextGirl.
  /// </summary>
  public bool IsImprovement => NoteBank.IsImprovement(Text);
  public override string ToString() => Text;
}
