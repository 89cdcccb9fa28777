/*
 * An IKeyNode point with a 2D location, two KeyNodeEntry links (ToG1 and ToG2), a position-A flag
 * and a squared distance from the group centre taken at construction. The NodeLocation setter
 * throws BadThoughtsException when either coordinate is NaN. Because the constructor assigns
 * through that setter, a NaN starting location also throws. FallbackDirection is the only other
 * member that can change after construction.
 */
using Microsoft.Xna.Framework;

namespace Garvivo.Concepts
{
    public class OutsideNodePoint : IKeyNode
    {
        internal OutsideNodePoint(MeltetixGroup group, Vector2 location, KeyNodeEntry toG1, KeyNodeEntry toG2, bool positionA, float distanceFromGroupCentreSquared)
        {
            _group = group;

            ToG1 = toG1;
            ToG2 = toG2;

            NodeLocation = location;

            IsPositionA = positionA;
            InitialDistanceFromGroupCentreSquared = distanceFromGroupCentreSquared;
        }

        internal bool IsPositionA { get; }
        internal float InitialDistanceFromGroupCentreSquared { get; private set; }
        internal Vector2 FallbackDirection { get; set; }

        internal KeyNodeEntry ToG1 { get; }
        internal KeyNodeEntry ToG2 { get; }

        private readonly MeltetixGroup _group;

        private Vector2 _nodeLocation;

        public Vector2 NodeLocation
        {
            get
            {
                return _nodeLocation;
            }
            internal set
            {
                // Floats widen to double here, so the NaN test is unchanged. Either NaN coordinate
                // rejects the whole vector and leaves the old location in place.
                if (double.IsNaN(value.X) || double.IsNaN(value.Y))
                {
                    throw new BadThoughtsException("Setting location including NaNs.");
                }

                _nodeLocation = value;
            }
        }
    }
}
