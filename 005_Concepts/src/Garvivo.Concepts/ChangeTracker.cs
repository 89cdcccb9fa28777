/*
 * Listens to one Thoughts instance's Changed event, keeps saved, user-saved and transaction-dirty
 * flags, and passes each change on to per-type trackers. The constructor creates a tracker for
 * each ChangeType, skipping those not tracked on the recycle bin when deleted is true, and indexes
 * them by the change types each one handles. GetTransaction has every tracker of a main instance
 * and an optional deleted instance write into one log entry. ClearChangesets resets the trackers,
 * records each arrangement's current radius and clears the transaction flag.
 */
using System;
using System.Collections.Generic;
using Garvivo.Concepts.ChangeTypes;

namespace Garvivo.Concepts;

public class ChangeTracker
{

	public readonly Thoughts Thoughts;

	public bool AutoChanges = false;

	internal bool NotifyGroupChange = false;
	public bool NotifyThoughtMove = false;
	/// <summary>
	/// Maps a change type to every tracker registered for it; a tracker that handles several types
	/// appears in several lists.
	/// </summary>
	private readonly Dictionary<ThoughtsChangeType, List<ChangeTypeTracker>> _trackerRegistrations = new();
	private readonly List<ChangeTypeTracker> _trackers = new();
	private bool _isSaved = true;
	public bool IsUserSaved = true;

	internal ChangeTracker(Thoughts thoughts, bool deleted)
	{
		Thoughts = thoughts;
		Thoughts.Changed += HandleChanged;
		foreach (ChangeType c in ChangeType.ChangeTypes)
		{
			if (deleted && !c.TrackOnRecycleBin)
				continue;

			_trackers.Add(c.NewTracker());
		}

		foreach (ChangeTypeTracker t in _trackers)
		{
			foreach (ThoughtsChangeType tct in t.ThoughtsChangeTypes)
			{
				if (!_trackerRegistrations.TryGetValue(tct, out List<ChangeTypeTracker> list))
				{
					list = new List<ChangeTypeTracker>();
					_trackerRegistrations.Add(tct, list);
				}

				list.Add(t);
			}
		}
	}

	public bool IsSaved
	{
		get => _isSaved;
		set
		{
			// Marking saved also marks user-saved, but marking unsaved leaves IsUserSaved alone.
			_isSaved = value;
			if (value)
				IsUserSaved = true;
		}
	}

	public bool IsTransactionChanged { get; private set; }
	internal Dictionary<Guid, float> PreviousRadius { get; } = new();

	public static TransactionLogEntry GetTransaction(ChangeTracker main, ChangeTracker deleted)
	{
		var trans = new TransactionLogEntry();
		// Returns an empty entry when neither instance saw a transaction change. The deleted
		// instance's trackers generate with the deleted flag set.
		if (!main.IsTransactionChanged && (deleted == null || !deleted.IsTransactionChanged))
			return trans;

		foreach (ChangeTypeTracker t in main._trackers)
		{
			t.Generate(main.Thoughts, false, trans);
		}

		if (deleted != null)
		{
			foreach (ChangeTypeTracker t in deleted._trackers)
			{
				t.Generate(deleted.Thoughts, true, trans);
			}
		}

		return trans;
	}

	private void HandleChanged(object sender, ThoughtsChangeEventArgs e)
	{
		if (MarksUnsaved(e))
		{
			switch (e.Type)
			{
				case ThoughtsChangeType.MeltetixMove:
					// The inner bool of the payload decides: a move with it false sets
					// NotifyThoughtMove, and a move with it true does not.
					if (!((GenericDataStructures.Pair<Meltetix, GenericDataStructures.Pair<Guid, bool>>)e.Object).Two.Two)
						NotifyThoughtMove = true;
					break;
				case ThoughtsChangeType.MeltetixGroupMove:
					NotifyThoughtMove = true;
					break;
				case ThoughtsChangeType.MeltetixGroupChangeText:
					NotifyGroupChange = true;
					break;
				case ThoughtsChangeType.MeltetixGroupReorder:
				case ThoughtsChangeType.MeltetixGroupChangeOrder:
					NotifyGroupChange = true;
					break;
				case ThoughtsChangeType.MeltetixAdd:
				case ThoughtsChangeType.MeltetixRemove:
					NotifyThoughtMove = true;
					break;
			}
			IsSaved = false;
			// Automatic changes make the data unsaved but keep it user-saved.
			if (!AutoChanges)
				IsUserSaved = false;
			switch (e.Type)
			{
				// Initialise and TransactionStart make the data unsaved without counting as a
				// transaction change.
				case ThoughtsChangeType.Initialise:
				case ThoughtsChangeType.TransactionStart:
					break;
				default:
					IsTransactionChanged = true;
					break;
			}
		}

		// Trackers receive every event of their registered types, including events that
		// MarksUnsaved rejects.
		if (_trackerRegistrations.TryGetValue(e.Type, out List<ChangeTypeTracker> list))
			foreach (ChangeTypeTracker c in list)
				c.HandleChanged(e);
	}

	private static bool MarksUnsaved(ThoughtsChangeEventArgs e)
	{
		// The seven enum values right after TransactionStart never mark unsaved.
		// TransactionStart+1 through +7 return false, while TransactionStart itself falls through.
		if (e.Type > ThoughtsChangeType.TransactionStart && e.Type <= ThoughtsChangeType.TransactionStart + 7)
			return false;
		if (e.Type != ThoughtsChangeType.MeltetixMove)
			return true;
		var moved = (GenericDataStructures.Pair<Meltetix, GenericDataStructures.Pair<Guid, bool>>)e.Object;
		// A move counts only if the arrangement's location now differs from the before-state, so a
		// drag that ends where it started leaves the saved flags alone.
		return moved.One.ArrangementData[moved.Two.One].Location != (Microsoft.Xna.Framework.Vector2)e.BeforeState;
	}

	public void ClearChangesets()
	{
		foreach (ChangeTypeTracker t in _trackers)
		{
			t.Reset(Thoughts);
		}

		// Cleared first, so arrangements that no longer exist drop out of the radius snapshot.
		PreviousRadius.Clear();
		foreach (KeyValuePair<Guid, Arrangement> kvp in Thoughts.Arrangements)
		{
			PreviousRadius[kvp.Key] = kvp.Value.Radius;
		}

		IsTransactionChanged = false;
	}
}
