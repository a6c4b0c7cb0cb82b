/*
 * Moves the whole working database between computers through a package file on a removable drive.
 * Save picks a target, either an automatic path on a connected drive or a save dialog. It warns
 * when the target holds work that was never imported, then writes with Carry.Save. Bring finds a
 * file and opens it as a Package. It compares that package with local state through Carry.Compare
 * and branches on the result to restore or add a school, save instead, import, or merge. The UDISE
 * code is read fresh from LookupRepo.School() on each use, and the wait cursor is cleared on every
 * exit path.
 */
using System.IO;
using System.Linq;
using System.Windows.Input;
using PelvaVan.Services;

namespace PelvaVan.Views;

/// <summary>
/// पेन ड्राइव्हवरून काम एका संगणकावरून दुसऱ्यावर नेण्याचे मार्ग — जतन, आणणे आणि स्थिती
/// (शाळा निवडी/उघडण्याच्या हालचाली: <see cref="SchoolActions"/>).
/// </summary>
public static class CarryActions
{
    /// <summary>
    /// The filter is used for both the save and the open dialog.
    /// </summary>
    private const string FileFilter = "DRARINIX पेन ड्राइव्ह फाइल (*.drarinix)|*.drarinix";

    /// <summary>
    /// Trimmed, or empty when unset; it names the file and identifies this school's package.
    /// </summary>
    private static string Udise => LookupRepo.School().UDISE?.Trim() ?? "";

