using System;
using Microsoft.Xna.Framework;

namespace Garvivo.Concepts
{
    public partial class SphereDistributor
    {
        /// <summary>
        /// These are consecutive blocks of x, y, z floats; the block for n directions holds n
        /// points.
        /// </summary>
        private static readonly float[] _staticPointsList;

        public void Distribute(
            int directionCount,
            Vector3[] results)
        {
            // if we need 0 directions, do nothing;
            if (directionCount == 0)
            {
                // This returns before results is touched, so results may be null only when zero
                // directions are requested.
                return;
            }

            // if the array is too small, throw exception;
            if (results.Length < directionCount)
            {
                throw new ArgumentOutOfRangeException(
                    "Directions array length too small; "
                    + $"was {results.Length}, "
                    + $"requested {directionCount}.");
            }

            // skip to the correct index of the static points;
            // each smaller direction count takes 3 floats per direction;
            var staticPointsIndex = 0;
            for (int i = 1; i < directionCount; i++)
            {
                // Blocks for counts 1 to n-1 come before block n, so the offset is 3*n(n-1)/2; for
                // 4 directions that is 3*(1+2+3) = 18.
                staticPointsIndex += 3 * i;
            }

            // if we're out of bounds, instead distribute the points randomly;
            if (staticPointsIndex >= _staticPointsList.Length)
            {
                this.DistributeRandomly(directionCount, results);
                return;
            }

            // copy the static array to the results array;
            for (int i = 0; i < directionCount; i++)
            {
                results[i] = new Vector3(
                    _staticPointsList[staticPointsIndex],
                    _staticPointsList[staticPointsIndex + 1],
                    _staticPointsList[staticPointsIndex + 2]);

                staticPointsIndex += 3;
            }
        }

        private void DistributeRandomly(
            int directionCount,
            Vector3[] results)
        {
            // The fixed seed makes the fallback return the same directions on every call.
            Random random = new Random(19901102);
            for (int i = 0; i < directionCount; i++)
            {
                Vector3 someVector = new Vector3(
                    (float)(2d * random.NextDouble() - 1d),
                    (float)(2d * random.NextDouble() - 1d),
                    (float)(2d * random.NextDouble() - 1d));

                // Rejecting points outside the unit ball keeps the normalized directions uniform,
                // and dropping near-zero vectors keeps Normalize stable.
                if (someVector.LengthSquared() > 1.0f
                    || someVector.LengthSquared() < 0.0001f)
                {
                    // if the vector is invalid, retry
                    i--;
                    continue;
                }

                someVector.Normalize();

                results[i] = someVector;
            }
        }
    }
}
