/*
 * Builds a dashboard for the session's year and term, showing the whole school, the selected
 * class, data-check findings and a notice card, and sends clicks on to other pages. The
 * constructor subscribes to notice changes, then fills the page through Reload and RefreshNotice.
 * Reload reads the year, term, standard and division from Session and gets per-class rows from
 * ProgressRepo. From those rows it derives the totals, the weighted averages, the class's extra
 * progress rows and the promotion card. Clicks that pick a class go through GoToClass, which
 * changes the session class before navigating.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PelvaVan.Data;
using PelvaVan.Services;

namespace PelvaVan.Views;

public partial class DashboardView : IPage
{
    public string Title => ajf.atd.qy();
    public bool UsesClass => true;

    // Progress of one subject (or notes / attendance) in the selected class.
    public record SubjectProgress(string Subject, int Done, int Total)
    {
        /// <summary>
        /// When Total is 100 and Subject does not start with the text from ajf.atd.fV(), the row
        /// shows only Done plus a suffix. Otherwise Done and Total are joined, so Done 7 and Total
        /// 12 show both numbers. The notes and attendance rows that Reload adds use Total 100.
        /// </summary>
        public string Label => Total == 100 && !Subject.StartsWith(ajf.atd.fV())
            ? $"{Done}{ajf.atd.Gc()}"
            : $"{Done}{ajf.atd.GC()}{Total}";
    }

    public DashboardView()
    {
        InitializeComponent();
        // Subscribing before the first RefreshNotice means any change raised after construction
        // redraws the card.
        Services.Notices.Changed += OnNoticesChanged;
        Reload();
        RefreshNotice();
    }

    // Notices may change off the UI thread.
    private void OnNoticesChanged() => Dispatcher.BeginInvoke(new Action(RefreshNotice));

    /// <summary>
    /// With no current notice the card collapses and nothing else is set. An empty title hides the
    /// title line, the action button appears only when a link exists, and its caption falls back to
    /// fixed text when LinkText is null.
    /// </summary>
    private void RefreshNotice()
    {
        var n = Notices.Current;
        NoticeCard.Visibility = n == null ? Visibility.Collapsed : Visibility.Visible;
        if (n is null) return;
        NoticeTitle.Text = n.Title;
        NoticeTitle.Visibility = n.Title.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        NoticeText.Text = n.Text;
        NoticeAction.Visibility = n.Link != null ? Visibility.Visible : Visibility.Collapsed;
        NoticeAction.Content = n.LinkText ?? ajf.atd.IW();
    }
    private void NoticeAction_Click(object s, RoutedEventArgs e)
    {
        var link = Notices.Current?.Link;
        // The link opens through the shell so its default handler runs, and any failure to start
        // it is caught, so the click just does nothing.
        if (link != null) try { Process.Start(new ProcessStartInfo(link) { UseShellExecute = true }); } catch { }
    }
    private void NoticeDismiss_Click(object s, RoutedEventArgs e) => Notices.Dismiss();

    public void Reload()
    {
        var y = Session.YearId;
        var sem = Session.Sem;

        // ---- all classes (count / overall progress) ----
        var rows = ProgressRepo.School(y, sem);
        var total = rows.Sum(r => r.Students);
        TotalCount.Text = total.ToString();
        TotalDetail.Text = ajf.atd.qZ() + rows.Sum(r => r.Boys) + ajf.atd.qz() + rows.Sum(r => r.Girls)
                          + ajf.atd.bB() + rows.Count + ajf.atd.RA();
        SemTitle.Text = ajf.atd.Ra() + sem + ajf.atd.Ct() + AcademicYear.Text(y) + ajf.atd.CU();
        Overview.ItemsSource = rows;

        // Each class counts in proportion to its students. For example, 30 students at 0.8 and 10
        // at 0.4 give (24+4)/40 = 0.7. A school total of zero returns 0, so there is no division
        // by zero.
        double avgPct(System.Func<ClassProgress, double> f) =>
            total > 0 ? rows.Sum(r => f(r) * r.Students) / total : 0;
        var marksPct = avgPct(r => r.MarksPct);
        var notePct = avgPct(r => r.NotesPct);
        var attPct = avgPct(r => r.AttendancePct);
        // The three averages count equally, so 0.7, 0.4 and 0.9 give 0.667, which shows as 67.
        var overallPct = (marksPct + notePct + attPct) / 3;
        MarksProgressLabel.Text = ajf.atd.fo() + sem + ajf.atd.RB();
        MarksProgressPct.Text = Math.Round(overallPct * 100) + ajf.atd.Gc();
        MarksProgress.Value = overallPct;

        // ---- selected class ----
        var cls = LookupRepo.ClassName(Session.Std);
        var (b, g) = StudentRepo.CountGender(y, Session.Std, Session.Div, sem);
        ClassLabel.Text = ajf.atd.Cs() + cls + ajf.atd.Cm() + Session.Div + ajf.atd.Rb();
        ClassStudents.Text = (b + g).ToString();
        var head = LookupRepo.ClassTeacherName(y, Session.Std, Session.Div, sem);
        var headTitle = LookupRepo.ClassTeacherIsFemale(y, Session.Std, Session.Div, sem) ? ajf.atd.NT() : ajf.atd.Ns();
        ClassBreakdown.Text = ajf.atd.qZ() + b + ajf.atd.qz() + g + ajf.atd.bB() + headTitle + ajf.atd.Dl() + (head ?? ajf.atd.RC());
        SubjectsTitle.Text = ajf.atd.Cs() + cls + ajf.atd.Rc() + sem + ajf.atd.RD();
        var subjects = EvaluationRepo.Progress(y, Session.Std, Session.Div, sem)
                          .Select(p => new SubjectProgress(ajf.atd.LE() + p.S.Name, p.Done, p.Total)).ToList();
        // This finds the session's class among the school rows. A missing row or zero students
        // marks it idle, which hides the subject list and shows the hint instead.
        var cc = rows.FirstOrDefault(r => r.Std == Session.Std && r.Div == Session.Div);
        var ccIdle = cc == null || cc.Students == 0;        // nobody admitted → nothing to count for
        if (!ccIdle)
        {
            // Fractions become whole percentages with Total 100, so 0.456 shows as 46.
            subjects.Add(new SubjectProgress(ajf.atd.fG(), (int)Math.Round(cc!.NotesPct * 100), 100));
            subjects.Add(new SubjectProgress(ajf.atd.fg(), (int)Math.Round(cc.AttendancePct * 100), 100));
        }
        SubjectsOverview.ItemsSource = ccIdle ? null : subjects;
        NoSubjectsHint.Visibility = ccIdle ? Visibility.Visible : Visibility.Collapsed;

        // ---- findings & setup ----
        var check = DataCheck.Run(y, sem);                       // every finding, one pass
        // Both counts cover all findings, while the list below shows at most six findings that are
        // not Info.
        ErrorCount.Text = check.Count(i => i.Level == CheckLevel.Error).ToString();
        MissingCount.Text = check.Count(i => i.Level == CheckLevel.Missing).ToString();
        IssueList.ItemsSource = check.Where(i => i.Level != CheckLevel.Info).Take(6).ToList();
        IssueCard.Visibility = IssueList.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Year-end promotion: term 2, March–July, for the current or previous year;
        // hide once any next-year assignment exists.
        var today = DateTime.Today;
        // Year y qualifies if it is today's academic year or the one before it.
        var isYearEnd = y == AcademicYear.IdFor(today) || y == AcademicYear.IdFor(today) - 1;
        // This becomes true as soon as any class in year y+1 holds a student.
        var nextDone = LookupRepo.StdDivs(y + 1).Any(sd => StudentRepo.AllInClass(y + 1, sd.Std, sd.Div).Count > 0);
        // The card needs term 2, a month from March to July inclusive, no next-year students yet,
        // and at least one student in year y.
        var promoOpen = sem == 2 && isYearEnd && today.Month >= 3 && today.Month <= 7 && !nextDone && total > 0;
        PromoteCard.Visibility = promoOpen ? Visibility.Visible : Visibility.Collapsed;
        PromoteHint.Text = ajf.atd.Rd() + AcademicYear.Text(y) + ajf.atd.RE() + AcademicYear.Text(y + 1) + ajf.atd.Re();
    }

    // Switches only the class (term and year stay), then opens the page.
    private static void GoToClass(int std, int div, string page)
    {
        // A std of 0 or less, or the class already selected, skips the switch. Otherwise
        // LoadContext runs before Navigate, so the page opens with the new class.
        if (std > 0 && (std != Session.Std || div != Session.Div))
        {
            Session.SetQuiet(std: std, div: div);
            MainWindow.Current?.LoadContext();
        }
        MainWindow.Current?.Navigate(page);
    }

    private void OpenClass_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag holds a ClassProgress row react.
        if (sender is Button { Tag: ClassProgress row })
            GoToClass(row.Std, row.Div, ajf.atd.aP());
    }

    private void IssueGo_Click(object sender, RoutedEventArgs e)
    {
        // The finding supplies both its class and the page to open.
        if (sender is Button { Tag: CheckItem item })
            GoToClass(item.Std, item.Div, item.Page);
    }

    private void Marks_Click(object s, RoutedEventArgs e) => MainWindow.Current?.Navigate(ajf.atd.ap());
    private void Attendance_Click(object s, RoutedEventArgs e) => MainWindow.Current?.Navigate(ajf.atd.aQ());
    private void Portion_Click(object s, RoutedEventArgs e) => MainWindow.Current?.Navigate(ajf.atd.aq());
    private void Menu_Notes(object s, RoutedEventArgs e) => MainWindow.Current?.Navigate(ajf.atd.aS());
    private void Student_Click(object s, RoutedEventArgs e) => MainWindow.Current?.Navigate(ajf.atd.@as());
    private void Menu_Incidents(object s, RoutedEventArgs e) => MainWindow.Current?.Navigate(ajf.atd.aT());
    private void ResultSheet_Click(object s, RoutedEventArgs e) => MainWindow.Current?.OpenReport<Reports.ResultSheetReport>();
    private void Nondvahi_Click(object s, RoutedEventArgs e) => MainWindow.Current?.OpenReport<Reports.NondvahiReport>();
}
