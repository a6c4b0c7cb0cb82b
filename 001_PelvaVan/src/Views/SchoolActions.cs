/*
 * Carries out the school menu's actions: switching to another school, starting a new one, backing
 * up, restoring or adding a package, merging a package, and renaming the folder after the UDISE
 * changes. Switching and adding only rewrite DatabasePath and PreviousDatabasePath in AppSettings,
 * save them, and call App.Restart. Restore and merge compare the package's UDISE with the open
 * school's trimmed UDISE to choose a path, then pass the package to Carry, SchoolFolders or
 * MergeWindow. Every long step shows the wait cursor, and each path clears it again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using PelvaVan.Data;
using PelvaVan.Services;
using PelvaVan.Services.Licensing;

namespace PelvaVan.Views;

/// <summary>
/// Everything the "Schools" menu can do — switch, add, back up, restore, merge — in plain
/// language.
/// </summary>
public static class SchoolActions
{
    /// <summary>The shared filter for every file dialog that takes a token.</summary>
    public const string BackupFilter = "DRARINIX फाइल (*.drarinix;*.zip;*.db)|*.drarinix;*.zip;*.db";

    /// <summary>Switch to another school and restart onto it. Never returns.</summary>
    public static void SwitchTo(string dbPath)
    {
        // The open database's path goes into PreviousDatabasePath before DatabasePath is replaced.
        // Settings are saved before App.Restart is called.
        var s = AppSettings.Current;
        s.PreviousDatabasePath = Db.FilePath;
        s.DatabasePath = dbPath;
        AppSettings.Save();
        App.Restart();
    }

    /// <summary>Begin a brand-new school. Never returns.</summary>
    public static void AddNew()
    {
        if (!Dialogs.Confirm(
            "आप नया स्कूल जोड़ना चाहते हैं?\n\n" +
            "स्कूल का नाम और UDISE नया स्कूल खुलते ही दर्ज करना है; शर्तें दोबारा मंज़ूर करनी होंगी।\n" +
            "अभी के स्कूल का अपना ठिकाना ज्यों का त्यों है, कुछ झड़ेगा नहीं।"))
            return;
        // Only the settings change. The current school's database and folder are left as they are,
        // and PreviousDatabasePath still points to them.
        var s = AppSettings.Current;
        s.PreviousDatabasePath = Db.FilePath;
        s.DatabasePath = "";
        AppSettings.Save();
        App.Restart();
    }

    /// <summary>
    /// If a package carries no (valid) UDISE, ask for one now.
    /// Returns whether this one is sorted; stamps the package if so.
    /// </summary>
    public static bool EnsureUdise(SchoolFolders.Package p, Window owner)
    {
        // A valid code returns true with no prompt. Otherwise the prompt text says whether the
        // code is missing (blank or whitespace) or present but invalid.
        if (LegacyCodes.ValidUdise(p.Udise)) return true;
        var name = NewSchoolWindow.Ask(owner, p.Name,
            "यह पैकेज इस कंप्यूटर के लिए है, पर इसमें UDISE" +
            (string.IsNullOrWhiteSpace(p.Udise) ? " है ही नहीं" : $" “{p.Udise}” ख़राब है") +
            " — जोड़ते समय यह ज़रूर देखते हैं, ताकि गलत ठिकाने न ठहर जाएँ।");
        // Null means the user cancelled. The package stays unchanged and false is returned.
        if (name == null) return false;
        p.SetSchool(name.Value.Udise, name.Value.Name);
        return true;
    }

    /// <summary>REPLACE would overwrite this school's own records — confirm first.</summary>
    public static bool ConfirmReplaceExisting(SchoolFolders.Package p)
    {
        // Short-circuits to true without asking when no folder maps to this UDISE or that folder
        // holds no database file. Only an existing database brings up the danger confirmation.
        var folder = SchoolFolders.FolderFor(p.Udise);
        return folder == null || !File.Exists(SchoolFolders.DbIn(folder)) ||
               Dialogs.ConfirmDanger("इस कंप्यूटर पर UDISE " + p.Udise +
                                     " का स्कूल पहले से है — उसकी जगह यह आएगा; उसके अपने रिकॉर्ड जाते रहे। पक्का?");
    }

    /// <summary>Open an Explorer window showing the current school's folder.</summary>
    public static void OpenFolder() =>
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + SchoolFolders.Current + "\"") { UseShellExecute = true });

    /// <summary>Back up the current school to a file the user picks.</summary>
    public static void SaveFullBackup()
    {
        var school = LookupRepo.School();
        // A blank UDISE falls back to "school" in the suggested name. The yyyyMMdd_HHmm stamp has
        // minute resolution, so two backups in the same minute suggest the same file name.
        var code = string.IsNullOrWhiteSpace(school.UDISE) ? "school" : school.UDISE.Trim();
        var suggest = $"drarinix_backup_{code}_{DateTime.Now:yyyyMMdd_HHmm}.drarinix";
        var path = Dialogs.SaveFile("बैकअप", suggest, BackupFilter);
        if (path == null) return;
        // The wait cursor is cleared before any message box, in both the success path and the
        // catch, so no dialog opens under it.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            SchoolFolders.CreateZip(path);
            Mouse.OverrideCursor = null;
            Dialogs.Info("बैकअप बन गया:\n" + path +
                         "\n\nऊपर मेन्यू का नाम पकड़िए — हर कार्ड के साथ क्या लाएँ, क्या न लाएँ — उसी मेन्यू में लिखा है।");
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            Dialogs.Error("बैकअप नहीं बन पाया: " + ex.Message);
        }
    }

    /// <summary>
    /// None covers a cancelled dialog, a declined confirmation and an error. RestoredCurrent means
    /// the package was brought into the open school. AddedOther means it was installed as a
    /// separate school.
    /// </summary>
    public enum Outcome { None, RestoredCurrent, AddedOther }

    /// <summary>Restore a package into this school, or add it as another school.</summary>
    public static Outcome RestoreOrAdd(string file = null)
    {
        // A caller that already has a file skips the picker. A null from the picker ends the
        // method with None.
        file ??= Dialogs.OpenFile("पैकेज या बैकअप चुनें", BackupFilter);
        if (file == null) return Outcome.None;
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // The using declaration keeps the package open until the method returns, so Carry and
            // InstallAsSchool below still read from it.
            using var p = new SchoolFolders.Package(file);
            Mouse.OverrideCursor = null;

            // A null UDISE becomes "", so the comparison below never meets null. If both the
            // school and the package lack a code, both are "" and the package counts as this
            // school's without asking.
            var current = LookupRepo.School().UDISE?.Trim() ?? "";
            var code = p.Udise ?? "";
            var summary = (string.IsNullOrWhiteSpace(p.Name) ? "देश का स्कूल" : p.Name) + "\nUDISE " +
                          (code == "" ? "दर्ज नहीं (फ़ाइल में भी नहीं)" : code) +
                          (p.Photos > 0 ? "\nतस्वीरें: " + p.Photos : "");

            // Here is true when the codes match, or when the package's code is invalid and the
            // user agrees to bring it in. A valid but different code short-circuits past the
            // confirmation to false.
            var here = code == current || (!LegacyCodes.ValidUdise(code) &&
                Dialogs.Confirm("यह पैकेज इस कंप्यूटर के स्कूल का नहीं लगता:\n" + summary +
                                "\n\nस्कूल जोड़कर यहीं लाएँ?\nजोड़ते ही UDISE भर जाएगा — नाम आप दर्ज करेंगे; इस कंप्यूटर पर यही नाम दिखेगा। कार्ड वही ले जाएँ जो मेन्यू ने बताया।"));
            // For a package not taken as this school's, EnsureUdise asks for a code only if its
            // code is invalid. If the user then enters the current school's code, the package is
            // treated as belonging here after all.
            if (!here)
            {
                if (!EnsureUdise(p, null)) return Outcome.None;
                here = p.Udise == current;
            }

            if (here)
            {
                if (!Dialogs.ConfirmDanger(
                        "यहीं — जहाँ आप अभी हैं, " + (p.Photos > 0 ? "तस्वीरों के साथ" : "") + " यह लाएँ:\n" + summary +
                        "\n\nजो यहाँ अभी कम है, उसके लिए यही रिकॉर्ड इस्तेमाल होंगे — क्या लेना है, यह वही कहेगा जो कार्ड पर लिखा है।")) return Outcome.None;
                if (p.Udise != current) p.SetSchool(current, p.Name ?? "");     // a bare backup carries none — here it is, keep the record tidy
                Mouse.OverrideCursor = Cursors.Wait;
                // The wait cursor is left set here, and the finally block clears it.
                Carry.BringIn(p, Carry.ReadStamp(p), file);
                return Outcome.RestoredCurrent;
            }

            var newSummary = (string.IsNullOrWhiteSpace(p.Name) ? "देश का स्कूल" : p.Name) + "\nUDISE " + p.Udise +
                             (p.Photos > 0 ? "\nतस्वीरें: " + p.Photos : "");
            // Whether a database already exists in the folder for this UDISE decides between the
            // danger confirmation and the plain one.
            var replacing = File.Exists(SchoolFolders.DbIn(SchoolFolders.FolderFor(p.Udise)));   // an existing school's own records here
            if (!(replacing
                    ? Dialogs.ConfirmDanger("अलग स्कूल की फ़ाइल है — यह तैयार हो जाएगा:\n" + newSummary +
                        "\n\nपहले से यहाँ UDISE " + p.Udise + " का स्कूल है — उसकी जगह यह आएगा; उसके अपने रिकॉर्ड जाते रहे। पक्का?")
                    : Dialogs.Confirm("अलग स्कूल की फ़ाइल है — यह तैयार हो जाएगा:\n" + newSummary +
                                      "\n\nफिर वह जब चालू होगा तो उसी छपे काग़ज़ को दर्ज करेगा जो आपके पास है — छपे नंबर से आगे दर्ज नहीं।"))) return Outcome.None;
            Mouse.OverrideCursor = Cursors.Wait;
            // The returned path is passed to SwitchTo, which stores it as DatabasePath.
            // Carry.Installed receives that path's directory.
            var folder = SchoolFolders.InstallAsSchool(p);
            Carry.Installed(Path.GetDirectoryName(folder), Carry.ReadStamp(p), file);
            Mouse.OverrideCursor = null;
            // Accepting restarts the app through SwitchTo. Declining leaves the new school
            // installed and returns AddedOther.
            if (Dialogs.Confirm("स्कूल तैयार हो गया। यहीं आ जाएँ — जल्दी, वरना शाम तक बनाए रखा नहीं जा सकता? अभी चलें?"))
                SwitchTo(folder);
            return Outcome.AddedOther;
        }
        catch (Exception ex)
        {
            // Any exception from opening, prompting or installing ends with None after the error
            // is shown.
            Mouse.OverrideCursor = null;
            Dialogs.Error("यह फ़ाइल नहीं खुली: " + ex.Message);
            return Outcome.None;
        }
        finally
        {
            Mouse.OverrideCursor = null;          // a failed probe must never strand the arrow
        }
    }

    /// <summary>Merge another computer's package into this school.</summary>
    public static bool MergeFromOther(Window owner, string file = null)
    {
        file ??= Dialogs.OpenFile("पैकेज चुनें — जिसके बच्चे छँट गए", BackupFilter);
        if (file == null) return false;
        Merge.Plan plan = null;
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // Analyse runs under the wait cursor. If it throws, plan stays null and the catch
            // reports the error.
            plan = Merge.Analyse(file);
            Mouse.OverrideCursor = null;
            var current = LookupRepo.School().UDISE?.Trim() ?? "";
            var otherCode = plan.OtherUdise ?? "";
            // Only a valid code that differs from the current one is refused outright. A non-blank
            // invalid code passes with no question.
            if (LegacyCodes.ValidUdise(otherCode) && otherCode != current)
            {
                Dialogs.Error("यह पैकेज “" + plan.OtherName + "” का है (UDISE " + otherCode + ") — किसी और स्कूल का आँकड़ा यहाँ छँटना ग़लत है; ऐसा पैकेज यहाँ न लाएँ।" +
                              "\n\nदूसरे स्कूल का पैकेज उस स्कूल के मेन्यू में दर्ज करना है; यहाँ भर रहा स्कूल कोई और है (UDISE " + current + ")।");
                return false;
            }

            // A package with no UDISE goes ahead only after the user confirms it is this school.
            if (otherCode == "" && !Dialogs.Confirm("क्या यह वही स्कूल है जहाँ आप बैठे हैं?\nपैकेज में स्कूल का नाम है — " + plan.OtherName + "।\n" +
                                                    "\nउसे “अभी मिल-जुल गए” ही दर्ज किया जा रहा है — UDISE इस पैकेज में नहीं मिला। नाम और UDISE अभी ही दर्ज कर लें?")) return false;
            // An empty plan stops the merge before the merge window opens.
            if (plan.Empty) { Dialogs.Info("इस पैकेज में न कोई बच्चा है न कुछ और — जुड़ेगा क्या?"); return false; }

            var result = MergeWindow.Open(owner, plan);
            if (result == null) return false;                                  // backed out — nothing written
            // Roll-number warnings are appended only when there are any, one per line.
            Dialogs.Info("जुड़ गया।\n\n" +
                         "• बच्चे जुड़े: " + result.Students + "\n" +
                         "• वर्ग जुड़े: " + result.Classes + " (कक्षा बदलवाए: " + result.Rows + ")\n" +
                         "• उनके रिकॉर्ड भरे: " + result.Filled + "\n" +
                         "• टकराए तो नया रिकॉर्ड लिया: " + result.ConflictsTaken + "\n" +
                         "• तस्वीरें: " + result.Photos +
                         (result.RollWarnings.Count > 0
                             ? "\n\nरोल नंबर पर ध्यान दें:\n" + string.Join("\n", result.RollWarnings) + "\n\nइन्हें एक बार जाँच लें।"
                             : ""));
            return true;
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            Dialogs.Error("यह फ़ाइल नहीं खुली: " + ex.Message);
            return false;
        }
        finally
        {
            Mouse.OverrideCursor = null;
            // Disposing here covers success, cancel, refusal and error. The null check handles the
            // case where Analyse threw before assigning plan.
            plan?.Dispose();
        }
    }

    /// <summary>Common tail after the school's code of the current school changed in SchoolProfile. The code IS the folder name.</summary>
    public static void AfterUdiseChanged()
    {
        var cur = LookupRepo.School().UDISE?.Trim() ?? "";
        // If another school's folder already uses the code, the method stops. The folder, database
        // and settings stay as they are.
        if (SchoolFolders.UdiseFolderTaken(cur))
        {
            Dialogs.Info("इस कंप्यूटर पर UDISE " + cur + " किसी दूसरे स्कूल का है" +
                         " — दोनों एक ही स्कूल नहीं हो सकते। अभी यह अगले काग़ज़ तक “" +
                         Path.GetFileName(SchoolFolders.Current) + "” के ही भरे रहेंगे।");
            return;
        }
        var moved = SchoolFolders.RenameIfNeeded(Db.FilePath, cur);     // folder takes the code; the database's old name needs no change
        // Null means no rename took place, so the open database and the saved settings stay
        // unchanged.
        if (moved == null) return;
        // The database is reopened at the moved path, and that path is saved as DatabasePath so
        // the next start uses it.
        Db.Open(moved);
        AppSettings.Current.DatabasePath = moved;
        AppSettings.Save();
    }
}
