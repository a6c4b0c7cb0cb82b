using PelvaVan.Data;
using PelvaVan.Models;

namespace PelvaVan.Services;

/// <summary>
/// Works out where a student's photo is kept. Each year has its own folder
/// under the photos root, and a student's photo is found by her reg-no first,
/// then her student id.
/// </summary>
public static class Photos
{
    /// <summary>The year's own folder under the photos root.</summary>
    public static string Folder(int yearId) =>
        Path.Combine(AppSettings.PhotosFolder, AcademicYear.Text(yearId));

    /// <summary>The file a newly saved photo is given - the reg-no when there is
    /// one, else her student id.</summary>
    public static string FileName(Student st) =>
        (string.IsNullOrWhiteSpace(st.RegNo) ? st.StudentID : Unsafe(st.RegNo.Trim())) + Exts[0];

    /// <summary>Where a newly saved photo for that student belongs, whatever file
    /// it is chosen in - so it is found again by her reg-no.</summary>
    public static string TargetPath(int yearId, Student st) =>
        Path.Combine(Folder(yearId), FileName(st));

    /// <summary>The image files the program picks up, in the order a student's
    /// photo is tried in.</summary>
    private static readonly string[] Exts = { ".jpg", ".jpeg", ".png" };

    /// <summary>
    /// The full path of that student's photo, or null when there is none.
    /// The reg-no is tried first, then the student id.
    /// </summary>
    public static string? Find(int yearId, Student st)
    {
        var folder = Folder(yearId);
        if (!Directory.Exists(folder))
            return null;

        // The reg-no is trimmed, the student id is not. A blank or missing reg-no is skipped, and
        // the student id is tried next.
        foreach (var id in new[] { st.RegNo?.Trim(), st.StudentID })
        {
            if (string.IsNullOrEmpty(id))
                continue;
            // the id is used as the file name, so it must be cleaned first
            var stem = Unsafe(id);
            // The first extension found wins, so where both a .jpg and a .png exist under one
            // name, the .jpg is returned.
            foreach (var ext in Exts)
            {
                var path = Path.Combine(folder, stem + ext);
                if (File.Exists(path))
                    return path;
            }
        }
        return null;
    }

    /// <summary>Deletes the student's photo from the year's own folder, if there
    /// is one - every format it could have been saved in.</summary>
    public static void Remove(int yearId, Student st)
    {
        string? path;
        // Find returns one file at a time, so this repeats until none is left. A photo kept as
        // both 12.jpg and 12.png takes two passes, and a file under her student id goes too.
        while ((path = Find(yearId, st)) != null)
            File.Delete(path);
    }

    /// <summary>
    /// Matches the image files in that folder to the students by file name,
    /// ignoring case. Of files that share a name, the first is used.
    /// </summary>
    public static List<(Student Student, string Path)> Match(
        string folder, IEnumerable<Student> students)
    {
        // The folder must exist, or the enumeration throws. Extensions are compared in lower case
        // and names are trimmed, so "12 .JPG" is keyed as 12.
        var byName = Directory.EnumerateFiles(folder)
            .Where(b => Exts.Contains(Path.GetExtension(b).ToLowerInvariant()))
            .GroupBy(b => Path.GetFileNameWithoutExtension(b).Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(b => b.Key, b => b.First(), StringComparer.OrdinalIgnoreCase);

        var result = new List<(Student, string)>();
        foreach (var st in students)
        {
            // the id numbers are tried in turn, whatever the file is named after
            foreach (var key in new[] { st.RegNo, st.StudentID, st.StudentSaralID, st.Apaar, st.Pen })
            {
                // A matched file stays in the lookup, so two students sharing an id number get the
                // same photo. The break keeps each student to one match.
                if (!string.IsNullOrWhiteSpace(key) && byName.TryGetValue(key.Trim(), out var path))
                {
                    result.Add((st, path));
                    break;
                }
            }
        }
        return result;
    }

    /// <summary>A student id used as a file name must not carry the characters
    /// Windows will not accept in one.</summary>
    private static string Unsafe(string s) =>
        string.Concat(s.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
}
