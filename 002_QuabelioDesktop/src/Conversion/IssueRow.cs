using System.Collections.Generic;
using Avalonia.Media;

namespace Quabelio.Desktop.Conversion
{
    /// <summary>One finding about a sheet — its badge, what it says, and the
    /// way out.</summary>
    public sealed record IssueRow(Flag Flag, string Text, string Fix);

    /// <summary>One line of a result, with its own text colour.</summary>
    public sealed record ResultLine(string Text, IBrush Foreground);

    /// <summary>One attempt, on a result card.</summary>
    public sealed record ResultRow(string Tag, Tone Tone, string Name, IReadOnlyList<ResultLine> Lines)
    {
        /// <summary>
        /// Tag colours come from the same Palette pair as a Flag, so a result tag and a sheet badge
        /// of one tone match.
        /// </summary>
        public IBrush TagForeground => Palette.Text(Tone);
        public IBrush TagBackground => Palette.Surface(Tone);
    }

    /// <summary>One printed page a sheet spills across.</summary>
    public sealed record PageCell(string Number, bool IsFirst, bool IsRest);

    /// <summary>One line of a failure.</summary>
    public sealed record FailureLine(string Text);
}
