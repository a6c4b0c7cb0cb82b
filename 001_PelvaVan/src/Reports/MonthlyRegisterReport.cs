/*
 * Builds a landscape HTML monthly register for one class by appending markup to a single
 * StringBuilder in three sections. The first section is a school header with boy and girl counts
 * for each category and a set of summary rows. The second is a student table with 31 day columns.
 * The third lists subject teachers and holds signature blocks. Body runs the three builders in a
 * fixed order on the same builder, so the sections come out in that order. Names, titles and other
 * free text from ReportData go through Report.H, while the markup fragments come from Strings.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PelvaVan.Helpers;
using PelvaVan.Models;

namespace PelvaVan.Reports;

public class MonthlyRegisterReport : Report
{
    public override string Title => Strings.MonthlyRegisterReportTitle;
    public override string Description => Strings.MonthlyRegisterReportDescription;
    public override string Icon => "#";
    public override bool Landscape => true;
    public override string Category => Strings.ReportCategoryMonthly;

    protected override string ExtraCssFile => Strings.MonthlyRegisterReportExtraCssFile;

    /// <summary>
    /// Reads the student list once and passes that same list to both the summary counts and the
    /// per-student rows, so the totals describe exactly the listed students.
    /// </summary>
    protected override void Body(StringBuilder sb, ReportData d, ReportOptions o)
    {
        var students = d.Students;
        AppendSummary(sb, d, students);
        AppendScholarTable(sb, d, students);
        AppendSignatures(sb, d);
    }

    private static void AppendSummary(StringBuilder sb, ReportData d, List<Student> students)
    {
        var table = new SummaryTable { Builder = sb };
        // Keeps only the digit characters of the UDISE value and wraps each one in its own cell; a
        // null value falls back to Strings.ZeroString. For example, "27-12" becomes four cells: 2,
        // 7, 1 and 2.
        string udise = string.Concat((d.School.UDISE ?? Strings.ZeroString).Where(char.IsDigit).Select(c => $"<td class='c4 udise'>{c}</td>"));

        sb.Append(Strings.MonthlyRegisterReportCssOpen).Append(Report.H(d.School.sanstha))
          .Append(Strings.MonthlyRegisterReportCssHOpen).Append(Report.H(d.School.SchoolName))
          .Append(Strings.MonthlyRegisterReportHAddressPOpen).Append(Report.H(d.School.address))
          .Append(Strings.MonthlyRegisterReportPYearTudeBackStudyCenterEnrolmentNOSTCHOpen).Append(Report.H(d.YearText))
          .Append(Strings.MonthlyRegisterReportCssRowOpen).Append(udise)
          .Append(Strings.MonthlyRegisterReportPCourseMEnrolmentSdFees).Append(Report.H(d.ClassName))
          .Append(Strings.MonthlyRegisterReportMRollNumbersRollsOfFieldsMSchoolMFeesChartObserverDv).Append(Report.H(d.DivText))
          .Append(Strings.MonthlyRegisterReportPMEnrolmentTclass_teacherSCourseMedicalMFest_statue_endMPhysicalM).Append(Report.H(d.ClassTeacherTitle(d.Sem)))
          .Append(Strings.MonthlyRegisterReportDMEnrolmentTclass_teacherSPhysicalMDocSExN).Append(Report.H(d.ClassTeacherFor(d.Sem)))
          .Append(Strings.MonthlyRegisterReportCssPClose);
           
        // Adds one header cell per category, using Short when it is present and Text otherwise.
        foreach (var cat in d.Castes)
        {
            sb.Append(Strings.MonthlyRegisterReportThClassBorderTopContentHeaderBorderTopContentContentBorderContentContentBorderStyleTitleThCenter).Append(Report.H(cat.Short ?? cat.Text))
                .Append(Strings.MonthlyRegisterReportTh);
        }

        sb.Append(Strings.MonthlyRegisterReportThClassClass2ColHeaderThProBorderTopFieldstoPercentPercent);

        // Adds one sub-header fragment per category, so this row has as many category columns as
        // the header row above.
        foreach (var cat in d.Castes)
        {
            sb.Append(Strings.MonthlyRegisterReport2colHeaderLine);
        }

        sb.Append(Strings.MonthlyRegisterReportThProBorderEndTr);
        sb.Append(Strings.MonthlyRegisterReportTrOpen);

        // For each category, counts the students whose CastCat equals cat.ID, split by IsGirl.
        // Count turns zeros into empty cells, so 3 boys and 0 girls show as "3" and a blank cell.
        foreach (var cat in d.Castes)
        {
            int castBoys  = students.Count(s => s.CastCat == cat.ID && !s.IsGirl);
            int castGirls = students.Count(s => s.CastCat == cat.ID && s.IsGirl);
            sb.Append(Strings.MonthlyRegisterReportTrContentNmBorderStyle).Append(Count(castBoys))
                .Append(Strings.MonthlyRegisterReportTdTd).Append(Count(castGirls))
                .Append(Strings.MonthlyRegisterReportTdTr);
        }

        // These totals cover every student, whatever their category. A student whose CastCat
        // matches no category still counts here, so the totals can exceed the sum of the category
        // cells.
        int boys  = students.Count(s => !s.IsGirl);
        int girls = students.Count(s => s.IsGirl);
        sb.Append(Strings.MonthlyRegisterReportTrEndOpen).Append(boys).Append(Strings.MonthlyRegisterReportThTdNoTdTr).Append(girls).Append(Strings.MonthlyRegisterReportThTdNoTdTr)
          .Append(boys + girls).Append(Strings.MonthlyRegisterReportPlcsaaaatrEnd);

        // Each category takes two columns (boys and girls), plus three more. For example, 4
        // categories give 11. Every summary row below adds this many blank cells, so the value
        // must be set before the ph calls.
        table.ColumnCount = d.Castes.Count * 2 + 3;

        // Local shorthand that passes the shared table to Append for each summary row.
        void ph(string L, int B, string v) => Append(L, B, v, ref table);
        // A bold width of 3 adds a label cell spanning three columns. The width-0 calls after it
        // write only a value cell, which continues the labelled row's block.
        ph(Strings.MonthlyRegisterReportForValue001, 3, Strings.MonthlyRegisterReportTrLeftKnownPl);
        ph(Strings.ZeroString, 0, Strings.MonthlyRegisterReportKnPlLeftKnowleftREmRETextAlignPeopleCenter);
        ph(Strings.ZeroString, 0, Strings.MonthlyRegisterReportKnTrLeftRegistxxPercentPercent);
        ph(Strings.MonthlyRegisterReportKnownPleftKnownKnPlRegistNameforValueAlignTitleMMMTitle, 3, Strings.MonthlyRegisterReportKnTrPercentPersonObserversPercentPercentPercentPercent);
        ph(Strings.ZeroString, 0, Strings.MonthlyRegisterReportKnPlLeftKnowleftREmRETextAlignPeopleCenter);
        ph(Strings.ZeroString, 0, Strings.MonthlyRegisterReportKnTrLeftRegistxxPercentPercent);
        // Three fixed rows. Each one gets a label cell followed by ColumnCount blank cells, which
        // matches the width of the count rows.
        foreach (var r in new[] { Strings.MonthlyRegisterReport33RnTrPercentPersonObserversPercentPercentPercentPercent, Strings.MonthlyRegisterReport3ThClassclassPhyForPercentPercentPercent, Strings.MonthlyRegisterReport33RnTrLeftknownSpRequestForPercentPercentPercentPercent })
        {
            sb.Append(Strings.MonthlyRegisterReportTrLeftKnownLeftnameAlignLeftClassWidthWidthAndonForRepeat).Append(r).Append(Strings.MonthlyRegisterReportTdTr)
              .Append(string.Concat(Enumerable.Repeat(Strings.MonthlyRegisterReport100PercentPercentPercent, table.ColumnCount)))
              .Append(Strings.MonthlyRegisterReport33TrReg);
        }
        sb.Append(Strings.MonthlyRegisterReportTrCButNext);

        sb.Append(Strings.MonthlyRegisterReportDivClassRowColNext);
        // Signature block under the summary: the class teacher title and name for d.Sem, then the
        // head master.
        sb.Append(Strings.MonthlyRegisterReportClassColLgPercentDataFloatLeftMarginLeft30PercentDivCenterAddressSpanBrTitleTitleDivRowColLgData).Append(Report.H(d.ClassTeacherTitle(d.Sem)))
          .Append(Strings.MonthlyRegisterReportSpanForTitleTitleRowTdStair).Append(Report.H(d.ClassTeacherFor(d.Sem)))
          .Append(Strings.MonthlyRegisterReportKnPlSpanBrRowCenternClassColaContent4ClassTable1Table1Data1Center).Append(Report.H(d.HeadMaster))
          .Append(Strings.MonthlyRegisterReportKnPlSpanDivKnPl);
    }

    private static void AppendScholarTable(StringBuilder sb, ReportData d, List<Student> students)
    {
        sb.Append(Strings.MonthlyRegisterReportDivPagebreakafter);
        sb.Append(Strings.MonthlyRegisterReportPScholarSRegisterFor).Append(Report.H(d.ClassName))
          .Append(Strings.MonthlyRegisterReportTextAlignLeft).Append(Report.H(d.DivText))
          .Append(Strings.MonthlyRegisterReportFooterClass).Append(Report.H(d.YearText))
          .Append(Strings.MonthlyRegisterReportPKnPlLeftRClass2ClassTablecenterTrBR);
        sb.Append(Strings.MonthlyRegisterReportThRowspan);
        // One repeated fragment for each of the 31 day columns.
        sb.Append(string.Concat(Enumerable.Repeat(Strings.MonthlyRegisterReportKnPlKnTrLeftReg, 31))).Append(Strings.MonthlyRegisterReportTrClassOpen);
        sb.Append(Strings.MonthlyRegisterReportThClassAttendanceThProBorderTopTypeContentKntr);
        // Day headers are always numbered 1 to 31, whatever the length of the actual month.
        for (int i = 1; i <= 31; i++)
        {
            sb.Append(Strings.MonthlyRegisterReportThClassAttendanceBorderThAlignLineStyleForValue).Append(i).Append(Strings.MonthlyRegisterReportTh);
        }

        sb.Append(Strings.MonthlyRegisterReportPlcsaEndTr);

        foreach (var s in students)
        {
            // A student with no entry in Extras leaves ex null, and the adhaar value then falls
            // back to Strings.ZeroString.
            d.Extras.TryGetValue(s.StudentID, out StudentExtra? ex);
            string? adhaar = ex?.adhaar;
            // Only a value of exactly 12 digits is regrouped 4-4-4 with a separator. For example,
            // "123412341234" becomes "1234", separator, "1234", separator, "1234". Any other
            // value, such as one with spaces, is shown unchanged.
            string adhaarDisp = adhaar?.Length == 12 && adhaar.All(char.IsDigit)
                ? $"{adhaar[..4]}{Strings.MonthlyRegisterReportSaSaSlash}{adhaar.Substring(4, 4)}{Strings.MonthlyRegisterReportSaSaSlash}{adhaar[8..]}"
                : ex?.adhaar ?? Strings.ZeroString;
            sb.Append(Strings.MonthlyRegisterReportClassAttendanceClassTdTdTdClassAttendanceAlignLeftTdClassAttendanceAlignLeftTdTd).Append(s.RollNo(d.Sem)).Append(Strings.MonthlyRegisterReportTdTd)
              .Append(Report.H(s.RegNo)).Append(Strings.MonthlyRegisterReport3PTextAlignLeft).Append(Report.H(s.StudentName))
              .Append(Strings.MonthlyRegisterReportTdTr).Append(Strings.MonthlyRegisterReportTrContentNmBorderStyle).Append(s.Dob?.ToString(Strings.MonthlyRegisterReportDdMmYyyy))
              .Append(Strings.MonthlyRegisterReportTdTd).Append(Report.H(d.CasteShort(s.CastCat)))
              .Append(Strings.MonthlyRegisterReport3PTextAlignLeft).Append(Report.H(s.MotherName))
              .Append(Strings.MonthlyRegisterReportTdTextAlignLeftTd).Append(Report.H(adhaarDisp))
              .Append(Strings.MonthlyRegisterReportTdTr);
            // Each student row ends with a fixed 33 blank cells, independent of the summary
            // ColumnCount.
            sb.Append(string.Concat(Enumerable.Repeat(Strings.MonthlyRegisterReport100PercentPercentPercent, 33)))
              .Append(Strings.MonthlyRegisterReport33TrReg);
        }

        // Three closing rows share the student rows' layout and their 33 blank cells, leaving room
        // to fill in by hand.
        foreach (var sig in new[] { Strings.StaffSignature, Strings.MonthlyRegisterReportCountingOfParticipating, Strings.HeadMasterSignature })
        {
            sb.Append(Strings.MonthlyRegisterReportTrClassAttendanceLeftTextAlignLeftColAltTextAlignLeftTextAlignLeftTextAlignLeft).Append(sig).Append(Strings.MonthlyRegisterReportTdTr)
              .Append(string.Concat(Enumerable.Repeat(Strings.MonthlyRegisterReport100PercentPercentPercent, 33)))
              .Append(Strings.MonthlyRegisterReport33TrReg);
        }

        sb.Append(Strings.MonthlyRegisterReportTableDivClassRowColLgMarginTopFourClassOffsetLgPercentTextCenter);
    }

    private static void AppendSignatures(StringBuilder sb, ReportData d)
    {
        sb.Append(Strings.MonthlyRegisterReportClassEndDiv);
        sb.Append(Strings.MonthlyRegisterReportPTargetBlank);
        sb.Append(Strings.MonthlyRegisterReportClassOpenAttendanceClassContinueClarify);
        // Six blank remark cells, repeated from one fragment.
        sb.Append(string.Concat(Enumerable.Repeat(Strings.MonthlyRegisterReportRemarksBlankCell, 6)));
        sb.Append(Strings.MonthlyRegisterReportTrCButNext);
        sb.Append(Strings.MonthlyRegisterReportTableDivDiv);
        sb.Append(Strings.MonthlyRegisterReportSubjectTeacherTableOpen);
        sb.Append(Strings.MonthlyRegisterReportSubjectTeacherHeader);

        // One row per subject, giving the subject name and the teacher that SubjectTeacherFor
        // returns for the current semester and that subject's ID.
        foreach (var subject in d.Subjects)
        {
            sb.Append(Strings.MonthlyRegisterReportSubjectRowOpen).Append(Report.H(subject.Name))
              .Append(Strings.MonthlyRegisterReportSubjectTeacherCell).Append(Report.H(d.SubjectTeacherFor(d.Sem, subject.SubjectID)))
              .Append(Strings.MonthlyRegisterReportPlcsaaaatrEnd);
        }

        sb.Append(Strings.MonthlyRegisterReportSubjectTeacherTableClose);
        // Repeats the class teacher and head master signature block used in the summary, but with
        // different closing fragments.
        sb.Append(Strings.MonthlyRegisterReportClassColLgPercentDataFloatLeftMarginLeft30PercentDivCenterAddressSpanBrTitleTitleDivRowColLgData).Append(Report.H(d.ClassTeacherTitle(d.Sem)))
          .Append(Strings.MonthlyRegisterReportSpanForTitleTitleRowTdStair).Append(Report.H(d.ClassTeacherFor(d.Sem)))
          .Append(Strings.MonthlyRegisterReportClassTeacherSignatureClose)
          .Append(Strings.MonthlyRegisterReportHeadMasterSignatureOpen).Append(Report.H(d.HeadMaster))
          .Append(Strings.MonthlyRegisterReportSignatureEnd);
        sb.Append(Strings.MonthlyRegisterReportPageEnd);
    }

    /// <summary>
    /// Returns an empty string for zero, so empty category cells print blank. For example, 0 gives
    /// "" and 5 gives "5". The overall totals append ints directly, so they still show 0.
    /// </summary>
    private static string Count(int c) => c == 0 ? "" : c.ToString();

    /// <summary>
    /// Writes one summary row into table.Builder. When colBold is above zero, a bold label cell
    /// spanning colBold columns comes first. The value cell follows, then ColumnCount blank cells.
    /// If ColumnCount is still 0, the row gets no blank cells. The table is passed by ref but only
    /// read here.
    /// </summary>
    private static void Append(string label, int colBold, string value, ref SummaryTable table)
    {
        table.Builder.Append(Strings.MonthlyRegisterReportTrClassAlignRight);
        if (colBold > 0)
        {
            table.Builder.Append(Strings.MonthlyRegisterReportTdColspanA).Append(colBold).Append(Strings.MonthlyRegisterReportBB).Append(Report.H(label))
              .Append(Strings.MonthlyRegisterReportTdTr);
        }
        table.Builder.Append(Strings.MonthlyRegisterReportTdColspanB).Append(Report.H(value)).Append(Strings.MonthlyRegisterReportTdTr)
          .Append(string.Concat(Enumerable.Repeat(Strings.MonthlyRegisterReport100PercentPercentPercent, table.ColumnCount)))
          .Append(Strings.MonthlyRegisterReport33TrReg);
    }

    /// <summary>
    /// Holds the builder and the blank-cell count that Append reads for each summary row.
    /// ColumnCount stays 0 until AppendSummary sets it after writing the count rows.
    /// </summary>
    private struct SummaryTable
    {
        public StringBuilder Builder;
        public int ColumnCount;
    }
}
