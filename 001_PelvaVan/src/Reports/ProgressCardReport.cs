/*
 * Builds an HTML progress card for each selected student for the current semester, one "sheet"
 * section per student. Body picks the students and calls the section builders in a fixed order,
 * all appending to the same StringBuilder. In semester 2 the marks table also shows semester 1
 * results, and the options decide the optional detailed and percentage columns and rows. Sections
 * with nothing to show are left out.
 */
using System.Linq;
using System.Text;
using PelvaVan.Models;

namespace PelvaVan.Reports
{
    public class ProgressCardReport : Report
    {
        public override bool UsesDetailed => true;
        public override bool UsesPercent => true;
        public override string Title => "प्रगतीपत्रक";
        public override string Description => "प्रत्येक विद्यार्थ्यासाठी शिबाच्या धर्तीवर प्रगतीपत्रक.";
        public override string Icon => "📈";
        public override bool PerStudent => true;
        public override string Category => "विद्यार्थी अहवाल";

        protected override void Body(StringBuilder sb, ReportData d, ReportOptions o)
        {
            // A null StudentId prints every student; otherwise only the matching student is
            // printed, and an unknown id leaves the scope empty.
            var scope = o.StudentId == null ? d.Students : d.Students.Where(s => s.StudentID == o.StudentId).ToList();
            foreach (var s in scope)
            {
                sb.Append("<section class=\"sheet\">");
                Header(sb, d, "प्रगतीपत्रक", d.SemText(d.Sem) + " / " + d.YearText);
                StudentCard(sb, d, s);
                Table(sb, d, s, o);
                Descriptive(sb, d, s);
                Attendance(sb, d, s, o);
                GradeLegend(sb, d);
                // The year message is printed only on semester 2 cards and only when it is not
                // blank.
                if (!string.IsNullOrWhiteSpace(d.Year.proCardMsg) && d.Sem == 2)
                    sb.Append("<div class=\"msg\">" + H(d.Year.proCardMsg) + "</div>");
                Signatures(sb, d, new[] { "वर्गशिक्षक", "मुख्याध्यापक", "पालक" });
                Footnote(sb, d);
                sb.Append("</section>");
            }
            // An empty scope produces this notice instead of any sheet.
            if (scope.Count == 0) sb.Append("<p>विद्यार्थी निवडलेला नाही.</p>");
        }

        private static void StudentCard(StringBuilder sb, ReportData d, Student s)
        {
            void Row(string label, string? value) =>
                sb.Append($"<div class=\"irow\"><span class=\"ilbl\">{H(label)}</span>{H(value)}</div>");

            sb.Append("<div class=\"info\">");
            Row("नाव", s.StudentName);
            Row("हजेरी क्र.", s.RollNo(d.Sem)?.ToString());
            Row("वर्ग", d.ClassName + " / " + d.DivText);
            Row("जात प्र. क्र.", s.RegNo);
            Row("आईचे नाव", s.MotherName);
            Row("जन्म दिनांक", FormatDate(s.BirthDate));
            Row("SARAL ID", s.StudentSaralID);
            Row("APAAR/PEN", Join(" / ", s.Apaar, s.Pen));
            sb.Append("</div>");
        }

