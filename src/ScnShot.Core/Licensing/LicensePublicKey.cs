namespace ScnShot.Core.Licensing;

/// <summary>
/// The public key baked into the app, used to verify license tokens.
/// </summary>
public static class LicensePublicKey
{
    /// <summary>
    /// Keep the header, footer and embedded newline separators intact when replacing this PEM text.
    /// </summary>
    public const string Pem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE2Ho7QudbjLGFUjZeL5yyiFjSJf7B\n" +
        "rDrg7BaHnKL2BIcsAiMTos9D6QCjtok6dN1NGq6wHrcOYA1vPVwT9gJ5nw==\n" +
        "-----END PUBLIC KEY-----";
}
