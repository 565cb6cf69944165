using System;
using System.Windows.Input;

namespace Quabelio.Desktop.Conversion
{
    /// <summary>One choice in a rung's pick — selected, enabled and shown
    /// according to the current rules.</summary>
    public sealed class Option : Observable
    {
        public required string Label { get; init; }
        /// <summary>
        /// Apply mutates the rules passed in; it runs only through Owner.Commit, never directly
        /// from here.
        /// </summary>
        public required Action<Rules> Apply { get; init; }

        /// <summary>Reads the live candidate rules for enabled/checked state.</summary>
        public Func<Rules, bool> SelectedWhen { get; init; } = _ => false;
        /// <summary>
        /// The three predicates are evaluated only in Refresh, so IsSelected, IsEnabled and IsShown
        /// stay stale until Refresh is called with the current rules.
        /// </summary>
        public Func<Rules, bool> EnabledWhen { get; init; } = _ => true;
        /// <summary>Whether this row is shown at all.</summary>
        public Func<bool> ShownWhen { get; init; } = () => true;
        /// <summary>Why this choice cannot be taken right now.</summary>
        public string Tip { get; init; } = "";

        bool _isSelected;
        bool _isEnabled = true;
        bool _isShown = true;
        public bool IsSelected
        {
            get => _isSelected;
            private set => Set(ref _isSelected, value);
        }
        public bool IsEnabled
        {
            get => _isEnabled;
            private set => Set(ref _isEnabled, value);
        }
        public bool IsShown
        {
            get => _isShown;
            private set => Set(ref _isShown, value);
        }
        /// <summary>
        /// A new command object is built on each read; the enabled check happens at execution, so a
        /// click on a disabled option does nothing.
        /// </summary>
        public ICommand Choose => new Act(() =>
        {
            if (_isEnabled)
                Owner.Commit(Apply);
        });

        public void Refresh(Rules rules)
        {
            IsSelected = SelectedWhen(rules);
            IsEnabled = EnabledWhen(rules);
            // ShownWhen takes no rules, so visibility depends on state captured by the delegate,
            // not on the candidate rules.
            IsShown = ShownWhen();
        }

        public required ConversionViewModel Owner { get; init; }
    }

    /// <summary>One rung's line, with its switch and its earlier/later
    /// steps.</summary>
    public sealed class RungRow : Observable
    {
        public required int Number { get; init; }

        /// <summary>Whether the conversion toggle is on for this rung.</summary>
        public required bool IsOn { get; init; }

        /// <summary>The rung's current setting, narrated.</summary>
        public required string Label { get; init; }

        /// <summary>The rung's help line.</summary>
        public required string? Note { get; init; }

        /// <summary>The switch option that turns the rung on/off.</summary>
        public required Option Switch { get; init; }
        /// <summary>
        /// Earlier and Later are the steps that move the rung's setting in either direction.
        /// </summary>
        public required Option Earlier { get; init; }
        public required Option Later { get; init; }

        /// <summary>True for the first live entry — no divider above it.</summary>
        public bool IsFirst { get; init; }
    }
}
