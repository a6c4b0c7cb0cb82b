/*
 * Guards start-up with a password check. Check returns true at once when no password is set;
 * otherwise it shows this window modally and returns its dialog result. Each wrong password clears
 * the box, and every fifth one disables input for 30 seconds while a one-second timer counts down
 * and then re-enables it. A request code made once per window is shown, can be copied, and is
 * checked together with the office code and a typed recovery code to remove the password.
 */
using PelvaVan.Services;
using PelvaVan.Services.Licensing;
using System.Windows;
using System.Windows.Threading;

namespace PelvaVan.Views;

/// <summary>The application lock, shown at start-up when a password has been set.</summary>
public partial class LoginWindow : Window
{
    /// <summary>
    /// Made once per window, so the code shown, copied and checked in Reset_Click is always the
    /// same one.
    /// </summary>
    private readonly string _requestCode = AppLock.NewRequestCode();

    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// _failed counts every wrong try for the window's life; _cooldown holds the seconds left in a
    /// lockout.
    /// </summary>
    private int _failed, _cooldown;

    /// <summary>True when there is nothing to ask - no password has been set.</summary>
    public static bool Check(Window? owner = null)
    {
        if (!AppLock.IsSet) return true;
        var w = new LoginWindow();
        if (owner != null) { w.Owner = owner; w.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        return w.ShowDialog() == true;
    }

    private LoginWindow()
    {
        InitializeComponent();
        var s = LookupRepo.School();
        SchoolText.Text = s.SchoolName ?? "";
        UdiseText.Text  = string.IsNullOrWhiteSpace(s.UDISE) ? "" : "UDISE " + s.UDISE;

        if (string.IsNullOrWhiteSpace(AppLock.Hint)) HintButton.Visibility = HintCaption.Visibility = Visibility.Collapsed;
        KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) DialogResult = false; };
        RequestText.Text = BuildRequestText();

        _timer.Tick += (_, _) =>
        {
            // Starting from 30, ticks show 29 down to 1, and the thirtieth tick reaches 0 and
            // unlocks the input.
            if (--_cooldown > 0) Message($"No idea? Wait {_cooldown}s before the next try.");
            else { _timer.Stop(); Go.IsEnabled = Box.IsEnabled = true; ErrorBox.Visibility = Visibility.Collapsed; Box.FocusInput(); }
        };
        Loaded += (_, _) => Box.FocusInput();
    }

    /// <summary>What to send us, if you have forgotten the password and reset it with a recovery code.</summary>
    private string BuildRequestText() => "Our office code: " + Activation.Udise + "   Request: " + _requestCode;

    private void Message(string text)
    {
        Note.Text = text;
        ErrorBox.Visibility = Visibility.Visible;
    }

    private void Go_Click(object sender, RoutedEventArgs e)
    {
        // Ignores calls made during a cooldown, while the button is disabled.
        if (!Go.IsEnabled) return;
        if (AppLock.Verify(Box.Password)) { DialogResult = true; return; }
        Box.Clear();
        // The 5th, 10th and 15th wrong tries start a lockout; _failed is never reset, so counting
        // carries on after each lockout.
        if (++_failed % 5 == 0)
        {
            _cooldown = 30; Go.IsEnabled = Box.IsEnabled = false; _timer.Start();
            Message("Too many wrong tries. Try again in 30 seconds.");
        }
        else Message("That password is not right.");
        Box.FocusInput();
    }

    private void Hint_Click(object sender, RoutedEventArgs e)
    {
        HintText.Text = "Your hint:  " + AppLock.Hint;
        HintBox.Visibility = Visibility.Visible;
    }

    private void Nudge_Click(object sender, RoutedEventArgs e)
    {
        NudgeBox.Visibility = NudgeBox.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Clipboard errors are swallowed, and in that case no toast is shown.
        try { Clipboard.SetText(BuildRequestText()); MainWindow.ShowToast("The code details have been copied.", false); } catch { }
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // On success the dialog closes with true, so Check lets the user in without a password.
        if (AppLock.TryReset(Activation.Udise, _requestCode, RecoveryText.Text))
        {
            Dialogs.Info("The password has been removed. Please set a new one from Tools.");
            DialogResult = true;
            return;
        }
        Message("That code is not the right one for this office and this request.");
    }
}
