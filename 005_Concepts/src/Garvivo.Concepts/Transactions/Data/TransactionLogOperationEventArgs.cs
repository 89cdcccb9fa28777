/*
 * Event data for a transaction log operation, carrying the new entry and whether the operation is
 * a move.
 */
using System;

namespace Garvivo.Concepts
{
    public class TransactionLogOperationEventArgs : EventArgs
    {
        public bool Move;
        public TransactionLogEntry NewEntry;
        public TransactionLogOperationEventArgs(TransactionLogEntry newEntry, bool move)
        {
            NewEntry = newEntry;
            Move = move;
        }
    }
}
