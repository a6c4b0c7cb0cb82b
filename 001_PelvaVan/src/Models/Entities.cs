/*
 * Defines the record types for a school's report-card data (school header, academic year, classes,
 * subjects, teachers, divisions, students, marks and descriptive notes) and the Marathi/English
 * wording helpers used when printing them. Most entity types are plain property bags, with small
 * accessors that map a number (standard, semester, part or note index) onto fixed numbered
 * properties. Evaluation and EvalMax share the same eleven-part layout, FE1–FE8 then SE1–SE3, so a
 * student's marks can be lined up against the matching maxima. Marathi.ForGender rewrites remark
 * text in a fixed sequence of regex passes, and DateInWords switches to English wording when
 * PelvaVan.Services.L.En is set.
 */
using PelvaVan.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace PelvaVan.Models;

/// Marathi number/date wording used on report cards, and the feminine wording of remarks.
public static class Marathi
{
    // Feminine pronoun swap applied to remark text for girls.
    // Phrase regexes are word-bounded: a bare string replace can corrupt other rules (an "आहे" → "आहात"
    // replace would also rewrite the आहे inside पूर्ण आहे).
    private const string WordStart = @"(?<![\p{L}\p{M}])";
    private const string WordEnd = @"(?![\p{L}\p{M}])";
    private static readonly Regex RxSave = new("कराव", RegexOptions.Compiled);
    private static readonly (Regex Re, string To)[] BoyPhrases =
    {
        (Ci("आवश्यक आहे"), "आवश्यक आहे"), (Ci("असावेत"), "असाव्यात"), (Ci("हे मुलांसाठी"), "ही मुलींसाठी"),
        (Ci("उपलब्ध त्यांच्यासाठी"), "उपलब्ध तिच्यासाठी"), (Ci("असतो"), "असते"),
        (Ci("असतात"), "असतात"), (Ci("असणे"), "असणे"), (Ci("असतानाही"), "असतानाही"),
        (Ci("त्याला"), "तिला"), (Ci("त्याचे"), "तिचे"), (Ci("त्यांना"), "तिला"),
    };
    private static readonly Regex RxVe = new("<ve-pattern>", RegexOptions.Compiled);
    /// <summary>
    /// These patterns have no word boundaries, so they match anywhere in the text, including inside
    /// longer words, and they run in array order after the phrase pass.
    /// </summary>
    private static readonly (Regex Re, string To)[] BoyWords =
    {
        (new Regex("मुलाला", RegexOptions.Compiled), "मुलीला"),
        (new Regex("वाटतो", RegexOptions.Compiled), "वाटते"), (new Regex("तो", RegexOptions.Compiled), "ती"),
        (new Regex("त्याच्या", RegexOptions.Compiled), "तिच्या"),
        (new Regex("त्यात", RegexOptions.Compiled), "तिच्यात"), (new Regex("त्यांचे", RegexOptions.Compiled), "तिचे"),
        (new Regex("त्याची", RegexOptions.Compiled), "तिची"), (new Regex("त्यांची", RegexOptions.Compiled), "तिची"),
    };

    /// <summary>
    /// Escaping makes every character literal, and the letter-or-mark lookarounds stop a match from
    /// starting or ending inside a longer word, because Devanagari vowel signs are marks.
    /// </summary>
    private static Regex Ci(string s) => new(WordStart + Regex.Escape(s) + WordEnd, RegexOptions.Compiled);
    /// <summary>
    /// Text for boys, and null or empty text, comes back unchanged. Otherwise the passes run in a
    /// fixed order and each works on the previous one's output: RxSave, the word-bounded phrases,
    /// RxVe, then the unbounded words.
    /// </summary>
    public static string ForGender(string text, bool girl)
    {
        if (!girl || string.IsNullOrEmpty(text)) return text;
        var t = RxSave.Replace(text, "वाव");
        foreach (var (re, to) in BoyPhrases) t = re.Replace(t, to);
        t = RxVe.Replace(t, "वा");
        foreach (var (re, to) in BoyWords) t = re.Replace(t, to);
        return t;
    }

