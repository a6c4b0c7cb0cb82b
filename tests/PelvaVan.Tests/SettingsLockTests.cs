/*
 * Tests that user settings and the start-up password are stored under whatever folder
 * XDG_CONFIG_HOME names. The constructor points that variable at a folder from TestDb.Folder(),
 * and Dispose puts back the value it held before, so each test writes only its own settings and
 * lock files.
 */
using PelvaVan.Services;

namespace PelvaVan.Tests;

/// <summary>The user's settings file and the start-up password, in a temp settings folder
/// (ApplicationData follows $XDG_CONFIG_HOME on Linux).</summary>
public sealed class SettingsLockTests : IDisposable
{
    private readonly string? _old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public SettingsLockTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestDb.Folder());

    public void Dispose() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _old);

    [Fact]
    public void Settings_AreSavedAndReadBack()
    {
        // Kept so the test can come back to the folder whose settings file was just written.
        var mine = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        AppSettings.Current.Language = "en";
        AppSettings.Current.SetStyle("cover", 2);
        AppSettings.Save();

        // A second TestDb.Folder() call gives a different folder with no settings file, so Current
        // shows the defaults: Marathi and cover style 0.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestDb.Folder());   // another user: defaults
        Assert.Equal("mr", AppSettings.Current.Language);
        Assert.Equal(0, AppSettings.Current.StyleFor("cover"));

        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", mine);               // read again from the file
        Assert.Equal("en", AppSettings.Current.Language);
        Assert.Equal(2, AppSettings.Current.StyleFor("cover"));
    }

    [Fact]
    public void Password_IsSetVerifiedChangedAndRemoved()
    {
        Assert.False(AppLock.IsSet);
        AppLock.Set("geheim", "colour");
        Assert.True(AppLock.IsSet);
        Assert.Equal("colour", AppLock.Hint);
        Assert.True(AppLock.Verify("geheim"));
        Assert.False(AppLock.Verify("Geheim"));
        // Only checks that the password's own text is absent from lock.json; nothing here checks
        // what is stored instead.
        Assert.DoesNotContain("geheim", File.ReadAllText(Path.Combine(AppSettings.Folder, "lock.json")));

        // Change needs the current password: a wrong one returns false and leaves "geheim" in
        // force.
        Assert.False(AppLock.Change("wrong", "neu", null));
        Assert.True(AppLock.Change("geheim", "neu", null));
        Assert.False(AppLock.Verify("geheim"));
        Assert.False(AppLock.Remove("geheim"));
        Assert.True(AppLock.Remove("neu"));
        Assert.False(AppLock.IsSet);
    }

    [Fact]
    public void RecoveryCode_IsRefusedWithoutThePublishersKey()
    {
        AppLock.Set("geheim", null);
        var request = AppLock.NewRequestCode();
        // A reply made by prefixing "SC-" to the request code is refused, and the old password
        // still verifies afterwards.
        Assert.False(AppLock.TryReset("27251234567", request, "SC-" + request));
        Assert.True(AppLock.Verify("geheim"));
    }
}
