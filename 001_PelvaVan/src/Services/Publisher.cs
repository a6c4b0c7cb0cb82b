using PelvaVan.Data;

namespace PelvaVan.Services;

public static class Publisher
{
    public const string Site = "https://gardelia.example/drarinix";
    public const string StoreUrl = "https://store.gardelia.example/";

    /// <summary>
    /// True only when the stored settings do not contain SIGN_ON_ID.
    /// </summary>
    public static bool Configured => !Setting.Get().Contains("SIGN_ON_ID");
    public static string ActivationUrl => $"{Site}/activate";
    public static string ClaimUrl => $"{Site}/claim";
    public static string UpdatesUrl => $"{Site}/ussd";
    public static string NoticeUrl => $"{Site}/ussd?category=NOTICE";
}