    /// <summary>
    /// When PelvaVan.Services.L.En is set, the Marathi lookups are ignored and the English form is
    /// returned.
    /// </summary>
    public static string DateInWords(DateTime d, IReadOnlyDictionary<int, string> numbers,
        IReadOnlyDictionary<int, string> months)
    {
        if (PelvaVan.Services.L.En) return EnglishDateInWords(d);
        // A number missing from the dictionary falls back to its digits, so a sparse table still
        // yields a readable date.
        string Num(int n) => numbers.TryGetValue(n, out var w) ? w : n.ToString();
        // 2025 gives "दोन हजार " followed by a space and Num(25), 2000 gives just "दोन हजार ", and
        // 1985 gives "एकोणीसशे " with Num(85). Years outside 1900–2099 are printed as digits.
        var year = d.Year >= 2000 && d.Year < 2100 ? "दोन हजार " + (d.Year % 100 == 0 ? "" : " " + Num(d.Year % 100))
                 : d.Year >= 1900 && d.Year < 2000 ? "एकोणीसशे " + Num(d.Year % 100)
                 : d.Year.ToString();
        // A month missing from the table is printed as its number.
        return $"{Num(d.Day)} " + (months.TryGetValue(d.Month, out var m) ? m : d.Month.ToString()) + $" {year}";
    }

