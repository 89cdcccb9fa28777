/*
 * One entry of the transaction log: a protobuf contract holding where the entry came from, branch
 * and redo bookkeeping, a description, and the ordered ChangeSet of serialized changes that change
 * trackers append to. Only members tagged with ProtoMember are serialized; CurrentArrangement,
 * CurrentCategorySet and the undo and redo flags live only in memory. Find, RemoveMatching and
 * Count each run a predicate over ChangeSet.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Garvivo.Concepts.GenericDataStructures;
using ProtoBuf;

namespace Garvivo.Concepts
{
    [ProtoContract]
    public class TransactionLogEntry
    {
        private int _branch;
        private int _branchAt = -1;
        private string _descriptiveText = "";
        private int _redoId;
        private string _sourceName = "";

        private long _source;
        /// <summary>
        /// Every setter below also sets its matching Specified flag, so a member counts as set even
        /// when assigned its default value; deserialization goes through the same setters.
        /// </summary>
        public bool SourceSpecified { get; set; }
        [ProtoMember(2)]
        public long Source
        {
            get { return _source; }
            set { SourceSpecified = true; _source = value; }
        }

        public bool SourceNameSpecified { get; set; }
        [ProtoMember(3)]
        public string SourceName
        {
            get { return _sourceName; }
            set { SourceNameSpecified = true; _sourceName = value; }
        }

        public bool BranchSpecified { get; set; }
        [ProtoMember(4)]
        public int Branch
        {
            get { return _branch; }
            set { BranchSpecified = true; _branch = value; }
        }

        public bool BranchAtSpecified { get; set; }
        /// <summary>
        /// DefaultValue(-1) matches the field's initial value.
        /// </summary>
        [ProtoMember(5)]
        [DefaultValue(-1)]
        public int BranchAt
        {
            get { return _branchAt; }
            set { BranchAtSpecified = true; _branchAt = value; }
        }

        public bool RedoIdSpecified { get; set; }
        [ProtoMember(6)]
        public int RedoId
        {
            get { return _redoId; }
            set { RedoIdSpecified = true; _redoId = value; }
        }

        public bool DescriptiveTextSpecified { get; set; }
        [ProtoMember(7)]
        public string DescriptiveText
        {
            get { return _descriptiveText; }
            set { DescriptiveTextSpecified = true; _descriptiveText = value; }
        }

        [ProtoMember(8)]
        public List<TransactionLogEntryChange> ChangeSet = new List<TransactionLogEntryChange>();

        /// <summary>
        /// Trackers fill this in; for example, it holds the arrangement that was current before an
        /// arrangement add or remove.
        /// </summary>
        public BeforeAfter<Guid?>? CurrentArrangement;
        public BeforeAfter<Guid>? CurrentCategorySet;
        public bool RedoBlocked;
        public bool Undone;
        public bool UndoneWithoutChange;

        /// <summary>
        /// Returns the first matching change in ChangeSet order, or null when none match.
        /// </summary>
        public TransactionLogEntryChange Find(Predicate<TransactionLogEntryChange> match)
        {
            foreach (TransactionLogEntryChange change in ChangeSet)
            {
                if (match(change))
                    return change;
            }

            return null;
        }

        public bool RemoveMatching(Predicate<TransactionLogEntryChange> condition)
        {
            // Matches are gathered first because ChangeSet can't be changed while it is being
            // enumerated. The result is true when at least one change was removed.
            List<TransactionLogEntryChange> tlesToRemove = new List<TransactionLogEntryChange>();
            foreach (TransactionLogEntryChange change in ChangeSet)
            {
                if (condition(change))
                    tlesToRemove.Add(change);
            }

            bool found = false;
            foreach (TransactionLogEntryChange change in tlesToRemove)
            {
                found = true;
                ChangeSet.Remove(change);
            }

            return found;
        }

        public int Count(Predicate<TransactionLogEntryChange> condition)
        {
            int count = 0;

            foreach (TransactionLogEntryChange change in ChangeSet)
            {
                if (condition(change))
                    count++;
            }

            return count;
        }
    }
}
