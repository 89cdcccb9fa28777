/*
 * Converts a group of 3D positions into 2D locations within the group, and also returns the
 * group's centre and an axis. Positions are ordered by distance from the mean. Each is anchored to
 * the first earlier position it touches, and its 2D location is the anchor's 2D location plus an
 * offset from CalculateOffset. A position with no touching earlier neighbour is placed by offset
 * from the mean, starting at the 2D origin. CalculateGroupDirections derives the two axes from the
 * direction of the mean.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Garvivo.Concepts;

public static class LegacyMeltetixLocationConverter
{
		/// <summary>
		/// Per-position working record: the original index, the 3D input, the computed 2D output
		/// and the anchor it is placed from.
		/// </summary>
		private class MeltetixLocation
		{
			public LegacyMeltetixLocationConverter.MeltetixLocation EarlierNeighbour;
			public int Index;
			public Microsoft.Xna.Framework.Vector2 NewLocation;
			public Microsoft.Xna.Framework.Vector3 OldLocation;
		}
		public static List<Microsoft.Xna.Framework.Vector2> ConvertGroupLocations(List<Microsoft.Xna.Framework.Vector3> locations, float touchingDistance, out Microsoft.Xna.Framework.Vector3 groupLocation, out Microsoft.Xna.Framework.Vector3 upVector)
		{
			Microsoft.Xna.Framework.Vector3 meanLocation = LegacyMeltetixLocationConverter.CalculateMean(locations);
			// Rescales the mean to the first location's length, so the centre lies as far from the
			// origin as the inputs. For example, inputs of length 10 whose mean has length 8 give
			// a centre of length 10. An empty list throws at locations[0].
			meanLocation *= locations[0].Length() / meanLocation.Length();
			List<LegacyMeltetixLocationConverter.MeltetixLocation> sorted = new List<LegacyMeltetixLocationConverter.MeltetixLocation>(locations.Count);
			for (int i = 0; i < locations.Count; i++)
			{
				LegacyMeltetixLocationConverter.MeltetixLocation item = new LegacyMeltetixLocationConverter.MeltetixLocation
				{
					Index = i, 
					OldLocation = locations[i]
				};
				sorted.Add(item);
			}
			// Nearest-first order guarantees that every anchor comes earlier in the list, so its
			// NewLocation is already set when its neighbours are placed.
			sorted.Sort((LegacyMeltetixLocationConverter.MeltetixLocation a, LegacyMeltetixLocationConverter.MeltetixLocation b) => (a.OldLocation - meanLocation).LengthSquared().CompareTo((b.OldLocation - meanLocation).LengthSquared()));
			for (int j = 1; j < sorted.Count; j++)
			{
				for (int k = 0; k < j; k++)
				{
					// Takes the first touching earlier entry, which is the one nearest the mean,
					// not the touching entry closest to this position.
					if (LegacyMeltetixLocationConverter.IsTouching(sorted[j].OldLocation, sorted[k].OldLocation, touchingDistance))
					{
						sorted[j].EarlierNeighbour = sorted[k];
						break;
					}
				}
			}
			LegacyMeltetixLocationConverter.CalculateGroupDirections(meanLocation, out Microsoft.Xna.Framework.Vector3 upAxis, out Microsoft.Xna.Framework.Vector3 rightAxis);
			foreach (LegacyMeltetixLocationConverter.MeltetixLocation location in sorted)
			{
				Microsoft.Xna.Framework.Vector2 baseNewLocation;
				Microsoft.Xna.Framework.Vector3 baseOldLocation;
				if (location.EarlierNeighbour == null)
				{
					baseNewLocation = Microsoft.Xna.Framework.Vector2.Zero;
					baseOldLocation = meanLocation;
				}
				else
				{
					baseNewLocation = location.EarlierNeighbour.NewLocation;
					baseOldLocation = location.EarlierNeighbour.OldLocation;
				}
				location.NewLocation = baseNewLocation + LegacyMeltetixLocationConverter.CalculateOffset(baseOldLocation, location.OldLocation, upAxis, rightAxis);
			}
			// Results are written back by original index so that the output order matches the
			// input.
			Microsoft.Xna.Framework.Vector2[] newLocations = new Microsoft.Xna.Framework.Vector2[locations.Count];
			foreach (LegacyMeltetixLocationConverter.MeltetixLocation location in sorted)
			{
				newLocations[location.Index] = location.NewLocation;
			}
			groupLocation = meanLocation;
			// Callers receive rightAxis through upVector; the up axis itself is not returned.
			upVector = rightAxis;
			return new List<Microsoft.Xna.Framework.Vector2>(newLocations);
		}
		/// <summary>
		/// Projects both positions onto the plane perpendicular to each axis and takes the signed
		/// angle between the projections as the turn about that axis. The straight-line distance is
		/// then split into x (right-axis turn) and y (up-axis turn) by the ratio of the two angle
		/// sizes.
		/// </summary>
		public static Microsoft.Xna.Framework.Vector2 CalculateOffset(Microsoft.Xna.Framework.Vector3 baseOldLocation, Microsoft.Xna.Framework.Vector3 oldLocation, Microsoft.Xna.Framework.Vector3 upAxis, Microsoft.Xna.Framework.Vector3 rightAxis)
		{
			Vector3 baseFlatUp = baseOldLocation - Vector3.Dot(baseOldLocation, upAxis) * upAxis;
			baseFlatUp.Normalize();
			Vector3 oldFlatUp = oldLocation - Vector3.Dot(oldLocation, upAxis) * upAxis;
			oldFlatUp.Normalize();
			// Acos of the dot product of unit vectors gives the unsigned angle; the side of upAxis
			// that the cross product falls on supplies the sign.
			double upAngle = Math.Acos(Vector3.Dot(baseFlatUp, oldFlatUp));
			Vector3 upCross = Vector3.Cross(baseFlatUp, oldFlatUp);
			// Near-parallel projections give a vanishing cross product, so the angle is treated as
			// zero rather than signed.
			if (upCross.LengthSquared() < 1E-06f)
			{
				upAngle = 0.0;
			}
			else
			{
				upCross.Normalize();
				if (Vector3.Dot(upCross, upAxis) < 0f)
				{
					upAngle = -upAngle;
				}
			}
			Vector3 baseFlatRight = baseOldLocation - Vector3.Dot(baseOldLocation, rightAxis) * rightAxis;
			baseFlatRight.Normalize();
			Vector3 oldFlatRight = oldLocation - Vector3.Dot(oldLocation, rightAxis) * rightAxis;
			oldFlatRight.Normalize();
			double rightAngle = Math.Acos(Vector3.Dot(baseFlatRight, oldFlatRight));
			Vector3 rightCross = Vector3.Cross(baseFlatRight, oldFlatRight);
			if (rightCross.LengthSquared() < 1E-06f)
			{
				rightAngle = 0.0;
			}
			else
			{
				rightCross.Normalize();
				if (Vector3.Dot(rightCross, rightAxis) < 0f)
				{
					rightAngle = -rightAngle;
				}
			}
			float distance = (oldLocation - baseOldLocation).Length();
			Vector2 result;
			if (upAngle != 0.0 && rightAngle != 0.0)
			{
				// For example, up and right angles of 0.1 each give a direction of 45 degrees, so
				// a distance of 2 splits into about 1.41 on each axis, each signed by its angle.
				double direction = Math.Atan((float)Math.Abs(upAngle) / (float)Math.Abs(rightAngle));
				float upDistance = (float)Math.Sin(direction) * distance;
				float rightDistance = (float)Math.Cos(direction) * distance;
				result = new Vector2(rightDistance * Math.Sign(rightAngle), upDistance * Math.Sign(upAngle));
			}
			else if (upAngle != 0.0)
			{
				result = new Vector2(0f, distance * Math.Sign(upAngle));
			}
			else if (rightAngle != 0.0)
			{
				result = new Vector2(distance * Math.Sign(rightAngle), 0f);
			}
			else
			{
				// With no measurable turn about either axis the offset is zero, even when the
				// distance is not.
				result = Vector2.Zero;
			}
			return result;
		}
		public static bool IsTouching(Microsoft.Xna.Framework.Vector3 one, Microsoft.Xna.Framework.Vector3 two, float touchingDistance)
		{
			// Compares squared lengths to avoid a square root; a distance exactly equal to
			// touchingDistance counts as touching.
			return (one - two).LengthSquared() <= touchingDistance * touchingDistance;
		}
		public static Microsoft.Xna.Framework.Vector3 CalculateMean(List<Microsoft.Xna.Framework.Vector3> locations)
		{
			Vector3 sum = Vector3.Zero;
			foreach (Vector3 location in locations)
			{
				sum += location;
			}
			// A single location is returned unchanged, and an empty list returns zero.
			if (locations.Count > 1)
			{
				sum /= (float)locations.Count;
			}
			return sum;
		}
		public static void CalculateGroupDirections(Microsoft.Xna.Framework.Vector3 groupLocation, out Microsoft.Xna.Framework.Vector3 upAxis, out Microsoft.Xna.Framework.Vector3 rightAxis)
		{
			Vector3 direction = groupLocation;
			direction.Normalize();
			upAxis = Vector3.Cross(direction, Vector3.Up);
			// A mean parallel to Vector3.Up makes the cross product vanish, so fixed axes are used
			// instead, with rightAxis chosen by whether the mean points up or down.
			if (upAxis.LengthSquared() < 1E-06)
			{
				upAxis = Vector3.Right;
				if (Vector3.Dot(direction, Vector3.Up) > 0f)
				{
					rightAxis = Vector3.Backward;
				}
				else
				{
					rightAxis = Vector3.Forward;
				}
			}
			else
			{
				upAxis.Normalize();
				// rightAxis is perpendicular to both upAxis and the mean's direction, so the three
				// form an orthogonal frame.
				rightAxis = Vector3.Cross(upAxis, direction);
				rightAxis.Normalize();
			}
		}
}