    /// <summary>आत्ताचे पूर्ण काम पेन ड्राइव्हवर जतन करतो.</summary>
    /// <param name="choosePlace">true → लगेच जागा विचारतो.</param>
    /// <param name="quiet">true → पेन ड्राइव्ह नसला तर न विचारता सेव्ह-संवादावर जातो.</param>
    public static bool Save(bool choosePlace = false, bool quiet = false)
    {
        // With choosePlace the automatic path is skipped, so the save dialog is always shown.
        var file = choosePlace ? null : AutoPath();
        if (file is null)
        {
            // The confirm appears only when no drive is connected; if drives exist but the drive
            // choice was cancelled, the code goes straight to the save dialog.
            if (!choosePlace && !quiet
                && Carry.PenDrives().Count == 0
                && !Dialogs.Confirm("पेन ड्राइव्ह जोडलेला नाही.\n\nकामाची फाइल कुठे सेव्ह करायची (शाळेच्या नावाचे सबफोल्डर स्वयंच्यालित धरले जाते)?"))
                return false;
            file = Dialogs.SaveFile("पेन ड्राइव्हवर किंवा फोल्डरमध्ये सेव्ह करा", Carry.FileName(Udise), FileFilter);
            if (file is null) return false;
        }

        // जतन हे आत्ताचे मुख्य डेटाबेसचे पूर्ण प्रतिबिंब आहे — न आयात केलेले
        // पेन ड्राइव्हवरचे काम त्यात येत नसल्याने त्याला झाकते: त्या आधी चेतावणी.
        var unseen = Carry.UnseenWorkAt(file);
        // A non-null result means the target file holds work that is not in this database.
        if (unseen is not null)
        {
            var choice = Dialogs.Choose(
                $"धोका — इथे सेव्ह केले तर पेन ड्राइव्हवरचे {unseen.SavedText} चे ({unseen.PcName} वरील) "
                + "न आयात केलेले काम पूर्णपणे झाकले जाईल (डेटाबेस त्यापेक्षा बदलेला आहे).\n"
                + "उत्तम मार्ग: बदल जतन न करता प्रोग्राम बंद करा — मग पुढच्या वेळी काम घेताना पेन ड्राइव्हची फाइल नोंदीसारखी आयात होऊन संपूर्ण मजकूर मिळतो.",
                MessageWindow.Kind.Warning, new[] { "बदल जतन न करता बंद करा", "तरीही सेव्ह करा", "रद्द करा" }, 0, 2, 1);
            // Choice 0 hands the file to Bring, so the drive's work is compared and can be taken
            // in instead of being overwritten; Save itself reports false.
            if (choice == 0) { Bring(file); return false; }
            if (choice != 1) return false;
        }

        // The cursor is reset on both the success and the failure path below.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            Carry.Save(file);
            Mouse.OverrideCursor = null;
            MainWindow.ShowToast("पेन ड्राइव्हवर जतन झाली: " + file);
            return true;
        }
        catch (System.Exception ex)
        {
            Mouse.OverrideCursor = null;
            Dialogs.Error("पेन ड्राइव्हवर सेव्ह नाही झाले — " + ex.Message);
            return false;
        }
    }

    /// <summary>शाळा ठरवते तेथे फाइल जी सेव्ह करायची: अलीकडे सेव्ह केलेला ड्राइव्ह जोडलेला → तो
    /// (त्याची रूट आठवलेली — तीच शाळेची फाइल); तो नाही पण एकच ड्राइव्ह जोडलेला → तोच; अनेक ड्राइव्ह
    /// आणि माहीत नाही कुठे पाठवायची → विचारा; कोणताच ड्राइव्ह नाही → null (मग सेव्ह संवादात सबफोल्डर धरतो).</summary>
    private static string? AutoPath()
    {
        var drives = Carry.PenDrives();
        if (drives.Count == 0) return null;
        // Without saved state there is no remembered path, and the known-drive match is skipped.
        var last = Carry.LoadState()?.LastPath;
        // अलीकडे सेव्ह केलेला ड्राइव्ह नेहमी पहिला — तो जोडलेला असेल तर थेट तिथेच.
        var known = last is null ? null
            : drives.FirstOrDefault(d => System.String.Equals(Path.GetPathRoot(last), d.RootDirectory.FullName,
                                                              System.StringComparison.OrdinalIgnoreCase));
        // Matches the drive whose root equals the root of the last path, ignoring case; for
        // example a last path under E:\ picks the drive whose RootDirectory is E:\.
        if (known is not null) return Carry.PathOn(known, Udise);
        if (drives.Count == 1) return Carry.PathOn(drives[0], Udise);
        // Only the first three drives are offered, plus a final cancel item; with four drives the
        // items are three drives and cancel, and index 3 means cancel.
        var items = drives.Take(3).Select(d =>
        {
            var label = "";
            // Reading the label can throw, for example on a drive that is not ready; the label
            // then stays blank and only the drive name is shown.
            try { label = d.VolumeLabel; } catch { }
            return string.IsNullOrWhiteSpace(label) ? d.Name.TrimEnd('\\') : d.Name.TrimEnd('\\') + "  —  " + label;
        }).Append("रद्द करा").ToArray();
        var idx = Dialogs.Choose("कोणत्या पेन ड्राइव्हवर जतन करायचे?", MessageWindow.Kind.Question,
                                 items, 0, items.Length - 1);
        // The items keep drive order, so any index before the cancel item maps straight onto
        // drives, and a negative index or the cancel item gives null.
        return idx < 0 || idx >= items.Length - 1 ? null : Carry.PathOn(drives[idx], Udise);
    }

    /// <summary>पेन ड्राइव्हवरची (किंवा निवडलेली) कामाची फाइल तपासून या संगणकावर आणतो.</summary>
    public static bool Bring(string? file = null, bool choose = false)
    {
        // Without a file or an explicit choice, the first file found on the drives for this school
        // is used. If none is found and the user confirms, the code falls through to the open
        // dialog.
        if (file is null && !choose)
        {
            var cappPath = Carry.FilesOnPenDrives(Udise);
            if (cappPath.Count > 0) file = cappPath[0];
            else if (!Dialogs.Confirm("'" + (Carry.PenDrives().Count == 0 ? "पेन ड्राइव्ह जोडलेला नाही" : "")
                                      + "'. — 'निवडा'ने कुठूनही फाइल घेता येते. नवी शाळाही जोडता येते.  ('घ्या' पूर्ववत करते.)"))
                return false;
        }
        if (file is null)
            file = Dialogs.OpenFile("कामाची फाइल कुठून घ्यायची?", FileFilter);
        if (file is null) return false;

        // Declared outside try so that finally can dispose it. Branches that pass the file on
        // dispose it and set it to null first, so finally does nothing more.
        Services.SchoolFolders.Package? pkg = null;
        try
        {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            pkg = new Services.SchoolFolders.Package(file);
            // The result carries both the situation and the stamp that the messages below show.
            var compared = Carry.Compare(pkg, Udise);
            Mouse.OverrideCursor = null;
            var st = compared.Stamp;
            // The content text stays empty when the package has no stamp.
            var content = st is null ? "" : "सेव्ह: " + st.SavedText + ", संगणक: " + st.PcName;
            switch (compared.Situation)
            {
                case Carry.Situation.OtherSchool:
                case Carry.Situation.NoStamp:
                    pkg.Dispose(); pkg = null;
                    // Returns true only when the restore replaced the current school.
                    return SchoolActions.RestoreOrAdd(file) == SchoolActions.Outcome.RestoredCurrent;

                case Carry.Situation.AlreadyHere:
                    Dialogs.Info("या संगणकावर आधीच हेच काम आहे — " + content);
                    return false;

                // Nothing is imported here; the user may save the newer local work instead, and
                // the result is false either way.
                case Carry.Situation.HereIsNewer:
                    pkg.Dispose(); pkg = null;
                    if (Dialogs.Confirm("या संगणकावर ड्राइव्हवरच्या (" + content
                                        + ") पेक्षा पुढचे काम आहे — ते पेन ड्राइव्हवर जतन केले तर ड्राइव्हवरची फाइल बदलली जाईल. जतन करायचे का?"))
                        Save();
                    return false;

                case Carry.Situation.FileIsNewer:
                    if (!Dialogs.Confirm("पेन ड्राइव्हवर जास्त नवे काम आहे (" + content
                                         + ") — आयात केले तर या संगणकावरचे न जतन केलेले काम यामुळे बदलले जाईल. घ्यायचे का?")) return false;
                    BringWithProgress(pkg, compared.Stamp, file);
                    return true;

                // Pick 0 saves to the drive, pick 1 imports, and anything else cancels.
                case Carry.Situation.FileIsOlder:
                    var pick = Dialogs.Choose("संगणकावर जास्त कालचे काम आहे — " + content,
                                             MessageWindow.Kind.Warning,
                                             new[] { "ड्राइव्हवर जतन करा", "आयात करा (संगणकावरचे काम बदलले जाईल)", "रद्द करा" }, 0, 2, 1);
                    if (pick == 0)
                    {
                        pkg.Dispose(); pkg = null;
                        Save();
                        return false;
                    }
                    if (pick != 1) return false;
                    BringWithProgress(pkg, compared.Stamp, file);
                    return true;

                // Choice 1 imports after a second danger confirm; choice 0 merges records;
                // anything else cancels.
                case Carry.Situation.BothChanged:
                    var both = Dialogs.Choose("पेन ड्राइव्हवर जतन केलेले काम (" + content
                                             + ") आणि या संगणकावरचे काम — दोन्हीकडे वेगळे बदल आहेत.\n"
                                             + "दोन्ही नोंदी जुळवायच्या असतील तर ड्राइव्हची फाइल या संगणकावर आणून उघडावी, मग ड्राइव्हवरील कोणत्या बदलांचे उतरवून घ्यायचे ते विचारले जाते (साचा जुळवून).",
                                             MessageWindow.Kind.Question,
                                             new[] { "ड्राइव्हवरची फाइल आणून उघडा आणि नोंदी जुळवा", "ड्राइव्हवर जतन केलेली आवृत्ती घ्या (आत्ताचे बदल बदलले जातील)", "रद्द करा" }, 0, 2, 1);
                    if (both == 1)
                    {
                        if (!Dialogs.ConfirmDanger("पेन ड्राइव्हवर जतन केलेली आवृत्ती या संगणकावरील या कामाच्या न जतन केलेल्या नवीनतम बदलांची जागा घेते. घ्यायचे का?")) return false;
                        BringWithProgress(pkg, compared.Stamp, file);
                        return true;
                    }
                    if (both != 0) return false;
                    pkg.Dispose(); pkg = null;
                    // The merge runs with the main window as owner, and a failed or cancelled
                    // merge returns false.
                    if (!SchoolActions.MergeFromOther(System.Windows.Application.Current?.MainWindow, file)) return false;
                    // Returns true after a successful merge even if the user declines the
                    // follow-up save.
                    Carry.Merged(compared.Stamp, file); // नोंदी जुळवून झाल्या — ड्राइव्हवरची आवृत्ती लावणे प्रश्न संपवते, 'घ्या' सध्याच्या जुळवलेल्या डेटाबेसवरच तुलना करतो
                    if (Dialogs.Confirm("नोंदी जुळवल्या. जुळवलेला डेटाबेस आता ड्राइव्हवर सेव्हही करायचा का?"))
                        Save();
                    return true;
            }
        }
        catch (System.Exception ex)
        {
            Mouse.OverrideCursor = null;
            // The error is reported here, and control then reaches the final return false.
            Dialogs.Error("काम घेता आले नाही — " + ex.Message);
        }
        finally
        {
            // Runs on every path, including the early returns, so the cursor is reset and any
            // package still held is disposed.
            Mouse.OverrideCursor = null;
            pkg?.Dispose();
        }
        // Reached after a caught exception or for a situation with no matching case.
        return false;
    }

    /// <summary>
    /// Has no exception handling of its own; when Bring calls it, an exception reaches Bring's
    /// catch, and Bring's finally resets the cursor.
    /// </summary>
    private static void BringWithProgress(Services.SchoolFolders.Package pkg, Carry.Stamp? st, string? file)
    {
        Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        Carry.BringIn(pkg, st, file);
        Mouse.OverrideCursor = null;
    }

    /// <summary>
    /// Builds a one-line status: none when no state is saved, otherwise the last save time in local
    /// time, for example 05-03-2024 14:30, with a note added when ChangedHere reports a local
    /// change.
    /// </summary>
    public static string StatusText()
    {
        var st = Carry.LoadState();
        if (st is null) return "या संगणकावर कामाची फाइल केलेले नाही";
        var when = st.LastSavedUtc.ToLocalTime().ToString("dd-MM-yyyy HH:mm");
        var saved = st.Saved ? "जतन केले " + when : "ड्राइव्हवर सेव्ह न केलेला बदल — जतन " + when + " पर्यंतचे";
        return Carry.ChangedHere(st) ? saved + " • संगणकावर न जतन केलेला बदल आहे (⌃S)" : saved;
    }
}
