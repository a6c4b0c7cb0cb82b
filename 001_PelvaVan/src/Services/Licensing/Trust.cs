namespace PelvaVan.Services.Licensing;

/// <summary>Where activation trust comes from: the public key and the publisher's store page.</summary>
public static class Trust
{
    /// <summary>
    /// End of the manifest name of the embedded public key (base64 lines, '#' comments) that
    /// signed codes are verified against. This resource is NOT shipped, so signed codes stay
    /// unverified and are refused.
    /// </summary>
    public const string PublicKey = "activation-public-key.txt";

    /// <summary>The store page that the "Get Activation code" button opens.</summary>
    public static string ActivationPage => Publisher.StoreUrl;
}
