/*
 * Immutable cross-reference options; defaults to prefixes "CB" with tabs on, all other flags off
 * and lists null.
 */
namespace Quabelio.Desktop.CrossRefs;

public sealed record CrossRefSettings(
    string Prefixes = "CB",
    bool Tabs = true,
    IReadOnlyList<string>? Book = null,
    bool PlainPages = false,
    bool KeepTogether = false,
    string OtherPrefixes = "",
    IReadOnlyList<string>? OtherBook = null,
    string Concordance = "");
