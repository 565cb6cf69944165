using System.Collections.Generic;
using Quabelio.Engines.Links;

namespace Quabelio.Desktop.Links;

/// <summary>
/// One declared source -- a workbook OR a DIRECTORY of them.
/// </summary>
public sealed record LinkSourceState( string Path, bool IsFolder, IReadOnlyList<string> Files );

/// <summary>
/// The whole state of one linking run. Record equality compares Chosen by reference, since
/// Dictionary has no value equality.
/// </summary>
public sealed record LinkState(
	string Document,
	IReadOnlyList<LinkSourceState> Sources,
	LinkSettings Settings,
	SheetScope Scope,
	IReadOnlyList<string> Sheets,
	IReadOnlyList<SheetArea> Areas,
	Dictionary<string, string> Chosen,
	string OutputPath,
	string StampLog = "" );
