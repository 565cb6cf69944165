/*
 * Immutable record with value equality bundling link options, where Package and PageInLinks
 * default to true.
 */
using Quabelio.Engines.Links;

namespace Quabelio.Desktop.Links;

public sealed record LinkSettings(LinkStyle Style, bool HeadersAndFooters, bool MatchCase, IdRule IdRule, bool Subfolders, bool Package = true, bool PageInLinks = true);
