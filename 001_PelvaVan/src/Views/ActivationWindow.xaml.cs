/*
 * Modal dialog that shows the activation state for the session's year and offers several ways to
 * activate: an online claim, an online paid request, the store link, a typed, pasted or
 * file-imported code, and copying request details. Every action reports through Show. A successful
 * result sets changed and calls Refresh, which redraws all status elements. Check runs before both
 * online calls to normalise and store the WhatsApp number. Open returns changed to the owner once
 * the dialog closes.
 */
using System;
using System.IO;
using System.Windows;
using PelvaVan.Data;
using PelvaVan.Models;
using PelvaVan.Services;
using PelvaVan.Services.Licensing;

namespace PelvaVan.Views;

/// Turns a demo install into a licensed one.
public partial class ActivationWindow : Window
{
    /// <summary>
    /// Set only by a successful result passed to Show. Copy puts back its earlier value, so copying
    /// alone never reports a change.
    /// </summary>
    bool changed;

    public static bool Open(Window owner)
    {
        var w = new ActivationWindow { Owner = owner };
        w.ShowDialog();
        return w.changed;
    }

    public ActivationWindow()
    {
        InitializeComponent();
        Refresh();
    }

    /// <summary>
    /// Runs from the constructor and after each success, always for the year that is current at
    /// that moment.
    /// </summary>
    void Refresh()
    {
        int year = Session.YearId;
        var state  = Activation.For(year);
        var school = LookupRepo.School();
        UdiseText.Text = school.SchoolName + " · " + Activation.Udise;
        StoreBox.Text  = AcademicYear.Text(year);
        PcText.Text    = Activation.ThisPc;
        // The WhatsApp box is filled from settings only when it is empty, so a number the user
        // typed survives a refresh.
        if (string.IsNullOrEmpty(WhatsAppBox.Text)) WhatsAppBox.Text = AppSettings.Current.WhatsApp ?? "";

        // Signed and Legacy each have their own text and colours; Demo and any other level fall to
        // the last arm.
        var (text, bg, fg) = state.Level switch {
            Activation.Level.Signed => (Msg.LIB_3, Msg.LIB_4, Msg.LIB_5),
            Activation.Level.Legacy => (Msg.LIB_6, Msg.LIB_7, Msg.LIB_8),
            _                       => (Msg.LIB_9, Msg.LIB_10, Msg.LIB_11),
        };
        StatusDot.Background = Brush(bg); StatusText.Text = text;
        StatusText.Foreground = StateLine.Foreground = Brush(fg);
        StateLine.Text = state.Level == Activation.Level.Demo ? Msg.LIB_12
            : state.Level == Activation.Level.Legacy ? Msg.LIB_13 : Msg.LIB_14;
        StatusDetail.Text = state.Detail;
        // The claim section is hidden only at the Demo level.
        ClaimBox.Visibility = state.Level == Activation.Level.Demo
            ? Visibility.Collapsed : Visibility.Visible;
        bool legacy = state.LegacyKind != LegacyCodes.Kind.None;
        // All three conditions are needed: a legacy code kind, a level other than Demo, and
        // LegacyAllowed.
        LegacyHead.Visibility = legacy && state.Level != Activation.Level.Demo
                                && Activation.LegacyAllowed ? Visibility.Visible : Visibility.Collapsed;
        // The date shown is the day before LegacyCutoff, which presents it as the last valid day.
        LegacyText.Text = legacy
            ? Msg.LIB_15 + Kind(state.LegacyKind) + Msg.LIB_16 + Activation.LegacyCutoff.AddDays(-1).ToString(Msg.LIB_17) + Msg.LIB_18
            : Msg.LIB_19;
    }

    static string Kind(LegacyCodes.Kind k) => k switch {
        LegacyCodes.Kind.Yearly => Msg.LIB_20,
        LegacyCodes.Kind.Lifetime => Msg.LIB_21,
        LegacyCodes.Kind.Pc => Msg.LIB_22,
        _ => Msg.LIB_23,
    };

