using System;

namespace Garvivo.Concepts
{
    /// <summary>
    /// Data of a <see cref="Thoughts.Changed"/> event. One instance is re-used by its Thoughts, see <see cref="Set"/>.
    /// </summary>
    public class ThoughtsChangeEventArgs : EventArgs
    {
        public ThoughtsChangeEventArgs(Thoughts thoughts)
        {
            Thoughts = thoughts;
        }

        public Thoughts Thoughts { get; }
        public ThoughtsChangeType Type { get; private set; }
        public object Object { get; private set; }
        public object BeforeState { get; set; }
        public bool Handled { get; set; }

        /// <summary>
        /// The instance is reused for every event, so Handled goes back to false here. Otherwise
        /// one handler's flag would carry into the next event.
        /// </summary>
        public void Set(ThoughtsChangeType type, object o, object beforeState)
        {
            Type = type;
            Object = o;
            BeforeState = beforeState;
            Handled = false;
        }
    }
}
