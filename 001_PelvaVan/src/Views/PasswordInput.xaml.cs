using System.Windows.Controls;

namespace PelvaVan.Views;

/// <summary>The password box of the lock screen and the password dialog.</summary>
public partial class PasswordInput : UserControl
{
    public PasswordInput()
    {
        InitializeComponent();
    }

    public string Password => Input.Password;

    public void Clear() => Input.Clear();

    public void FocusInput() => Input.Focus();
}
