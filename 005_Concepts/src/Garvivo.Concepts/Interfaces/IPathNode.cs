/*
 * Contract for a graph node identified by a Guid, holding lists of incoming and outgoing path
 * steps, a settable selection flag and an untyped Data payload.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design.Serialization;

namespace Garvivo.Concepts
{
    public interface IPathNode
    {
        public Guid Guid { get; }

        public List<PathStep> PathsIncoming { get; }

        public List<PathStep> PathsOutgoing { get;  }

        public bool Selected { get; set; }

        public object Data { get; set; }
    }
}
