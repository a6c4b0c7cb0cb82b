using System;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using PelvaVan.Models;
using PelvaVan.Services;
using Licensing = PelvaVan.Services.Licensing;

namespace PelvaVan.Views;

/// <summary>
/// Trial gate. Asked wherever demo output would be printed or exported — before a
/// watermarked copy is produced, so the teacher never has to throw one away.
/// Activated builds always pass straight through.
/// </summary>
public static class DemoGate
{
	/// <returns>true while the caller may continue with clean output</returns>
	public static bool Allow(string feature, DependencyObject from = null)
	{
		// Activated builds return true without any prompt.
		if (Licensing.Activation.IsActive) return true;
		var w = from == null ? MainWindow.Current : Window.GetWindow(from);
		// Declining returns false, so the caller stops before any watermarked output is made.
		if (!Dialogs.Confirm($"Trial — {feature} adds a watermark.\n\nActivate to print and export without it")) return false;
		if (ActivationWindow.Open(w)) MainWindow.Current?.RefreshActivation();
		// Reports activation as it stands after the window closes, so a cancelled activation still
		// returns false.
		return Licensing.Activation.IsActive;
	}

	/// <summary>
	/// CSS that lays a faint, repeating diagonal watermark with the school's name
	/// and number over the whole page, on screen and in print.
	/// </summary>
	public static string WatermarkCss(School school)
	{
		// Long names are capped at 34 characters. A 40-character name becomes 33 characters plus
		// "…".
		var a = Cut(school?.SchoolName, 34);
		var u = school?.UDISE?.Trim() ?? "";
		// Empty parts are dropped so no stray " · " appears. With neither name nor number, the
		// text is empty.
		var line = string.Join(" · ", new[]{a, u.Length > 0 ? "No. " + u : ""}.Where(x => x.Length > 0));
		var svg = "<svg xmlns='http://www.w3.org/2000/svg' width='240' height='140'>"
			+ "<text x='120' y='86' text-anchor='middle' font-family='Segoe UI,Arial,sans-serif'"
			+ " font-size='13' font-weight='700' fill='rgba(0,0,0,.07)' transform='rotate(-28 120 70)'>"
			+ Esc(line) + "</text></svg>";
		// Escaped so quotes and "#" in the SVG cannot end the url(...). Its closing quote and
		// bracket are added below.
		var uri = "url(\"data:image/svg+xml;utf8," + Uri.EscapeDataString(svg);
		// A z-index just under the 32-bit maximum keeps the mark above page content.
		// pointer-events:none lets clicks pass through it.
		return "@media print,screen{body::after{content:'';position:fixed;left:-120px;top:-70px;"
			+ "width:300%;height:300%;pointer-events:none;z-index:2147483646;"
			+ "background-image:" + uri + "\");background-repeat:repeat;background-attachment:fixed}}";
	}

	static string Cut(string s, int n)
	{
		s = (s ?? "").Trim();
		return s.Length <= n ? s : s.Substring(0, n - 1).TrimEnd() + "…";
	}

	/// <summary>
	/// "&amp;" goes first so the entities added after it are not escaped twice.
	/// </summary>
	static string Esc(string a) => a.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("'", "&apos;");
}

/// <summary>
/// Themed replacements for MessageBox and the common dialogs.
/// </summary>
public static class Dialogs
{
	/// <summary>
	/// Prefers the active window, then the main window. It is null when neither exists.
	/// </summary>
	static Window Owner =>
		(Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
		 ?? Application.Current?.MainWindow);

	public static void Info(string message) => MessageWindow.Show(Owner, L.T(message), MessageWindow.Kind.Info, new[] { "OK" }, 0, 0, -1);
	public static void Success(string message) => MessageWindow.Show(Owner, L.T(message), MessageWindow.Kind.Success, new[] { "OK" }, 0, 0, -1);
	public static void Error(string message) => MessageWindow.Show(Owner, L.T(message), MessageWindow.Kind.Error, new[] { "OK" }, 0, 0, -1);

	/// <summary>
	/// Only "Yes" (index 0) returns true. Cancelling maps to "No".
	/// </summary>
	public static bool Confirm(string message) =>
		MessageWindow.Show(Owner, L.T(message), MessageWindow.Kind.Question, new[] { "Yes", "No" }, 0, 1, -1) == 0;

	/// <summary>Confirm where Yes is the destructive choice and No the default.</summary>
	public static bool ConfirmDanger(string message) =>
		MessageWindow.Show(Owner, L.T(message), MessageWindow.Kind.Warning, new[] { "Yes", "No" },
			defaultIndex: 1, cancelIndex: 1, dangerIndex: 0) == 0;

	public static int Choose(string message, MessageWindow.Kind kind, string[] buttons,
		int defaultIndex = 0, int cancelIndex = -1, int dangerIndex = -1) =>
		MessageWindow.Show(Owner, L.T(message), kind, buttons, defaultIndex, cancelIndex, dangerIndex);

	/// <summary>
	/// Both false and null from ShowDialog count as cancelled.
	/// </summary>
	static bool Run(CommonDialog d) => (Owner != null ? d.ShowDialog(Owner) : d.ShowDialog()) == true;

	public static string? OpenFile(string? title, string filter, string? initialFolder = null)
	{
		var d = new OpenFileDialog { Filter = L.T(filter), Title = L.T(title ?? "Choose a file") };
		// A missing folder is ignored and the dialog keeps its own starting folder.
		if (!string.IsNullOrEmpty(initialFolder) && Directory.Exists(initialFolder)) d.InitialDirectory = initialFolder;
		return Run(d) ? d.FileName : null;
	}

	public static string? SaveFile(string? title, string fileName, string filter)
	{
		var d = new SaveFileDialog { Filter = L.T(filter), FileName = fileName, Title = L.T(title ?? "Save a file") };
		return Run(d) ? d.FileName : null;
	}

	/// <summary>WPF's own folder picker.</summary>
	public static string? PickFolder(string? title = null)
	{
		var d = new OpenFolderDialog { Title = L.T(title ?? "Choose the folder to use") };
		return Run(d) ? d.FolderName : null;
	}
}
