namespace Quabelio.Engines.Licensing;

/// <summary>
/// What the previous licence window's primary button opened, before this one
/// and nothing else went there. The three pages the website still serves,
/// named by what they are rather than by their addresses.
/// </summary>
public enum WebsitePage
{
    /// <summary>
    /// Pages are named by what they are, so no address is held here.
    /// </summary>
    Account,
    Billing,
    Checkout,
}
