using System.Collections.Generic;
using System.Windows.Input;
using Quabelio.Engines.Excel;

namespace Quabelio.Desktop.Conversion
{
    /// <summary>One sheet of a workbook, with its standing, flags and
    /// inclusion.</summary>
    public sealed class SheetRow : Observable
    {
        public required WorkbookRow Workbook { get; init; }
        public required SheetInspection Sheet { get; init; }

        public string Name => Sheet.Name;
        /// <summary>
        /// An empty sheet never converts; it shows NotConvertedMeta instead.
        /// </summary>
        public bool CanConvert => !Sheet.IsEmpty;
        public bool IsHidden => !Sheet.IsVisible;
        public string NotConvertedMeta => "empty · nothing to print";

        /// <summary>How many pages the sheet prints across; 1 until it is
        /// solved.</summary>
        public int Pages { get; set; } = 1;
        /// <summary>
        /// Pages and PagesDown raise no change notification, so the view only sees them when the
        /// row is rebound or refreshed.
        /// </summary>
        public int PagesDown { get; set; } = 1;

        /// <summary>The sheet's handling after the solve; null until a workbook
        /// is solved.</summary>
        public SolvedSheet? Solved { get; set; }

        /// <summary>
        /// Defaults to the enum's zero value until a solve sets it; ToneOf maps any unlisted
        /// standing to Info.
        /// </summary>
        public Standing Standing { get; set; }

        public string? Meta
        {
            get => _meta;
            set => Set(ref _meta, value);
        }
        string _meta = string.Empty;

        public bool IsSelected
        {
            get => _isSelected;
            set => Set(ref _isSelected, value);
        }
        bool _isSelected;

        public bool IsIncluded
        {
            get => _isIncluded;
            set => Set(ref _isIncluded, value);
        }
        /// <summary>
        /// Every sheet starts included; excluding is an explicit user step.
        /// </summary>
        bool _isIncluded = true;

        /// <summary>This sheet's findings — one Flag per concern.</summary>
        public IReadOnlyList<Flag> Flags
        {
            get => _flags;
            set => Set(ref _flags, value);
        }
        /// <summary>
        /// Starts empty rather than null, so bindings never see a missing list.
        /// </summary>
        IReadOnlyList<Flag> _flags = [];

        public required ICommand Choose { get; init; }
        public required ICommand ToggleIncluded { get; init; }
    }
}
