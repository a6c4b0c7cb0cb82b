using PelvaVan.Data;
using PelvaVan.Models;
using Dapper;

namespace PelvaVan.Services;

/// <summary>
/// Each student's HPC record, kept on the student's row as one block of text.
/// </summary>
public static class HpcRepo
{
    public static HpcRecord Get(string studentId)
    {
        using var db = Db.Connect();
        // ExecuteScalar gives null both for a NULL column and for no matching row, so Parse sees
        // the same input either way.
        return HpcRecord.Parse(db.ExecuteScalar<string?>(Sql.GetHpc,
            new { Id = studentId }));
    }

    /// <summary>One query for a whole division.</summary>
    public static Dictionary<string, HpcRecord> ForClass(
        int yearId, int std, int div)
    {
        using var db = Db.Connect();
        // ToDictionary throws if the query returns a student ID twice. Students it does not return
        // are simply absent.
        return db.Query<(string StudentID, string? HpcData)>(Sql.ClassHpc,
                new { Y = yearId, Std = std, Div = div })
            .ToDictionary(x => x.StudentID, x => HpcRecord.Parse(x.HpcData));
    }

    public static void Save(string studentId, HpcRecord record)
    {
        using var db = Db.Connect();
        db.Execute(Sql.SetHpc, new
        {
            Id = studentId,
            // An empty card is stored as NULL, not as a row of blanks,
            // so "has a card" and "has an entry" mean the same thing.
            Data = record.IsEmpty ? null : record.ToString(),
        });
    }

    /// <summary>
    /// Applies the same change to every student in the list, in one
    /// transaction. Read-modify-write: the record lives in one column, so
    /// each is read, changed by <paramref name="change"/> and written back.
    /// </summary>
    public static void Update(
        IEnumerable<string> studentIds, Action<HpcRecord> change)
    {
        // Each record is read inside the same transaction that writes it. A repeated ID is read
        // after its first write, so it gets the change twice.
        Db.InTransaction((db, tx) =>
        {
            foreach (var id in studentIds)
            {
                var record = HpcRecord.Parse(
                    db.ExecuteScalar<string?>(Sql.GetHpc, new { Id = id }, tx));
                change(record);
                // Same rule as Save: an empty record is written as NULL.
                db.Execute(Sql.SetHpc, new
                {
                    Id = id,
                    Data = record.IsEmpty ? null : record.ToString(),
                }, tx);
            }
        });
    }
}
