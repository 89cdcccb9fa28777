/*
 * Supplies a newly constructed SerializableColor as the default value for each color property
 * change type built on it.
 */
using Microsoft.Xna.Framework;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeTypes
{
    internal abstract class ColorPropertyChangeType<TSelector, T> : PropertyChangeType<TSelector, T, SerializableColor>
    {
        protected override SerializableColor Default
        {
            get { return new SerializableColor(); }
        }
    }
}
