/*
 * Pairs a loaded sphere with a link location and a free slot for rendering data, and wraps such a
 * link with an active flag as event arguments.
 */
using System;
using Garvivo.Concepts;

namespace Garvivo.Processing
{
    public class Link
    {
        public Link(LoadedSphere other, LinkLocation link)
        {
            Other = other;
            Location = link;
        }

        public LoadedSphere Other { get; }
        public LinkLocation Location { get; }

        /// <summary>
        /// Rendering code can use this however it likes.
        /// </summary>
        public object? Data;

    }

    public class LinkStateEventArgs : EventArgs
    {
        public LinkStateEventArgs(bool active, Link link)
        {
            Active = active;
            Link = link;
        }

        /// <summary>
        /// These are public writable fields, so any handler receiving the arguments can change the
        /// flag or link after construction.
        /// </summary>
        public bool Active;
        public Link Link;
    }
}
