using PelvaVan.Data;
using PelvaVan.Models;
using Dapper;

namespace PelvaVan.Services;

public static class SanchikaRepo
{
    public const string DateFormat = "yyyy-MM-dd HH:mm:ss";

    public static StudentExtra GetExtra(string studentId)
    {
        using var db = Db.Connect();
        // Returns null when the student has no row.
        return db.QueryFirstOrDefault<StudentExtra>(Sql.GetExtra, new { studentId });
    }

    public static void SaveExtra(StudentExtra x)
    {
        using var db = Db.Connect();
        // The upsert and the photo statement commit together. If either throws, the transaction is
        // disposed uncommitted and neither is kept.
        using var tx = db.BeginTransaction();
        db.Execute(Sql.UpsertExtra, x, tx);
        AttachPhoto(db, x, tx);
        tx.Commit();
    }

    /// <summary>Runs the photo statement on the same connection and
    /// transaction as the save.</summary>
    internal static void AttachPhoto(System.Data.IDbConnection db, StudentExtra extra, System.Data.IDbTransaction tx) => db.Execute(Sql.AttachExtraPhoto, extra, transaction: tx);

    /// <summary>Writes an extra record (re-keyed by the caller) in the caller's transaction, as SaveExtra does.</summary>
    internal static void Copy(System.Data.IDbConnection db, StudentExtra extra, System.Data.IDbTransaction tx)
    {
        db.Execute(Sql.UpsertExtra, extra, tx);
        AttachPhoto(db, extra, tx);
    }

    public static System.Collections.Generic.Dictionary<string, SanchikaEntry> ForClass(int yearId, int std, int div)
    {
        var d = new System.Collections.Generic.Dictionary<string, SanchikaEntry>();
        using var db = Db.Connect();
        foreach (dynamic row in db.Query(Sql.SanchikaForClass, new { YearId = yearId, Std = std, Div = div }))
        {
            var e = new SanchikaEntry();
            foreach (var pair in (System.Collections.Generic.IDictionary<string, object>)row) e.Values[pair.Key] = pair.Value;
            var id = e.Text(SanchikaItems.StudentIdKey);
            if (id != null) d[id] = e;
        }
        return d;
    }

    /// <summary>Ensures each student has a row, then sets one column on it.</summary>
    public static void SetValue(System.Collections.Generic.IEnumerable<Student> students, string column, string value)
    {
        // The column is inlined into the SQL, so this precondition is the
        // only thing keeping that safe.
        if (!SanchikaItems.IsColumn(column)) throw new System.ArgumentException("not a sanchika column: " + column);
        // This is parsed before the connection opens, so a non-numeric value throws and nothing is
        // written. Null clears the column. Columns starting with 'E' keep the text. Others are
        // parsed by double.Parse with the current culture.
        object val = value == null ? null : column.StartsWith('E') ? value : (object)double.Parse(value);

        using var db = Db.Connect();
        using var tx = db.BeginTransaction();
        foreach (var s in students)
        {
            // The row must exist first, because the update on its own changes nothing for a
            // student with no row.
            db.Execute(Sql.EnsureSanchika, new { studentId = s.StudentID, year = s.YearID, std = s.Std, div = s.Div }, tx);
            db.Execute(Sql.SanchikaValuePrefix + column + Sql.SetSanchikaValue,
                new { v = val, studentId = s.StudentID }, tx);
        }
        // All students commit in one transaction, so a failure part-way leaves every student
        // unchanged.
        tx.Commit();
    }
}
