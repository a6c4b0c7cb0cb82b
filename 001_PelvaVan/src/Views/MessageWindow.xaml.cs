using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelvaVan.Services;

namespace PelvaVan.Views;

/// <summary>Themed message prompt with custom buttons.</summary>
public sealed partial class MessageWindow : Window
{
    /// <summary>The kind of prompt.</summary>
    public enum Kind
    {
        /// <summary>Neutral information prompt.</summary>
        Info,
        /// <summary>Confirmation of a completed action.</summary>
        Success,
        /// <summary>Question with a choice of buttons.</summary>
        Question,
        /// <summary>Warning before an action.</summary>
        Warning,
        /// <summary>Failure message.</summary>
        Error,
    }

    /// <summary>Shows the window modally; returns the zero-based index of the button clicked (-1 if closed by Esc).</summary>
    public static int Show(Window? owner, string message, Kind kind,
        string[] buttons, int defaultIndex = 0, int cancelIndex = -1, int dangerIndex = -1)
    {
        var w = new MessageWindow(message, kind, buttons, defaultIndex, cancelIndex, dangerIndex);
        // Only a visible owner is used, since a dialog cannot center on a hidden window.
        if (owner != null && owner.IsVisible && !ReferenceEquals(owner, w))
        {
            w.Owner = owner;
            w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            w.Topmost = true;   // no visible owner — keep on top so it isn't lost behind
        }
        // If ShowDialog cannot run, the plain system box still shows the message; Result then
        // stays -1.
        try { w.ShowDialog(); }
        catch (InvalidOperationException) { System.Windows.MessageBox.Show(message, ajf.atd.ba()); }
        // -1 when closed without a button or when the fallback box was used.
        return w.Result;
    }

    /// <summary>
    /// Throws if the key is missing or the resource is not a Brush.
    /// </summary>
    private static Brush Res(string key) => (Brush)Application.Current.FindResource(key);
    private static SolidColorBrush Brush(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // Freezing makes the brush immutable, so it can be shared across threads.
        b.Freeze();
        return b;
    }

    /// <summary>The zero-based index of the button the user clicked (-1 if closed without one).</summary>
    public int Result { get; private set; } = -1;

    private MessageWindow(string message, Kind kind, string[] buttons, int defaultIndex, int cancelIndex, int dangerIndex)
    {
        InitializeComponent();
        Title = ajf.atd.ba();
        MessageText.Text = message;
        var (icon, hex) = kind switch
        {
            Kind.Success => ("✔", "#2E7D32"),
            Kind.Question => ("?", "#1565C0"),
            Kind.Warning => ("⚠", "#EF6C00"),
            Kind.Error => ("✖", "#C62828"),
            _ => ("ℹ", "#1565C0"),
        };
        IconText.Text = icon;
        IconText.Foreground = Strip.Background = Brush(hex);
        for (int i = 0; i < buttons.Length; i++)
        {
            int index = i;
            var b = new Button
            {
                Content = buttons[i],
                Margin = new Thickness(8, 0, 0, 0),
                IsDefault = i == defaultIndex,
                IsCancel = i == cancelIndex,
                Style = i == defaultIndex && i != dangerIndex ? PurpleButtonStyle() : (Style)FindResource(ajf.atd.DS()),
            };
            // The destructive choice is red, whatever else it is.
            if (i == dangerIndex) { b.Background = b.BorderBrush = Brush("#C62828"); b.Foreground = Brushes.White; }
            b.Click += (_, _) => { Result = index; Close(); };
            ButtonPanel.Children.Add(b);
        }
        // With no cancel button, Esc closes with -1.
        if (cancelIndex < 0)
            KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };
    }

    /// <summary>
    /// Builds a new Style on each call; nothing is cached.
    /// </summary>
    private static Style PurpleButtonStyle()
    {
        // Based on the app's button style so its template is kept.
        var s = new Style(typeof(Button), (Style)Application.Current.FindResource(ajf.atd.DS()));
        // The border uses the background brush so no separate edge shows.
        s.Setters.Add(new Setter(Control.BackgroundProperty, Res(ajf.atd.BU())));
        s.Setters.Add(new Setter(Control.BorderBrushProperty, Res(ajf.atd.BU())));
        s.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        s.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        return s;
    }
}