        private static void Table(StringBuilder sb, ReportData d, Student s, ReportOptions o)
        {
            // In semester 2, a semester-1 total and grade column pair is added before the current
            // semester's columns.
            bool both = d.Sem == 2;
            sb.Append("<h3>संकलित प्रगती</h3>");
            if (both) sb.Append("<div class=\"bar good\">प्रथम सत्राची प्रगती दुसऱ्या सत्रातील अंतिम प्राप्त गुणांसोबत</div>");
            sb.Append("<table class=\"grid\"><thead><tr><th>विषय</th>");
            if (both) sb.Append("<th colspan=\"2\">प्रथम सत्र</th>");
            // The current semester spans 4 columns when detailed (FET, SET, total, grade) and 2
            // otherwise, which must match the cells written per row below.
            sb.Append($"<th colspan=\"{(o.Detailed ? 4 : 2)}\">{H(d.SemText(d.Sem))}</th>");
            sb.Append("</tr></thead><tbody>");

            foreach (var sub in d.Subjects)
            {
                var max = d.MaxFor(d.Sem, sub.SubjectID);
                var mk = d.Mark(d.Sem, s.StudentID, sub.SubjectID);
                sb.Append("<tr><td class=\"name\">" + H(sub.Name) + "</td>");
                if (both)
                {
                    var prev = d.Mark(1, s.StudentID, sub.SubjectID);
                    var pmax = d.MaxFor(1, sub.SubjectID);
                    sb.Append($"<td>{AvgCell(prev?.TET, pmax?.TotalFor(prev))}</td><td>{H(d.GradeText(prev?.Grd))}</td>");
                }
                if (o.Detailed)
                    sb.Append($"<td>{AvgCell(mk?.FET, max?.FetFor(mk))}</td><td>{AvgCell(mk?.SET, max?.SET)}</td>");
                sb.Append($"<td>{AvgCell(mk?.TET, max?.TotalFor(mk))}</td><td>{H(d.GradeText(mk?.Grd))}</td></tr>");
            }

            // The totals rows appear only when the overall maximum is positive. In that case pct
            // is expected to have a value.
            var (obt, max2, pct) = d.Overall(d.Sem, s.StudentID);
            if (max2 > 0)
            {
                // Each optional column pair adds 2 padding cells. For example, semester 2 with
                // detailed marks gives extra = 4, and the percentage cell then spans 6 columns.
                int extra = (both ? 2 : 0) + (o.Detailed ? 2 : 0);
                string pad = extra <= 0 ? "" : $"<td colspan=\"{extra}\"></td>";
                sb.Append($"<tr class=\"tot\"><td class=\"name\">एकूण</td>{pad}<td>{obt} / {max2}</td><td>{H(d.GradeText(d.GradeFor(pct!.Value)))}</td></tr>");
                if (o.ShowPercent)
                    sb.Append($"<tr class=\"tot\"><td class=\"name\">टक्केवारी</td><td colspan=\"{extra + 2}\" class=\"totbar\">{pct.Value.ToString("0.##")}%</td></tr>");
            }
            sb.Append("</tbody></table>");
        }

        /// <summary>
        /// A max of 0 shows "--", a missing mark shows an empty cell, and a null max shows the mark
        /// alone. For example, 45 with max 50 gives "45&lt;small&gt; / 50&lt;/small&gt;".
        /// </summary>
        private static string AvgCell(int? obt, int? max) =>
            max == 0 ? "--" : (obt is null ? "" : (max > 0 ? obt + "<small> / " + max + "</small>" : obt.ToString()!));

        private static void Descriptive(StringBuilder sb, ReportData d, Student s)
        {
            var note = d.Note(d.Sem, s.StudentID);
            if (note is null) return;
            // Heads with SubjectID above 9 are always kept, while lower ids are kept only when
            // that subject is in the report's subject list.
            var heads = d.NoteHeads.Where(h => h.SubjectID > 9 || d.Subjects.Any(x => x.SubjectID == h.SubjectID)).ToList();
            // The whole section is skipped when the student has no note or every kept head is
            // blank, and blank rows are skipped individually.
            if (heads.All(h => string.IsNullOrWhiteSpace(note.Get(h.SubjectID)))) return;
            sb.Append("<h3>प्राविण्य व नोंदी</h3><table class=\"grid\"><tbody>");
            foreach (var h in heads)
            {
                var v = note.Get(h.SubjectID);
                if (string.IsNullOrWhiteSpace(v)) continue;
                sb.Append($"<tr><td class=\"name\">{H(h.NoteName)}</td><td>{H(v)}</td></tr>");
            }
            sb.Append("</tbody></table>");
        }

        private static void Attendance(StringBuilder sb, ReportData d, Student s, ReportOptions o)
        {
            if (!d.Attendance.TryGetValue(s.StudentID, out var p)) return;
            // Semester 1 uses month indices 0–4 and semester 2 uses 5–11, so both month arrays
            // need at least 12 entries.
            int lo = d.Sem == 1 ? 0 : 5, hi = d.Sem == 1 ? 5 : 12;
            var pr = p.Months; var wd = d.WorkingDays.Months;
            // The table is omitted when neither working days nor presence has any value in the
            // semester's months.
            if (Enumerable.Range(lo, hi - lo).All(i => pr[i] is null && wd[i] is null)) return;
            sb.Append("<h3>उपस्थिती</h3><table class=\"grid\"><thead><tr><th>स्रोत</th>");
            for (int i = lo; i < hi; i++) sb.Append("<th>" + H(Presenty.MonthNames[i]) + "</th>");
            sb.Append("</tr></thead><tbody><tr><td class=\"name\">कामकाजाचे दिवस</td>");
            // Missing months print through N and count as 0 in the total.
            double tw = 0; for (int i = lo; i < hi; i++) { sb.Append("<td>" + N(wd[i]) + "</td>"); tw += wd[i] ?? 0; }
            sb.Append("<td>" + N(tw) + "</td></tr><tr><td class=\"name\">उपस्थित</td>");
            double tp = 0; for (int i = lo; i < hi; i++) { sb.Append("<td>" + N(pr[i]) + "</td>"); tp += pr[i] ?? 0; }
            sb.Append("<td>" + N(tp) + "</td></tr></tbody></table>");
        }
    }
}
