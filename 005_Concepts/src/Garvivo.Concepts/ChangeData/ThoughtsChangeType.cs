/*
 * Declares two enums of change kinds. ThoughtsChangeType is grouped by blank lines into
 * application-state changes and edits to links, contexts, categories, paths, groups, items and
 * arrangements. TransactionLogEntryType is marked for protobuf serialization and is coarser: it
 * folds paired Add and Remove kinds into single AddRemove members. Neither enum gives explicit
 * values, so each member's number is its position in the declaration.
 */
using Microsoft.Xna.Framework;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace Garvivo.Concepts
{
    /// <summary>
    /// Describes the type of modification made on some meltetix meta element 
    /// </summary>
    public enum ThoughtsChangeType
    {
        /// <summary>
        /// Declared first, so it has value 0 and is what default(ThoughtsChangeType) and an
        /// uninitialised field hold.
        /// </summary>
        Initialise,
        TransactionStart,

        /*************** APPLICATION CHANGES */
        CurrentArrangementChange,
        CurrentCategorySetChange,
        MeltetixActivePictureChange,
        MeltetixActiveBackColorChange,
        MeltetixActiveTextColorChange,
        MeltetixActiveImportantTextColorChange,
        MeltetixSelectedChange,
        ThortsSwitchedIn,
        ThortsSwitchedOut,
        SphereRename,
        SphereResize,
        ThemeChange,

        LinkAdd,
        LinkRemove,
        LinkMove,
        ContextAdd,
        ContextRename,
        ContextReplace,
        ContextRemove,
        PictureAdd,
        CategorySetAdd,
        CategorySetRemove,
        CategorySetRename,
        CategorySetReorder,
        CategorySetChangeDefault,
        CategoryAdd,
        CategoryRemove,
        CategoryPictureChange,
        CategoryTextChange,
        CategoryChangeBackColor,
        CategoryChangeTextColor,
        CategoryChangeImportantTextColor,

        PathTypeAdd,
        PathTypeRemove,
        PathTypeTextChange,
        PathTypeChangeBackColor,
        PathTypeChangeTextColor,
        PathTypeReorder,
        PathStepAdd,
        PathStepRemove,

        MeltetixGroupAdd,
        MeltetixGroupRemove,
        MeltetixGroupReorder,
        MeltetixGroupChangeText,
        MeltetixGroupMove,
        MeltetixGroupChangeCategory,
        MeltetixGroupChangeOrder,

        MeltetixAdd,
        MeltetixRemove,
        MeltetixMove,
        MeltetixChangeGroup,
        MeltetixChangePicture,
        MeltetixChangeText,
        MeltetixChangeCategory,
        MeltetixChangeLink,

        ArrangementAdd,
        ArrangementRemove,
        ArrangementRename,
        ArrangementOrder,

        NetworkSphereChanged,
    }


    /// <summary>
    /// With no explicit values, protobuf-net writes each member as its position number, so
    /// reordering or inserting members changes how stored entries decode.
    /// </summary>
    [ProtoBuf.ProtoContract]
    public enum TransactionLogEntryType
    {
        /// <summary>
        /// Value 0, so an unset field of this type holds Unknown.
        /// </summary>
        Unknown,
        EntrySet,
        CategorySetRename,
        CategorySetChanges,
        CategoryRename,
        CategoryChangeBackColor,
        CategoryChangeTextColor,
        CategoryChangePicture,
        CategoryChangeImportantTextColor,
        MeltetixGroupChanges,
        MeltetixGroupReorder,
        MeltetixGroupRename,
        MeltetixMove,
        MeltetixApplyCategory,
        MeltetixChangeText,
        MeltetixChangePicture,
        MeltetixChangeLink,
        SphereResize,
        SphereThemeChange,
        PathTypeReorder,
        PathTypeRename ,
        PathTypeChangeBackColor,
        PathTypeChangeTextColor ,
        LinkMove ,
        /// <summary>
        /// Covers both directions of a link change in one log kind, unlike the separate LinkAdd and
        /// LinkRemove change types.
        /// </summary>
        LinkAddRemove ,
        PathTypeAddRemove ,
        CategorySetAddRemove ,
        CategoryAddRemove,
        MeltetixAddRemove,
        PathStepAddRemove,
        CategorySetChangeDefault,
        ArrangementAddRemove,
        ArrangementRename,
        ArrangementOrder,
        MeltetixGroupMove,
        /// <summary>
        /// New members belong after this one so the numbers of existing members stay the same.
        /// </summary>
        NetworkSphereChanged
    }
}
