/*
 * Sets, changes or removes the start-up password through AppLock in a modal dialog. The
 * constructor shows only the rows the mode needs. Ok_Click checks the input, calls AppLock, and
 * closes with a true result only on success.
 */
using System.Windows;
using PelvaVan.Services;

namespace PelvaVan.Views;

/// <summary>Sets, changes or removes the start-up password (AppLock).</summary>
public partial class PasswordWindow : Window
{
    public enum Mode { Set, Change, Remove }

    private readonly Mode _mode;

    private PasswordWindow(Mode mode)
    {
        InitializeComponent();
        _mode = mode;
        Title = mode + " password";
        // Set asks no current password; Remove asks nothing else.
        CurrentRow.Visibility = mode == Mode.Set ? Visibility.Collapsed : Visibility.Visible;
        NewRow.Visibility = mode == Mode.Remove ? Visibility.Collapsed : Visibility.Visible;
        HintBox.Text = mode == Mode.Change ? AppLock.Hint ?? "" : "";
        // Focus goes to the first box shown: the new password when setting, the current one
        // otherwise.
        Loaded += (_, _) => (mode == Mode.Set ? NewBox : CurrentBox).FocusInput();
    }

    /// <summary>True when the password was set, changed or removed.</summary>
    public static bool Open(Window? owner, Mode mode)
    {
        var w = new PasswordWindow(mode) { Owner = owner };
        if (owner == null) w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        return w.ShowDialog() == true;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // A blank hint is passed as null, and a non-blank one is trimmed.
        string? hint = string.IsNullOrWhiteSpace(HintBox.Text) ? null : HintBox.Text.Trim();
        string? problem = null;
        // The checks run in order and stop at the first problem. Remove skips both new-password
        // checks, and Set cannot fail once they pass.
        if (_mode != Mode.Remove && NewBox.Password.Length == 0) problem = "Type the new password.";
        else if (_mode != Mode.Remove && NewBox.Password != RepeatBox.Password) problem = "The two new passwords are not the same.";
        else if (_mode == Mode.Set) AppLock.Set(NewBox.Password, hint);
        else if (!(_mode == Mode.Change ? AppLock.Change(CurrentBox.Password, NewBox.Password, hint) : AppLock.Remove(CurrentBox.Password)))
            problem = "That password is not right.";
        // Setting DialogResult closes the dialog, so Open returns true; on a problem the window
        // stays open and shows it.
        if (problem == null) { DialogResult = true; return; }
        ErrorText.Text = problem;
        ErrorText.Visibility = Visibility.Visible;
    }
}
