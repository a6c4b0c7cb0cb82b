/*
 * Each test runs on a fresh test database holding one school with UDISE Udise. The constructor
 * points AppSettings at the test folder and fixes today's date and the PC ID through Activation's
 * overrides. Dispose clears those overrides and restores the environment variables; xUnit builds a
 * new instance for each test and disposes it afterwards, so no setting carries over. The online
 * tests start a PublisherStandIn and point the publisher setting at its Url.
 */
using Dapper;
using PelvaVan.Data;
using PelvaVan.Models;
using PelvaVan.Services;
using PelvaVan.Services.Licensing;
using PelvaVan.Stubs;
using PelvaVan.Updates;

namespace PelvaVan.Tests;

/// <summary>
/// Activation behind the licence gate (no public key is shipped, no valid code is made here),
/// the publisher's notices and online requests against the local stand-in, and the update check.
/// </summary>
public sealed class ActivationTests : IDisposable
{
    const string Udise = "27250100101", Pc = "ABCDE-12345-FGHIJ", WhatsApp = "9876543210";
    const int Year = 10; // 2026-27
    /// <summary>
    /// Kept so Dispose can put back the caller's XDG_CONFIG_HOME.
    /// </summary>
    readonly string? config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public ActivationTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestDb.Folder()); // AppSettings' folder
        TestDb.Fresh();
        LookupRepo.SaveSchool(new School { UDISE = Udise, SchoolName = "Test school" });
        Activation.TodayOverride = new DateTime(2026, 8, 1);
        Activation.PcIdOverride = Pc;
        Activation.Invalidate();
    }

    public void Dispose()
    {
        Activation.TodayOverride = null;
        Activation.PcIdOverride = null;
        Activation.PublicKeyOverride = null;
        Activation.Invalidate();
        Environment.SetEnvironmentVariable(Setting.Name, null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
    }

    /// <summary>
    /// Rows in activation_codes; every refused or unverified attempt must leave this at 0.
    /// </summary>
    static long StoredCodes()
    {
        using var cn = Db.Connect();
        return cn.ExecuteScalar<long>("SELECT COUNT(*) FROM activation_codes");
    }

    [Theory]
    [InlineData(" - ", false, "कोड रिकामा आहे.")]
    [InlineData("AB-12", false, "हा कोड 27250100101 या शाळेसाठी नाही किंवा")]                   // malformed
    [InlineData("AAAAA-AAAAA-AAAAA-AAAAA", false, "हा कोड 27250100101 या शाळेसाठी नाही किंवा")] // well-formed, wrong
    [InlineData("AAAAA-AAAAA-AAAAA-AAAAA", true, "या प्रतीची activation codes आधी")]            // legacy after the cut-off
    [InlineData("SC-AAAAAA-AAAAAA-AAAAAA-AAAAAA-AAAAAA-AAAAAA-AAAAAA-AAAAAA-AAAAAA-AAAAAA-AAAAAA-AAAAAA-AAAAAA", false,
        "या प्रतमध्ये सार्वजनिक पडताळणी की नाही")]                                                     // signed, no key
    public void AWrongCode_IsRefused_AndTheYearStaysDemo(string code, bool afterCutoff, string message)
    {
        // The date is moved to LegacyCutoff itself, so the well-formed code refused as wrong
        // before the cut-off now gets the legacy message.
        if (afterCutoff) Activation.TodayOverride = Activation.LegacyCutoff;
        var r = Activation.Enter(code, Year);
        Assert.False(r.Ok);
        Assert.StartsWith(message, r.Message);
        // A refused code leaves no public key, stores nothing and keeps the year at Demo.
        Assert.Null(Activation.PublicKey);
        Assert.Equal(0, StoredCodes());
        Assert.Equal(Activation.Level.Demo, Activation.For(Year).Level);
        Assert.False(Activation.IsActive); // what DemoGate.Allow reads before printing or export
    }

    [Fact]
    public void DetailsAndStoreLink_CarryTheSchoolYearAndPc()
    {
        // Year 10 appears as 2026 in the link, the first year of 2026-27.
        Assert.Equal($"{Trust.ActivationPage}?udise={Udise}&year=2026&pc={Pc}", Activation.StoreLink(Year));
        var details = Activation.DetailsText(Year);
        Assert.Contains("UDISE): " + Udise, details);
        Assert.Contains("Year: 2026-27", details);
        Assert.Contains("PC ID: " + Pc, details);
    }

    [Fact]
    public async Task ANotice_ShowsWithoutAStrayLink_AndStaysDismissed()
    {
        using var publisher = new PublisherStandIn();
        Environment.SetEnvironmentVariable(Setting.Name, publisher.Url);
        await Notices.RefreshAsync();
        Assert.Equal("standin-1", Notices.Current?.Id);
        Assert.Null(Notices.Current.Link); // it pointed outside Publisher.UserPage
        Notices.Dismiss();
        await Notices.RefreshAsync();
        Assert.Null(Notices.Current);
        publisher.NoticeJson = $$"""{"id":"standin-2","text":"New","link":"{{Publisher.UserPage}}/help"}""";
        await Notices.RefreshAsync();
        Assert.Equal(Publisher.UserPage + "/help", Notices.Current?.Link);
    }

    [Fact]
    public async Task OnlineRequestAndClaim_AreRefused_AndActivateNothing()
    {
        // With the setting at SIGN_ON_ID, the request returns the message that no activation
        // server is configured.
        Environment.SetEnvironmentVariable(Setting.Name, "SIGN_ON_ID");
        Assert.Equal("activation server configure केलेला नाही.", (await Activation.RequestOnlineAsync(Year, WhatsApp)).Message);

        using var publisher = new PublisherStandIn();
        Environment.SetEnvironmentVariable(Setting.Name, publisher.Url);
        // Without a legacy year code the request is refused before anything is sent.
        Assert.False((await Activation.RequestOnlineAsync(Year, WhatsApp)).Ok);
        Assert.Empty(publisher.Requests);
        // Bytes that are no key at all let the claim go out; no code can verify against them.
        Activation.PublicKeyOverride = [0];
        Assert.Equal(new Activation.Result(false, PublisherStandIn.Refusal), await Activation.ClaimOnlineAsync(Year, WhatsApp));
        Assert.Equal(["POST /claim"], publisher.Requests);
        Assert.Equal(0, StoredCodes());
        Assert.Equal(Activation.Level.Demo, Activation.For(Year).Level);
    }

    [Fact]
    public async Task UpdateCheck_ReportsACopyNotInstalledByVelopack()
    {
        // Velopack is started as at program start. A copy it did not install reports "Not
        // installed" and has no pending update.
        Velopack.VelopackApp.Build().Run(); // as Program.Main does
        Assert.StartsWith("Not installed", await Updater.CheckAsync());
        Assert.Null(Updater.Pending);
    }
}
