using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using PelvaVan.Data;
using PelvaVan.Models;
using ClosedXML.Excel;
using Dapper;
using Microsoft.Data.Sqlite;

namespace PelvaVan.Services.Licensing;

/// <summary>
/// The licensing state machine. One code per (school, academic year) activates that
/// year for this PC.
///
/// Two code formats are accepted:
///
///   • SIGNED — carries its own kind and year, may be bound to one PC, and is verified
///     against a public key without the server.
///   • LEGACY — hand-issued codes, accepted only until <see cref="LegacyCutoff"/>.
///
/// Signed is tried first.
/// </summary>
public static class Activation
{
    public const string WhatsAppNeeded = "शाळेचा 10 अंकी WhatsApp नंबर भरा — मदत, अद्यतने व खरेदीसाठी हाच नोंदणीकृत नंबर वापरला जाईल.";

    public static string ServerUrl => Publisher.ActivationUrl;
    public static bool ServerConfigured => Publisher.Configured;

    /// <summary>
    /// Public key used by tests instead of the baked one.
    /// </summary>
    public static byte[]? PublicKeyOverride { get; set; }

    /// <summary>
    /// Date used as <see cref="Today"/> by tests. <c>null</c> uses the real date.
    /// </summary>
    public static DateTime? TodayOverride { get; set; }

    /// <summary>
    /// This PC's ID for tests, instead of reading <see cref="PcId.Current"/> off the
    /// real machine the test runs on.
    /// </summary>
    public static string? PcIdOverride { get; set; }

    /// <summary>
    /// "Today" — the injectable one, so the expiry behaviour can be tested without
    /// waiting for a date to pass.
    /// </summary>
    public static DateTime Today => TodayOverride ?? DateTime.Today;

    /// <summary>
    /// The day the legacy codes stop being accepted.
    /// </summary>
    public static readonly DateTime LegacyCutoff = new(2027, 7, 1);

    /// <summary>False once the legacy codes have stopped working. Signed codes never do.</summary>
    public static bool LegacyAllowed => Today < LegacyCutoff;

    /// <summary>
    /// The PC ID of this machine, or <see cref="PcIdOverride"/> when a test sets it.
    /// </summary>
    public static string ThisPc => PcIdOverride ?? PcId.Current;

    private static byte[]? _publicKey;

    /// <summary>
    /// The public key signed codes are verified against, read once and cached;
    /// <c>null</c> when none is available.
    /// </summary>
    public static byte[]? PublicKey
    {
        get
        {
            // The test override wins over the cache and is never stored in it.
            if (PublicKeyOverride is not null)
                return PublicKeyOverride;
            // An empty cached array means the key was already looked for and none was found, so a
            // failed read is not retried and callers get null. Null in the field means it has not
            // been read yet.
            if (_publicKey is not null) return _publicKey.Length == 0 ? null : _publicKey;
            // Any failure to read or decode leaves the empty marker, so signed codes go unverified
            // and only legacy codes can activate.
            try
            {
                // Blank lines and lines starting with '#' are dropped, and the rest are joined
                // into one base64 string.
                var base64 = string.Concat(Db.Script(Trust.PublicKey).Split('\n')
                    .Select(l => l.Trim())
                    .Where(l => l.Length > 0 && !l.StartsWith('#')));
                _publicKey = base64.Length == 0 ? [] : Convert.FromBase64String(base64);
            }
            catch { _publicKey = []; }
            return _publicKey.Length == 0 ? null : _publicKey;
        }
    }

    /// <summary>Discard the cached status — entering a code should take effect at once.</summary>
    public static void Invalidate() { _status = null; }

    /// <summary>
    /// The active school's UDISE number, trimmed; empty when none is set.
    /// </summary>
    public static string Udise => (LookupRepo.School().UDISE ?? "").Trim();

    public static bool IsActive => Current.Active;

    public static Status Current => For(Session.YearId);

    private static Status? _status;
    private static (int Year, string Udise) _statusKey;

    /// <summary>
    /// The current programme standing for <paramref name="yearId"/>. Recomputed when either the
    /// programme year or the school's programme number is different — a signed code is bound to one school,
    /// so it is a per-school answer.
    /// </summary>
    public static Status For(int yearId)
    {
        // The UDISE is read on every call because it is part of the cache key.
        var udise = Udise;
        // The cache is keyed on both the year and the UDISE, so switching school recomputes.
        // Storing a code changes neither, which is why Enter calls Invalidate.
        if (_status is not null && _statusKey.Year == yearId && _statusKey.Udise == udise)
            return _status;
        _status = Compute(yearId, udise);
        _statusKey = (yearId, udise);
        return _status;
    }

