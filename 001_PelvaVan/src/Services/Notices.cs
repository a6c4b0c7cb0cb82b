using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace PelvaVan.Services;

/// <summary>
/// Notices are short messages the publisher has put up. A notice is only
/// loaded when the notice file can be reached, and a dismissed notice stays
/// gone until a new one is put up.
/// </summary>
public static class Notices
{
    /// <summary>
    /// The notice in force, or null when there is none to show. Set by
    /// <see cref="RefreshAsync"/> and cleared by <see cref="Dismiss"/>.
    /// </summary>
    public static Notice? Current { get; private set; }

    /// <summary>Raised when <see cref="Current"/> is refreshed or dismissed.</summary>
    public static event Action? Changed;

    /// <summary>The notice as found in the file, already checked.</summary>
    public record Notice(string Id, string Title, string Text, string? Link, string? LinkText, string? Until);

    /// <summary>
    /// Reads the notice file and keeps it when it is usable: an id, something
    /// to say, any expiry date not yet past, not the one already dismissed,
    /// and a link only where one is given. Unreadable JSON is treated as no
    /// notice at all - a bad file must never stop the program from opening.
    /// </summary>
    public static Notice? Parse(string json, DateTime today, string? dismissedId)
    {
        // Only unreadable JSON is caught here; every other case is turned down by the checks
        // below.
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing field, or one that is not a string, reads as empty, so an id given as a
            // number counts as no id and the notice is dropped.
            string S(string name) => root.TryGetProperty(name, out var v)
                && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            // The Hindi fields are optional; without them the notice shows
            // exactly as it did before
            var hindi = !L.En && (S("titleHi").Length > 0 || S("textHi").Length > 0);
            var id = S("id");
            var title = hindi ? S("titleHi") : S("title");
            var text = hindi ? S("textHi") : S("text");

            var linkLabel = S("link");
            var linkText = S("linkText");
            var n = new Notice(
                Id: id,
                Title: title,
                Text: text,
                Link: linkLabel.Length > 0 ? linkLabel : null,
                LinkText: linkText.Length > 0 ? linkText : null,
                Until: S("until") is { Length: > 0 } until ? until : null);

            // A notice needs an id and at least a title or a text; either one alone is enough to
            // show it.
            if (n.Id.Length == 0 || (n.Title.Length == 0 && n.Text.Length == 0))
                return null;
            // Compared exactly, case included. An absent dismissed id never matches, since an id
            // that gets this far is never empty.
            if (n.Id == dismissedId)
                return null;
            // An until value that does not parse is ignored and the notice stays. Only whole days
            // count, so the notice still shows on its last day and is gone the day after.
            if (n.Until is not null && DateTime.TryParse(n.Until, out var end) && today.Date > end.Date)
                return null;
            // The program only ever opens the known Publisher page, never a
            // full address - a stray link degrades to a plain notice.
            if (n.Link is not null && !n.Link.StartsWith(Publisher.UserPage, StringComparison.OrdinalIgnoreCase))
                n = n with { Link = null };

            return n;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Fetches the notice file and decides whether to show anything. Offline
    /// or unreadable leaves no notice.
    /// </summary>
    public static async Task RefreshAsync()
    {
        // Without a configured publisher nothing is fetched, Current is left as it is and Changed
        // is not raised.
        if (!Publisher.Configured)
            return;

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            // no-cache so a changed notice is seen as soon as it is up,
            // rather than waiting out a cached copy
            http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
            var json = await http.GetStringAsync(Publisher.NoticeUrl);
            Current = Parse(json, DateTime.Today, AppSettings.Current.DismissedNotice);
        }
        catch
        {
            // Any failure, a request running past the five seconds included, leaves no notice
            // rather than an old one.
            Current = null;
        }

        Changed?.Invoke();
    }

    /// <summary>Hides the current notice for good: its id is remembered, so
    /// the same notice never comes back, and a new id shows again.</summary>
    public static void Dismiss()
    {
        if (Current is null) return;
        // The id is read before Current is cleared below.
        AppSettings.Current.DismissedNotice = Current.Id;
        // A failed save is ignored: the notice still hides now, but its id is not stored, so it
        // can come back on a later refresh.
        try { AppSettings.Save(); } catch { }
        Current = null;
        Changed?.Invoke();
    }
}