    /// <summary>
    /// Index equals the value, and index 0 is empty, so a zero units digit adds nothing.
    /// </summary>
    private static readonly string[] EnOnes =
        { "", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten", "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen" };
    private static readonly string[] EnTens = { "", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety" };

    /// English number 0–99 as words ("Thirty Five").
    public static string EnglishNumber(int n)
        => n >= 20 ? EnTens[n / 10] + (n % 10 == 0 ? "" : " " + EnOnes[n % 10]) : EnOnes[n];

    private static readonly string[] EnHind = { "", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten", "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen" };
    /// <summary>
    /// Round tens become ordinal-style by dropping the final "y" and adding "ieth", so 20 gives
    /// "Twentieth" and 30 gives "Thirtieth". Day 25 gives "Twenty Five" and day 7 gives "Seven".
    /// </summary>
    private static string En(int b)
        => b >= 20 ? (b % 10 == 0 ? EnTens[b / 10][..^1] + "ieth" : EnTens[b / 10] + " " + EnHind[b % 10]) : EnHind[b];

    /// Day, month name and year in words.
    public static string EnglishDateInWords(DateTime d)
    {
        // 2024 gives "Two Thousand", then a space and "Twenty Four" after the trailing space. 1999
        // gives "Nineteen Ninety Nine".
        var year = d.Year >= 2000 && d.Year < 2100 ? "Two Thousand " + (d.Year % 100 == 0 ? "" : " " + EnglishNumber(d.Year % 100))
                 : d.Year >= 1900 && d.Year < 2000 ? "Nineteen " + EnglishNumber(d.Year % 100)
                 : d.Year.ToString();
        // The month name comes from the invariant culture, so it is English whatever culture the
        // PC uses.
        return $"{En(d.Day)} {System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(d.Month)} {year}";
    }
}

/// Institution header (SchoolSetup). One row.
public class School
{
    /// <summary>
    /// The default of 1 matches the single-row use of this table.
    /// </summary>
    public int ID { get; set; } = 1;
    public string UDISE { get; set; }
    public string sanstha { get; set; }
    public string SchoolName { get; set; }
    public string Cluster { get; set; }
    public string Bit { get; set; }
    public string Block { get; set; }
    public string District { get; set; }
    public string address { get; set; }
}

/// Academic year row. proCardMsg / proCardDate / resultDate are the per-year
/// print dates on the progress card and the list of passed students.
public class YearInfo
{
    public int YearID { get; set; }
    public string yearStartYear { get; set; }
    public string hm1 { get; set; }
    public string hm2 { get; set; }
    public string proCardMsg { get; set; }
    public string proCardDate { get; set; }
    public string resultDate { get; set; }
    public int? bottomClass { get; set; }
    public int? topClass { get; set; }
    public int? IsFinal { get; set; }
    /// <summary>
    /// The display text is derived from YearID alone, through AcademicYear.Text, and is also what
    /// ToString shows in lists.
    /// </summary>
    public string Text => PelvaVan.Data.AcademicYear.Text(YearID);
    public override string ToString() => Text;
}

public class ClassInfo
{
    public int ID { get; set; }
    public string classText { get; set; } = "";
    public override string ToString() => classText;
}

/// Generic ID + text pair for medium, exam, gender, cast, marital status.
public class Lookup
{
    public int ID { get; set; }
    public string Text { get; set; } = "";
    public string Short { get; set; }
    public override string ToString() => Text;
}

public class Grade
{
    public int ID { get; set; }
    public string gradeText { get; set; } = "";
    public int marks { get; set; }
}

public class Caste
{
    public int ID { get; set; }
    public string castCat { get; set; }
    public string castCatShort { get; set; }
    public string castCatWord { get; set; }
}

public class SubjectStdName
{
    public int Std { get; set; }
    public int SubjectID { get; set; }
    public string Name { get; set; }
    public string NoteName { get; set; }
}

public class Subject
{
    public int SubjectID { get; set; }
    public string SubjectCode { get; set; }
    public string SubjectName { get; set; }
    public string ShortSubjectName { get; set; }
    public string SubNameEval { get; set; }
    /// Description note names.
    public string SubNameNote { get; set; }
    public string SubPCard1245 { get; set; }
    public string SubPCard3 { get; set; }
    public string SubPCard678 { get; set; }
    /// 0/1 per std.
    public int? Std1 { get; set; }
    public int? std2 { get; set; }
    public int? Std3 { get; set; }
    public int? Std4 { get; set; }
    public int? Std5 { get; set; }
    public int? std6 { get; set; }
    public int? std7 { get; set; }
    public int? std8 { get; set; }
    public int? FE { get; set; }
    public int? SE { get; set; }

    /// <summary>
    /// The name falls back from the short name to the full name, then to a generated label. For
    /// example, a subject with ID 4 and neither name set shows "विषय 4".
    /// </summary>
    public string Name => ShortSubjectName ?? SubjectName ?? $"विषय {SubjectID}";
    /// <summary>
    /// Falls back through the note name, full name and Name, then removes one fixed character
    /// sequence and turns another into a space.
    /// </summary>
    public string NoteName => (SubNameNote ?? SubjectName ?? Name).Replace("æ", "").Replace("vú".ToString(), " ");

    /// <summary>
    /// Standard 3 uses SubPCard3, standards 6 and above use SubPCard678, and every other standard
    /// uses SubPCard1245. A null or empty card name falls back to Name, and a non-empty one is
    /// trimmed.
    /// </summary>
    public string CardName(int std) => (std == 3 ? SubPCard3 : std >= 6 ? SubPCard678 : SubPCard1245) is { Length: > 0 } n ? n.Trim() : Name;

    /// <summary>
    /// Only standards 1–8 are mapped, and a flag counts only when it equals 1, so null, 0 or any
    /// other standard gives false.
    /// </summary>
    public bool AppliesTo(int std) => std switch
    {
        1 => Std1 == 1, 2 => std2 == 1, 3 => Std3 == 1, 4 => Std4 == 1,
        5 => Std5 == 1, 6 => std6 == 1, 7 => std7 == 1, 8 => std8 == 1, _ => false,
    };

    /// <summary>
    /// Standards outside 1–8 are ignored, and FE and SE are never touched here.
    /// </summary>
    public void SetAppliesTo(int std, bool on)
    {
        var v = on ? 1 : 0;
        switch (std)
        {
            case 1: Std1 = v; break; case 2: std2 = v; break; case 3: Std3 = v; break;
            case 4: Std4 = v; break; case 5: Std5 = v; break; case 6: std6 = v; break;
            case 7: std7 = v; break; case 8: std8 = v; break;
        }
    }

    public override string ToString() => Name;
}

public class Teacher
{
    public int TeacherID { get; set; }
    public string TeacherName { get; set; }
    public int? YearID { get; set; }
    public int? Gender { get; set; }
    public override string ToString() => TeacherName ?? "";
}

public class StdDiv
{
    /// The pipe-delimited composite key (YearID|Std|Div).
    public string StdDivID { get; set; } = "";
    public int YearID { get; set; }
    public int Std { get; set; }
    public int Div { get; set; }
    public string DivLabel { get; set; }
    public int? TeacherID_1 { get; set; }
    public int? TeacherID_2 { get; set; }
    public string Medium { get; set; }
}

public class Student
{
    public string StudentID { get; set; } = "";
    public string StudentName { get; set; }
    public int? RollNo1 { get; set; }
    public int? RollNo2 { get; set; }
    public int Std { get; set; }
    public int Div { get; set; }
    public int? Gender { get; set; }
    public int? CastCat { get; set; }
    public string RegNo { get; set; }
    public int YearID { get; set; }
    public string FatherName { get; set; }
    public string FatherWork { get; set; }
    public string MotherName { get; set; }
    public string MotherWork { get; set; }
    public string MotherTongue { get; set; }
    public string Medium { get; set; }
    public string BirthDate { get; set; }
    public string Address { get; set; }
    public int? Weight { get; set; }
    public int? Height { get; set; }
    public string StudentSaralID { get; set; }
    public int? Weight2 { get; set; }
    public int? Height2 { get; set; }
    /// UDISE minority field.
    public int? Minority { get; set; }
    /// PEN / Apaar — the two national enrolment IDs.
    public string Pen { get; set; }
    public string Apaar { get; set; }

    /// <summary>
    /// Any semester other than 1, including 0 or 3, reads RollNo2.
    /// </summary>
    public int? RollNo(int sem) => sem == 1 ? RollNo1 : RollNo2;
    /// Gender 2 is मुलगी.
    public bool IsGirl => Gender == 2;
    public DateTime? Dob
    {
        // A null or unparseable BirthDate gives null rather than throwing. Read and written in the
        // one format, whatever the PC's culture.
        get => DateTime.TryParseExact(BirthDate, "d/M/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : (DateTime?)null;
        set => BirthDate = value?.ToString("d/M/yyyy", CultureInfo.InvariantCulture);
    }
}

public class Evaluation
{
    /// <summary>
    /// FeCount + SeCount = 11, which is the length of Parts. The first 8 entries are FE and the
    /// last 3 are SE.
    /// </summary>
    public const int FeCount = 8;
    public const int SeCount = 3;

    public string ID { get; set; } = "";           // yearID|std|div|studentID
    public string StudentID { get; set; } = "";
    public int YearID { get; set; }
    public int Semister { get; set; }
    public int SubjectID { get; set; }
    public int Std { get; set; }
    public int Div { get; set; }
    // The 11 marks, FE1–FE8 then SE1–SE3, in the same order as the max row (see Parts).
    public int? FE1 { get; set; }
    public int? FE2 { get; set; }
    public int? FE3 { get; set; }
    public int? FE4 { get; set; }
    public int? FE5 { get; set; }
    public int? FE6 { get; set; }
    public int? FE7 { get; set; }
    public int? FE8 { get; set; }
    public int? SE1 { get; set; }
    public int? SE2 { get; set; }
    public int? SE3 { get; set; }
    public int? FET { get; set; }
    public int? SET { get; set; }
    public int? TET { get; set; }
    public int? Cent { get; set; }
    public int? Grd { get; set; }
    /// The exam mark.
    public int? ExMark { get; set; }

    /// <summary>
    /// The getter builds a new array on every call, so editing the returned array changes nothing
    /// until it is assigned back. The setter reads indices 0–10, so it needs at least 11 elements.
    /// </summary>
    public int?[] Parts
    {
        get => new[] { FE1, FE2, FE3, FE4, FE5, FE6, FE7, FE8, SE1, SE2, SE3 };
        set { FE1 = value[0]; FE2 = value[1]; FE3 = value[2]; FE4 = value[3]; FE5 = value[4]; FE6 = value[5]; FE7 = value[6]; FE8 = value[7]; SE1 = value[8]; SE2 = value[9]; SE3 = value[10]; }
    }
    /// <summary>
    /// Only the eleven parts are checked, so a row with just totals, Cent, Grd or ExMark set counts
    /// as having no marks.
    /// </summary>
    public bool HasAnyMark => Parts.Any(v => v.HasValue);
}

/// Per part maximum for a year/semister/subject.
public class EvalMax
{
    public string EvluationID { get; set; } = "";
    public string StdDivID { get; set; } = "";
    public int YearID { get; set; }
    public int SubjectID { get; set; }
    public int Semister { get; set; }
    public int? FE1 { get; set; }
    public int? FE2 { get; set; }
    public int? FE3 { get; set; }
    public int? FE4 { get; set; }
    public int? FE5 { get; set; }
    public int? FE6 { get; set; }
    public int? FE7 { get; set; }
    public int? FE8 { get; set; }
    public int? SE1 { get; set; }
    public int? SE2 { get; set; }
    public int? SE3 { get; set; }
    public int? FET { get; set; }
    public int? SET { get; set; }

    /// <summary>
    /// Uses the same layout and copy-on-read behaviour as Evaluation.Parts, so index i here is the
    /// maximum for index i there.
    /// </summary>
    public int?[] Parts
    {
        get => new[] { FE1, FE2, FE3, FE4, FE5, FE6, FE7, FE8, SE1, SE2, SE3 };
        set { FE1 = value[0]; FE2 = value[1]; FE3 = value[2]; FE4 = value[3]; FE5 = value[4]; FE6 = value[5]; FE7 = value[6]; FE8 = value[7]; SE1 = value[8]; SE2 = value[9]; SE3 = value[10]; }
    }
    // Sum of all part maxima, a blank part counting as 0.
    public int Total => Parts.Select(v => v ?? 0).Sum();

    /// The part maxima, with an FE part blanked where the evaluation has marks but none for that part.
    public int?[] PartsFor(Evaluation e)
    {
        // Parts returns a fresh array, so blanking entries below leaves the stored maxima
        // untouched.
        var p = Parts;
        // Only the eight FE slots are blanked, and only when the evaluation exists and has at
        // least one mark. With FE1=10 and FE2=10 as maxima, and marks FE1=8 with FE2 empty, FE2's
        // maximum is dropped. A null or fully blank evaluation keeps every maximum.
        if (e?.HasAnyMark == true) { var ev = e.Parts; for (var i = 0; i < 8; i++) if (ev[i] == null) p[i] = null; }
        return p;
    }
    /// <summary>
    /// The total after blanking, so unentered FE parts don't count against the student. In the
    /// example above, the total is 10 less than Total.
    /// </summary>
    public int TotalFor(Evaluation e) => PartsFor(e).Sum(v => v ?? 0);
    /// <summary>
    /// Take(8) keeps only the FE slots, so this is the formative maximum after blanking and the SE
    /// maxima are left out.
    /// </summary>
    public int FetFor(Evaluation e) => PartsFor(e).Take(8).Sum(v => v ?? 0);
}

public class DesNote
{
    /// <summary>
    /// Matches the thirteen note fields s1–s13 reached through Get and Set.
    /// </summary>
    public const int Count = 13;

    public string NoteID { get; set; } = "";      // 2026 | 4 | 1 | 1 | 586
    public string StudentID { get; set; } = "";
    public int YearID { get; set; }
    public int Std { get; set; }
    public int Div { get; set; }
    public int Semister { get; set; }
    public string s1 { get; set; }
    public string s2 { get; set; }
    public string s3 { get; set; }
    public string s4 { get; set; }
    public string s5 { get; set; }
    public string s6 { get; set; }
    public string s7 { get; set; }
    public string s8 { get; set; }
    public string s9 { get; set; }
    public string s10 { get; set; }
    public string s11 { get; set; }
    public string s12 { get; set; }
    public string s13 { get; set; }

    /// <summary>
    /// Indices are 1-based, and any index outside 1–13 reads as null.
    /// </summary>
    public string Get(int n) => n switch
    { 1 => s1, 2 => s2, 3 => s3, 4 => s4, 5 => s5, 6 => s6, 7 => s7, 8 => s8, 9 => s9, 10 => s10, 11 => s11, 12 => s12, 13 => s13, _ => null };
    /// <summary>
    /// An index outside 1–13 is silently ignored.
    /// </summary>
    public void Set(int n, string v)
    {
        switch (n) { case 1: s1 = v; break; case 2: s2 = v; break; case 3: s3 = v; break; case 4: s4 = v; break; case 5: s5 = v; break;
            case 6: s6 = v; break; case 7: s7 = v; break; case 8: s8 = v; break; case 9: s9 = v; break; case 10: s10 = v; break;
            case 11: s11 = v; break; case 12: s12 = v; break; case 13: s13 = v; break; }
    }
}
