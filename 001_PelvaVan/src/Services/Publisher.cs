using PelvaVan.Data;

namespace PelvaVan.Services;

public static class Publisher
{
    public const string DefaultSite = "https://gardelia.example/drarinix";
    /// <summary>The publisher's site, from <see cref="Setting"/>; every URL below is built on it.</summary>
    public static string Site => Setting.Get();
    public const string StoreUrl = "https://store.gardelia.example/";

    /// <summary>
    /// True only when the stored settings do not contain SIGN_ON_ID.
    /// </summary>
    public static bool Configured => !Setting.Get().Contains("SIGN_ON_ID");
    public static string ActivationUrl => $"{Site}/activate";
    public static string ClaimUrl => $"{Site}/claim";
    /// <summary>The only publisher page a notice may link to.</summary>
    public static string UserPage => $"{Site}/user";
    public static string UpdatesUrl => $"{Site}/ussd";
    public static string NoticeUrl => $"{Site}/ussd?category=NOTICE";
}

/// <summary>
/// The publisher setting: the address of the publisher's site, taken from the environment
/// variable <see cref="Name"/> (e.g. http://127.0.0.1:PORT for the local stand-in, or a folder
/// for updates) and otherwise <see cref="Publisher.DefaultSite"/>. A value that still holds
/// SIGN_ON_ID leaves the publisher unconfigured.
/// </summary>
public static class Setting
{
    public const string Name = "PELVAVAN_PUBLISHER";

    public static string Get() =>
        Environment.GetEnvironmentVariable(Name) is { Length: > 0 } v ? v.TrimEnd('/') : Publisher.DefaultSite;
}
