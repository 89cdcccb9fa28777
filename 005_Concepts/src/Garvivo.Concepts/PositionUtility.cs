/*
 * Stateless vector helpers built on XNA types. They cover a rotation between two directions scaled
 * by a factor, uniform random points on the unit sphere, a segment-against-sphere test, a matrix
 * placed at a point and turned to face away from the origin, a NaN check on matrices and a
 * quarter-turn for 2D vectors. The methods do not call one another.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Garvivo.Concepts
{
    public static class PositionUtility
    {
        /// <summary>
        /// Returns the angle applied, in radians, and a matrix that rotates by it about end ×
        /// start. For example, end (1,0,0), start (0,1,0) and multiplyBy 0.5 give acos(0) = π/2,
        /// then π/4, about axis (0,0,1). A zero input, equal inputs, a NaN angle or a scaled angle
        /// below minimumAmount all return 0 with Identity.
        /// </summary>
        public static float FindRotationBetweenVectors(Vector3 end, Vector3 start, float multiplyBy, out Matrix rotationMatrix, bool normalize = true, float minimumAmount = 0.0001f)
        {
            if (end == Vector3.Zero || start == Vector3.Zero || end == start)
            {
                rotationMatrix = Matrix.Identity;
                return 0;
            }

            if (normalize)
            {
                end.Normalize();
                start.Normalize();
            }

            // Normalizing can make parallel vectors of different lengths equal, for example
            // (2,0,0) and (1,0,0).
            if (end == start)
            {
                rotationMatrix = Matrix.Identity;
                return 0;
            }

            var angle = (float)Math.Acos(Vector3.Dot(end, start));

            // Acos returns NaN when float rounding pushes the dot product just outside [-1, 1].
            if (float.IsNaN(angle) || angle * multiplyBy < minimumAmount)
            {
                rotationMatrix = Matrix.Identity;
                return 0;
            }

            angle *= multiplyBy;

            Vector3 axis = new();
            Vector3.Cross(ref end, ref start, out axis);

            // Opposite vectors have a zero cross product, so a substitute axis is built. Both
            // candidates have a zero dot product with start, so either one is perpendicular to it.
            if (axis == Vector3.Zero)
            {
                axis = end.Z > 0.2f || end.Z < -0.2f ? new Vector3(start.Z, start.Z, -start.X - start.Y) : new Vector3(-start.Y - start.Z, start.X, start.X);
            }

            axis.Normalize();

            Matrix.CreateFromAxisAngle(ref axis, angle, out rotationMatrix);

            return angle;
        }

        /// <summary>
        /// u is a uniform longitude. v = asin(uniform in [-1, 1]) makes the z value, sin(v),
        /// uniform, which spreads points evenly by area. Each point has unit length, and a count of
        /// zero or less returns an empty list. Each call uses a fresh Random.
        /// </summary>
        public static List<Vector3> GenerateRandomPositionsOnSphere(int numberOfPositions)
        {
            List<Vector3> positions = [];

            Random random = new();

            for (int i = 0; i < numberOfPositions; i++)
            {
                double u = random.NextDouble() * 2.0 * Math.PI;
                double v = Math.Asin(2.0 * random.NextDouble() - 1.0);

                Vector3 position = new((float)(Math.Cos(u) * Math.Cos(v)), (float)(Math.Sin(u) * Math.Cos(v)), (float)Math.Sin(v));

                positions.Add(position);
            }

            return positions;
        }

        /// <summary>
        /// e is the caller's p1ToCenter. a projects it onto the segment as a fraction of dir. For
        /// example, p1 (0,0,0), p2 (2,0,0), centre (1,0.5,0) and radius 1 give a = 2/4 = 0.5, proj
        /// (1,0,0) and a squared distance of 0.25 ≤ 1, so the result is true.
        /// </summary>
        public static bool SegmentIntersectsSphere(Vector3 p1, Vector3 p2, BoundingSphere sphere, Vector3 p1ToCenter)
        {
            Vector3 dir = p2 - p1;
            Vector3 e = p1ToCenter;

            var a = Vector3.Dot(e, dir) / dir.LengthSquared();

            // Only a closest point that lies between p1 and p2 is tested against the radius.
            if (a > 1f || a < 0)
            {
                return false; // Projected intersection on segment is out of range.
            }

            Vector3 c = sphere.Center;
            Vector3 proj = p1 + (a * dir);
            var r2 = sphere.Radius * sphere.Radius;

            return (proj - c).LengthSquared() <= r2;
        }

        /// <summary>
        /// Rotates Forward, (0,0,-1), onto the direction of location, then sets the translation to
        /// location. The result sits at that point with its forward axis pointing away from the
        /// origin.
        /// </summary>
        public static void GetMatrixFacingOut(Vector3 location, out Matrix facingOutMatrix)
        {
            Vector3 startLocation = Vector3.Forward;
            var radius = location.Length();
            Vector3 normalLocation = location / radius;

            Vector3 axis = new();
            Vector3.Cross(ref startLocation, ref normalLocation, out axis);

            axis.Normalize();
            Vector3.Dot(ref startLocation, ref normalLocation, out var dotProduct);

            var angle = (float)Math.Acos(dotProduct);

            Matrix mat;

            // A location along the Forward axis gives a zero cross product, and a zero location
            // divides by zero. Either case makes normalizing produce NaN, so the rotation is
            // skipped.
            if (float.IsNaN(axis.X) || float.IsNaN(angle))
            {
                Matrix.CreateTranslation(0f, 0f, -radius, out mat);
            }
            else
            {
                Matrix.CreateTranslation(0f, 0f, -radius, out mat);
                mat *= Matrix.CreateFromAxisAngle(axis, angle);
            }

            // Replaces whatever translation the multiplication produced, so the result always sits
            // exactly at location.
            mat.Translation = location;

            facingOutMatrix = mat;
        }

        /// <summary>
        /// Throws on a NaN in any of the 16 elements, with description in the message.
        /// </summary>
        public static void CheckForNaN(ref Matrix m, string description)
        {
            if (float.IsNaN(m.M11) || float.IsNaN(m.M12) || float.IsNaN(m.M13) || float.IsNaN(m.M14) ||
                float.IsNaN(m.M21) || float.IsNaN(m.M22) || float.IsNaN(m.M23) || float.IsNaN(m.M24) ||
                float.IsNaN(m.M31) || float.IsNaN(m.M32) || float.IsNaN(m.M33) || float.IsNaN(m.M34) ||
                float.IsNaN(m.M41) || float.IsNaN(m.M42) || float.IsNaN(m.M43) || float.IsNaN(m.M44))
            {
                throw new InvalidOperationException("Found NaN in matrix: " + description);
            }
        }

        /// <summary>
        /// Turns (x, y) into (-y, x), a 90° counter-clockwise turn. For example, (1, 0) becomes (0,
        /// 1).
        /// </summary>
        public static Vector2 RotateCounterClockwise(Vector2 v)
        {
            return new Vector2(v.Y * -1f, v.X);
        }
    }
}