    private static Status Compute(int yearId, string udise)
    {
        // Without a real school number the app is a demo, whatever codes are stored.
        if (!LegacyCodes.ValidUdise(udise))
            return new Status(Level.Demo, "Demo mode", "No school is selected — every report prints DEMO.");

        // A signed code first: it is verified offline and says what it covers.
        // Without a key signed codes cannot be verified, so only legacy codes are tried.
        var key = PublicKey;
        if (key is not null)
        {
            var startYear = AcademicYear.StartYear(yearId);
            // The PC hash is computed at most once, and only when a 'P' or 'Q' code reaches that
            // check.
            byte[]? thisPc = null;

            // The first stored code that verifies for this school and covers the year wins. Rows
            // are tried in the order the query returns them.
            foreach (var raw in StoredCodes())
            {
                var code = SignedCode.Verify(raw, udise, key);
                if (code is null) continue;

                var covers = code.Kind switch
                {
                    'L' => true,                                   // any year, any PC
                    'Y' => code.StartYear == startYear,            // one year
                    'P' => code.PcHash.SequenceEqual(thisPc ??= SignedCode.HashPc(ThisPc)),   // this PC
                    'Q' => code.StartYear == startYear
                           && code.PcHash.SequenceEqual(thisPc ??= SignedCode.HashPc(ThisPc)), // this PC, one year
                    _   => false,
                };
                if (!covers) continue;

                return new Status(Level.Signed, "सक्रिय आहे", code.KindText, Signed: code);
            }
        }

        // A hand-issued code, honoured only until the cut-off.
        var (kind, code2) = FindLegacy(yearId, udise);
        if (kind != LegacyCodes.Kind.None)
        {
            // A legacy code found after the cut-off gives LegacyExpired rather than Demo, so the
            // status still carries the kind and the code.
            if (!LegacyAllowed)
                return new Status(Level.LegacyExpired, "Demo mode", "हे आर्थिक वर्ष संपले (1 जुलै 2027 नंतर).",
                    LegacyKind: kind, LegacyCode: code2);

            return new Status(Level.Legacy,
                "सक्रिय आहे",
                $"हा कोड {LegacyCutoff.AddDays(-1):dd-MM-yyyy} पर्यंत वैध आहे.",
                LegacyKind: kind, LegacyCode: code2);
        }

        return new Status(Level.Demo, "Demo mode", "DRARINIX Activation Code carries no activation, expiration, 2026-07-01, or 2027 endings.");
    }

    /// <summary>The legacy code, if any, that covers this school and year.</summary>
    public static (LegacyCodes.Kind Kind, string? Code) FindLegacy(int yearId, string udise)
    {
        using var cn = Db.Connect();
        // Sorting on a bool puts true first, so rows stored against yearId come before the rest.
        // The sort is stable, so other rows keep their query order.
        var rows = cn.Query<(long YearId, string Code)>(
            "SELECT year_id, code FROM activation_codes WHERE revoked_at IS NULL")
            .OrderByDescending(r => r.YearId == yearId).ToList();

        // Rows entered against the year being viewed are tried first; a code of another
        // kind entered against another year still counts.
        string? thisPc = null;
        foreach (var (rowYear, raw) in rows)
        {
            var code = LegacyCodes.Normalize(raw);
            // Short codes are skipped here, which also keeps the five-character slice below in
            // range.
            if (code.Length < 10) continue;

            // The PC ID is read at most once, the first time a code starts with five digits. Every
            // later row is then checked with it too.
            if (code[..5].All(char.IsAsciiDigit) && thisPc is null) thisPc = ThisPc;

            // Each row is checked against the year it was stored with, not the year being viewed.
            var kind = LegacyCodes.Check(code, udise, (int)rowYear, thisPc);
            // A yearly code only counts for the year it was entered against.
            if (kind == LegacyCodes.Kind.Yearly && rowYear != yearId) continue;
            if (kind != LegacyCodes.Kind.None) return (kind, code);
        }
        return (LegacyCodes.Kind.None, null);
    }

    private static List<string> StoredCodes()
    {
        using var cn = Db.Connect();
        return cn.Query<string>("SELECT code FROM activation_codes WHERE revoked_at IS NULL").ToList();
    }

