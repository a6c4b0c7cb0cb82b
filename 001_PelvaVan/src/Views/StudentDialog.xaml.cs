/*
 * Lets the user add a new student to the current class or edit an existing one, including the
 * personal details that are kept in a separate record. The constructor fills the pick lists, then
 * either takes the given student or builds defaults, and copies both records onto the screen.
 * Saving runs Validate, which copies the main fields into s and then calls GetExtra to fill extra.
 * It then inserts or updates the student, renumbering first when the reg-no changed, records the
 * medium, and stores extra only if it holds something. The fields s, extra, hasExtra and
 * originalRegno carry state between these steps and across repeated saves in add mode.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using PelvaVan.Models;
using PelvaVan.Services;

namespace PelvaVan.Views;

/// <summary>Add / edit a student and their personal details. Pass null to add.</summary>
public partial class StudentDialog : Window
{
  /// <summary>
  /// Set only after a save succeeds, so callers should read it only when the dialog returns true.
  /// </summary>
  public Student Result { get; private set; } = null!;

  private readonly bool add;
  private Student s = null!;
  private StudentExtra extra = new();
  private bool hasExtra;
  /// <summary>
  /// The reg-no as loaded, trimmed; it is compared against the edited box to detect renumbering and
  /// is updated after a successful renumber so a second save does not renumber again.
  /// </summary>
  private string originalRegno;

  public StudentDialog(Student? student = null)
  {
    InitializeComponent();
    add = student == null;

    Title = add ? "Add Student — Std " + LookupRepo.ClassName(Session.Std) + " Div " + Session.Div
                : "Edit Student";
    // Save-and-next only makes sense when adding, so it is hidden in edit mode.
    BtnNext.Visibility = add ? Visibility.Visible : Visibility.Collapsed;

    // lookups
    CmbGender.ItemsSource = LookupRepo.Genders();
    CmbGender.DisplayMemberPath = "Text";
    CmbCaste.ItemsSource = LookupRepo.Castes();
    CmbCaste.DisplayMemberPath = "Text";
    CmbBlood.ItemsSource = new[] { "A+", "A-", "B+", "B-", "AB+", "AB-", "O+", "O-" };

    CmbReligion.ItemsSource = new[] { "Hindu", "Muslim", "Christian", "Sikh", "Buddhism", "Jain" };
    CmbHandicap.ItemsSource = new[] { "Yes", "No" };
    CmbBpl.ItemsSource = new[] { "Yes", "No" };
    // A leading blank entry stands for "no medium", so list index i maps to NoteBank.Mediums[i -
    // 1].
    CmbMedium.ItemsSource = new[] { "" }.Concat(NoteBank.Mediums.Select(m => m.Name)).ToList();
    string? mid = student == null ? null : NoteBank.StudentMedium(student.StudentID);
    // A null code selects the blank entry. Otherwise the index is 1 plus the code's position, so
    // for codes [A, B] and code B the index is 2; a code not in the list gives FindIndex -1,
    // clamped to 0, which selects the first medium.
    CmbMedium.SelectedIndex = mid == null ? 0 : 1 + Math.Max(0, Array.FindIndex(NoteBank.Mediums, m => m.Code == mid));

    s = student ?? NewStudent();
    // Captured before Fill so later edits in the box can be compared to it.
    originalRegno = (s.RegNo ?? "").Trim();
    Fill(s);
    LoadExtra(student == null ? null : SanchikaRepo.GetExtra(student.StudentID));

    Loaded += (_, _) => TxtName.Focus();
  }

  /// <summary>Defaults for a new student in the current class.</summary>
  private static Student NewStudent()
  {
    var d = LookupRepo.StudentDefaults();
    int roll = StudentRepo.NextRollNo(Session.YearId, Session.Std, Session.Div);
    return new Student
    {
      YearID = Session.YearId,
      Std = Session.Std,
      Div = Session.Div,
      RegNo = StudentRepo.NextRegNo(),
      RollNo1 = roll,
      RollNo2 = roll,
      Gender = 1,
      MotherTongue = d.Mt,
      Medium = d.Med,
      Address = d.Add?.Trim(),
      FatherWork = d.Fw,
      MotherWork = d.Mw,
      Minority = 0
    };
  }

  private void Fill(Student x)
  {
    TxtName.Text = x.StudentName;
    TxtRegNo.Text = x.RegNo;
    TxtRoll1.Text = x.RollNo1?.ToString();
    TxtRoll2.Text = x.RollNo2?.ToString();
    DpDob.SelectedDate = x.Dob;
    // A missing gender falls back to ID 1, matching the default used for new students and in
    // Validate.
    CmbGender.SelectedItem = (CmbGender.ItemsSource as List<Lookup>)?.FirstOrDefault(l => l.ID == (x.Gender ?? 1));
    CmbCaste.SelectedItem = (CmbCaste.ItemsSource as List<Lookup>)?.FirstOrDefault(l => l.ID == x.CastCat);
    ChkInMinority.IsChecked = x.Minority == 1;

    TxtSaralId.Text = x.StudentSaralID;
    TxtPen.Text = x.Pen;
    TxtApaar.Text = x.Apaar;
    TxtFather.Text = x.FatherName;
    TxtFatherWork.Text = x.FatherWork;
    TxtMother.Text = x.MotherName;
    TxtMotherWork.Text = x.MotherWork;
    TxtMotherTongue.Text = x.MotherTongue;
    TxtMedium.Text = x.Medium;
    TxtAddress.Text = x.Address;
    TxtHeight.Text = x.Height?.ToString();
    TxtWeight.Text = x.Weight?.ToString();
    TxtHeight2.Text = x.Height2?.ToString();
    TxtWeight2.Text = x.Weight2?.ToString();
  }

  // -------------------------------------------------- Sanchika personal details

  private void LoadExtra(StudentExtra? e)
  {
    // Records whether a stored record exists, so Save keeps writing it even if every field is
    // later cleared.
    hasExtra = e != null;
    var x = e ?? new StudentExtra();
    // The same object is filled by GetExtra and saved by Save, so the reference must be kept
    // rather than copied.
    extra = x;

    TxtBirthPlace.Text = T(x.birth_place);
    CmbBlood.Text = T(x.blood_group);
    TxtAdhaar.Text = T(x.adhaar);
    CmbReligion.Text = T(x.religion);
    TxtSaralCast.Text = T(x.cast);
    CmbHandicap.Text = T(x.handicap);
    TxtHandicapType.Text = T(x.handicap_type);

    TxtPermanentAddress.Text = T(x.permanent_address);
    TxtFatherQual.Text = T(x.father_qualification);
    TxtFatherContact.Text = T(x.father_contact);
    TxtMotherQual.Text = T(x.mother_qualification);
    TxtMotherContact.Text = T(x.mother_contact);
    CmbBpl.Text = T(x.is_bpl);
    TxtBplNo.Text = T(x.if_bpl_no);

    TxtParentName.Text = T(x.parent_name);
    TxtRelation.Text = T(x.relation);
    TxtParentContact.Text = T(x.parent_contact);
    TxtParentQual.Text = T(x.parent_qualification);
    TxtParentWork.Text = T(x.parent_work);
    TxtParentAddress.Text = T(x.parent_address);

    TxtContact1.Text = T(x.person1);
    TxtContact1No.Text = T(x.person1_contact);
    TxtContact2.Text = T(x.person2);
    TxtContact2No.Text = T(x.person2_contact);

    // Dates are stored as text; Date turns them back into picker values, and unparsable text
    // leaves the picker empty.
    DpJoining.SelectedDate = Date(x.school_entry);
    DpInspection.SelectedDate = Date(x.arogya_tapasani);
    TxtAccountNo.Text = T(x.account_no);
    TxtBank.Text = T(x.bank_name);
    TxtBranch.Text = T(x.branch);
    TxtIfsc.Text = T(x.ifsc);
  }

  /// <summary>Copies the screen into the model. False (with focus moved) when a field is wrong.</summary>
  private bool GetExtra()
  {
    // national ID: spaces and dashes are ignored
    string adhaar = new string(TxtAdhaar.Text.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
    // Empty is allowed; otherwise exactly 12 ASCII digits are required after stripping, so "1234
    // 5678-9012" passes and "12345" fails.
    if (adhaar.Length > 0 && (adhaar.Length != 12 || !adhaar.All(char.IsAsciiDigit)))
      return Fail("Adhaar number must be 12 digits.", TxtAdhaar);

    // Only digits and the characters + - comma space slash are accepted, so lists such as "98, 97"
    // pass while letters fail.
    foreach (var tb in new[] { TxtFatherContact, TxtMotherContact, TxtParentContact, TxtContact1No, TxtContact2No })
      if (tb.Text.Any(c => !char.IsAsciiDigit(c) && "+-, /".IndexOf(c) < 0))
        return Fail("Contact numbers contain only digits.", tb);

    var x = extra;
    x.birth_place = B(TxtBirthPlace.Text);
    x.blood_group = B(CmbBlood.Text);
    x.adhaar = B(adhaar);
    x.religion = B(CmbReligion.Text);
    x.cast = B(TxtSaralCast.Text);
    x.handicap = B(CmbHandicap.Text);
    x.handicap_type = B(TxtHandicapType.Text);

    x.permanent_address = B(TxtPermanentAddress.Text);
    x.father_qualification = B(TxtFatherQual.Text);
    x.father_contact = B(TxtFatherContact.Text);
    x.mother_qualification = B(TxtMotherQual.Text);
    x.mother_contact = B(TxtMotherContact.Text);
    x.is_bpl = B(CmbBpl.Text);
    x.if_bpl_no = B(TxtBplNo.Text);

    x.parent_name = B(TxtParentName.Text);
    x.relation = B(TxtRelation.Text);
    x.parent_contact = B(TxtParentContact.Text);
    x.parent_qualification = B(TxtParentQual.Text);
    x.parent_work = B(TxtParentWork.Text);
    x.parent_address = B(TxtParentAddress.Text);

    x.person1 = B(TxtContact1.Text);
    x.person1_contact = B(TxtContact1No.Text);
    x.person2 = B(TxtContact2.Text);
    x.person2_contact = B(TxtContact2No.Text);

    // Written in invariant yyyy-MM-dd so Date can read it back regardless of the machine's
    // culture.
    x.school_entry = DpJoining.SelectedDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    x.arogya_tapasani = DpInspection.SelectedDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    x.account_no = B(TxtAccountNo.Text);
    x.bank_name = B(TxtBank.Text);
    x.branch = B(TxtBranch.Text);
    x.ifsc = B(TxtIfsc.Text);
    return true;
  }

  /// <summary>True when any personal-details field carries a value.</summary>
  private bool AnyExtra() => typeof(StudentExtra).GetProperties()
    .Where(p => p.PropertyType == typeof(string) && p.Name is not ("id" or "student_id"))
    .Any(p => p.GetValue(extra) is string v && v.Length > 0);

  /// <summary>Copies the address into the permanent address.</summary>
  private void CopyAddress(object sender, RoutedEventArgs e)
  {
    TxtPermanentAddress.Text = TxtAddress.Text;
  }

  // -------------------------------------------------- validate + save

  private bool Validate()
  {
    // Cleared first so a message from an earlier attempt does not linger after a successful pass.
    LblError.Text = "";
    var name = TxtName.Text.Trim();
    var regNo = TxtRegNo.Text.Trim();
    if (name.Length == 0) return Fail("Enter student name.", TxtName);
    if (regNo.Length == 0) return Fail("Enter reg-no.", TxtRegNo);

    // Each check stops at the first bad box, so only one error is shown and focused at a time.
    if (!IntField(TxtRoll1, out int? r1)) return false;
    if (!IntField(TxtRoll2, out int? r2)) return false;
    if (!IntField(TxtHeight, out int? h)) return false;
    if (!IntField(TxtWeight, out int? w)) return false;
    if (!IntField(TxtHeight2, out int? h2)) return false;
    if (!IntField(TxtWeight2, out int? w2)) return false;

    // a new id (or a changed reg-no on edit) must not collide with another student
    if ((add || regNo != originalRegno) && StudentRepo.Exists(Ids.Student(s.YearID, s.Std, s.Div, regNo)))
      return Fail($"Reg-no {regNo} already exists in this class.", TxtRegNo);

    // a reg-no change on edit needs confirmation
    if (!add && regNo != originalRegno &&
        !Dialogs.Confirm($"The student will be renumbered {originalRegno} → {regNo}. " +
                         "Saved marks of the old number will become notes.\n\nContinue?"))
      return Fail("Reg-no change cancelled.", TxtRegNo);

    s.StudentName = name;
    s.RegNo = regNo;
    s.RollNo1 = r1;
    s.RollNo2 = r2;
    s.Dob = DpDob.SelectedDate;
    // The same fallback of 1 as in Fill keeps an unselected gender consistent between load and
    // save.
    s.Gender = (CmbGender.SelectedItem as Lookup)?.ID ?? 1;
    s.CastCat = (CmbCaste.SelectedItem as Lookup)?.ID;
    s.Minority = ChkInMinority.IsChecked == true ? 1 : 0;

    s.StudentSaralID = B(TxtSaralId.Text);
    s.Pen = B(TxtPen.Text);
    s.Apaar = B(TxtApaar.Text);
    s.FatherName = B(TxtFather.Text);
    s.FatherWork = B(TxtFatherWork.Text);
    s.MotherName = B(TxtMother.Text);
    s.MotherWork = B(TxtMotherWork.Text);
    s.MotherTongue = B(TxtMotherTongue.Text);
    s.Medium = B(TxtMedium.Text);
    s.Address = B(TxtAddress.Text);
    s.Height = h;
    s.Weight = w;
    s.Height2 = h2;
    s.Weight2 = w2;
    // Personal details are checked last, so a bad Adhaar or contact number still fails the save
    // even though the student object has already been updated in memory.
    return GetExtra();
  }

  private bool Save()
  {
    // Validate has already filled both s and extra, which AnyExtra then inspects.
    if (!Validate()) return false;
    try
    {
      if (add) StudentRepo.Insert(s);
      else
      {
        // The renumber returns a new StudentID, which must replace the old one before Update and
        // before extra is keyed to it.
        if (s.RegNo.Trim() != originalRegno)
        { s.StudentID = StudentRepo.ChangeRegNo(s.StudentID, s.RegNo); originalRegno = s.RegNo.Trim(); }
        StudentRepo.Update(s);
      }
      // Index 0 is the blank entry and clears the medium; index i stores the code of Mediums[i -
      // 1].
      NoteBank.SetStudentMedium(s.StudentID, CmbMedium.SelectedIndex <= 0 ? null : NoteBank.Mediums[CmbMedium.SelectedIndex - 1].Code);

      // personal details are stored only once there is something to store
      if (hasExtra || AnyExtra())
      {
        // The extra record is keyed by the student's ID as it stands after insert or renumber, and
        // takes the class fields from the student.
        extra.id = extra.student_id = s.StudentID;
        extra.year_id = s.YearID; extra.std = s.Std; extra.div = s.Div;
        SanchikaRepo.SaveExtra(extra);
        // After the first write the record exists, so later saves in this dialog update it even
        // when it is emptied.
        hasExtra = true;
      }
      Result = s;
      return true;
    }
    catch (Exception ex)
    {
      // Any repository error is shown in the dialog instead of closing it, and Result stays unset.
      return Fail("Could not save: " + ex.Message, TxtName);
    }
  }

  private void OnSave(object sender, RoutedEventArgs e)
  {
    if (Save()) { DialogResult = true; }
  }

  private void OnSaveNext(object sender, RoutedEventArgs e)
  {
    if (!Save()) return;
    // Unlike OnSave, the dialog stays open for the next entry.
    MainWindow.ShowToast("✔ Saved " + s.StudentName, false);
    var prev = s;
    // NewStudent asks the repositories again, so roll number and reg-no follow the student just
    // inserted.
    s = NewStudent();                       // fresh defaults for the next student…
    s.Address = prev.Address;               // …but carry over what the class shares
    s.Medium = prev.Medium;
    s.MotherTongue = prev.MotherTongue;
    CmbMedium.SelectedIndex = 0;
    Fill(s);
    // Resetting hasExtra keeps the previous student's personal record from being written under the
    // next student's ID.
    hasExtra = false; LoadExtra(null);
    MainTabs.SelectedIndex = 0;
    TxtName.Focus();
    // The label is reused for a success note, so its colour is switched from the error brush Fail
    // sets.
    LblError.Foreground = (Brush)FindResource("TextMuted");
    LblError.Text = "Saved “" + prev.StudentName + "” — enter the next student.";
  }

  // -------------------------------------------------- helpers

  /// <summary>Reads an optional integer box. Returns false (and flags it) when filled but not a number.</summary>
  private bool IntField(TextBox box, out int? value)
  {
    value = null;
    string t = box.Text.Trim();
    if (t.Length == 0) return true;
    // Negative numbers are rejected as well, so "-3" fails while "12" and an empty box succeed.
    if (int.TryParse(t, out int v) && v >= 0) { value = v; return true; }
    return Fail("This field takes whole numbers only.", box);
  }

  private bool Fail(string msg, Control focus)
  {
    LblError.Foreground = (Brush)FindResource("Danger");
    LblError.Text = msg;
    // bring the tab holding the faulty box forward before focusing it
    for (DependencyObject d = focus; d != null; d = VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d))
    {
      if (d is TabItem tab) { tab.IsSelected = true; break; }
    }
    // Focus is deferred to input priority so it is applied after the selected tab has switched in.
    Dispatcher.BeginInvoke(() => focus.Focus(), DispatcherPriority.Input);
    return false;
  }

  /// <summary>Trims a stored "\n"-separated pair back to the single hand-entered value when both halves agree.</summary>
  private static string T(string? s)
  {
    if (string.IsNullOrWhiteSpace(s)) return "";
    var parts = s.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    // "Pune\nPune" becomes "Pune", while "Pune\nMumbai" is returned whole and trimmed.
    return parts.Distinct().Count() == 1 ? parts[0] : s.Trim();
  }

  private static DateTime? Date(string s)
    => DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime d) ? d : null;

  /// <summary>
  /// Blank or whitespace-only input becomes null rather than an empty string, and other text is
  /// trimmed.
  /// </summary>
  private static string? B(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