    /// <summary>
    /// The string must be one that ColorConverter can parse; the Msg colour values are passed in as
    /// is.
    /// </summary>
    static System.Windows.Media.SolidColorBrush Brush(string hex)
        => new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));

    /// Shows the outcome; a success marks the window as changed and reloads the status.
    void Show(Activation.Result r)
    {
        MessageText.Text = r.Message;
        // A success is drawn in the same foreground colour as the Signed state.
        MessageText.Foreground = r.Ok ? Brush(Msg.LIB_5) : (System.Windows.Media.Brush)FindResource(Msg.LIB_39);
        if (r.Ok) { changed = true; Refresh(); }
    }

    /// <summary>
    /// The button is disabled across the await so it cannot be clicked twice. The finally block
    /// re-enables it even when Check fails.
    /// </summary>
    async void Claim(object s, RoutedEventArgs e)
    {
        ClaimBtn.IsEnabled = false;
        MessageText.Foreground = (System.Windows.Media.Brush)FindResource(Msg.LIB_40);
        MessageText.Text = Msg.LIB_24;
        try
        { if (!Check()) return;
          var r = await Activation.ClaimOnlineAsync(Session.YearId, WhatsAppBox.Text);
          Show(r);
        }
        finally
        { ClaimBtn.IsEnabled = true; }
    }

    /// <summary>
    /// Follows the same pattern as Claim, but sends a paid request instead.
    /// </summary>
    async void Paid(object s, RoutedEventArgs e)
    {
        RequestBtn.IsEnabled = false;
        MessageText.Foreground = (System.Windows.Media.Brush)FindResource(Msg.LIB_40);
        MessageText.Text = Msg.LIB_25;
        try
        { if (!Check()) return;
          var r = await Activation.RequestOnlineAsync(Session.YearId, WhatsAppBox.Text);
          Show(r);
        }
        finally
        { RequestBtn.IsEnabled = true; }
    }

    /// Opens the store once this school's UDISE is valid and confirmed.
    void OpenStore(object s, RoutedEventArgs e)
    {
        string udise = Activation.Udise;
        // An invalid UDISE stops here, before the confirmation and before any browser is opened.
        if (!LegacyCodes.ValidUdise(udise)) { Show(new Activation.Result(false, Msg.LIB_26)); return; }
        string who = LookupRepo.School().SchoolName;
        if (!Dialogs.Confirm(Msg.LIB_27 + udise + Msg.LIB_28
                               + who + Msg.LIB_29)) return;
        // UseShellExecute makes the link open in the default handler instead of being run as an
        // executable.
        try
        { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
              Activation.StoreLink(Session.YearId)) { UseShellExecute = true }); }
        catch (Exception ex) { Show(new Activation.Result(false, Msg.LIB_30 + ex.Message)); }
    }

    /// Saves a valid WhatsApp number so it is pre-filled later; reports one that is not.
    bool Check()
    {
        // Returns null for input it cannot accept. Otherwise the normalised form is written back
        // into the box.
        string wa = Activation.WhatsAppNumber(WhatsAppBox.Text);
        if (wa == null)
        { Show(new Activation.Result(false, Msg.LIB_33)); WhatsAppBox.Focus(); return false; }
        WhatsAppBox.Text = wa;
        if (AppSettings.Current.WhatsApp != wa)
        { AppSettings.Current.WhatsApp = wa;
          // A failed save is ignored; the number is still used for the current request.
          try { AppSettings.Save(); } catch { } }
        return true;
    }

    void Redeem(object s, RoutedEventArgs e)
        => Show(Activation.Enter(CodeBox.Text, Session.YearId));

    void Paste(object s, RoutedEventArgs e)
    { if (Clipboard.ContainsText()) CodeBox.Text = Clipboard.GetText().Trim(); }

    /// Reads the code from a file: the line starting at the code's marker, or else the file's first line.
    void Import(object s, RoutedEventArgs e)
    {
        string p = Dialogs.OpenFile(Msg.LIB_34, Msg.LIB_35);
        if (p == null) return;
        try
        { string text = File.ReadAllText(p);
          // The marker is matched case-insensitively. Trim also strips the trailing '\r' left by
          // CRLF files.
          int i = text.IndexOf(Msg.LIB_36, StringComparison.OrdinalIgnoreCase);
          CodeBox.Text = (i < 0 ? text : text[i..]).Split('\n')[0].Trim();
          // An imported code is applied at once, whereas pasting only fills the box.
          Show(Activation.Enter(CodeBox.Text, Session.YearId));
        }
        catch (Exception ex) { Show(new Activation.Result(false, Msg.LIB_37 + ex.Message)); }
    }

    /// Everything to send with a request, on the clipboard.
    void Copy(object s, RoutedEventArgs e)
    {
        try
        { Clipboard.SetText(Activation.DetailsText(Session.YearId));
          bool was = changed;
          Show(new Activation.Result(true, Msg.LIB_38));
          changed = was;   // copying activates nothing; keep any earlier activation
        }
        catch (Exception ex) { Show(new Activation.Result(false, ex.Message)); }
    }

    /// <summary>
    /// The parameterless call resolves to Window.Close, not to this handler.
    /// </summary>
    void Close(object s, RoutedEventArgs e) => Close();
}
