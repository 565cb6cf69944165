using System.Collections.Generic;
using System.Windows.Input;
using Quabelio.Desktop.Tools;

namespace Quabelio.Desktop.Conversion
{
    /// <summary>One workbook the shell opened, with its sheets.</summary>
    public sealed class WorkbookRow : Observable
    {
        public required string Name { get; init; }
        public required string SourcePath { get; init; }
        /// <summary>The reason this workbook could not be opened — null when
        /// it opened.</summary>
        public string? Failure { get; init; }
        public string? FailureFix { get; init; }
        /// <summary>
        /// Failure alone decides failed state; FailureFix is only shown alongside it.
        /// </summary>
        public bool IsFailed => Failure is not null;
        public bool HasExternalLinks { get; init; }

        bool _isOpen;
        public bool IsOpen
        {
            get => _isOpen;
            // ChevronAngle reads the field, so it is raised by hand here whenever IsOpen actually
            // changes.
            set { if (Set(ref _isOpen, value)) Raise(nameof(ChevronAngle)); }
        }

        /// <summary>Chevron rendering wants a plain double angle, not a bool.</summary>
        public double ChevronAngle => _isOpen ? 90 : 0;

        /// <summary>What this workbook holds, read as a sentence.</summary>
        public string Meta
        {
            // Meta raises change notification because it is rewritten after the row is bound.
            get => _meta;
            set => Set(ref _meta, value);
        }
        string _meta = string.Empty;

        /// <summary>
        /// A plain list with no change notification: sheets are expected to be filled before the
        /// row is shown.
        /// </summary>
        public List<SheetRow> Sheets { get; } = new();

        /// <summary>A failed workbook wears a lock flag.</summary>
        public Flag? LockFlag => IsFailed
            ? new Flag(Glyph.Lock, Tone.Err, "Cannot be opened")
            : null;

        /// <summary>
        /// Kept in step with LockFlag, which is non-null exactly when this is true.
        /// </summary>
        public bool HasLockFlag => IsFailed;

        public required ICommand Toggle { get; init; }
        public ICommand? Remove { get; init; }

        /// <summary>The badge for the workbook's file kind.</summary>
        public FileBadge? Badge => FileBadge.For(SourcePath);
    }
}
