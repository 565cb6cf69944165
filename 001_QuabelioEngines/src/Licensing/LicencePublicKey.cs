namespace Quabelio.Engines.Licensing;

/// <summary>
/// The one public key this build trusts - see DESIGN_NOTES.md, Licensing,
/// what is checked on this computer. The matching private key never leaves
/// the publisher, and nothing in this project ever holds it.
/// </summary>
internal static class LicencePublicKey
{
    /// <summary>
    /// Every licence is checked against this key, so replacing it makes every licence signed for
    /// the current key read as Invalid.
    /// </summary>
    public const string Value = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEA2EpkSbb/+fznqiVdDhoqR5yf0qzZpImSuQNdR/DBG8G3tSrZDaEgwuSJwsnOZE+MNp8G5a/GB121EqgVxxSIQ==";
}
