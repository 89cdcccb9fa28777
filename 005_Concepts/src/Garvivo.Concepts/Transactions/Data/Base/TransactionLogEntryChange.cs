/*
 * A single serialized change inside a log entry: its kind, plus an opaque payload produced by the
 * matching change type's Serialize. The kind is written to the stream as a fixed number taken from
 * a table rather than as the enum value itself. What is stored therefore depends on the table's
 * numbers, not on the enum's own values.
 */
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;

namespace Garvivo.Concepts
{
    [ProtoContract]
    public class TransactionLogEntryChange
    {
        /// <summary>
        /// Each number must stay unique and keep its meaning, because ProtoType's setter searches
        /// this table by number to rebuild Type from stored data.
        /// </summary>
        private static Dictionary<TransactionLogEntryType, int> _protoTypeMap = new Dictionary<TransactionLogEntryType, int>
        {
            { TransactionLogEntryType.Unknown, 0 },

            { TransactionLogEntryType.EntrySet, 1 },

            { TransactionLogEntryType.CategorySetRename, 4 },
            { TransactionLogEntryType.CategorySetChanges, 7 },
            { TransactionLogEntryType.CategoryRename, 8 },
            { TransactionLogEntryType.CategoryChangeBackColor, 9 },
            { TransactionLogEntryType.CategoryChangeTextColor, 10 },
            { TransactionLogEntryType.CategoryChangePicture, 11 },

            { TransactionLogEntryType.CategoryChangeImportantTextColor, 25 },

            { TransactionLogEntryType.MeltetixGroupChanges, 14 },
            { TransactionLogEntryType.MeltetixGroupReorder, 15 },
            { TransactionLogEntryType.MeltetixGroupRename, 16 },
            { TransactionLogEntryType.MeltetixMove, 17 },
            { TransactionLogEntryType.MeltetixApplyCategory, 18 },
            { TransactionLogEntryType.MeltetixChangeText, 19 },
            { TransactionLogEntryType.MeltetixChangePicture, 20 },
            { TransactionLogEntryType.MeltetixChangeLink, 21 },
            { TransactionLogEntryType.SphereResize, 22 },

            { TransactionLogEntryType.SphereThemeChange, 24 },

            { TransactionLogEntryType.PathTypeReorder, 32 },
            { TransactionLogEntryType.PathTypeRename, 33 },
            { TransactionLogEntryType.PathTypeChangeBackColor, 34 },
            { TransactionLogEntryType.PathTypeChangeTextColor, 35 },

            { TransactionLogEntryType.LinkMove, 38 },
            { TransactionLogEntryType.LinkAddRemove, 39 },

            { TransactionLogEntryType.PathTypeAddRemove, 50 },
            { TransactionLogEntryType.CategorySetAddRemove, 51 },
            { TransactionLogEntryType.CategoryAddRemove, 52 },
            { TransactionLogEntryType.MeltetixAddRemove, 53 },
            { TransactionLogEntryType.PathStepAddRemove, 54 },

            { TransactionLogEntryType.CategorySetChangeDefault, 55 },

            { TransactionLogEntryType.ArrangementAddRemove, 61 },
            { TransactionLogEntryType.ArrangementRename, 62 },
            { TransactionLogEntryType.ArrangementOrder, 63 },

            { TransactionLogEntryType.MeltetixGroupMove, 71 },

            { TransactionLogEntryType.NetworkSphereChanged, 72 },
        };

        /// <summary>
        /// Not serialized directly; it travels through ProtoType.
        /// </summary>
        public TransactionLogEntryType Type;

        [ProtoMember(1)]
        public int ProtoType
        {
            // The getter throws KeyNotFoundException for a Type missing from the table. The
            // setter's First throws InvalidOperationException for a number the table doesn't hold.
            get { return _protoTypeMap[Type]; }
            set { Type = _protoTypeMap.First(o => o.Value == value).Key; }
        }

        /// <summary>
        /// Holds the payload bytes produced by the change type's Serialize, such as an add/remove
        /// or property payload.
        /// </summary>
        [ProtoMember(2)]
        public byte[] Data;
    }
}