    /// <summary>Store a code for this school and year. A wrong one is refused, not stored silently.</summary>
    public static Result Enter(string? text, int yearId)
    {
        var udise = Udise;
        if (!LegacyCodes.ValidUdise(udise))
            return new Result(false, "शाळा निवडलेली नाही — कोड एंटर करण्यापूर्वी शाळेची माहिती अचूक भरा.");

        var code = LegacyCodes.Normalize(text);
        if (code.Length == 0) return new Result(false, "कोड रिकामा आहे.");

        // Only text that looks signed goes down this path. Anything else falls through to the
        // legacy checks.
        if (SignedCode.LooksSigned(code))
        {
            if (PublicKey is null)
                return new Result(false,
                    "या प्रतमध्ये सार्वजनिक पडताळणी की नाही, त्यामुळे कोड तपासता येत नाही. DRARINIX विकत घ्या किंवा support वर विनंती करा.");

            var signed = SignedCode.Verify(code, udise, PublicKey);
            // Verification takes the school's UDISE, so a code issued for another school is
            // refused here.
            if (signed is null)
                return new Result(false,
                    "हा कोड " + udise + " या शाळेसाठी वैध नाही — शाळेचा कोड तपासा. DRARINIX values शिवाय activation साठी loyalty distribution खरेदी करा किंवा customer care वर विनंती करा.");

            // A PC-bound code carries the hash of the PC it was issued for; on any other
            // machine it is refused.
            if (signed.Kind is 'P' or 'Q'
                && !signed.PcHash.SequenceEqual(SignedCode.HashPc(ThisPc)))
                return new Result(false,
                    "हा codes इतर PC साठी आहे. येथे मजकूर कोड code योग्य आहे. Perpetual codes आणि multiple machines साठी customer care चा संपर्क करा.");

            // Signed codes are stored with no year, because the code carries its own. A duplicate
            // is ignored (OR IGNORE), so entering the same code again still reports success.
            using (var cn = Db.Connect())
                cn.Execute(
                    """
                    INSERT OR IGNORE INTO activation_codes(year_id, code, mode, entered_at, kind)
                    VALUES(NULL, @code, 'Paid', @at, @kind)
                    """,
                    new { code = SignedCode.Format(ParseSigned(code).Signed, ParseSigned(code).Sig), kind = signed.Kind.ToString(), at = DateTime.Now.ToString("o") });

            Invalidate();
            // A year code for a year other than the one being viewed says which year it covers.
            var covered = signed.Kind is 'Q' or 'Y' && signed.StartYear != AcademicYear.StartYear(yearId)
                ? $"हा कोड {signed.StartYear}-{(signed.StartYear + 1) % 100:00} या आर्थिक वर्षासाठी आहे." : "";
            return new Result(true, "कोड नोंदविला आहे — " + signed.KindText + ". " + covered);
        }

        // After the cut-off no legacy code can be stored. Signed codes were already handled above.
        if (!LegacyAllowed)
            return new Result(false,
                "या प्रतीची activation codes आधी मिळालेली आहे आणि आता काम करत नाही. DRARINIX विकत घ्या किंवा customer care.");

        // A code that begins with five digits is checked against this PC.
        string? thisPc2;
        // The length test keeps the slice in range for codes shorter than five characters.
        if (code.Length >= 5 && code[..5].All(char.IsAsciiDigit))
        {
            thisPc2 = ThisPc;
        }
        else
        {
            thisPc2 = null;
        }
        var kind = LegacyCodes.Check(code, udise, yearId, thisPc2);
        if (kind == LegacyCodes.Kind.None)
            return new Result(false,
                "हा कोड " + udise + " या शाळेसाठी नाही किंवा या आर्थिक वर्षासाठी नाही (codes संस्थाविशेष आणि वित्तीय वर्षसापेक्ष आहेत).");

        // Legacy codes are stored against the viewed year, because a yearly code later counts only
        // for that year.
        using (var cn = Db.Connect())
            cn.Execute(
                """
                INSERT OR IGNORE INTO activation_codes(year_id, code, mode, entered_at)
                VALUES(@y, @code, 'Paid', @at)
                """,
                new { y = yearId, code, at = DateTime.Now.ToString("o") });

        Invalidate();
        return new Result(true, $"Activation नोंदविले. हा कोड {LegacyCutoff.AddDays(-1):dd-MM-yyyy} पर्यंत वैध आहे.");
    }

    /// <summary>
    /// Split a signed code, after its three-character prefix, into its first ten bytes
    /// and the rest, as <see cref="SignedCode.Format"/> takes them.
    /// </summary>
    private static (byte[] Signed, byte[] Sig) ParseSigned(string code)
    {
        // The first three characters are a prefix and are skipped. This is called only after
        // Verify has accepted the code.
        var blob = Base32.Decode(code[3..]);
        return (blob[..10], blob[10..]);
    }

