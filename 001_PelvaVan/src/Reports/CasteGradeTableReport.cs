/*
 * Builds a per-semester table that counts students by caste and overall grade, split into boys and
 * girls. Body writes the school header, calls Section for semesters 1 and 2, then writes the
 * signature block. Section lays out the grade headings and calls Row for each caste with students,
 * for students of unknown caste and for all students. Row derives each student's grade and working
 * days from the ReportData overall result for that semester.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PelvaVan.Models;

namespace PelvaVan.Reports;

/// <summary>Caste × overall-grade distribution table (Boys/Girls pairs).</summary>
public class CasteGradeTableReport : Report
{
    public override string Title       => ajf.atd.Ya();
    public override string Category    => ajf.atd.tK();
    public override string Description => ajf.atd.YB();
    public override string Icon        => ajf.atd.tk();
    public override bool   Landscape   => true;
    protected override string ExtraCssFile => ajf.atd.Wr();

    protected override void Body(StringBuilder h, ReportData d, ReportOptions o)
    {
        // Teacher and headmaster names come from semester 2 when it has any students, otherwise
        // from semester 1.
        int sem = d.StudentsFor(2).Count > 0 ? 2 : 1;
        h.Append(ajf.atd.Ws())
         .Append(ajf.atd.Yb() + $@"{H(d.School.UDISE)}{ajf.atd.Wt()}{H(d.School.SchoolName)}{ajf.atd.YC()}{H(d.YearText)}{ajf.atd.Wu()}{H(d.ClassTeacherTitle(sem))}{ajf.atd.WV()}{H(d.ClassTeacherFor(sem))}{ajf.atd.Wv()}{H(d.ClassName)}{ajf.atd.WW()}{H(d.DivText)}{ajf.atd.Ww()}");
        for (int ciy = 1; ciy <= 2; ciy++) Section(h, d, ciy);
        h.Append($@"{ajf.atd.Yc()}{H(d.ClassTeacherTitle(sem))}{ajf.atd.Nu()}{H(d.ClassTeacherFor(sem))}{ajf.atd.NV()}{ajf.atd.nH()}{H(d.HeadMasterFor(sem))}{ajf.atd.nh()}")
         .Append($@"{ajf.atd.wg()}{H(d.ClassName)}{ajf.atd.YD()}")
         .Append(ajf.atd.wh());
    }

    private static void Section(StringBuilder h, ReportData d, int sem)
    {
        var students = d.StudentsFor(sem);
        // Sorting grades by marks, highest first, fixes the column order shared by the headings
        // and every Row.
        var grades = d.Grades.OrderByDescending(g => g.marks).ToList();
        h.Append(ajf.atd.Yd() + sem + ajf.atd.NM());
        var span = new StringBuilder(ajf.atd.YE());
        // The spanned width is five fixed columns plus a boys/girls pair per grade, so four grades
        // give 13.
        for (int i = 0; i < 5 + grades.Count * 2; i++) span.Append(ajf.atd.Ye());
        span.Append(ajf.atd.YF());
        h.Append(ajf.atd.Yf() + span + ajf.atd.YG() + ajf.atd.Yg());
        foreach (var g in grades) h.Append(ajf.atd.YH() + H(g.gradeText) + ajf.atd.nc());
        h.Append(ajf.atd.Yh());
        foreach (var _ in grades) h.Append(ajf.atd.YI());
        h.Append(ajf.atd.Yi());

        // Per-caste rows (only castes with students), then students without a known caste, then all students
        foreach (var c in d.Castes)
        {
            var grp = students.Where(s => s.CastCat == c.ID).ToList();
            if (grp.Count > 0) Row(h, d, sem, grades, c.Short ?? c.Text, grp, false);
        }
        // Catches students whose caste is null or matches no listed caste, so students left out of
        // the caste rows are still counted.
        var allGrp = students.Where(s => s.CastCat == null || d.Castes.All(c => c.ID != s.CastCat)).ToList();
        if (allGrp.Count > 0) Row(h, d, sem, grades, ajf.atd.YJ(), allGrp, false);
        // This total row covers every student of the semester and passes balavadi as true, which
        // switches on the extra row fragments and the emphasis of non-zero counts.
        Row(h, d, sem, grades, ajf.atd.Lj(), students, true);

        h.Append(ajf.atd.wF());
    }

    private static void Row(StringBuilder h, ReportData d, int sem, List<Grade> grades, string label, List<Student> grp, bool balavadi)
    {
        h.Append(ajf.atd.afe() + (balavadi ? ajf.atd.aIw() : ajf.atd.aG()) + ajf.atd.aIX() + H(label) + ajf.atd.ne());

        var boysAll  = grp.Where(s => !s.IsGirl).ToList();
        var girlsAll = grp.Where(s =>  s.IsGirl).ToList();
        h.Append(ajf.atd.nF() + boysAll.Count + ajf.atd.nE() + girlsAll.Count + ajf.atd.aFW() + grp.Count + ajf.atd.aeh());

        // Grade is null when the overall result's third item is null; otherwise GradeFor maps that
        // value to a grade ID, which is compared against each column's g.ID.
        int? Grade(Student s) { var ov = d.Overall(sem, s.StudentID).Item3; return ov == null ? null : d.GradeFor(ov.Value); }
        int WorkDays(Student s) => d.Overall(sem, s.StudentID).Item2;
        bool emphasize = balavadi;

        // Counts, per gender, the students whose overall second item (working days) is positive.
        h.Append(ajf.atd.nF() + boysAll.Count(s => WorkDays(s) > 0) + ajf.atd.nE() + girlsAll.Count(s => WorkDays(s) > 0) + ajf.atd.ne());
        foreach (var g in grades)
        {
            h.Append(ajf.atd.nF() + Num(boysAll.Count(s => Grade(s) == g.ID), emphasize) + ajf.atd.nE() + Num(girlsAll.Count(s => Grade(s) == g.ID), emphasize) + ajf.atd.ne());
        }
        h.Append(ajf.atd.aIx() + (balavadi ? ajf.atd.aIY() : ajf.atd.aG()) + ajf.atd.aIy());
    }
    /// <summary>
    /// Emphasized non-zero counts are wrapped in extra fragments, and a zero count prints a fixed
    /// fragment instead of 0.
    /// </summary>
    private static string Num(int n, bool emphasize) => emphasize && n > 0 ? ajf.atd.Yj() + n + ajf.atd.YK() : (n != 0 ? n.ToString() : ajf.atd.aG());
}
