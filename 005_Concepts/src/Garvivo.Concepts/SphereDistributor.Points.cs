using System;

namespace Garvivo.Concepts
{
    public partial class SphereDistributor
    {
        // the largest direction count the static points table holds; larger counts are distributed randomly;
        private const int StaticPointsMaxCount = 100;

        // the static points table: for each direction count n from 1 up, n evenly spread unit directions
        // (a golden-angle spiral from pole to pole), 3 floats per direction;
        static SphereDistributor()
        {
            // Counts 1..100 need n(n+1)/2 = 5050 directions, or 15150 floats. The block for count
            // n starts at float 3·n(n-1)/2, so count 3 starts at 9.
            _staticPointsList = new float[3 * StaticPointsMaxCount * (StaticPointsMaxCount + 1) / 2];
            var index = 0;
            // About 2.39996 radians, roughly 137.5 degrees between successive points.
            var goldenAngle = Math.PI * (3d - Math.Sqrt(5d));
            for (int count = 1; count <= StaticPointsMaxCount; count++)
            {
                for (int i = 0; i < count; i++)
                {
                    // y runs evenly from 1 to -1. A count of 1 yields the single direction (0, 1,
                    // 0).
                    var y = count == 1 ? 1d : 1d - 2d * i / (count - 1);
                    // Max stops rounding at the poles from handing Sqrt a tiny negative.
                    var radius = Math.Sqrt(Math.Max(0d, 1d - y * y));
                    var angle = goldenAngle * i;
                    _staticPointsList[index++] = (float)(radius * Math.Cos(angle));
                    _staticPointsList[index++] = (float)y;
                    _staticPointsList[index++] = (float)(radius * Math.Sin(angle));
                }
            }
        }
    }
}
