/*
 * Specializes property changes to string values and supplies the default that stands for a missing
 * target.
 */
namespace Garvivo.Concepts.ChangeTypes
{
    internal abstract class TextPropertyChangeType<TSelector, T> : PropertyChangeType<TSelector, T, string>
    {
        protected override string Default => "";
    }
}
