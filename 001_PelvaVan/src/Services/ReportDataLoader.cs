/*
 * Builds one class's report snapshot for a given year, standard, division and semester. It pulls
 * lookups, rosters, marks, notes, extras, register entries, attendance and word tables from the
 * database, and logos from the images folder. Load fills the per-semester dictionaries for
 * semesters 1 and 2 in one loop, sharing a single open connection. Images and StudentPhoto turn
 * image files into base64 data URIs. Photos and the other classes of the year are reached through
 * delegates, so Load itself reads no photo file and loads no other class.
 */
using PelvaVan.Data;
using PelvaVan.Models;
using PelvaVan.Reports;
using Dapper;

namespace PelvaVan.Services;

/// <summary>
/// Loads the ReportData model from the SQLite store. ReportData is a frozen
/// snapshot made once and handed to the renderers.
/// </summary>
public static class ReportDataLoader
{
    /// <summary>
    /// Logos, ready to embed as data URIs. Recomputed on every Load.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, string> Images()
    {
        var m = new System.Collections.Generic.Dictionary<string, string>();
        string[] core = ["taluka_logo"];

        // Each logo name tries .png, then .jpg, then .jpeg. The first file that exists wins and
        // break skips the rest, so a logo with no file is simply absent from the map.
        foreach (string c in core)
            foreach ((string ext, string mime) in new[] { (".png", "image/png"), (".jpg", "image/jpeg"), (".jpeg", "image/jpeg") })
            {
                string path = System.IO.Path.Combine(AppSettings.ImagesFolder, c + ext);
                if (!System.IO.File.Exists(path)) continue;
                m[c] = "data:" + mime + ";base64," + System.Convert.ToBase64String(System.IO.File.ReadAllBytes(path));
                break;
            }
        return m;
    }

    /// <summary>A student's photo as a data URI, or null when there is none
    /// or it cannot be read.</summary>
    public static string StudentPhoto(int yearId, Student st)
    {
        string? path = Photos.Find(yearId, st);
        if (path == null) return null;
        // Only IOException is caught here, so an unreadable file returns null just like a missing
        // one.
        try
        {
            // Any extension other than .png, compared case-insensitively, is labelled image/jpeg.
            // For example, a.PNG gives image/png and a.gif gives image/jpeg.
            string mime = System.IO.Path.GetExtension(path).ToLowerInvariant() == ".png"
                ? "image/png" : "image/jpeg";
            return "data:" + mime + ";base64," + System.Convert.ToBase64String(System.IO.File.ReadAllBytes(path));
        }
        catch (System.IO.IOException) { return null; }
    }

    public static ReportData Load(int yearId, int std, int div, int sem)
    {
        // NoteHeads holds this standard's subjects, while GeneralSubjects comes from the
        // standard-less list, keeping only IDs below 10.
        var d = new ReportData
        {
            YearId = yearId, Std = std, Div = div, Sem = sem,
            School = LookupRepo.School(),
            Year = LookupRepo.Year(yearId),
            ClassName = LookupRepo.ClassName(std),
            DivLabel = LookupRepo.StdDiv(yearId, std, div).DivLabel,
            ClassTeacher = LookupRepo.ClassTeacherName(yearId, std, div, sem),
            Subjects = LookupRepo.SubjectsFor(std),
            NoteHeads = LookupRepo.Subjects(std),
            GeneralSubjects = LookupRepo.Subjects(null).Where(c => c.SubjectID < 10).ToList(),
            ComponentNames = LookupRepo.ComponentNames(),
            Grades = LookupRepo.Grades(),
            Genders = LookupRepo.Genders(),
            Castes = LookupRepo.Castes(),
            Students = StudentRepo.ActiveInClass(yearId, std, div, sem),
            WorkingDays = LookupRepo.WorkingDays(yearId),

            // Every class this year teaches, grades ascending.
            SchoolClasses = LookupRepo.StdDivs(yearId).Select(c => c.Std).Distinct().Order().Select(LookupRepo.ClassName).ToList()
        };

        string key = Ids.StdDiv(yearId, std, div);
        using var db = Db.Connect();
        // Both semesters are filled whatever sem is. The requested semester's roster reuses
        // d.Students instead of querying again.
        for (int s = 1; s <= 2; s++)
        {
            d.Roster[s] = s == sem ? d.Students : StudentRepo.ActiveInClass(yearId, std, div, s);
            d.ClassTeachers[s] = LookupRepo.ClassTeacherName(yearId, std, div, s);
            d.ClassTeacherFemale[s] = LookupRepo.ClassTeacherIsFemale(yearId, std, div, s);
            d.SubjectTeachers[s] = LookupRepo.SubjectTeacherNames(yearId, std, div, s);
            d.Marks[s] = EvaluationRepo.ClassSemester(yearId, std, div, s);
            // Where the query returns several rows for one key, GroupBy plus First keeps only the
            // first, so ToDictionary never meets a duplicate key.
            d.Max[s] = db.Query<EvalMax>(Sql.MaxForClass, new { Key = key, S = s })
                .GroupBy(c => c.SubjectID).ToDictionary(c => c.Key, c => c.First());
            d.Notes[s] = db.Query<DesNote>(Sql.NotesForClass, new { YearId = yearId, Std = std, Div = div, S = s })
                .GroupBy(c => c.StudentID).ToDictionary(c => c.Key, c => c.First());
        }

        d.Images = Images();
        // Calling SchoolLoader runs Load again for every other division of the year with the same
        // semester, and uses this snapshot for its own class. Each call repeats that work.
        d.SchoolLoader = () => LookupRepo.StdDivs(yearId)
            .Select(c => c.Std == std && c.Div == div ? d : Load(yearId, c.Std, c.Div, sem)).ToList();
        // Codes are narrowed from long to int, and a null text becomes an empty string.
        d.CasteCodes = db.Query<(long code, string text)>(Sql.CasteCodes)
            .ToDictionary(c => (int)c.code, c => c.text ?? "");

        d.Extras = db.Query<StudentExtra>(Sql.ExtrasForClass, new { YearId = yearId, Std = std, Div = div })
            .GroupBy(c => c.student_id).ToDictionary(c => c.Key, c => c.First());

        // Every entry of the class keyed by student; missing cells are absent.
        foreach (dynamic row in db.Query(Sql.SanchikaForClass, new { YearId = yearId, Std = std, Div = div }))
        {
            var e = new SanchikaEntry();
            foreach (var pair in (System.Collections.Generic.IDictionary<string, object>)row) e.Values[pair.Key] = pair.Value;
            string id = e.Text(SanchikaItems.StudentIdKey);
            // Rows with no student ID are dropped, and a repeated ID keeps the last row seen.
            if (id != null) d.Sanchika[id] = e;
        }

        // A null in one text column leaves that id out of only the matching dictionary, while the
        // other can still receive it.
        foreach (var (id, it, mt) in db.Query<(long id, string it, string mt)>(Sql.AuthDataTexts))
        {
            if (it != null) d.NumberWords[(int)id] = it;
            if (mt != null) d.MonthWords[(int)id] = mt;
        }

        d.Hpc = HpcRepo.ForClass(yearId, std, div);
        d.Photo = c => ReportDataLoader.StudentPhoto(yearId, c);
        d.Attendance = db.Query<Presenty>(Sql.AttendanceForClassSemester,
            new { YearId = yearId, Std = std, Div = div })
            .GroupBy(c => c.StudentID).ToDictionary(c => c.Key, c => c.First());
        return d;
    }
}
