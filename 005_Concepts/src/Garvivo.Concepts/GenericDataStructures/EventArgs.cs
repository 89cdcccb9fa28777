/*
 * Event data carrying a single value of any type.
 */
using System;

namespace Garvivo.Concepts.GenericDataStructures
{
    public class EventArgs<T> : EventArgs
    {
        public T Value;

        public EventArgs(T value)
        {
            Value = value;
        }
    }
}