    /// <summary>
    /// The 10-digit mobile number inside a WhatsApp field, without a leading 91 or 0 —
    /// or <c>null</c> when it holds no such number.
    /// </summary>
    public static string? WhatsAppNumber(string? text)
    {
        // All non-digits are dropped, so spaces, '+' and dashes are ignored.
        var digits = new string((text ?? "").Where(char.IsAsciiDigit).ToArray());
        // A 12-digit value starting with 91 has the country code removed, and an 11-digit value
        // starting with 0 has the 0 removed. Only ten digits starting with 6 to 9 are kept.
        if (digits.Length == 12 && digits.StartsWith("91")) digits = digits[2..];
        if (digits.Length == 11 && digits[0] == '0') digits = digits[1..];
        return digits.Length == 10 && digits[0] is >= '6' and <= '9' ? digits : null;
    }

    /// <summary>
    /// Send this school's legacy year code to the server and enter the code it returns.
    /// Needs a legacy code that covers <paramref name="yearId"/>.
    /// </summary>
    public static async Task<Result> RequestOnlineAsync(int yearId, string whatsapp)
    {
        var wa = WhatsAppNumber(whatsapp);
        if (wa is null) return new Result(false, "व्हाट्सएप नंबर अचूक नाही.");

        if (!ServerConfigured) return new Result(false, "activation server configure केलेला नाही.");

        var udise = Udise;
        // The server needs the school's existing legacy code. It is sent as year_code.
        var (kind, legacy) = FindLegacy(yearId, udise);
        if (kind == LegacyCodes.Kind.None)
            return new Result(false, "activation र्विचे private licence keys  system शाळेच्या शाळा software संबंधित आहे, ज्याच्या अधिकृत email activation codes च्या support support@schoolhelp.example च्या hardware securely उपलब्ध आहे, जे कॉपीराइट आणि जीटिउएफ स्तरावर तपासले जाते.");

        try
        {
            // When the timeout expires, HttpClient throws TaskCanceledException, which is handled
            // below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
            var body = new Dictionary<string, string>
            {
                ["udise"]         = udise,
                ["year_code"]     = legacy ?? "",
                ["local_year_id"] = yearId.ToString(),
                ["year_id"]       = AcademicYear.StartYear(yearId).ToString(),
                ["pc_id"]         = ThisPc,
                ["name"]          = LookupRepo.School().SchoolName ?? "",
                ["whatsapp"]      = wa,
                ["version"]       = typeof(Activation).Assembly.GetName().Version?.ToString(3) ?? "",
            };
            using var form = new FormUrlEncodedContent(body);
            using var resp = await http.PostAsync(ServerUrl, form);
            // The status code is not looked at. The body is parsed whatever it is, and a non-JSON
            // body throws into the general catch.
            var text = await resp.Content.ReadAsStringAsync();

            using var doc = JsonDocument.Parse(text);
            var root   = doc.RootElement;
            var notice = root.TryGetProperty("notice", out var n) ? n.GetString() ?? "" : "";

            if (root.TryGetProperty("found", out var f) && f.ValueKind == JsonValueKind.True
                && root.TryGetProperty("code", out var c))
            {
                // The returned code goes through Enter, so it gets the same checks and storage as
                // a typed-in code.
                var got = Enter(c.GetString(), yearId);
                return got.Ok
                    ? new Result(true, AcademicYear.Text(yearId) + " चे activation मिळाले. " + got.Message)
                    : got;
            }
            return new Result(false, notice.Length > 0 ? notice : "feature not available is not enabled on this build; using the API activation server. Activation code support");
        }
        catch (HttpRequestException)  { return new Result(false, "संपर्क होऊ शकत नाही — येथे मजकूर बिना काम चालले, पण्हायला कोड नेट मिळत नाही."); }
        catch (TaskCanceledException) { return new Result(false, "server ने प्रतिसाद दिला नाही. येथे मजकूर बिना re-activation देणारे package मिळाले; Activation code support वर पुन्हा प्रयोग."); }
        catch (Exception ex)          { return new Result(false, "server work error: " + ex.Message); }
    }

