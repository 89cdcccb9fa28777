using System.Collections.ObjectModel;

namespace Garvivo.Concepts
{
    /// <summary>
    /// Items are keyed by MembershipKey, so two groups with the same members collide and adding the
    /// second throws.
    /// </summary>
    internal class MeltetixGroupArchiveCollection : KeyedCollection<string, SerializableMeltetixGroup>
    {
        // This is called by the Collection<T> class when it needs a key
        protected override string GetKeyForItem(SerializableMeltetixGroup item)
        {
            return item.MembershipKey;
        }
    }
}
