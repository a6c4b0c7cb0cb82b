/*
 * Builds one multi-page document per student by appending to a single StringBuilder. Body picks
 * the students, looks up each one's extra details and Sanchika entry, and writes an optional cover
 * followed by five pages in a fixed order: student details, annual record, evaluation, Sanchika
 * items and Sanchika ratings. The page methods share small row helpers that pass values through
 * OrDash, so blank or missing values get a placeholder. The cover's CSS is added only when the
 * options ask for a cover.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using PelvaVan.Models;

namespace PelvaVan.Reports
{
    /// <summary>Student File: one jacket-format file per student.
    /// An optional cover, then Patrak (student details), Varshik Nond (annual
    /// record with health data, class-teacher and head-master names), the
    /// evaluation page, the Sanchika items and the Sanchika ratings.</summary>
    public class StudentFileReport : Report
    {
        public override string Title => ajf.atd.aGw();
        public override string Category => ajf.atd.IY();
        public override string Description => ajf.atd.aGX();
        public override string Icon => ajf.atd.tI();
        public override bool PerStudent => true;

        protected override string ExtraCssFile => ajf.atd.aGx();

        public override bool SupportsCover => true;
        public override bool CoverDefault => true;

        /// <summary>
        /// Reuses the cover report's theme list, so the style choices match those of the standalone
        /// cover report.
        /// </summary>
        public override string[] CoverStyles => SanchikaCoverReport.Themes;
        public override string StyleLabel => ajf.atd.aGY();
        public override string StyleKey => ajf.atd.aeq();


        protected override string ExtraCss(ReportData d, ReportOptions o)
        {
            // Without a cover, only the ajf.atd.aG() value is returned, so the cover stylesheet
            // and SanchikaCoverReport.Css are not loaded.
            if (!o.WithCover)
                return ajf.atd.aG();
            return LoadText(ajf.atd.aeQ()) + ajf.atd.Cq()
                + SanchikaCoverReport.Css(d);
        }
        protected override void Body(StringBuilder h, ReportData d, ReportOptions o)
        {
            // A null StudentId selects every student. Otherwise only the students with a matching
            // ID are kept, and the filter may match none.
            var list = o.StudentId == null ? d.Students
                : d.Students.Where(s => s.StudentID == o.StudentId).ToList();
            foreach (var s in list)
            {
                // TryGetValue leaves x and sc null when the student has no entry. Extras are
                // replaced by an empty StudentExtra before use, so the page code can read their
                // fields directly. The Sanchika entry stays null, and its pages guard with ?.
                // instead.
                d.Extras.TryGetValue(s.StudentID, out var x);
                d.Sanchika.TryGetValue(s.StudentID, out var sc);
                // Cover comes first
                if (o.WithCover)
                    SanchikaCoverReport.RenderOne(h, d, s, SanchikaCoverReport.StyleClassFor(o));
                // The first two pages each get their own empty StudentExtra when none exists, so
                // every field reads as null and shows the placeholder.
                PatrakPage(h, d, s, x ?? new StudentExtra());
                AnnualRecordPage(h, d, s, x ?? new StudentExtra());
                EvaluationPage(h, d, s);
                SanchikaPage(h, d, s, sc);
                SanchikaRatingsPage(h, d, s, sc);
            }
            // Reached with an empty list only when the filter matched no one, so the output is
            // never left without content.
            if (list.Count == 0)
                h.Append(ajf.atd.aco());
        }

        // -------------------------- Page 1: Patrak --------------------------
        private static void PatrakPage(StringBuilder b, ReportData d, Student s, StudentExtra x)
        {
            b.Append(ajf.atd.aGy());
            b.Append(ajf.atd.aGZ());
            b.Append(ajf.atd.aGz());

            // --- Student details ---
            Row(b, ajf.atd.CW(), s.StudentName, false);
            Row(b, ajf.atd.agA(), s.Address, false);
            // Falls back to the current address only when permanent_address is null. An empty
            // string is kept and shown as the placeholder by OrDash.
            Row(b, ajf.atd.Fx(), x.permanent_address ?? s.Address, false);
            // A null Dob makes the ?. chain yield null, which Row turns into the placeholder.
            Row(b, ajf.atd.Fh(), s.Dob?.ToString(ajf.atd.bH()), true);
            // The date in words is computed only when Dob has a value, using the report data's
            // number and month word tables.
            Row(b, ajf.atd.aga(), s.Dob is { } dob
                ? PelvaVan.Models.Marathi.DateInWords(dob, d.NumberWords, d.MonthWords) : null);
            Row(b, ajf.atd.Fr(), x.birth_place, false);
            // Gender is matched by ID. No match yields null and therefore the placeholder.
            PairRow(b, ajf.atd.FG(), d.Genders.FirstOrDefault(g => g.ID == s.Gender)?.Short, ajf.atd.Fu(), x.blood_group, true);
            PairRow(b, ajf.atd.Fs(), x.religion, ajf.atd.Ft(), x.cast, false);
            // A null CastCat is looked up as key 0. If CasteCodes has no entry for that key, the
            // value is null and the placeholder is shown.
            Row(b, ajf.atd.agB(),
                d.CasteCodes.TryGetValue(s.CastCat ?? 0, out var cat) ? cat : null, true);
            PairRow(b, ajf.atd.agb(), x.handicap, ajf.atd.agC(), x.handicap_type, false);
            Row(b, ajf.atd.FQ(), x.adhaar, true, ajf.atd.agc());
            b.Append(ajf.atd.agD());
            b.Append(ajf.atd.agd());
            Row(b, ajf.atd.agE(), s.FatherName, false, ajf.atd.age());
            PairRow(b, ajf.atd.agF(), x.father_qualification, ajf.atd.agf(), s.FatherWork, false);
            Row(b, ajf.atd.agG(), x.father_contact, true);
            Row(b, ajf.atd.agg(), x.is_bpl, false, ajf.atd.agH());
            Row(b, ajf.atd.agh(), x.if_bpl_no, false, ajf.atd.agH());
            Row(b, ajf.atd.agI(), s.MotherName, false, ajf.atd.age());
            PairRow(b, ajf.atd.agF(), x.mother_qualification, ajf.atd.agf(), s.MotherWork, false);
            Row(b, ajf.atd.agG(), x.mother_contact, true);
            Row(b, ajf.atd.agi(), x.parent_name, false, ajf.atd.age());
            Row(b, ajf.atd.iC(), x.parent_address, false);
            PairRow(b, ajf.atd.agF(), x.parent_qualification, ajf.atd.agf(), x.parent_work, false);
            PairRow(b, ajf.atd.agG(), x.parent_contact, ajf.atd.agJ(), x.relation, true);
            b.Append(ajf.atd.agj());
            PersonRow(b, x.person1, x.person1_contact);
            PersonRow(b, x.person2, x.person2_contact);
            b.Append(ajf.atd.afQ());
        }

        /// <summary>
        /// The marked flag picks between ajf.atd.aaV() and ajf.atd.aG() for the spot after the
        /// label, and extra is inserted before the label. The value goes through OrDash, so a null
        /// or whitespace value becomes the placeholder and any other value is trimmed.
        /// </summary>
        private static void Row(StringBuilder b, string label, string value, bool marked = false, string extra = "")
        {
            b.Append($"{ajf.atd.agK()}{extra}{ajf.atd.agk()}{H(label)}{ajf.atd.agL()}{(marked ? ajf.atd.aaV() : ajf.atd.aG())}{ajf.atd.wO()}{H(OrDash(value))}{ajf.atd.NW()}");
        }
        /// <summary>Two-part row: left pair and right pair.</summary>
        private static void PairRow(StringBuilder b, string label1, string v1, string label2, string v2, bool marked = false)
        {
            // One marked flag applies to both halves, so a pair can't be marked on one side only.
            b.Append($"{ajf.atd.agl()}{H(label1)}{ajf.atd.agM()}{(marked ? ajf.atd.aaV() : ajf.atd.aG())}{ajf.atd.wO()}{H(OrDash(v1))}{ajf.atd.wL()}{ajf.atd.agm()}{H(label2)}{ajf.atd.agL()}{(marked ? ajf.atd.aaV() : ajf.atd.aG())}{ajf.atd.wO()}{H(OrDash(v2))}{ajf.atd.NW()}");
        }
        /// <summary>
        /// Unlike Row and PairRow, name and contact do not go through OrDash, so blank values are
        /// written as they are.
        /// </summary>
        private static void PersonRow(StringBuilder h, string name, string contact)
        { h.Append($"{ajf.atd.agN()}{H(name)}{ajf.atd.agn()}{H(contact)}{ajf.atd.NW()}"); }

        // -------------------------- Page 2: Varshik Nond --------------------------
        private static void AnnualRecordPage(StringBuilder b, ReportData d, Student s, StudentExtra x)
        {
            b.Append(ajf.atd.agO());
            b.Append(ajf.atd.ago());
            b.Append($"{ajf.atd.agP()}{H(s.StudentName)}{ajf.atd.aCH()}");
            b.Append(ajf.atd.agp());
            b.Append($"{ajf.atd.agQ()}{H(d.ClassName)}{ajf.atd.nf()}");
            b.Append($"{ajf.atd.agq()}{H(d.YearText)}{ajf.atd.agR()}");
            // Row numbers come from r, which the local function increments before writing each
            // row. Rows are numbered 1 upward in call order, so reordering the calls renumbers
            // them.
            int r = 0;
            // Neither a1 nor a2 is passed through H here. Callers apply H to data values
            // themselves, and a3 comes first in the row.
            void rec(string a1, string a2, string a3)
            { b.Append($"{ajf.atd.afe()}{a3}{ajf.atd.aHQ()}{++r}{ajf.atd.aHb()}{a1}{ajf.atd.nE()}{a2}{ajf.atd.nf()}"); }
            rec(ajf.atd.agr(), $"{ajf.atd.Yj()}{H(d.School.SchoolName)}{ajf.atd.YK()}", ajf.atd.aG());
            rec(ajf.atd.iC(), $"{ajf.atd.Yj()}{H(d.School.address)}{ajf.atd.YK()}", ajf.atd.aG());
            rec(ajf.atd.ig(), $"{ajf.atd.Yj()}{H(s.Medium)}{ajf.atd.YK()}", ajf.atd.aG());
            rec(ajf.atd.agS(), $"{ajf.atd.ags()}{H(s.RegNo)}{ajf.atd.YK()}", ajf.atd.aG());
            // The entry date goes through FormatDate, so an unparseable stored value prints as
            // ajf.atd.aG().
            rec(ajf.atd.agT(), $"{ajf.atd.ags()}{H(FormatDate(x.school_entry))}{ajf.atd.YK()}", ajf.atd.aG());
            rec(ajf.atd.agt(), ajf.atd.aG(), ajf.atd.agU());
            // The second measurement wins when present. For example, Weight2 = null and Weight =
            // 30 gives w = 30. A null result drops the unit text as well as the number.
            int? w = s.Weight2 ?? s.Weight, h = s.Height2 ?? s.Height;
            rec(ajf.atd.agu(), $"{ajf.atd.agV()}{(w != null ? w + ajf.atd.zC() : ajf.atd.aG())}{ajf.atd.agv()}{(h != null ? h + ajf.atd.zD() : ajf.atd.aG())}{ajf.atd.YK()}", ajf.atd.agU());
            rec(ajf.atd.agW(), $"{ajf.atd.ags()}{H(FormatDate(x.arogya_tapasani))}{ajf.atd.YK()}", ajf.atd.aG());
            // The title and the name both come from the current semester d.Sem, as do the
            // head-master rows on the later pages.
            rec($"{H(d.ClassTeacherTitle(d.Sem))}{ajf.atd.agw()}", H(d.ClassTeacherFor(d.Sem)), ajf.atd.agU());
            rec(ajf.atd.agX(), H(d.HeadMasterFor(d.Sem)), ajf.atd.agU());
            b.Append(ajf.atd.agx());
        }

        // -------------------------- Page 3: Evaluation --------------------------
        private static readonly (int Subject, string Label)[] HealthProgramme = new[]
        {
            (10, ajf.atd.aDU()),
            (11, ajf.atd.aHp()),
            (12, ajf.atd.aDV()),
            (13, ajf.atd.aDv()),
        };

        private static void EvaluationPage(StringBuilder b, ReportData d, Student s)
        {
            b.Append(ajf.atd.agO());
            b.Append(ajf.atd.agY());
            StudentHeader(b, d, s);
            b.Append(ajf.atd.agy());
            b.Append($"{ajf.atd.agZ()}{H(d.ClassName)}{ajf.atd.nf()}");
            b.Append($"{ajf.atd.agz()}{H(d.YearText)}{ajf.atd.agR()}");
            b.Append(ajf.atd.aHA());
            b.Append(ajf.atd.aHa());

            // The notes for index 1 and index 2 are fetched once per student and may be null,
            // hence the ?. calls below. The health rows read these notes for every programme
            // subject without the Teaches check and without OrDash.
            DesNote en = d.Note(1, s.StudentID);
            DesNote tn = d.Note(2, s.StudentID);
            int n = 0;
            // The standard's subjects first
            foreach (var sub in d.AllSubjects)
            {
                // For subjects that Teaches rejects, no mark or note is read. Grade then gets null
                // and the note cell gets the placeholder.
                bool own = d.Teaches(sub.SubjectID);
                var em = own ? d.Mark(1, s.StudentID, sub.SubjectID) : null;
                var tm = own ? d.Mark(2, s.StudentID, sub.SubjectID) : null;
                b.Append($"{ajf.atd.aHB()}{++n}{ajf.atd.aHb()}{H(sub.Name)}{ajf.atd.ne()}{ajf.atd.aHC()}{Grade(d, em)}{ajf.atd.nE()}{H(OrDash(own ? en?.Get(sub.SubjectID) : null))}{ajf.atd.ne()}{ajf.atd.aHC()}{Grade(d, tm)}{ajf.atd.nE()}{H(OrDash(own ? tn?.Get(sub.SubjectID) : null))}{ajf.atd.nf()}");
            }
            // Then the health programme rows
            foreach (var (subject, label) in HealthProgramme)
                b.Append($"{ajf.atd.aHB()}{++n}{ajf.atd.aHb()}{H(label)}{ajf.atd.ne()}{ajf.atd.aHc()}{H(en?.Get(subject))}{ajf.atd.aHD()}{H(tn?.Get(subject))}{ajf.atd.nf()}");
            // Closing remarks
            b.Append($"{ajf.atd.aHB()}{++n}{ajf.atd.aHb()}{H(d.ClassTeacherTitle(d.Sem))}{ajf.atd.aHd()}{H(d.ClassTeacherFor(d.Sem))}{ajf.atd.nf()}");
            // The counter n runs across all row kinds. For example, with 8 subjects the subject
            // rows are 1–8, the four health rows 9–12, the class-teacher row 13 and this
            // head-master row 14.
            b.Append($"{ajf.atd.aHB()}{++n}{ajf.atd.aHE()}{H(d.HeadMasterFor(d.Sem))}{ajf.atd.nf()}");
            b.Append(ajf.atd.agx());
        }
        private static string Grade(ReportData b, Evaluation e)
        {
            // A grade is shown only when an evaluation exists and its Grd is non-null. Otherwise
            // the same ajf.atd.eP() value that OrDash uses for blanks is returned.
            return e is { Grd: not null } ? H(b.GradeText(e.Grd)) : ajf.atd.eP();
        }

        // -------------------------- Page 4: Sanchikapatrak --------------------------
        private static void StudentHeader(StringBuilder b, ReportData d, Student s)
        {
            // Shared by the evaluation and Sanchika pages. The roll number is taken for the
            // current semester and appended without H.
            b.Append($"{ajf.atd.aHe()}{H(s.StudentName)}{ajf.atd.aCH()}");
            b.Append(ajf.atd.aHF());
            b.Append($"{s.RollNo(d.Sem)}{ajf.atd.aCH()}");
        }

        private static void SanchikaPage(StringBuilder b, ReportData d, Student s, SanchikaEntry sc)
        {
            b.Append(ajf.atd.agO());
            b.Append(ajf.atd.aHf());
            StudentHeader(b, d, s);
            b.Append(ajf.atd.aHG());
            b.Append($"{ajf.atd.aHg()}{H(d.ClassName)}{ajf.atd.nf()}");
            b.Append($"{ajf.atd.aHH()}{H(d.YearText)}{ajf.atd.agR()}");
            b.Append(ajf.atd.aHh());
            // 13 rows
            for (int i = 1; i <= 13; i++)
            {
                // Exactly 13 rows are always written. Rows past the number of scheme items get a
                // 60-dash line, so with 10 items rows 11–13 are dashes. Item is called with a
                // zero-based index and false for the flag that RatingGroup fills from IsGirl.
                var item = i <= SanchikaItems.Schemes.Items.Length ? SanchikaItems.Schemes.Item(i - 1, false) : new string('-', 60);
                // The entry text key is the ajf.atd.oN() value followed by the row number 1–13. A
                // null entry gives the placeholder.
                b.Append(ajf.atd.aHB() + i + ajf.atd.aHI() + H(item) + ajf.atd.aHi() + H(OrDash(sc?.Text(ajf.atd.oN() + i)))
                    + ajf.atd.nf());
            }
            // GetValueOrDefault returns false when the semester has no entry, which selects the
            // ajf.atd.aHj() wording.
            b.Append(ajf.atd.aHJ() + (d.ClassTeacherFemale.GetValueOrDefault(d.Sem) ? ajf.atd.aHK() : ajf.atd.aHj())
                     + ajf.atd.aHk() + H(d.ClassTeacherFor(d.Sem)) + ajf.atd.nf());
            b.Append(ajf.atd.aHL() + H(d.HeadMasterFor(d.Sem)) + ajf.atd.nf());
            b.Append(ajf.atd.agx());
        }

        // -------------------------- Page 5: Sanchika ratings --------------------------
        private static void SanchikaRatingsPage(StringBuilder b, ReportData d, Student s, SanchikaEntry sc)
        {
            // IsGirl chooses the item wording in every rating group on this page.
            bool f = s.IsGirl;
            b.Append(ajf.atd.agO());
            b.Append(ajf.atd.aHl());
            b.Append($"{ajf.atd.aHe()}{H(s.StudentName)}{ajf.atd.aCH()}");
            b.Append($"{ajf.atd.aHM()}{H(d.ClassName)}{ajf.atd.aHm()}{H(d.YearText)}{ajf.atd.aHN()}");
            b.Append(ajf.atd.aHn());

            RatingGroup(b, SanchikaItems.Personal, sc, f);
            RatingGroup(b, SanchikaItems.Social, sc, f);
            // The ajf.atd.wy() value is placed between the personal/social groups and the
            // study-habits/interests groups.
            b.Append(ajf.atd.wy());
            RatingGroup(b, SanchikaItems.StudyHabits, sc, f);
            RatingGroup(b, SanchikaItems.Interests, sc, f);

            b.Append(ajf.atd.aAT());
            b.Append(ajf.atd.wh());
        }

        private static void RatingGroup(StringBuilder b, SanchikaGroup group, SanchikaEntry sc, bool girl)
        {
            var items = group.Items;
            b.Append(ajf.atd.aHO());
            b.Append($"{ajf.atd.aHo()}{H(group.Title)}{ajf.atd.YU()}");
            // Items are numbered from 1. Each rating is looked up by the group's column for that
            // item, and a null entry passes null to H.
            for (int i = 0; i < items.Length; i++)
                b.Append($"{ajf.atd.acJ()}{i + 1}{ajf.atd.nE()}{H(group.Item(i, girl))}{ajf.atd.aHP()}{H(sc?.Rating(group.Column(i)))}{ajf.atd.nf()}");
            b.Append(ajf.atd.nG());
        }

        /// <summary>
        /// Null, empty or whitespace values become ajf.atd.eP(), and others are trimmed, e.g. " 12
        /// " gives "12".
        /// </summary>
        private static string OrDash(string v) => string.IsNullOrWhiteSpace(v) ? ajf.atd.eP() : v.Trim();
        private static string FormatDate(string iso)
        {
            // Parsing uses the invariant culture. A null or unparseable value returns
            // ajf.atd.aG(), while a parsed date is reformatted with the same ajf.atd.bH() format
            // used for the date of birth.
            return DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                ? d.ToString(ajf.atd.bH()) : ajf.atd.aG();
        }
    }
}
