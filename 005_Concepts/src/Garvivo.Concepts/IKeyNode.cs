/*
 * Exposes a read-only Vector2 location for any node type that implements it.
 */
using Microsoft.Xna.Framework;

namespace Garvivo.Concepts
{
    public interface IKeyNode
    {
        public Vector2 NodeLocation { get; }
    }
}
