/*
 * Renders completion certificates, one per student, and only when the data is for standard ForStd;
 * for any other standard Body writes a single notice containing the class name and stops. Body
 * picks either the one requested student or a whole semester roll and passes each student to
 * Certificate. Certificate builds one block from school details, student details, the grade from
 * AnnualCombined.OverallResult and the parsed result date. The `english` flag and the student's
 * IsGirl flag choose between alternative text fragments for the year, grade and passed lines.
 */
using PelvaVan.Models;
using PelvaVan.Services;
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Texts = ajf.atd;
using Results = PelvaVan.Reports.AnnualCombined;

namespace PelvaVan.Reports;

/// <summary>
/// One completion certificate per student of the final standard.
/// </summary>
public class CompletionCertificateReport : Report
{
    /// <summary>
    /// Body compares d.Std against this value, so no other standard ever produces certificates.
    /// </summary>
    public const int ForStd = 8;

    public override string Title => Texts.ya();
    public override string Category => Texts.IY();
    public override string Description => Texts.yB();
    public override string Icon => Texts.yb();
    public override bool Landscape => true;
    public override bool PerStudent => true;
    protected override string ExtraCssFile => Texts.yC();

    protected override string ExtraCss(ReportData d, ReportOptions o)
        => Texts.yc() + ImageDataUri(Texts.yD(), Texts.jb()) + Texts.yd();

    protected override void Body(StringBuilder h, ReportData d,
        ReportOptions o)
    {
        // The early return keeps the empty-roll message below from also being appended after the
        // notice.
        if (d.Std != ForStd)
        {
            h.Append($"{Texts.yE()}{Texts.ye()}{H(d.ClassName)}{Texts.wT()}");
            return;
        }

        // A single student is looked up in either semester's roll;
        // otherwise the second semester's roll is used once it exists.
        var students = o.StudentId == null
            ? (d.StudentsFor(2).Count > 0 ? d.StudentsFor(2) : d.Students)
            : d.StudentsFor(1).Concat(d.StudentsFor(2))
                .Where(s => s.StudentID == o.StudentId)
                .Take(1)
                .ToList();

        // Take(1) above means a student found in both semester rolls still gets only one
        // certificate.
        foreach (var s in students)
            Certificate(h, d, s);

        // This also covers a StudentId that matches nobody in either roll, since the filtered list
        // is then empty.
        if (students.Count == 0)
            h.Append(Texts.yF());
    }

    private static void Certificate(StringBuilder h, ReportData d,
        PelvaVan.Models.Student s)
    {
        bool girl = s.IsGirl;

        // A present Dob is shown as a formatted date followed by Marathi.DateInWords, built from
        // the data's number and month words; a missing Dob falls back to a fixed text.
        string dob = s.Dob is DateTime born
            ? $"{born.ToString(Texts.bH())}{Texts.yf()}{H(Marathi.DateInWords(born, d.NumberWords, d.MonthWords))}{Texts.NR()}"
            : Texts.BG();

        // Item4 of the overall result is the grade ID; when it is null, the grade line falls back
        // to the same text used here for other missing values.
        int? grade = Results.OverallResult(d, s).Item4;
        bool english = L.En;

        string gradeLine;
        if (grade == null)
            gradeLine = Texts.aG();
        else if (!english)
            gradeLine = $"{Texts.yG()}{(girl ? Texts.Oc() : Texts.OC())}{Texts.yg()}{H(d.GradeText(grade))}{Texts.yH()}";
        else
            gradeLine = $"{Texts.yh()}{(girl ? Texts.Oi() : Texts.yI())}{Texts.yi()}{H(L.T(d.GradeText(grade)))}{Texts.yJ()}";

        string yearLine = english
            ? Texts.yl() + H(d.YearText) + Texts.yM()
            : (girl ? Texts.yK() : Texts.yj()) + Texts.yk() + H(d.YearText) + Texts.yL();

        string passedLine = english
            ? Texts.yN() + (girl ? Texts.On() : Texts.yn()) + Texts.yO()
            : (girl ? Texts.Ob() : Texts.OB()) + Texts.ym();

        // The result date is parsed with the invariant culture, and a value that fails to parse
        // falls back to the missing-value text rather than throwing.
        string resultDate = DateTime.TryParse(d.Year.resultDate,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed.ToString(Texts.bH())
            : Texts.aG();

        // Surrounding spaces are trimmed first and trailing dots second, so "Block A.. " becomes
        // "Block A".
        string block = (d.School.Block ?? Texts.aG()).Trim().TrimEnd('.');
        // The same test Body uses to choose the roll, so the teacher and headmaster names come
        // from the semester whose roll is in use.
        int sem = d.StudentsFor(2).Count > 0 ? 2 : 1;

        h.Append($"{Texts.yo()}{H((d.School.sanstha ?? Texts.aG()).Trim().TrimEnd('.'))}"
            + $"{Texts.yP()}{H(d.School.SchoolName)}"
            + $"{Texts.yp()}{H(d.School.UDISE)}"
            + $"{Texts.yQ()}{(english ? Texts.aG() : Texts.yq())}{H(s.StudentName)}"
            + $"{Texts.yR()}{H(s.MotherName)}"
            + $"{Texts.yr()}{H(s.RegNo)}"
            + $"{Texts.yS()}{dob}"
            + $"{Texts.ys()}{yearLine}"
            + $"{Texts.yT()}{gradeLine}"
            + $"{Texts.yt()}{passedLine}"
            + $"{Texts.yU()}{H(resultDate)}"
            + $"{Texts.yu()}{H(block)}"
            + $"{Texts.yV()}{H(d.ClassTeacherTitle(sem))}"
            + $"{Texts.Nu()}{H(d.ClassTeacherFor(sem))}"
            + $"{Texts.yv()}{H(d.HeadMasterFor(sem))}"
            + $"{Texts.yW()}");
    }
}
