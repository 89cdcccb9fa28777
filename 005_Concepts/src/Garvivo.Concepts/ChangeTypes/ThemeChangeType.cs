/*
 * Tracks changes to the Thoughts theme and writes them as one SphereThemeChange log entry. The
 * tracker holds a single before/after pair per transaction. It keeps the first before and the
 * latest after, and drops the pair when the scheme returns to its start. GetProperty and
 * SetProperty convert between ColorScheme and the serializable form, so entries can be applied
 * back.
 */
using System.Collections.Generic;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeTypes;

internal class ThemeChangeType : GlobalChangeType<SerializableColorScheme>
{
    internal override bool TrackOnRecycleBin => false;
    internal override List<TransactionLogEntryType> EntryTypes => new(){TransactionLogEntryType.SphereThemeChange};
    internal override ChangeTypeTracker NewTracker() => new ThemeChangeTracker();

    protected override SerializableColorScheme GetProperty(Thoughts thoughts) => new(thoughts.Theme);
    
    protected override void SetProperty(Thoughts thoughts, SerializableColorScheme newValue) => thoughts.Theme = new ColorScheme(newValue);

    // change tracker
    private class ThemeChangeTracker : ChangeTypeTracker
    {
        /// <summary>
        /// Null means there is no net theme change since the last Reset.
        /// </summary>
        private BeforeAfter<ColorScheme>? _changeColorScheme;

        #region Overrides
        public override List<ThoughtsChangeType> ThoughtsChangeTypes => new() { ThoughtsChangeType.ThemeChange };

        public override void HandleChanged(ThoughtsChangeEventArgs e)
        {
            if (e.Type != ThoughtsChangeType.ThemeChange) return;
            
            var after = (ColorScheme)e.Object;
            var before = (ColorScheme)e.BeforeState;

            var change = new BeforeAfter<ColorScheme>(before, after);
            // The earliest before is kept, so a chain collapses: A→B and then B→C is recorded as
            // A→C.
            if (_changeColorScheme != null) change.Before = _changeColorScheme.Value.Before;

            // quick out if it was reverted
            if (change.Before.Equals(change.After))
            {
                // A chain that returns to its start, such as A→B and then B→A, clears the pending
                // change so nothing gets logged.
                _changeColorScheme = null;
                return;
            }

            _changeColorScheme = change;
        }

        public override void Generate(Thoughts thoughts, bool deleted, TransactionLogEntry entrySet)
        {
            // If no net change is pending, no entry is added.
            if (!_changeColorScheme.HasValue) return;

            var change = _changeColorScheme.Value;
            var transactionLogEntryChange = new TransactionLogEntryChange
            {
                Type = TransactionLogEntryType.SphereThemeChange,
                Data = Serialize(new SerializableColorScheme(change.Before), new SerializableColorScheme(change.After))
            };
            entrySet.ChangeSet.Add(transactionLogEntryChange);
        }

        public override void Reset(Thoughts thoughts) => _changeColorScheme = null;
        #endregion
    }
}