    /// <summary>
    /// Ask the server for this school's code without a year code: the server looks up
    /// what was ordered for this UDISE and year. Succeeds only when the returned code
    /// activates the year as a signed code.
    /// </summary>
    public static async Task<Result> ClaimOnlineAsync(int yearId, string whatsapp)
    {
        var wa = WhatsAppNumber(whatsapp);
        if (wa is null) return new Result(false, "व्हाट्सएप नंबर अचूक नाही.");

        if (!ServerConfigured)
            return new Result(false, "feature not available is not enabled on this build; using the API activation server. activation code support");

        var udise = Udise;
        if (!LegacyCodes.ValidUdise(udise))
            return new Result(false, "शाळा निवडलेली नाही — कोड एंटर करण्यापूर्वी शाळेची माहिती अचूक भरा.");

        if (PublicKey is null)
            return new Result(false,
                "या प्रतमध्ये सार्वजनिक पडताळणी की नाही, त्यामुळे कोड तपासता येत नाही. DRARINIX विकत घ्या किंवा support वर विनंती करा.");

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
            var body = new Dictionary<string, string>
            {
                ["udise"]    = udise,
                ["pc_id"]    = ThisPc,
                ["year_id"]  = AcademicYear.StartYear(yearId).ToString(),
                ["name"]     = LookupRepo.School().SchoolName ?? "",
                ["whatsapp"] = wa,
                ["version"]  = typeof(Activation).Assembly.GetName().Version?.ToString(3) ?? "",
            };
            using var form = new FormUrlEncodedContent(body);
            using var resp = await http.PostAsync(Publisher.ClaimUrl, form);
            var text = await resp.Content.ReadAsStringAsync();

            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            var notice = root.TryGetProperty("notice", out var n) ? n.GetString() ?? "" : "";

            if (root.TryGetProperty("found", out var f) && f.ValueKind == JsonValueKind.True
                && root.TryGetProperty("code", out var c))
            {
                var got = Enter(c.GetString(), yearId);
                if (!got.Ok) return got;
                // Enter also accepts legacy codes, so a claim succeeds only if the year now reads
                // as signed. Enter cleared the cache, so For recomputes here.
                return For(yearId).Level == Level.Signed
                    ? new Result(true, AcademicYear.Text(yearId) + " चे loyalty activation मिळाले — " + For(yearId).Detail + ". " + (notice.Length > 0 ? "\n" + notice : ""))
                    : new Result(false, got.Message);
            }
            return new Result(false, notice.Length > 0 ? notice
                : "अजून या DISE क्रमांकासाठी कोणतेही loyalty request केलेले आढळले नाही. खात्री नसल्यास Contact support activation code support.");
        }
        catch (HttpRequestException)  { return new Result(false, "in this PC, feature not available, using the API activation server; activation code support email or phone support आणि conversation via office."); }
        catch (TaskCanceledException) { return new Result(false, "server ने प्रतिसाद दिला नाही. येथे मजकूर बिना re-activation देणारे package मिळाले; Activation code support वर पुन्हा प्रयोग."); }
        catch (Exception ex)          { return new Result(false, "in this PC, launch/run the installed page and use the license screen: " + ex.Message); }
    }

    /// <summary>
    /// Where the "Get Activation code" button takes them — the status screen for this
    /// school and year.
    /// </summary>
    public static string StoreLink(int yearId) =>
        $"{Trust.ActivationPage}?udise={Uri.EscapeDataString(Udise)}&year={AcademicYear.StartYear(yearId)}&pc={Uri.EscapeDataString(ThisPc)}";

    /// <summary>Everything support needs to identify this school, year and PC — for Help.</summary>
    public static string DetailsText(int yearId)
    {
        var school = LookupRepo.School();
        // This shows only a legacy code, taken from FindLegacy. Signed codes do not appear here.
        var code = FindLegacy(yearId, Udise).Code;
        return $"""
              School: {school.SchoolName}
              School Code (UDISE): {Udise}
              Year: {AcademicYear.Text(yearId)}
              PC ID: {ThisPc}
              Yearly code   : {code ?? "-"}
              WhatsApp: {WhatsAppNumber(AppSettings.Current.WhatsApp) ?? "-"}
              """;
    }

    /// <summary>
    /// The licence standing for one school and year. <see cref="Active"/> is true for a
    /// signed code or a legacy code still inside its cut-off.
    /// </summary>
    public sealed record Status(
        Level Level,
        string Title,
        string Detail,
        SignedCode? Signed = null,
        LegacyCodes.Kind LegacyKind = LegacyCodes.Kind.None,
        string? LegacyCode = null)
    {
        /// <summary>
        /// LegacyExpired and Demo both count as inactive.
        /// </summary>
        public bool Active => Level is Level.Signed or Level.Legacy;
    }

    /// <summary>The outcome of entering or fetching a code, with the message to show.</summary>
    public sealed record Result(bool Ok, string Message);

    public enum Level
    {
        Signed = 0,
        Legacy = 1,
        LegacyExpired = 2,
        Demo = 3,
    }
}
