/*
 * Keeps an undo/redo history of change entries for a Thoughts model and its Deleted counterpart,
 * with a ChangeTracker watching each. Entries in Log below Position are applied and those at or
 * above it are undone, while UnconfirmedLog holds entries applied locally that no incoming entry
 * has matched yet. RunCleanInternal undoes pending tracked edits and unconfirmed entries, runs a
 * delegate against that clean state, then reapplies them inside a finally block, raising
 * Before/After around it. Add uses it to drop conflicting pending edits and append the incoming
 * entry, moving the log to the entry's branch point and back. Apply, Undo and UpdateBefore
 * dispatch each change through ChangeType.EntryChangeType and throw when a type has no handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using System.Diagnostics;
using Garvivo.Concepts.GenericDataStructures;
using Garvivo.Concepts.ChangeTypes;
using Garvivo.Concepts.ChangeData;

namespace Garvivo.Concepts
{
	public class TransactionLog
	{
		/// <summary>
		/// Read once when the type is initialised; only the exact value "1" turns on the change
		/// counts and stack traces written by Undo.
		/// </summary>
		private static readonly bool RollbackTrace =
			Environment.GetEnvironmentVariable("GARVIVO_ROLLBACK_TRACE") == "1";

		/// <summary>
		/// Set to the Branch of the last entry that AddInternal appended to Log.
		/// </summary>
		public int Branch;
		/// <summary>
		/// Target model for any change whose data reports RecycleBin; DeletedChanges tracks it.
		/// </summary>
		public Thoughts Deleted;
		public ChangeTracker DeletedChanges;
		/// <summary>
		/// Compared with an incoming entry's Source in AddInternal: a Source equal to Id, -Id or 0
		/// counts as an entry this log sent itself.
		/// </summary>
		public long Id;
		/// <summary>
		/// Offset between absolute log positions, as used by BranchAt and MoveToInternal, and
		/// indices into Log.
		/// </summary>
		public int InitialPosition;
		public List<TransactionLogEntry> Log = new List<TransactionLogEntry>();
		public ChangeTracker MainChanges;
		/// <summary>
		/// Index into Log: entries before it are applied. AddInternal clamps it to the range 0 to
		/// Log.Count before truncating.
		/// </summary>
		public int Position;
		public int RedoId;
		public Thoughts Thoughts;
		/// <summary>
		/// Entries applied locally and awaiting their echo; AddInternal removes the oldest one when
		/// an entry from this log arrives.
		/// </summary>
		public List<TransactionLogEntry> UnconfirmedLog = new List<TransactionLogEntry>();

		private bool _readOnly = true;

		/// <summary>
		/// The returned entry becomes the payload of the After event; null means nothing new to
		/// report.
		/// </summary>
		private delegate TransactionLogEntry RunCleanDelegate(TransactionLogEntry currentTransaction);

		/// <summary>
		/// The tracker for Deleted is created with its flag set to true and the one for Thoughts
		/// with false.
		/// </summary>
		public TransactionLog(Thoughts thoughts, Thoughts deleted)
		{
			Thoughts = thoughts;
			Deleted = deleted;
			MainChanges = new ChangeTracker(Thoughts, false);
			DeletedChanges = new ChangeTracker(Deleted, true);
		}

		/// <summary>
		/// The setter raises Before and After only when the value actually changes; assigning the
		/// current value is silent.
		/// </summary>
		public bool ReadOnly
		{
			get => _readOnly;
			set
			{
				if (value != _readOnly)
				{
					Before?.Invoke(this, new TransactionLogOperationEventArgs(null, true));
					_readOnly = value;
					After?.Invoke(this, new TransactionLogOperationEventArgs(null, true));
				}
			}
		}

		/// <summary>
		/// Collects, from one entry, the selectors of thoughts moved by hand (moves with
		/// ChangedManually false are ignored), thoughts whose text changed and groups renamed,
		/// adding each selector at most once. Other change types are skipped, but an unregistered
		/// type still throws before the switch.
		/// </summary>
		private static void GetMovedAndEdited(TransactionLogEntry tle, List<Pair<Guid, Guid>> movedThorts,
			List<Guid> editedThorts, List<Pair<Guid, Guid>> editedGroups)
		{
			foreach (var change in new List<TransactionLogEntryChange>(tle.ChangeSet))
			{
				if (!ChangeType.EntryChangeType.TryGetValue(change.Type, out var ct))
					throw new InvalidOperationException("TLE change type does not have corresponding change type class.");

				switch (change.Type)
				{
					case TransactionLogEntryType.MeltetixMove:
					{
						var data = (PropertyChangeData<Pair<Guid, Guid>, SerializableVector2>)ct.Deserialize(
							change.Type, change.Data);

						if (data.ChangedManually && !movedThorts.Contains(data.Selector))
							movedThorts.Add(data.Selector);
					}
						break;
					case TransactionLogEntryType.MeltetixChangeText:
					{
						var data = (PropertyChangeData<Guid, string>)ct.Deserialize(change.Type, change.Data);

						if (!editedThorts.Contains(data.Selector))
							editedThorts.Add(data.Selector);
					}
						break;
					case TransactionLogEntryType.MeltetixGroupRename:
					{
						var data = (PropertyChangeData<Pair<Guid, Guid>, string>)ct.Deserialize(change.Type, change.Data);

						if (!editedGroups.Contains(data.Selector))
							editedGroups.Add(data.Selector);
					}
						break;
				}
			}
		}

		public event EventHandler<TransactionLogOperationEventArgs> Before;

		public event EventHandler<TransactionLogOperationEventArgs> After;

		public event EventHandler<EventArgs> EditConflict;

		/// <summary>
		/// Conflict removal runs against the pending transaction that RunCleanInternal has just
		/// undone, so the incoming entry wins and the trimmed transaction is what gets reapplied in
		/// the finally block. EditConflict is raised only after the After event and only when at
		/// least one pending change was dropped.
		/// </summary>
		public void Add(TransactionLogEntry newEntry, bool applied, bool resolveConflicts)
		{
			var removedConflict = false;

			RunCleanInternal(currentTransaction =>
			{
				removedConflict = RemoveConflicts(newEntry, currentTransaction);

				return AddInternal(newEntry, applied, resolveConflicts);
			}, false);

			if (removedConflict)
				EditConflict?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Undoes the entry directly on the model without touching Log or Position, then repairs
		/// arrangements, groups and category sets; Before and After bracket the whole operation.
		/// </summary>
		public void Reverse(TransactionLogEntry tle)
		{
			Before?.Invoke(this, new TransactionLogOperationEventArgs(null, true));
			Undo(tle);
			ResolveOverallConflicts();
			After?.Invoke(this, new TransactionLogOperationEventArgs(null, true));
		}

		/// <summary>
		/// A fast forward applies without conflict resolution and skips the repair pass; neither
		/// path raises events or records the entry in Log.
		/// </summary>
		public void ApplyMerge(TransactionLogEntry tle, bool fastForward)
		{
			Apply(tle, !fastForward);

			if (!fastForward)
				ResolveOverallConflicts();
		}

		/// <summary>
		///     Resets the transaction log state to reflect downloaded thoughts.
		///     Called after cloning and when a fast forward is performed.
		///     Client side only, should not be called from higher level classes.
		/// </summary>
		/// <param name="downloadedThoughts">Downloaded thoughts reader.</param>
		public void ReplaceFastForward(ThoughtsReader downloadedThoughts)
		{
			// Deleted, DeletedChanges, InitialPosition and Branch are left as they were; only the
			// main model, its tracker and both logs are reset.
			Thoughts = new Thoughts(downloadedThoughts, false, false);
			MainChanges = new ChangeTracker(Thoughts, false);
			Log.Clear();
			Position = 0;
			UnconfirmedLog.Clear();
		}

		/// <summary>
		/// Events are raised only when pending edits or unconfirmed entries had to be undone; no
		/// change is written back into the pending transaction's before-values.
		/// </summary>
		public void RunCleanRead(Action<TransactionLogEntry> cleanDelegate)
		{
			RunCleanInternal(currentTransaction =>
			{
				cleanDelegate.Invoke(currentTransaction);
				return null;
			}, true);
		}

		/// <summary>
		/// Unlike RunCleanRead, always raises Before/After and, on reapplying, refreshes the
		/// pending transaction's before-values and applies it with conflict resolution.
		/// </summary>
		public void RunCleanModify(Action<TransactionLogEntry> cleanDelegate)
		{
			RunCleanInternal(currentTransaction =>
			{
				cleanDelegate.Invoke(currentTransaction);
				return null;
			}, false);
		}

		private void RunCleanInternal(RunCleanDelegate cleanDelegate, bool readOnly)
		{
			// Before is raised only when the state will be disturbed or a modification is
			// requested, and After is raised later only under the same condition.
			var raiseCleanEvents = false;
			if (MainChanges.IsTransactionChanged || DeletedChanges.IsTransactionChanged || UnconfirmedLog.Count > 0 ||
			    !readOnly)
			{
				raiseCleanEvents = true;
				Before?.Invoke(this, new TransactionLogOperationEventArgs(null, false));
			}

			// AutoChanges stays true while pending work is undone and redone, and is set back to
			// false before the pending transaction is reapplied.
			MainChanges.AutoChanges = true;

			TransactionLogEntry transaction;
			// Uncommitted edits recorded by both trackers are bundled into one entry and undone,
			// so the delegate sees the model exactly as Log describes it.
			if (MainChanges.IsTransactionChanged || DeletedChanges.IsTransactionChanged)
			{
				transaction = ChangeTracker.GetTransaction(MainChanges, DeletedChanges);
				Undo(transaction);
			}
			else
			{
				transaction = new TransactionLogEntry();
			}

			List<TransactionLogEntry> savedUnconfirmed = null;

			// A copy is kept because the delegate, through AddInternal, may remove the oldest
			// entry or clear UnconfirmedLog entirely. UndoUnconfirmed walks the entries newest
			// first.
			if (UnconfirmedLog.Count > 0)
			{
				savedUnconfirmed = new List<TransactionLogEntry>(UnconfirmedLog);
				UndoUnconfirmed();
			}

			TransactionLogEntry transactionToNotify = null;

			// The finally block restores unconfirmed and pending work even when the delegate
			// throws.
			try
			{
				transactionToNotify = cleanDelegate.Invoke(transaction);
			}
			finally
			{
				// Entries still unconfirmed are rebased and reapplied on top of whatever the
				// delegate changed.
				if (UnconfirmedLog.Count > 0)
					RedoUnconfirmed();

				// Saved entries that are no longer in UnconfirmedLog, whether matched or cleared
				// by the delegate, are applied once more with conflict resolution when they still
				// hold changes, and are no longer tracked as unconfirmed.
				if (savedUnconfirmed != null)
				{
					foreach (var unconfirmed in savedUnconfirmed)
						if (!UnconfirmedLog.Contains(unconfirmed) && unconfirmed.ChangeSet.Count > 0)
							Apply(unconfirmed, true);
				}

				// Tracker changesets are cleared whenever something was reapplied or a
				// modification was requested. A pending NotifyThoughtMove is consumed here, and
				// touching lists are cleaned once.
				if (transaction.ChangeSet.Count > 0 || UnconfirmedLog.Count > 0 || !readOnly) {
					MainChanges.ClearChangesets();
					DeletedChanges.ClearChangesets();

					var savedNotifyThoughtMove = MainChanges.NotifyThoughtMove;
					MainChanges.NotifyThoughtMove = false;

					if (savedNotifyThoughtMove)
						Thoughts.CleanAllTouchingLists();
				}


				MainChanges.AutoChanges = false;

				// In modify mode the pending transaction's before-values are first rebased on the
				// possibly changed model. It is applied with conflict resolution only in that
				// mode, and Apply may drop changes that no longer run.
				if (transaction.ChangeSet.Count > 0)
				{
					if (!readOnly)
						UpdateBefore(transaction);

					Apply(transaction, !readOnly);
				}

				// For Add this carries the newly logged entry, or null when nothing was appended;
				// RunCleanRead and RunCleanModify always pass null.
				if (raiseCleanEvents)
					After?.Invoke(this, new TransactionLogOperationEventArgs(transactionToNotify, false));
			}
		}

		private TransactionLogEntry AddInternal(TransactionLogEntry tle, bool applied, bool resolveConflicts)
		{
			var notifyThoughtMove = false;
			var notifyGroupChange = false;

			// An entry from this log is taken as the echo of the oldest unconfirmed entry: it
			// inherits that entry's category-set and arrangement switch and its undo flags, and
			// the unconfirmed entry is dropped.
			if (UnconfirmedLog.Count > 0)
				if (tle.Source == Id || tle.Source == 0L || tle.Source == -Id)
				{
					tle.CurrentCategorySet = UnconfirmedLog[0].CurrentCategorySet;
					tle.CurrentArrangement = UnconfirmedLog[0].CurrentArrangement;
					tle.Undone = UnconfirmedLog[0].Undone;
					tle.UndoneWithoutChange = UnconfirmedLog[0].UndoneWithoutChange;
					tle.RedoBlocked = UnconfirmedLog[0].RedoBlocked;

					// A before-value that names a category set or arrangement that no longer
					// exists is cleared, so a later undo does not try to switch to it.
					if (tle.CurrentCategorySet != null && tle.CurrentCategorySet.Value.Before != Guid.Empty &&
					    !Thoughts.CategorySets.Exists(o => o.Guid == tle.CurrentCategorySet.Value.Before))
						tle.CurrentCategorySet = new BeforeAfter<Guid>(Guid.Empty, tle.CurrentCategorySet.Value.After);

					if (tle.CurrentArrangement != null &&
					    tle.CurrentArrangement.Value.Before != null &&
					    !Thoughts.Arrangements.ContainsKey(tle.CurrentArrangement.Value.Before.Value))
						tle.CurrentArrangement =
							new BeforeAfter<Guid?>(null, tle.CurrentArrangement.Value.After);

					UnconfirmedLog.RemoveAt(0);
				}

			// An incoming entry on a branch different from the pending unconfirmed entries
			// discards them when they are unbranched, branch later, or branch at the same point on
			// anything but the immediately preceding branch. Example: incoming BranchAt 5, Branch
			// 3; pending BranchAt 5 with Branch 2 is kept, with Branch 1 it is cleared.
			if (tle.BranchAt != -1 && UnconfirmedLog.Count > 0 && UnconfirmedLog[0].Branch != tle.Branch)
				if (UnconfirmedLog[0].BranchAt == -1)
					UnconfirmedLog.Clear();
				else if (UnconfirmedLog[0].BranchAt > tle.BranchAt)
					UnconfirmedLog.Clear();
				else if (UnconfirmedLog[0].BranchAt == tle.BranchAt && UnconfirmedLog[0].Branch != tle.Branch - 1)
					UnconfirmedLog.Clear();

			// An entry with an empty change set does no log work at all and AddInternal returns
			// null.
			if (tle.ChangeSet.Count != 0)
			{
				var originalPosition = InitialPosition + Position;

				// BranchAt -1 means the entry goes after the end of the log; otherwise later
				// entries are undone back to the branch point before it is applied.
				if (tle.BranchAt == -1)
					MoveToInternal(InitialPosition + Log.Count, false);
				else
					MoveToInternal(tle.BranchAt, false);

				// Before-values are rebased on the current model and the trackers cleared, so that
				// after Apply they hold only what applying and conflict repair changed. The notify
				// flags are saved here and OR-ed back in at the end.
				if (resolveConflicts)
				{
					UpdateBefore(tle);
					MainChanges.ClearChangesets();
					DeletedChanges.ClearChangesets();

					notifyThoughtMove = MainChanges.NotifyThoughtMove;
					notifyGroupChange = MainChanges.NotifyGroupChange;
					MainChanges.NotifyThoughtMove = false;
					MainChanges.NotifyGroupChange = false;
				}

				// Apply returning false means every change was dropped, so the entry is not
				// logged. With resolveConflicts on, the entry's change set is replaced by what the
				// trackers recorded, and it counts as applied only when that set is not empty.
				if (!applied && Apply(tle, resolveConflicts))
					if (resolveConflicts && ResolveOverallConflicts())
					{
						tle.ChangeSet = ChangeTracker.GetTransaction(MainChanges, DeletedChanges).ChangeSet;
						if (tle.ChangeSet.Count > 0)
							applied = true;
					}
					else
					{
						applied = true;
					}

				// The redo tail past Position is discarded. Undone entries left behind become
				// RedoBlocked unless the new entry's text is "Undo" or "Redo".
				if (applied)
				{
					Branch = tle.Branch;
					if (Position < 0 || Position > Log.Count) {
						Console.WriteLine($"TransactionLog.AddInternal: Position out of range, clamping. " +
						                  $"Position={Position} Log.Count={Log.Count} InitialPosition={InitialPosition} BranchAt={tle.BranchAt}");
						Position = Math.Max(0, Math.Min(Position, Log.Count));
					}
					Log.RemoveRange(Position, Log.Count - Position);

					if (tle.DescriptiveText != "Undo" && tle.DescriptiveText != "Redo")
						foreach (var tle2 in Log)
							if (tle2.Undone)
								tle2.RedoBlocked = true;

					Log.Add(tle);

					// After truncation Log.Count equals Position, so the append leaves Position
					// one short and it is advanced to cover the new entry.
					if (Position == Log.Count - 1)
						Position += 1;
				}

				// Returns the log to where it stood before the call. Example: with InitialPosition
				// 0, Position 3 and five entries, an appended entry moves the log to 5 and lands
				// at index 5 with Position 6. Since 3 < 5, indices 5, 4 and 3 are undone, keeping
				// their category-set and arrangement switches.
				if (originalPosition < InitialPosition + Position - (applied ? 1 : 0))
					MoveToInternal(originalPosition, true);

				// When nothing was appended but the log was rewound to a branch point, it is
				// replayed forward to the original position.
				if (!applied && originalPosition > InitialPosition + Position)
					MoveToInternal(originalPosition, true);
			}

			MainChanges.NotifyGroupChange |= notifyGroupChange;
			MainChanges.NotifyThoughtMove |= notifyThoughtMove;

			// The non-short-circuit & evaluates both sides. The entry is returned only when it
			// still has changes and was appended.
			return tle.ChangeSet.Count > 0 & applied ? tle : null;
		}

		/// <summary>
		/// Repairs the model after merged or conflicting changes: it renormalises locations and
		/// regroups where an arrangement's radius differs from the value stored in PreviousRadius
		/// (a missing key reads as the default), and it adds default arrangement, category set and
		/// category records. Each category-set loop sets hasConflict for every set, and when there
		/// are no sets the default-set branch sets it, so the result is always true.
		/// </summary>
		private bool ResolveOverallConflicts()
		{
			var hasConflict = false;

			foreach (var kv in Thoughts.Arrangements)
			{
				MainChanges.PreviousRadius.TryGetValue(kv.Key, out var oldRadius);

				if (oldRadius != kv.Value.Radius)
				{
					// For each thought, its own location in that arrangement is passed back
					// through SetLocation, with false as the third argument.
					foreach (var t in Thoughts.Thorts)
						t.SetLocation(kv.Key, t.ArrangementData[kv.Key].Location, false);

					hasConflict = true;
				}
			}

			var regrouped = false;
			foreach (var kv in Thoughts.Arrangements)
			{
				MainChanges.PreviousRadius.TryGetValue(kv.Key, out var oldRadius);

				// Regroups every arrangement when either notify flag is set or its radius changed.
				// Automatic movement then runs once, with a limit of 20, if any arrangement was
				// regrouped.
				if (MainChanges.NotifyThoughtMove || MainChanges.NotifyGroupChange || oldRadius != kv.Value.Radius)
				{
					MeltetixGroup.Regroup(kv.Value.Groups);
					regrouped = true;
					hasConflict = true;
				}
			}

			if (regrouped)
				Thoughts.RunAutoMovement(true, true, 20);

			if (Thoughts.Arrangements.Count == 0)
			{
				Thoughts.ArrangementAdd(Guid.NewGuid()).Name = "Automatic";
				hasConflict = true;
			}

			if (Thoughts.CategorySets.Count == 0)
			{
				Thoughts.CategorySetAddDefault("Default Category Set");
				hasConflict = true;
			}

			// Every empty category set gets a light grey "Default" category with black text, which
			// also becomes its default.
			foreach (var catSet in Thoughts.CategorySets)
			{
				if (catSet.Categories.Count == 0)
				{
					var cat = Thoughts.CategoryAdd(catSet, Guid.NewGuid());
					Thoughts.CategoryRename(cat, "Default");
					Thoughts.CategoryChangeBackColor(cat, new Color(218, 218, 218));
					Thoughts.CategoryChangeTextColor(cat, Color.Black);
					Thoughts.CategorySetChangeDefault(catSet, cat);
				}

				hasConflict = true;
			}

			foreach (var catSet in Thoughts.CategorySets)
			{
				// Categories[0] exists here because the previous loop gave every empty set a
				// category.
				if (catSet.DefaultCategory == Guid.Empty) Thoughts.CategorySetChangeDefault(catSet, catSet.Categories[0]);

				hasConflict = true;
			}

			if (Thoughts.CurrentCategorySetInternal == null)
			{
				Thoughts.CurrentCategorySetInternal = Thoughts.CategorySets[0];
				hasConflict = true;
			}

			return hasConflict;
		}

		/// <summary>
		/// Takes an absolute position, converts it to an index by subtracting InitialPosition, and
		/// undoes entries newest first when moving back or applies them oldest first without
		/// conflict resolution when moving forward. Undo and Apply rewrite an entry's
		/// CurrentCategorySet and CurrentArrangement. With keepCatSetChange the saved values are
		/// put back, and on the forward path the After side is then cleared, keeping only Before.
		/// </summary>
		private void MoveToInternal(int newPosition, bool keepCatSetChange)
		{
			newPosition -= InitialPosition;

			if (newPosition < Position)
			{
				for (var i = Position - 1; i >= newPosition; i--)
				{
					var catSet = Log[i].CurrentCategorySet;
					var arrangement = Log[i].CurrentArrangement;
					Undo(Log[i]);

					if (keepCatSetChange)
					{
						Log[i].CurrentCategorySet = catSet;
						Log[i].CurrentArrangement = arrangement;
					}
				}
			}
			else
			{
				for (var i = Position; i < newPosition; i++)
				{
					var catSet = Log[i].CurrentCategorySet;
					var arrangement = Log[i].CurrentArrangement;
					Apply(Log[i], false);

					if (keepCatSetChange) {
						Log[i].CurrentCategorySet = catSet;
						Log[i].CurrentArrangement = arrangement;

						if (Log[i].CurrentCategorySet != null) 
							Log[i].CurrentCategorySet = new BeforeAfter<Guid>(Log[i].CurrentCategorySet.Value.Before, Guid.Empty);

						if (Log[i].CurrentArrangement != null)
							Log[i].CurrentArrangement = new BeforeAfter<Guid?>(Log[i].CurrentArrangement.Value.Before, null);
					}
				}
			}

			Position = newPosition;
		}

		private void UndoUnconfirmed()
		{
			for (var i = UnconfirmedLog.Count - 1; i >= 0; i--)
				Undo(UnconfirmedLog[i]);
		}

		/// <summary>
		/// Each unconfirmed entry is rebased on the current model, applied with conflict resolution
		/// and, if regrouping was needed, its change set is replaced with what the trackers
		/// recorded. The caller's notify flags are restored after each entry.
		/// </summary>
		private void RedoUnconfirmed()
		{
			foreach (var unconfirmedTle in UnconfirmedLog)
			{
				UpdateBefore(unconfirmedTle);
				MainChanges.ClearChangesets();
				DeletedChanges.ClearChangesets();

				var savedNotifyThoughtMove = MainChanges.NotifyThoughtMove;
				var savedNotifyGroupChange = MainChanges.NotifyGroupChange;
				MainChanges.NotifyThoughtMove = false;
				MainChanges.NotifyGroupChange = false;

				Apply(unconfirmedTle, true);

				foreach (var kv in Thoughts.Arrangements)
				{
					MainChanges.PreviousRadius.TryGetValue(kv.Key, out var oldRadius);

					// When an arrangement's radius differs from PreviousRadius, every group's
					// location is passed through SetLocationNormalizing.
					if (oldRadius != kv.Value.Radius)
						foreach (var group in kv.Value.Groups)
							group.SetLocationNormalizing(group.Location, false);
				}

				var regrouped = false;
				foreach (var kv in Thoughts.Arrangements)
				{
					MainChanges.PreviousRadius.TryGetValue(kv.Key, out var oldRadius);

					if (MainChanges.NotifyThoughtMove || MainChanges.NotifyGroupChange || oldRadius != kv.Value.Radius)
					{
						MeltetixGroup.Regroup(kv.Value.Groups);
						regrouped = true;
					}
				}

				if (regrouped)
				{
					// Group repulsion runs until it reports no conflicts, for at most 100 rounds;
					// the rebuilt change set includes whatever the repulsion moved.
					var repulseCounter = 100;
					var conflictFree = false;
					while (!conflictFree && repulseCounter > 0)
					{
						conflictFree = Thoughts.RepulseGroups();
						repulseCounter--;
					}

					unconfirmedTle.ChangeSet = ChangeTracker.GetTransaction(MainChanges, DeletedChanges).ChangeSet;
				}

				MainChanges.NotifyThoughtMove = savedNotifyThoughtMove;
				MainChanges.NotifyGroupChange = savedNotifyGroupChange;
			}
		}

		/// <summary>
		///     Performs the actions represented by the transaction without adding to the log.
		///     Returns true if changes were made.
		/// </summary>
		/// <param name="tle">Transaction log entry.</param>
		/// <param name="resolveConflicts">If true, attempt to resolve edit conflicts.</param>
		/// <returns>True if any changes were done, otherwise false.</returns>
		private bool Apply(TransactionLogEntry tle, bool resolveConflicts)
		{
			// A category-set or arrangement switch is replayed only when the model still shows the
			// set or arrangement the entry started from. The Before side is cleared before the
			// changes run and is refilled with the current guid afterwards.
			var equalCatSets = false;
			var equalArrangements = false;
			var currentCatSetGuid = Guid.Empty;
			Guid? currentArrangementGuid = null;

			if (tle.CurrentCategorySet != null)
			{
				if (Thoughts.CurrentCategorySetInternal != null)
					currentCatSetGuid = Thoughts.CurrentCategorySetInternal.Guid;

				if (tle.CurrentCategorySet.Value.Before == currentCatSetGuid)
					equalCatSets = true;

				tle.CurrentCategorySet = new BeforeAfter<Guid>(Guid.Empty, tle.CurrentCategorySet.Value.After);
			}
			else
			{
				// An entry without a switch gets an empty pair here; equal stays false, so the
				// pair collapses back to null below.
				tle.CurrentCategorySet = new BeforeAfter<Guid>();
			}

			if (tle.CurrentArrangement != null)
			{
				if (Thoughts.CurrentArrangementInternal != null)
					currentArrangementGuid = Thoughts.CurrentArrangementInternal.Guid;

				if (tle.CurrentArrangement.Value.Before == currentArrangementGuid)
					equalArrangements = true;

				tle.CurrentArrangement = new BeforeAfter<Guid?>(null, tle.CurrentArrangement.Value.After);
			}
			else
			{
				tle.CurrentArrangement = new BeforeAfter<Guid?>();
			}

			// Iterates a copy because changes whose Run returns false are removed from the entry
			// itself, which permanently shrinks it.
			foreach (var change in new List<TransactionLogEntryChange>(tle.ChangeSet))
			{
				if (!ChangeType.EntryChangeType.TryGetValue(change.Type, out var ct))
					throw new InvalidOperationException("TLE change type does not have corresponding change type class.");

				var data = ct.Deserialize(change.Type, change.Data);

				var thoughtsToUse = Thoughts;
				// Changes flagged for the recycle bin run against Deleted rather than Thoughts.
				if (data is IChangeDataRecycleTracked recycleChangeData && recycleChangeData.RecycleBin)
					thoughtsToUse = Deleted;

				if (!ct.Run(thoughtsToUse, tle, false, resolveConflicts, change, data))
					tle.ChangeSet.Remove(change);
			}

			var changeMade = tle.ChangeSet.Count > 0;

			// Example: an entry recording a switch from set A to B, applied while A is current,
			// gets Before = A and makes B current. Applied while C is current, it gets no switch,
			// so its pair becomes (Empty, B).
			if (tle.CurrentCategorySet != null && equalCatSets)
			{
				if (Thoughts.CurrentCategorySetInternal != null && tle.CurrentCategorySet.Value.Before == Guid.Empty)
					tle.CurrentCategorySet = new BeforeAfter<Guid>(currentCatSetGuid,
						tle.CurrentCategorySet.Value.After);

				if (tle.CurrentCategorySet.Value.After != Guid.Empty)
					Thoughts.CurrentCategorySetInternal =
						Thoughts.CategorySets.Find(o => o.Guid == tle.CurrentCategorySet.Value.After);
			}

			if (tle.CurrentCategorySet != null && tle.CurrentCategorySet.Value.Before == Guid.Empty &&
			    tle.CurrentCategorySet.Value.After == Guid.Empty)
				tle.CurrentCategorySet = null;

			if (tle.CurrentArrangement != null && equalArrangements)
			{
				if (Thoughts.CurrentArrangementInternal != null && tle.CurrentArrangement.Value.Before == null)
					tle.CurrentArrangement = new BeforeAfter<Guid?>(currentArrangementGuid,
						tle.CurrentArrangement.Value.After);

				if (tle.CurrentArrangement.Value.After != null)
					Thoughts.CurrentArrangementInternal =
						Thoughts.Arrangements[tle.CurrentArrangement.Value.After.Value];
			}

			if (tle.CurrentArrangement != null && tle.CurrentArrangement.Value.Before == null &&
			    tle.CurrentArrangement.Value.After == null) tle.CurrentArrangement = null;

			return changeMade;
		}

		/// <summary>
		///     Performs the undo of a transaction log entry.
		///     This function assumes that any and all undos/redos will occur in reverse chronological order.
		/// </summary>
		/// <param name="tle">Transaction log entry.</param>
		private void Undo(TransactionLogEntry tle)
		{
			// The tracing branch only writes diagnostics and does not change state.
			if (RollbackTrace && tle != null && tle.ChangeSet.Count > 0) {
				var tleTypeCounts = new Dictionary<TransactionLogEntryType, int>();
				foreach (var c in tle.ChangeSet) {
					tleTypeCounts.TryGetValue(c.Type, out var cnt);
					tleTypeCounts[c.Type] = cnt + 1;
				}
				var typeStr = string.Join(" ", tleTypeCounts.Select(k => k.Key + "x" + k.Value));
				System.Diagnostics.Trace.WriteLine($"[rollback] UNDO {tle.ChangeSet.Count} change(s): {typeStr}");
				System.Diagnostics.Trace.WriteLine(new System.Diagnostics.StackTrace(true).ToString());
			}
			// The current category set and arrangement are captured first so that Undo can record
			// any switch the undone changes cause.
			var oldCatSetGuid = Guid.Empty;
			if (Thoughts.CurrentCategorySetInternal != null)
				oldCatSetGuid = Thoughts.CurrentCategorySetInternal.Guid;

			Guid? oldArrangementGuid = null;
			if (Thoughts.CurrentArrangementInternal != null)
				oldArrangementGuid = Thoughts.CurrentArrangementInternal.Guid;

			foreach (var change in new List<TransactionLogEntryChange>(tle.ChangeSet))
			{
				if (!ChangeType.EntryChangeType.TryGetValue(change.Type, out var ct))
					throw new InvalidOperationException("TLE change type does not have corresponding change type class.");

				var data = ct.Deserialize(change.Type, change.Data);

				var thoughtsToUse = Thoughts;
				if (data is IChangeDataRecycleTracked recycleChangeData && recycleChangeData.RecycleBin)
					thoughtsToUse = Deleted;

				// Each change runs in undo mode with no entry and no conflict resolution, against
				// Deleted when the data is flagged for the recycle bin.
				ct.Run(thoughtsToUse, null, true, false, change, data);
			}

			if (tle.CurrentArrangement != null)
				if (tle.CurrentArrangement.Value.Before != null)
					Thoughts.CurrentArrangementInternal = Thoughts.Arrangements[tle.CurrentArrangement.Value.Before.Value];

			// When undoing changed the current set, the entry is rewritten as (now, before undo),
			// so a later Apply switches back. Example: current A, undo leaves B, the entry becomes
			// (B, A). Otherwise any existing pair keeps its Before and loses its After.
			if (Thoughts.CurrentCategorySetInternal == null || Thoughts.CurrentCategorySetInternal.Guid != oldCatSetGuid)
				tle.CurrentCategorySet = new BeforeAfter<Guid>(
					Thoughts.CurrentCategorySetInternal?.Guid ?? Guid.Empty,
					oldCatSetGuid);
			else if (tle.CurrentCategorySet != null)
				tle.CurrentCategorySet = new BeforeAfter<Guid>(tle.CurrentCategorySet.Value.Before, Guid.Empty);

			if (tle.CurrentCategorySet != null && tle.CurrentCategorySet.Value.Before == Guid.Empty &&
			    tle.CurrentCategorySet.Value.After == Guid.Empty)
				tle.CurrentCategorySet = null;


			// The arrangement is handled the same way, after it was first restored to the entry's
			// recorded Before.
			if (Thoughts.CurrentArrangementInternal == null ||
			    Thoughts.CurrentArrangementInternal.Guid != oldArrangementGuid)
				tle.CurrentArrangement = new BeforeAfter<Guid?>(
					Thoughts.CurrentArrangementInternal?.Guid,
					oldArrangementGuid);
			else if (tle.CurrentArrangement != null)
				tle.CurrentArrangement = new BeforeAfter<Guid?>(tle.CurrentArrangement.Value.Before, null);

			if (tle.CurrentArrangement != null && tle.CurrentArrangement.Value.Before == null &&
			    tle.CurrentArrangement.Value.After == null) tle.CurrentArrangement = null;
		}

		/// <summary>
		/// Removes from the secondary entry, which is the pending transaction in Add, every change
		/// that competes with the primary entry: text edits of the same thought, renames of the
		/// same group, and manual moves into a group where the primary moved a thought by hand.
		/// Returns true when anything was removed.
		/// </summary>
		private bool RemoveConflicts(TransactionLogEntry primary, TransactionLogEntry secondary)
		{
			var primaryMovedThorts = new List<Pair<Guid, Guid>>();
			var primaryEditedThorts = new List<Guid>();
			var primaryEditedGroups = new List<Pair<Guid, Guid>>();

			GetMovedAndEdited(primary, primaryMovedThorts, primaryEditedThorts, primaryEditedGroups);

			var secondaryMoveConflictGroups = new List<Pair<Guid, MeltetixGroup>>();

			GetMoveConflictGroups(secondary, primaryMovedThorts, secondaryMoveConflictGroups);

			var removedConflict = RemoveConflictsInternal(secondary, secondaryMoveConflictGroups, primaryEditedThorts,
				primaryEditedGroups);
			return removedConflict;
		}

		/// <summary>
		/// Finds the manual moves in this entry whose arrangement and thought selector also appear
		/// among the primary's manual moves. It records each such thought's current group in that
		/// arrangement once, looking in Deleted for recycle-bin moves.
		/// </summary>
		private void GetMoveConflictGroups(TransactionLogEntry tle, IEnumerable<Pair<Guid, Guid>> movedThorts,
			List<Pair<Guid, MeltetixGroup>> movedGroups)
		{
			var movedThortsList = movedThorts as IList<Pair<Guid, Guid>> ?? movedThorts.ToList();

			foreach (var change in new List<TransactionLogEntryChange>(tle.ChangeSet))
				if (change.Type == TransactionLogEntryType.MeltetixMove)
				{
					if (!ChangeType.EntryChangeType.TryGetValue(change.Type, out var ct))
						throw new InvalidOperationException("TLE change type does not have corresponding change type class.");

					var data = (PropertyChangeData<Pair<Guid, Guid>, SerializableVector2>)ct.Deserialize(
						change.Type, change.Data);
					var thoughtsToUse = Thoughts;
					if (data.RecycleBin)
						thoughtsToUse = Deleted;

					if (data.ChangedManually)
						if (movedThortsList.Contains(data.Selector))
						{
							var findMeltetix = thoughtsToUse.Thorts.FirstOrDefault(o => o.Guid == data.Selector.Two);

							if (findMeltetix != null)
							{
								var findGroup = findMeltetix.ArrangementData[data.Selector.One].CurrentGroup;

								var currentPair = new Pair<Guid, MeltetixGroup>(data.Selector.One, findGroup);

								if (!movedGroups.Contains(currentPair))
									movedGroups.Add(currentPair);
							}
						}
				}
		}

		/// <summary>
		/// A manual move conflicts when the moved thought currently sits in one of the recorded
		/// groups, so every manual move into such a group is dropped, not only moves of the same
		/// thought. Removals are collected first and applied after the scan.
		/// </summary>
		private bool RemoveConflictsInternal(TransactionLogEntry tle, List<Pair<Guid, MeltetixGroup>> moveConflictGroups,
			List<Guid> editedThorts, List<Pair<Guid, Guid>> editedGroups)
		{
			var removedChanges = new List<TransactionLogEntryChange>();

			foreach (var change in new List<TransactionLogEntryChange>(tle.ChangeSet))
			{
				if (!ChangeType.EntryChangeType.TryGetValue(change.Type, out var ct))
					throw new InvalidOperationException("TLE change type does not have corresponding change type class.");

				var removeConflict = false;

				switch (change.Type)
				{
					case TransactionLogEntryType.MeltetixMove:
					{
						var data = (PropertyChangeData<Pair<Guid, Guid>, SerializableVector2>)ct.Deserialize(
							change.Type, change.Data);
						var thoughtsToUse = Thoughts;
						if (data.RecycleBin)
							thoughtsToUse = Deleted;

						if (data.ChangedManually)
						{
							var findMeltetix = thoughtsToUse.Thorts.FirstOrDefault(o => o.Guid == data.Selector.Two);
							if (findMeltetix != null && findMeltetix.ArrangementData.ContainsKey(data.Selector.One))
							{
								var currentPair = new Pair<Guid, MeltetixGroup>(data.Selector.One,
									findMeltetix.ArrangementData[data.Selector.One].CurrentGroup);

								if (moveConflictGroups.Contains(currentPair))
									removeConflict = true;
							}
						}
					}
						break;
					case TransactionLogEntryType.MeltetixChangeText:
					{
						var data = (PropertyChangeData<Guid, string>)ct.Deserialize(change.Type, change.Data);

						if (editedThorts.Contains(data.Selector))
							removeConflict = true;
					}
						break;
					case TransactionLogEntryType.MeltetixGroupRename:
					{
						var data = (PropertyChangeData<Pair<Guid, Guid>, string>)ct.Deserialize(change.Type, change.Data);

						if (editedGroups.Contains(data.Selector))
							removeConflict = true;
					}
						break;
				}

				if (removeConflict)
					removedChanges.Add(change);
			}

			var removedConflict = false;
			foreach (var removedChange in removedChanges)
			{
				tle.ChangeSet.Remove(removedChange);
				removedConflict = true;
			}

			return removedConflict;
		}

		/// <summary>
		/// Rebases each change's before-values on the current model so the entry can be applied or
		/// undone from this state. Group changes are reworked here; every other type is delegated
		/// to its ChangeType.UpdateBefore.
		/// </summary>
		private void UpdateBefore(TransactionLogEntry tle)
		{
			foreach (var change in tle.ChangeSet)
			{
				if (!ChangeType.EntryChangeType.TryGetValue(change.Type, out var ct))
					throw new InvalidOperationException("TLE change type does not have corresponding change type class.");

				var data = ct.Deserialize(change.Type, change.Data);

				var thoughtsToUse = Thoughts;
				if (data is IChangeDataRecycleTracked recycleChangeData && recycleChangeData.RecycleBin)
					thoughtsToUse = Deleted;

				if (change.Type == TransactionLogEntryType.MeltetixGroupChanges)
				{
					var data2 = data as GroupChangeData;
					thoughtsToUse.Arrangements.TryGetValue(data2.Arrangement, out var arrangement);

					// A group change is examined when no group order is recorded, or when its
					// target appears in the old order. If that target group is gone, recent log
					// history is searched for the group it was merged into, and every change aimed
					// at it is redirected there.
					foreach (var groupChanged in data2.ChangeGroup.ToList())
						if (data2.GroupOrder.Before.Count == 0 && data2.GroupOrder.After.Count == 0 ||
						    data2.GroupOrder.Before.Contains(groupChanged.Two.After))
						{
							var targetGroup = groupChanged.Two.After;
							MeltetixGroup group = null;
							if (arrangement != null)
								group = arrangement.Groups.Find(o => o.Guid == targetGroup);

							if (group == null)
							{
								var mergedGroup = FindMergedGroup(thoughtsToUse, targetGroup);
								if (mergedGroup != Guid.Empty)
								{
									for (var i = 0; i < data2.ChangeGroup.Count; i++)
									{
										var modChange = data2.ChangeGroup[i];
										if (modChange.Two.After != targetGroup) continue;
										modChange.Two.After = mergedGroup;
										data2.ChangeGroup[i] = modChange;
									}

									if (data2.GroupOrder.Before.Count > 0 || data2.GroupOrder.After.Count > 0)
										if (!data2.GroupOrder.After.Contains(mergedGroup))
											data2.GroupOrder.After.Add(mergedGroup);
								}
							}
						}

					// For each group in the old order but missing from the new one, this entry is
					// asked where the group was merged. Processing continues only if some change
					// leaving that group names a thought that is not currently in it.
					if (data2.GroupOrder.Before.Count > 0 || data2.GroupOrder.After.Count > 0)
					{
						foreach (var oldGroupOrder in data2.GroupOrder.Before)
						{
							if (!data2.GroupOrder.After.Contains(oldGroupOrder))
							{
								var mergedGroup = FindMergedGroup(thoughtsToUse, oldGroupOrder, tle);
								if (mergedGroup != null && mergedGroup != Guid.Empty)
								{
									var mergeInto = mergedGroup.Value;
									MeltetixGroup before = null;

									if (arrangement != null)
										before = arrangement.Groups.Find(o => o.Guid == oldGroupOrder);

									if (before != null)
										if (!data2.ChangeGroup.Exists(o =>
											    o.Two.Before == oldGroupOrder && before.Thorts.Find(t =>
												    t.Guid == o.One) == null))
											continue;

									// A group that no longer exists is replaced by the group it
									// was merged into, according to earlier log entries.
									if (before == null)
									{
										var beforeMerged = FindMergedGroup(thoughtsToUse, oldGroupOrder);
										if (beforeMerged != Guid.Empty)
											if (arrangement != null)
												before = arrangement.Groups.Find(o => o.Guid == beforeMerged);
									}

									if (before != null)
									{
										// mergeTarget starts at the target's current thought count
										// and is adjusted by the changes into and out of it.
										// mergeSource is the old group's current count. Example:
										// with no other changes, a target of 4 against a source of
										// 3 moves the source's thoughts into the target, while a
										// target of 2 moves the target's thoughts into the source
										// group instead.
										var mergeTarget = 0;
										MeltetixGroup mergeInGroup = null;
										if (arrangement != null)
											mergeInGroup = arrangement.Groups.Find(o => o.Guid == mergeInto);

										if (mergeInGroup != null)
											mergeTarget += mergeInGroup.Thorts.Count;

										var add = new List<Pair<Guid, BeforeAfter<Guid>>>();
										foreach (var data2EditChange in data2.ChangeGroup)
										{
											var change1 = data2EditChange;
											if (change1.Two.Before != oldGroupOrder && change1.Two.After == mergeInto)
											{
												mergeTarget += 1;
												add.Add(change1);
											}

											if (change1.Two.Before == mergeInto) mergeTarget -= 1;
										}

										var mergeSource = before.Thorts.Count;
										var update = new List<Pair<Guid, BeforeAfter<Guid>>>();
										foreach (var data2EditChange in data2.ChangeGroup)
										{
											var change1 = data2EditChange;
											if (change1.Two.After == oldGroupOrder)
											{
												mergeTarget += 1;
												add.Add(change1);
											}

											if (change1.Two.Before == oldGroupOrder && change1.Two.After != mergeInto)
												mergeTarget -= 1;
										}

										// All changes leaving the old group are dropped before the
										// membership changes are rebuilt below.
										data2.ChangeGroup.RemoveAll(o => o.Two.Before == oldGroupOrder);

										if (mergeTarget >= mergeSource)
										{
											foreach (var meltetixArrangementData in before.Thorts)
												data2.ChangeGroup.Add(new Pair<Guid, BeforeAfter<Guid>>(
													meltetixArrangementData.Guid,
													new BeforeAfter<Guid>(before.Guid, mergeInto)
												));

											for (var j = 0; j < update.Count; j++)
											{
												var minCopy = update[j];
												minCopy.Two.After = mergeInto;
												update[j] = minCopy;
											}
										}
										else
										{
											if (mergeInGroup != null)
											{
												foreach (var meltetixArrangementData in mergeInGroup.Thorts)
													data2.ChangeGroup.Add(new Pair<Guid, BeforeAfter<Guid>>(
														meltetixArrangementData.Guid,
														new BeforeAfter<Guid>(mergeInto, before.Guid)));
											}

											for (var j = 0; j < add.Count; j++)
											{
												var tadCopy = add[j];
												tadCopy.Two.After = before.Guid;
												add[j] = tadCopy;
											}

											if (data2.GroupOrder.Before.Count > 0 || data2.GroupOrder.After.Count > 0)
												if (!data2.GroupOrder.After.Contains(oldGroupOrder))
													data2.GroupOrder.After.Add(before.Guid);
										}
									}
								}
							}
						}

						// The before-order is replaced with the arrangement's current group order.
						// If it then matches the after-order element by element, the entry records
						// no reordering.
						data2.GroupOrder.Before.Clear();

						if (arrangement != null)
							foreach (var group in arrangement.Groups)
								data2.GroupOrder.Before.Add(group.Guid);

						var notRedundant = false;
						if (data2.GroupOrder.Before.Count != data2.GroupOrder.After.Count)
						{
							notRedundant = true;
						}
						else
						{
							for (var i = 0; i < data2.GroupOrder.Before.Count; i++)
								if (data2.GroupOrder.Before[i] != data2.GroupOrder.After[i])
								{
									notRedundant = true;
									break;
								}
						}

						if (!notRedundant)
							data2.GroupOrder = new BeforeAfter<List<Guid>>(new List<Guid>(), new List<Guid>());
					}

					// Each membership change's before-group is refreshed from the thought's
					// current group; it is Guid.Empty when the thought, the arrangement or the
					// group is missing.
					for (var j = 0; j < data2.ChangeGroup.Count; j++)
					{
						var groupChanged = data2.ChangeGroup[j];

						var thor = thoughtsToUse.Thorts.Find(o => o.Guid == groupChanged.One);

						if (thor == null || arrangement == null || thor.ArrangementData[data2.Arrangement].CurrentGroup == null)
							groupChanged.Two.Before = Guid.Empty;
						else
							groupChanged.Two.Before = thor.ArrangementData[data2.Arrangement].CurrentGroup.Guid;

						data2.ChangeGroup[j] = groupChanged;
					}

					// The edits were made on deserialised data, so the change is serialised again
					// to keep them.
					change.Data = MeltetixGroupChangesChangeType.Serialize(data2.Arrangement, data2.ChangeGroup,
						data2.GroupOrder, data2.RecycleBin);
				}
				else
				{
					ct.UpdateBefore(thoughtsToUse, change);
				}
			}

			// A switch whose before-side names a category set or arrangement that no longer exists
			// loses that side; the whole pair becomes null when its after-side is empty too.
			if (tle.CurrentCategorySet != null)
			{
				var currentCatSet = tle.CurrentCategorySet.Value;
				if (!Thoughts.CategorySets.Exists(o => o.Guid == currentCatSet.Before))
				{
					tle.CurrentCategorySet = new BeforeAfter<Guid>(Guid.Empty, tle.CurrentCategorySet.Value.After);
					if (tle.CurrentCategorySet.Value.After == Guid.Empty)
						tle.CurrentCategorySet = null;
				}
			}

			if (tle.CurrentArrangement != null)
				if (tle.CurrentArrangement.Value.Before != null)
					if (!Thoughts.Arrangements.ContainsKey(tle.CurrentArrangement.Value.Before.Value))
					{
						tle.CurrentArrangement = new BeforeAfter<Guid?>(null, tle.CurrentArrangement.Value.After);
						if (tle.CurrentArrangement.Value.After == null)
							tle.CurrentArrangement = null;
					}
		}

		/// <summary>
		/// Scans at most 100 entries, from Position - 1 down to index 1. The first entry that
		/// records where the group went decides the result: Guid.Empty if that is ambiguous, the
		/// target if it exists in any arrangement, and otherwise the search repeats for the target.
		/// Example: at Position 150, indices 149 down to 50 are checked.
		/// </summary>
		private Guid FindMergedGroup(Thoughts thoughts, Guid guid)
		{
			for (var i = Position - 1; i > 0 && i > Position - 101; i--)
			{
				Guid? mergedGroup = FindMergedGroup(thoughts, guid, Log[i]);
				if (mergedGroup != null)
				{
					var match = mergedGroup.Value;
					if (match == Guid.Empty)
						return Guid.Empty;

					foreach (var value in thoughts.Arrangements.Values)
						if (value.Groups.Find(o => o.Guid == match) != null)
							return match;

					return FindMergedGroup(thoughts, match);
				}
			}

			return Guid.Empty;
		}

		/// <summary>
		/// Returns null when this entry says nothing about the group, Guid.Empty when its members
		/// left for more than one group, and otherwise the single non-empty target. The first group
		/// change whose RecycleBin flag does not match the side being searched ends the search with
		/// null.
		/// </summary>
		private Guid? FindMergedGroup(Thoughts thoughts, Guid guid, TransactionLogEntry tle)
		{
			foreach (var change in tle.ChangeSet)
				if (change.Type == TransactionLogEntryType.MeltetixGroupChanges)
				{
					if (!ChangeType.EntryChangeType.TryGetValue(change.Type, out var ct))
						throw new InvalidOperationException("TLE change type does not have corresponding change type class.");

					var data = (GroupChangeData)ct.Deserialize(change.Type, change.Data);

					if (thoughts == Thoughts && data.RecycleBin) return null;

					if (thoughts != Thoughts && !data.RecycleBin) return null;

					if (data.GroupOrder.Before.Count == 0 && data.GroupOrder.After.Count == 0) continue;

					if (!data.GroupOrder.Before.Contains(guid)) continue;

					var target = Guid.Empty;
					foreach (var groupChange in data.ChangeGroup)
					{
						var change1 = groupChange;
						if (change1.Two.Before == guid && change1.Two.After != Guid.Empty)
						{
							if (target == Guid.Empty)
								target = change1.Two.After;
							else if (target != change1.Two.After) return Guid.Empty;
						}
					}

					if (target != Guid.Empty)
						return target;
				}

			return null;
		}
	}
}
